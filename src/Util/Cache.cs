/*
 * Keeps a short history of computed values, one slot per depth: slot 0 holds the current value and
 * higher slots hold older ones. SetId must run first, since it attaches the buffer list registered
 * under an id in InstanceState.CacheBuffers. GetValue fills slot 0 lazily, either from initFxn or
 * by passing the previous value to updateFxn. UpdateCacheBuffer then ages every value by one slot.
 */
using System.Linq;
using System;
using ViperEngine.Resources;

namespace ViperEngine.Util
{
	public class Cache<T> : CacheBuffer
	{
		private Func<T> initFxn;
		private Func<T, T> updateFxn;
		private int bufferDepth;
		private bool isStatic;

		public Cache(Func<T> initFxn, Func<T, T> updateFxn, int depth, bool isStatic)
		{
			if (depth < 1) { throw new Exception(Resource.CacheMustBeAtLeastOfDepth1); }
			this.initFxn = initFxn;
			// With depth 1 there is no earlier slot to update from, so GetValue always falls back
			// to initFxn.
			this.updateFxn = (depth == 1) ? null : updateFxn;
			this.bufferDepth = depth;
			this.isStatic = isStatic;
		}

		public Cache<T> SetId(InstanceState state, long id)
		{
			if (!state.CacheBuffers.ContainsKey(id))
			{
				Buffer = Enumerable.Repeat((CacheValue<T>)null, bufferDepth).ToList();
				state.CacheBuffers.Add(id, this);
			}
			// When the id is already registered, the existing list is adopted, so earlier values
			// survive, and it is trimmed or padded to this cache's depth.
			Buffer = state.CacheBuffers[id].Buffer;
			while (Buffer.Count > bufferDepth) { Buffer.RemoveAt(Buffer.Count - 1); }
			while (Buffer.Count < bufferDepth) { Buffer.Add(null); }
			state.CacheBuffers[id] = this;
			return this;
		}

		public T GetValue(int depth, T defaultValue)
		{
			if (Buffer == null) { throw new Exception(Resource.NoCacheBufferFound); }
			if (depth < 0) { throw new ArgumentOutOfRangeException(Resource.DepthMustBeGreaterThanOrEqualToZero); }
			// A depth past the buffer returns the default without computing slot 0.
			if (depth >= Buffer.Count) { return defaultValue;}
			if (Buffer[0] == null)
			{
				if ((bufferDepth == 1) || (updateFxn == null))
				{
					Buffer[0] = new CacheValue<T>(initFxn());
				}
				else
				{
					CacheValue<T> prev = Buffer[1] as CacheValue<T>;
					// Example with depth 3: after one update the buffer is [null, v, null], so
					// reading computes updateFxn(v); with no previous value, initFxn is used
					// instead.
					Buffer[0] = (prev != null) ? new CacheValue<T>(updateFxn(prev.Value)) : new CacheValue<T>(initFxn());
				}
			}
			CacheValue<T> cachedValue = Buffer[depth] as CacheValue<T>;
			return (cachedValue != null) ? cachedValue.Value : defaultValue;
		}

		public T GetValue(int depth)
		{
			return GetValue(depth, default(T));
		}

		public bool HasValue(int depth)
		{
			if (Buffer == null) { throw new Exception(Resource.NoCacheBufferFound); }
			if (Buffer.Count <= depth) { return false; }
			return Buffer[depth] is CacheValue<T>;
		}

		public override void UpdateCacheBuffer()
		{
			// A static cache keeps slot 0 across updates, so its value is computed once until
			// ForceUpdateCacheBuffer runs.
			if (isStatic) { return;}
			ForceUpdateCacheBuffer();
		}

		public override void ForceUpdateCacheBuffer()
		{
			// Inserting at the front and removing the last slot keeps the count at the depth and
			// discards the oldest value.
			Buffer.Insert(0, null);
			Buffer.RemoveAt(Buffer.Count-1);
		}

		public override void ResetCache()
		{
			Buffer.Clear();
			// With every slot empty, the next GetValue starts again from initFxn.
			Buffer = Enumerable.Repeat((CacheValue<T>)null, bufferDepth).ToList();
		}
	}
}
