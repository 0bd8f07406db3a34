/*
 * Wraps a value in a mutable holder and defines an abstract cache buffer whose subclasses refresh
 * an IList; UpdateCaches asks every buffer registered in an InstanceState to update.
 */
using System.Collections;
using System.Collections.Generic;

namespace ViperEngine.Util
{
    public class CacheValue<T>
    {
        public T Value;

        public CacheValue(T value)
        {
            Value = value;
        }
    }

    public abstract class CacheBuffer
    {
        public IList Buffer;

        public abstract void UpdateCacheBuffer();
        public abstract void ForceUpdateCacheBuffer();
        public abstract void ResetCache();

        public static void UpdateCaches(InstanceState state)
        {
            foreach (var cb in state.CacheBuffers.Values)
                cb.UpdateCacheBuffer();
        }

    }

}
