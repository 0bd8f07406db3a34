// Stand-in for the Autodesk.Sequences library, which no package registry serves: the immutable
// array IArray<T> and the ImmutableArray operations that ViperEngine and its tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Autodesk.Sequences
{
    /// <summary>
    /// An immutable indexable sequence.
    /// </summary>
    public interface IArray<T> : IEnumerable<T>
    {
        int Count { get; }

        T this[int n] { get; }
    }

    public static class ImmutableArray
    {
        private sealed class ArrayOf<T> : IArray<T>
        {
            private readonly T[] _items;

            public ArrayOf(T[] items) { _items = items; }

            public int Count => _items.Length;

            public T this[int n] => _items[n];

            public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        }

        private static class Adder<T>
        {
            public static readonly Func<T, T, T> Add = MakeAdd();

            private static Func<T, T, T> MakeAdd()
            {
                var x = Expression.Parameter(typeof(T));
                var y = Expression.Parameter(typeof(T));
                return Expression.Lambda<Func<T, T, T>>(Expression.Add(x, y), x, y).Compile();
            }
        }

        public static IArray<T> Create<T>(params T[] xs) => new ArrayOf<T>((T[])xs.Clone());

        public static IArray<T> ToIArray<T>(this IEnumerable<T> xs) => new ArrayOf<T>(xs.ToArray());

        public static IArray<T> Nil<T>() => Create<T>();

        public static IArray<int> Range(int n) => Range(0, n);

        public static IArray<int> Range(int start, int count) => Enumerable.Range(start, count).ToIArray();

        /// <summary>
        /// n values from 'from' to 'to', both ends included.
        /// </summary>
        public static IArray<float> RangeInclusiveFloat(int n, float from, float to) =>
            Range(n).Select(i => from + (to - from) * i / Math.Max(1, n - 1));

        /// <summary>
        /// n values from 'from' up to, but not including, 'to'.
        /// </summary>
        public static IArray<float> RangeExclusiveFloat(int n, float from, float to) =>
            Range(n).Select(i => from + (to - from) * i / n);

        public static IArray<T> Repeat<T>(T x, int n) => Enumerable.Repeat(x, n).ToIArray();

        public static IArray<T> Generate<T>(T first, Func<T, bool> condition, Func<T, T> next)
        {
            var xs = new List<T>();
            for (var x = first; condition(x); x = next(x))
                xs.Add(x);
            return xs.ToIArray();
        }

        public static IArray<T> Generate<T>(T first, int count, Func<T, T> next)
        {
            var xs = new List<T>();
            for (var x = first; xs.Count < count; x = next(x))
                xs.Add(x);
            return xs.ToIArray();
        }

        public static IArray<int> Indices<T>(IArray<T> xs) => Range(xs.Count);

        public static IArray<T> Take<T>(IArray<T> xs, int n) => Enumerable.Take(xs, n).ToIArray();

        public static IArray<T> Skip<T>(IArray<T> xs, int n) => Enumerable.Skip(xs, n).ToIArray();

        public static IArray<T> Slice<T>(IArray<T> xs, int i, int n) => Enumerable.Take(Enumerable.Skip(xs, i), n).ToIArray();

        /// <summary>
        /// The elements at from, from + stride, from + 2 * stride, ...
        /// </summary>
        public static IArray<T> Stride<T>(IArray<T> xs, int from, int stride) =>
            Enumerable.Range(0, xs.Count).Where(i => i >= from && (i - from) % stride == 0).Select(i => xs[i]).ToIArray();

        public static IArray<T> Flatten<T>(this IArray<IArray<T>> xss) => xss.SelectMany(xs => xs).ToIArray();

        public static IArray<T> Concat<T>(IArray<T> xs, IArray<T> ys) => Enumerable.Concat(xs, ys).ToIArray();

        /// <summary>
        /// Inserts x before the index 'before'; an index equal to Count appends.
        /// </summary>
        public static IArray<T> Insert<T>(this IArray<T> xs, T x, int before)
        {
            var list = xs.ToList();
            list.Insert(before, x);
            return list.ToIArray();
        }

        public static IArray<T> Partial_Sums<T>(this IArray<T> xs)
        {
            var sums = new T[xs.Count];
            for (var i = 0; i < sums.Length; i++)
                sums[i] = i == 0 ? xs[0] : Adder<T>.Add(sums[i - 1], xs[i]);
            return new ArrayOf<T>(sums);
        }

        /// <summary>
        /// Every run of n consecutive elements; a size below 1 or above Count gives the whole
        /// array as the one window.
        /// </summary>
        public static IArray<IArray<T>> Sliding_Window<T>(IArray<T> xs, int n)
        {
            if (n < 1 || n > xs.Count)
                return Create(xs);
            return Range(xs.Count - n + 1).Select(i => Slice(xs, i, n));
        }

        public static bool IsEmpty<T>(IArray<T> xs) => xs.Count == 0;

        public static T FirstOrDefault<T>(IArray<T> xs) => xs.Count == 0 ? default(T) : xs[0];

        public static T LastOrDefault<T>(IArray<T> xs) => xs.Count == 0 ? default(T) : xs[xs.Count - 1];

        public static List<T> ToList<T>(this IArray<T> xs) => new List<T>(xs);

        public static IArray<U> Select<T, U>(this IArray<T> xs, Func<T, U> f) => Enumerable.Select(xs, f).ToIArray();

        public static IArray<U> ParallelSelect<T, U>(this IArray<T> xs, Func<T, U> f) => xs.AsParallel().AsOrdered().Select(f).ToIArray();

        public static IArray<V> Zip<T, U, V>(this IArray<T> xs, IArray<U> ys, Func<T, U, V> f) => Enumerable.Zip(xs, ys, f).ToIArray();

        public static IArray<W> Zip<T, U, V, W>(this IArray<T> xs, IArray<U> ys, IArray<V> zs, Func<T, U, V, W> f) =>
            Range(Math.Min(xs.Count, Math.Min(ys.Count, zs.Count))).Select(i => f(xs[i], ys[i], zs[i]));

        public static IArray<V> ParallelZip<T, U, V>(this IArray<T> xs, IArray<U> ys, Func<T, U, V> f) =>
            Range(Math.Min(xs.Count, ys.Count)).ParallelSelect(i => f(xs[i], ys[i]));

        public static IArray<T> Where<T>(this IArray<T> xs, Func<T, bool> predicate) => Enumerable.Where(xs, predicate).ToIArray();

        public static IArray<T> OrderBy<T>(this IArray<T> xs) => Enumerable.OrderBy(xs, x => x).ToIArray();

        public static IArray<T> OrderBy<T>(this IArray<T> xs, Func<T, T, int> compare) =>
            Enumerable.OrderBy(xs, x => x, Comparer<T>.Create((a, b) => compare(a, b))).ToIArray();

        /// <summary>
        /// The groups by key, keys in the order they are first seen.
        /// </summary>
        public static Dictionary<U, IArray<T>> GroupBy<T, U>(this IArray<T> xs, Func<T, U> keyFn) =>
            Enumerable.GroupBy(xs, keyFn).ToDictionary(g => g.Key, g => g.ToIArray());

        public static IArray<T> Reverse<T>(this IArray<T> xs) => Enumerable.Reverse(xs).ToIArray();

        public static int IndexOf<T>(this IArray<T> xs, Func<T, bool> predicate)
        {
            for (var i = 0; i < xs.Count; i++)
                if (predicate(xs[i]))
                    return i;
            return -1;
        }

        public static void ForEach<T>(this IArray<T> xs, Action<T> action)
        {
            foreach (var x in xs)
                action(x);
        }

        public static bool IsTypeIArray(this Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IArray<>);

        /// <summary>
        /// The element type of an IArray type, or null for any other type.
        /// </summary>
        public static Type GetIArrayType(this Type t) => t.IsTypeIArray() ? t.GetGenericArguments()[0] : null;

        public static bool CompareIArray<T>(IEnumerable<T> expected, IArray<T> actual) => AreSequenceEqual(expected, actual);

        public static bool CompareIArray<T>(IArray<IArray<T>> expected, IArray<IArray<T>> actual) =>
            expected.Count == actual.Count && Enumerable.Range(0, expected.Count).All(i => CompareIArray(expected[i], actual[i]));

        public static bool AreSequenceEqual<T>(IEnumerable<T> xs, IEnumerable<T> ys) => Enumerable.SequenceEqual(xs, ys);

        public static IEnumerable<T> ToEnumerable<T>(IArray<T> xs) => xs;

        public static bool IsSorted<T>(IArray<T> xs) => Enumerable.Range(1, Math.Max(0, xs.Count - 1)).All(i => Comparer<T>.Default.Compare(xs[i - 1], xs[i]) <= 0);

        public static float Average(IArray<int> xs) => (float)Enumerable.Average(xs);

        public static int Count<T>(IArray<T> xs, Func<T, bool> predicate) => Enumerable.Count(xs, predicate);
    }
}
