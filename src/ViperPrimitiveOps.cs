using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ViperEngine.Resources;
using ViperEngine.Util;

using Autodesk.Sequences;

namespace ViperEngine
{
    /// <summary>
    /// This code represents part of a hand-crafted standard library for VIPER.
    /// This class corresponds to a (mostly) 1-1 mapping from legal VIPER primitives to
    /// now-callable code in C#.
    /// Some public operations in this class are not VIPER primitives, but either
    /// (1) code to support those VIPER primitives or (2) code to support general
    /// infrastructural needs of the simulation Engine.
    /// </summary>
    public class ViperPrimitiveOps
    {
        /// <summary>
        /// Simple constant values, returned as integers or floating-point values.
        /// </summary>
        public class ConstantOps
        {
            public static bool True() { return true; }
            public static bool False() { return false; }
            public static int Zero() { return 0; }
            public static int One() { return 1; }
            public static int Two() { return 2; }
            public static int Ten() { return 10; }
            public static int NegativeOne() { return -1; }
            public static int OneEighty() { return 180; }
            public static int ThreeSixty() { return 360; }
            public static int Ninety() { return 90; }
            public static float FloatThreeSixty() { return 360f; }
            public static float FloatOneEighty() { return 180f; }
            public static float FloatNinety() { return 90f; }
            public static float FloatZero() { return 0.0f; }
            public static float FloatOne() { return 1.0f; }
            public static int MaximumInt() { return int.MaxValue; }
            public static int MinimumInt() { return int.MinValue; }
            public static float MaximumFloat() { return float.MaxValue; }
            /// <summary>
            /// float.MinValue is the most negative finite float, not the smallest positive one.
            /// </summary>
            public static float MinimumFloat() { return float.MinValue; }
            public static float NaN() { return float.NaN; }
            public static float Pi() { return (float)Math.PI; }
            public static float TwoPi() { return (float)(2.0 * Math.PI); }
            public static float HalfPi() { return (float)(0.5 * Math.PI); }
            public static float E() { return (float)Math.E; }
            /// <summary>
            /// float.Epsilon is the smallest positive denormal float, not the gap between 1.0 and
            /// the next float.
            /// </summary>
            public static float Epsilon() { return float.Epsilon; }
            public static float Infinity() { return float.PositiveInfinity; }
            public static float NegativeInfinity() { return float.NegativeInfinity; }
        }

        /// <summary>
        /// Collected primitives that deal with Math operations and range determination.
        /// </summary>
        public class MathOps
        {
            public static float Abs(float x)                { return Math.Abs(x); }
            /// <summary>
            /// Math.Abs(int.MinValue) throws OverflowException, because the positive value does not
            /// fit in an int.
            /// </summary>
            public static int Abs_Integer(int x)            { return Math.Abs(x); }
            public static float Acos(float x)               { return (float)Math.Acos(x); }
            public static float Asin(float x)               { return (float)Math.Asin(x); }
            public static float Atan(float x)               { return (float)Math.Atan(x); }
            public static float Atan2(float y, float x)     { return (float)Math.Atan2(y, x); }
            /// <summary>
            /// The cast to int is unchecked, so a NaN or out-of-range float gives an unspecified
            /// value instead of throwing.
            /// </summary>
            public static int Ceiling(float x)              { return (int)Math.Ceiling(x); }
            public static float CeilingAsFloat(float x)     { return (float)Math.Ceiling(x); }
            public static float Cos(float x)                { return (float)Math.Cos(x); }
            public static float Cosh(float x)               { return (float)Math.Cosh(x); }
            public static float Exp(float x)                { return (float)Math.Exp(x); }
            public static int Floor(float x)                { return (int)Math.Floor(x); }
            public static float FloorAsFloat(float x)       { return (float)Math.Floor(x); }
            public static float LogN(float x)               { return (float)Math.Log(x); }
            public static float Log(float x, float b)       { return (float)Math.Log(x, b); }
            public static float Log10(float x)              { return (float)Math.Log10(x); }
            public static float Pow(float x, float power)   { return (float)Math.Pow(x, power); }
            /// <summary>
            /// Math.Round rounds halves to even by default, so 2.5 gives 2 and -2.5 gives -2. The
            /// cast to int is unchecked, so results outside the int range give an unspecified
            /// value.
            /// </summary>
            public static int Round(float x)                { return (int)Math.Round(x); }
            public static float RoundAsFloat(float x)       { return (float)Math.Round(x); }
            public static int Sign(float x)                 { return Math.Sign(x); }
            public static float Sin(float x)                { return (float)Math.Sin(x); }
            public static float Sinh(float x)               { return (float)Math.Sinh(x); }
            public static float Sqrt(float x)               { return (float)Math.Sqrt(x); }
            public static float Tan(float x)                { return (float)Math.Tan(x); }
            public static float Tanh(float x)               { return (float)Math.Tanh(x); }
            public static int Truncate(float x)             { return (int)Math.Truncate(x); }
            public static float TruncateAsFloat(float x)    { return (float)Math.Truncate(x); }
            public static bool Not(bool val) { return !val; }
            /// <summary>
            /// The cast throws InvalidCastException if T does not implement IComparable, and a null
            /// a throws NullReferenceException.
            /// </summary>
            public static int Compare<T>(T a, T b)          { return ((IComparable)a).CompareTo(b); }
            /// <summary>
            /// Negating int.MinValue overflows and gives int.MinValue back in an unchecked context.
            /// </summary>
            public static int Negative(int x)               { return -(x); }
            public static float NegativeFloat(float x)      { return -(x); }
            public static bool Is_NaN(float value) { return float.IsNaN(value); }
        }

        /// <summary>
        /// In this class, the Viper primitive argument types for sequence or array
        /// are always IArray, from the Autodesk.Sequences library.
        /// Methods in this class assume explicit typing of elements and the
        /// .NET equivalent strong typing.
        /// </summary>
        public class ArrayOps
        {
            /// <summary>
            /// Maps a given function over the sequence, resulting in a new sequence.
            /// </summary>
            [NotMappable]
            public static IArray<U> Map<T, U>(IArray<T> xs, Func<T, U> fxn)
            {
                return xs.Select(fxn);
            }

            [NotMappable]
            public static IArray<U> ParallelMap<T, U>(IArray<T> xs, Func<T, U> fxn)
            {
                return xs.ParallelSelect(fxn);
            }

            /// <summary>
            /// Combines two sequences element-wise by the provided function.  Order of elements matters.
            /// </summary>
            [NotMappable]
            public static IArray<V> Combine<T, U, V>(IArray<T> xs, IArray<U> ys, Func<T, U, V> fxn)
            {
                return xs.Zip(ys, fxn);
            }

            [NotMappable]
            public static IArray<V> ParallelCombine<T, U, V>(IArray<T> xs, IArray<U> ys, Func<T, U, V> fxn)
            {
                return xs.ParallelZip(ys, fxn);
            }

            [NotMappable]
            public static IArray<W> Combine3<T, U, V, W>(IArray<T> xs, IArray<U> ys, IArray<V> zs, Func<T, U, V, W> fxn)
            {
                return xs.Zip(ys, zs, fxn);
            }

            /// <summary>
            /// Returns a sequence of consecutive integer values [0, n).
            /// </summary>
            public static IArray<int> Range(int n)
            {
                return ImmutableArray.Range(n);
            }

            /// <summary>
            /// Returns a sequence of consecutive inclusive floating-point values [0.0, 1.0] that partitions
            /// the floating-point range into n chunks.  Unlike integral version, only single-argument form exists.
            /// </summary>
            public static IArray<float> RangeInclusiveFloat(int n)
            {
                return ImmutableArray.RangeInclusiveFloat(n, 0.0f, 1.0f);
            }

            /// <summary>
            /// Returns a sequence of consecutive exclusive floating-point values [0.0, 1.0) that partitions
            /// the floating-point range into n chunks.  Unlike integral version, only single-argument form exists.
            /// </summary>
            public static IArray<float> RangeExclusiveFloat(int n)
            {
                return ImmutableArray.RangeExclusiveFloat(n, 0.0f, 1.0f);
            }
            /// <summary>
            /// Returns a filtered copy of the provided sequence that removes elements that do not satisfy
            /// the predicate function.
            /// </summary>
            [NotMappable]
            public static IArray<T> Filter<T>(IArray<T> xs, Func<T, bool> fxn)
            {
                return xs.Where(fxn);
            }

            /// <summary>
            /// Returns an accumulated value over a sequence from left-to-right by the provided function.
            /// </summary>
            [NotMappable]
            public static U Aggregate<T, U>(IArray<T> xs, U init, Func<U, T, U> fxn)
            {
                return xs.Aggregate(init, fxn);
            }

            /// <summary>
            /// Returns the number of elements in the provided sequence.
            /// </summary>
            public static int Count<T>(IArray<T> xs)
            {
                return xs.Count;
            }

            /// <summary>
            /// Returns the n:th element of the provided sequence [0, n).
            /// </summary>
            public static T At<T>(IArray<T> xs, int n)
            {
                return xs[n];
            }

            /// <summary>
            /// Returns a sequence progressively determined by start, termination condition, and generation function (next).
            /// The caller must ensure a finite sequence is generated or else the program will not terminate as expected.
            /// </summary>
            [NotMappable]
            public static IArray<T> Generate<T>(T first, Func<T, bool> condition, Func<T, T> next)
            {
                return ImmutableArray.Generate(first, condition, next);
            }

            /// <summary>
            /// Returns a sequence progressively determined by start, termination condition (index reaches count) and generation function (next).
            /// </summary>
            [NotMappable]
            public static IArray<T> GenerateN<T>(T first, int count, Func<T, T> next)
            {
                return ImmutableArray.Generate(first, count, next);
            }

            /// <summary>
            /// Returns a sequence that contains the indices [0, count) of the provided sequence.
            /// </summary>
            public static IArray<int> Indices<T>(IArray<T> xs)
            {
                return ImmutableArray.Indices(xs);
            }

            /// <summary>
            /// Returns a sequence that contains the first n elements of the provided sequence.
            /// </summary>
            public static IArray<T> Take<T>(IArray<T> xs, int n)
            {
                return ImmutableArray.Take(xs, n);
            }

            /// <summary>
            /// Returns a sequence that contains elements of the provided sequence, removing the first n elements.
            /// </summary>
            public static IArray<T> Skip<T>(IArray<T> xs, int n)
            {
                return ImmutableArray.Skip(xs, n);
            }

            /// <summary>
            /// Returns a sequence that contains n elements of the provided sequence starting from i:th element.
            /// Generalization of the Take and Skip combined.
            /// </summary>
            public static IArray<T> Slice<T>(IArray<T> xs, int i, int n)
            {
                return ImmutableArray.Slice(xs, i, n);
            }

            /// <summary>
            /// Returns the sequence that starts with the provided index (from) and subsequent elements are accessed
            /// modulo the provided stride, e.g for sequence [0, .., 20], Stride([0, .., 20], 0, 5) -> [0, 5, 10, 15].
            /// </summary>
            public static IArray<T> Stride<T>(IArray<T> xs, int from, int stride)
            {
                return ImmutableArray.Stride(xs, from, stride);
            }

            /// <summary>
            /// Returns a single sequence that concatenates the provided sequence of sequences.
            /// </summary>
            public static IArray<T> Flatten<T>(IArray<IArray<T>> xss)
            {
                return ImmutableArray.Flatten(xss);
            }

            /// <summary>
            /// Returns a single sequence that concatenates two sequences.
            /// </summary>
            public static IArray<T> Concatenate<T>(IArray<T> xs, IArray<T> ys)
            {
                return ImmutableArray.Concat(xs, ys);
            }

            /// <summary>
            /// Return v as sequence.
            /// </summary>
            [NotMappable]
            public static IArray<T> Unit<T>(T x)
            {
                return ImmutableArray.Create(x);
            }

            /// <summary>
            /// Return repeated value for count times.
            /// </summary>
            [NotMappable]
            public static IArray<T> ArrayOf<T>(T x, int n)
            {
                return ImmutableArray.Repeat(x, n);
            }

            /// <summary>
            /// Creates an IArray of size n filled with values created by calling f
            /// </summary>
            public static IArray<T> ArrayOfFunction<T>(Func<T> f, int n)
            {
                // f is called once per element, so a function with side effects or random values
                // gives n separate results rather than one repeated value.
                return ImmutableArray.Range(n).Select(x => f());
            }

            /// <summary>
            /// Returns a copy of a sequence with added value at a provided index.
            /// </summary>
            [NotMappable]
            public static IArray<T> Insert<T>(IArray<T> array, T x, int before)
            {
                return ImmutableArray.Insert(array, x, before);
            }

            /// <summary>
            /// Returns a copy of a sequence with added value at front of the provided sequence.
            /// </summary>
            [NotMappable]
            public static IArray<T> Prepend<T>(IArray<T> array, T x)
            {
                return Insert(array, x, 0);
            }

            /// <summary>
            /// Returns a copy of a sequence with added value at the end of the provided sequence.
            /// </summary>
            [NotMappable]
            public static IArray<T> Append<T>(IArray<T> array, T x)
            {
                // Insert at index Count adds the value past the last element, which makes this an
                // append.
                return Insert(array, x, array.Count);
            }

            /// <summary>
            /// Sorts elements in the provided sequence.  Element type must be comparable as in Compare().
            /// </summary>
            public static IArray<T> Sort<T>(IArray<T> array)
            {
                return array.OrderBy();
            }

            /// <summary>
            /// Sorts elements in the provided sequence using the provided comparison function.
            /// </summary>
            public static IArray<T> SortBy<T>(IArray<T> array, Func<T, T, int> compare)
            {
                return array.OrderBy(compare);
            }


            /// <summary>
            /// Orders elements in the provided sequence by comparing the values of the key function.
            /// </summary>
            public static IArray<T> Sort_by_Key<T, U>(IArray<T> array, Func<T, U> keyFn) where U : IComparable
            {
                // The key function is called twice for every comparison, so it should be cheap and
                // give the same result each time it is called.
                return array.OrderBy((a, b) => keyFn(a).CompareTo(keyFn(b)));
            }

            /// <summary>
            /// Groups up elements in the provided sequence by the values of the key function.
            /// </summary>
            public static IArray<Tuple<U, IArray<T>>> Group_by_Key<T, U>(IArray<T> array, Func<T, U> keyFn)
            {
                var lookup = array.GroupBy(keyFn);
                var lst = new List<Tuple<U, IArray<T>>>();
                // The group order in the result follows the order of lookup.Keys.
                foreach (var k in lookup.Keys.ToArray())
                {
                    var grp = lookup[k];
                    lst.Add(new Tuple<U, IArray<T>>(k, grp));
                }

                return lst.ToIArray();
            }

            /// <summary>
            /// Set values in an IArray with new values.
            /// </summary>
            public static IArray<T> SetValues<T>(IArray<T> array, IArray<Tuple<int, T>> items)
            {
                // The input is copied first, so the caller's sequence is never changed.
                var ret = array.ToArray();
                for (var i = 0; i < items.Count; i++)
                {
                    // Indices are not checked here; an index outside [0, Count) throws
                    // IndexOutOfRangeException. If an index repeats, the later tuple wins because
                    // items are applied in order.
                    ret[items[i].Item1] = items[i].Item2;
                }

                return ret.ToIArray();
            }

            /// <summary>
            /// Reverses the provided sequence.
            /// </summary>
            public static IArray<T> Reverse<T>(IArray<T> xs)
            {
                return xs.Reverse();
            }

            /// <summary>
            /// Searches a sequence (linearly) from the beginning for the first element that results in
            /// a true result for a provided predicate, return -1 if not found.
            /// </summary>
            public static int IndexOf<T>(IArray<T> xs, Func<T, bool> predicate)
            {
                return xs.IndexOf(predicate);
            }

            /// <summary>
            /// Matrix transpose of a 2D IArray (rows first) into 2D IArray (cols first).
            /// </summary>
            public static IArray<IArray<T>> TransposeArray<T>(IArray<IArray<T>> array)
            {
                var rows = array.Count;
                // An empty outer array is returned as it is. It cannot carry a column count, so
                // there is nothing to transpose.
                if (array.Count == 0)
                    return array;

                var nbCols = array[0].Count;

                // This checks that the 2D array is rectangular. Otherwise the array[i][j] read
                // below would fail partway through on a short row.
                if (array.Any(x => x.Count != nbCols))
                    throw new ArgumentException("Sub-arrays are not all of the same size");

                var lst = new List<IArray<T>>();
                // Each output row is one input column: for a 2x3 input, output row j holds
                // array[0][j] and array[1][j], giving 3 rows of length 2.
                for (var j = 0; j < nbCols; j++)
                {
                    var row = new T[rows];
                    for (var i = 0; i < rows; i++)
                    {
                        row[i] = array[i][j];
                    }
                    lst.Add(row.ToIArray());
                }

                return lst.ToIArray();
            }

            /// <summary>
            /// Minimum of all integers in the IArray.
            /// </summary>
            public static int IntArrayMinimum(IArray<int> integers)
            {
                return integers.Min();
            }

            /// <summary>
            /// Support for lambda-expression lists in binary-syntax.
            /// </summary>
            public static IArray<T> Array_2<T>(T item1, T item2)
            {
                return ImmutableArray.Create(item1, item2);
            }

            /// <summary>
            /// Support for lambda-expression lists in binary-syntax.
            /// </summary>
            public static IArray<T> Array_3<T>(T item1, T item2, T item3)
            {
                return ImmutableArray.Create(item1, item2, item3);
            }

            /// <summary>
            /// Support for lambda-expression lists in binary-syntax.
            /// </summary>
            public static IArray<T> Array_4<T>(T item1, T item2, T item3, T item4)
            {
                return ImmutableArray.Create(item1, item2, item3, item4);
            }

            /// <summary>
            /// Generates the partial summations of the provided values, e.g.
            /// Partial_Sums([3, 4, -2, 5]) -> [3, 7, 5, 10].
            /// </summary>
            public static IArray<T> Partial_Sums<T>(IArray<T> array)
            {
                return ImmutableArray.Partial_Sums(array);
            }

            /// <summary>
            /// Form subsequences by "sliding window" on the elements; the size of the window is the second parameter.
            /// </summary>
            public static IArray<IArray<T>> Sliding_Window<T>(IArray<T> array, int n)
            {
                return ImmutableArray.Sliding_Window(array, n);
            }

            /// <summary>
            /// Determines if the sequence is empty.
            /// </summary>
            public static bool Array_Is_Empty<T>(IArray<T> array)
            {
                return ImmutableArray.IsEmpty(array);
            }

            /// <summary>
            /// Returns an empty sequence.  Note that this is a strongly-typed constant value.
            /// An example form would be like Empty_Array(1) to return an empty sequence [].
            /// </summary>
            public static IArray<T> Empty_Array<T>(T value)
            {
                // The value argument is ignored. It exists only so the script compiler can infer
                // T, e.g. Empty_Array(1) gives an empty int sequence.
                return ImmutableArray.Create(new T[] { });
            }

            /// <summary>
            /// Returns the first element in the provided sequence or the default value of the type, e.g.
            /// First_or_Default([]) -> 0.
            /// </summary>
            public static T First_or_Default<T>(IArray<T> array)
            {
                // On an empty array this gives the type's default value, e.g. 0 for int and null
                // for references.
                return (T)ImmutableArray.FirstOrDefault(array);
            }

            /// <summary>
            /// Returns the last element in the provided sequence or the default value of the type, e.g.
            /// Last_or_Default([]) -> 0.
            /// </summary>
            public static T Last_or_Default<T>(IArray<T> array)
            {
                return (T)ImmutableArray.LastOrDefault(array);
            }

            /// <summary>
            /// Support for lambda-expression in the binary syntax for an array variable without values.
            /// </summary>
            public static T Array_Default<T>(IArray<T> array)
            {
                // The array argument is ignored. It only fixes T, so the result is always
                // default(T), such as 0 or null.
                return default(T);
            }

            /// <summary>
            /// Matches items in the list by the closest distance function.
            /// </summary>
            public static IArray<U> Match_Items_by_Distance<T, U>(IArray<T> array1, IArray<U> array2, Func<T, U, float> distanceFn)
            {
                var lstItemsFrom2 = ImmutableArray.ToList(array2);
                var bestMatch = new List<U>(array2.Count);
                for (var i = 0; i < array1.Count; i++)
                {
                    var item1 = array1[i];
                    // Once array2 runs out, the rest of array1 is left unmatched. The result can
                    // then be shorter than array1.
                    if (lstItemsFrom2.Count == 0)
                        break; // no more items to check.
                    var distances = new List<float>(lstItemsFrom2.Count);
                    // map over entire list
                    distances.AddRange(lstItemsFrom2.Select(a => distanceFn(item1, a)));
                    // quick linear search for minimum index.
                    var indexOfMin = -1;
                    // A distance equal to float.MaxValue, or NaN, never passes the strict
                    // less-than test. If every distance is like that, indexOfMin stays -1 and this
                    // item adds no match.
                    var minSoFar = float.MaxValue;
                    for (var j = 0; j < distances.Count; j++)
                    {
                        var d = distances[j];
                        // The strict comparison keeps the earliest index on ties. For distances
                        // [2, 1, 1], index 1 is chosen.
                        if (d < minSoFar)
                        {
                            indexOfMin = j;
                            minSoFar = d;
                        }
                    }
                    if (indexOfMin >= 0 && indexOfMin < lstItemsFrom2.Count)
                    {
                        bestMatch.Add(lstItemsFrom2[indexOfMin]);
                        // Each matched item is removed, so no element of array2 is matched twice.
                        // The result holds at most min(array1.Count, array2.Count) items, in
                        // array1 order.
                        lstItemsFrom2.RemoveAt(indexOfMin);
                    }
                }

                return bestMatch.ToIArray();
            }

            /// <summary>
            /// Matches items in two lists.  Returned matched (rearranged).
            /// </summary>
            public static IArray<U> Match_Items_by_Index<T, U>(IArray<T> array1, IArray<U> array2, Func<IArray<U>, T, int> indexFn)
            {
                var lstItemsFrom2 = ImmutableArray.ToList(array2);
                var bestMatch = new List<U>(array2.Count);
                foreach (var item1 in ImmutableArray.ToList(array1))
                {
                    // A new IArray of the remaining items is built for every element of array1, so
                    // this costs O(n) per call. The index is relative to what remains, not to the
                    // original array2.
                    var indexOfMin = indexFn(lstItemsFrom2.ToIArray(), item1);
                    // Ignore indices outside the remaining items.
                    if (indexOfMin >= 0 && indexOfMin < lstItemsFrom2.Count)
                    {
                        bestMatch.Add(lstItemsFrom2[indexOfMin]);
                        lstItemsFrom2.RemoveAt(indexOfMin);
                    }
                }

                return bestMatch.ToIArray();
            }

            /// <summary>
            /// Cycles an index around the desired count.  Negative numbers wrap around from the end,
            /// e.g. cycle(-1, 5) -> 4, cycle(-2, 10) -> 8.
            /// </summary>
            public static int Cycle_Index(int index, int count)
            {
                // In C#, % keeps the sign of the dividend, so a negative index gives a remainder
                // in (-count, 0]. Adding count once maps it into [0, count), e.g. -7 % 5 = -2, and
                // -2 + 5 = 3. A count of zero throws DivideByZeroException.
                var ret = index % count;
                return ret >= 0 ? ret : ret + count;
            }
        }

        /// <summary>
        /// C# implementation of tuple operations.
        /// The definitions only operate over pairs (2-tuples) and triples (3-tuples).
        /// </summary>
        public class TupleOps
        {
            [NotMappable]
            public static Tuple<T0, T1> Pair<T0, T1>(T0 x0, T1 x1)
            {
                return Tuple.Create(x0, x1);
            }

            [NotMappable]
            public static Tuple<T0, T1, T2> Triple<T0, T1, T2>(T0 x0, T1 x1, T2 x2)
            {
                return Tuple.Create(x0, x1, x2);
            }

            public static T0 PairItem1<T0, T1>(Tuple<T0, T1> x)
            {
                return x.Item1;
            }

            public static T1 PairItem2<T0, T1>(Tuple<T0, T1> x)
            {
                return x.Item2;
            }

            public static T0 TripleItem1<T0, T1, T2>(Tuple<T0, T1, T2> x)
            {
                return x.Item1;
            }

            public static T1 TripleItem2<T0, T1, T2>(Tuple<T0, T1, T2> x)
            {
                return x.Item2;
            }

            public static T2 TripleItem3<T0, T1, T2>(Tuple<T0, T1, T2> x)
            {
                return x.Item3;
            }
        }

        /// <summary>
        /// C# implementation of string operations.
        /// </summary>
        public class StringOps
        {
            public static int StringLength(string s)
            {
                return s.Length;
            }

            public static IArray<int> ToChars(string s)
            {
                // Characters are UTF-16 code units, so a character outside the BMP becomes two
                // values, a surrogate pair.
                return s.ToCharArray().ToIArray().Select(c => (int)c);
            }

            public static string ReplaceString(string s, string from, string to)
            {
                return s.Replace(from, to);
            }

            public static string FromChars(IArray<int> chars)
            {
                // The cast to char keeps only the low 16 bits of each int.
                return new string(chars.Select(c => (char)c).ToArray());
            }

            /// <summary>
            /// Converts all characters to lower case
            /// </summary>
            /// <param name="s">string to convert</param>
            /// <returns>lower case string</returns>
            public static string ToLower(string s)
            {
                // ToLower uses the current culture, so results can vary between machines, for
                // example with Turkish casing rules.
                return s.ToLower();
            }

            /// <summary>
            /// Converts all characters to upper case
            /// </summary>
            /// <param name="s">string to convert</param>
            /// <returns>upper case string</returns>
            public static string ToUpper(string s)
            {
                return s.ToUpper();
            }

            public static int IndexOfString(string s, string sub)
            {
                // This uses a culture-sensitive comparison and returns -1 when sub is not found.
                // An empty sub gives 0.
                return s.IndexOf(sub);
            }

            /// <summary>
            /// Returns a substring starting from the character position from with count amounts of charcters
            /// </summary>
            /// <param name="s">string to extract from</param>
            /// <param name="from">starting character index</param>
            /// <param name="count">number of characters</param>
            /// <returns>string containing substring</returns>
            public static string Substring(string s, int from, int count)
            {
                return s.Substring(from, count);
            }

            /// <summary>
            /// Removes white space from beginning and end of a string
            /// </summary>
            /// <param name="s">string to trim</param>
            /// <returns>trimmed string</returns>
            public static string Trim(string s)
            {
                return s.Trim();
            }

            /// <summary>
            /// Converts a string of digits into an integer.
            /// </summary>
            /// <param name="s">string to convert</param>
            /// <returns>integer equivalent</returns>
            public static int ParseInt(string s)
            {
                // int.Parse uses the current culture, unlike ParseFloat, which is culture
                // invariant. Invalid text throws FormatException.
                return int.Parse(s);
            }

            /// <summary>
            /// Converts a string of digits into a float, including if they should be negative, a decimal point, etc
            /// </summary>
            /// <param name="s">string to convert</param>
            /// <returns>float equivalent</returns>
            public static float ParseFloat(string s)
            {
                // The invariant culture makes '.' the decimal separator on every machine, so "1.5"
                // never parses as 15.
                return float.Parse(s, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Converts a string of characters which represent "true" and "false" into their corresponding Boolean
            /// </summary>
            /// <param name="s">string to convert</param>
            /// <returns>Boolean equivalent</returns>
            public static bool ParseBoolean(string s)
            {
                return bool.Parse(s);
            }

            /// <summary>
            /// Same functionality as ParseInt but doesn't throw a critical exception on bad input. 
            /// Instead, catches and just returns the provided default.
            /// </summary>
            /// <param name="s">string to convert</param>
            /// <param name="default">default value to return if string conversion fails</param>
            /// <returns>integer equivalent</returns>
            /// <remarks>
            /// IMPORTANT: Use this version in order to prevent unwanted crashes!
            /// However, still use exception/fatal crash in the case you really need the exception!
            /// </remarks>
            public static int TryParseInt(string s, int @default)
            {
                // Parsing uses the current culture, and a null string also gives the default.
                return int.TryParse(s, out var i) ? i : @default;
            }

            /// <summary>
            /// Same functionality as ParseFloat but doesn't throw a critical exception on bad input.
            /// Instead, catches and just returns the provided default.
            /// </summary>
            /// <param name="s">string to convert</param>
            /// <param name="default">default value to return if string conversion fails</param>
            /// <returns>float equivalent</returns>
            /// <remarks>
            /// IMPORTANT: Use this version in order to prevent unwanted crashes!
            /// However, still use exception/fatal crash in the case you really need the exception!
            /// </remarks>
            public static float TryParseFloat(string s, float @default)
            {
                // NumberStyles.Float allows a sign, a decimal point, exponents and surrounding
                // whitespace, but no thousands separators.
                return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : @default;
            }

            /// <summary>
            /// Same functionality as ParseBoolean but doesn't throw a critical exception on bad input.
            /// Instead, catches and just returns the provided default.
            /// </summary>
            /// <param name="s">string to convert</param>
            /// <param name="default">default value to return if string conversion fails</param>
            /// <returns>boolean equivalent</returns>
            /// <remarks>
            /// IMPORTANT: Use this version in order to prevent unwanted crashes!
            /// However, still use exception/fatal crash in the case you really need the exception!
            /// </remarks>
            public static bool TryParseBoolean(string s, bool @default)
            {
                return bool.TryParse(s, out var b) ? b : @default;
            }
            /// <summary>
            /// Constructs a regular expression matcher from a given pattern string. It can be useful to construct
            /// it separately, e.g. using Map over an IArray.
            /// </summary>
            /// <param name="input">string to create the regular expression from</param>
            /// <returns>regular expression</returns>
            public static Regex Regex(string input)
            {
                // The pattern is compiled each time this is called, which is why the matcher can
                // be built once and reused across a Map.
                return new Regex(input);
            }

            /// <summary>
            /// Splits a given input string by a set of delimiters.
            /// </summary>
            public static IArray<string> Split(string delims, string s)
            {
                // Each character of delims is a separate separator. Adjacent separators give empty
                // strings in the result.
                return s.Split(delims.ToCharArray()).ToIArray();
            }

            /// <summary>
            /// Splits a given input string by a regular expression.
            /// </summary>
            public static IArray<string> RegexSplit(string input, Regex regex)
            {
                return regex.Split(input).ToIArray();
            }

            /// <summary>
            /// Returns whether the provided regular expression matches the input string.
            /// </summary>
            public static bool RegexMatch(string input, Regex regex)
            {
                return regex.Match(input).Success;
            }

            /// <summary>
            /// Returns all matches of a regular expression in an input string.
            /// </summary>
            public static IArray<string> RegexMatches(string input, Regex regex)
            {
                var lst = new List<string>();
                foreach (Match m in regex.Matches(input))
                {
                    lst.Add(m.Value);
                }

                return lst.ToIArray();
            }

            /// <summary>
            /// Returns the string read from an entire file.
            /// </summary>
            public static string ReadAllText(string filename)
            {
                return File.ReadAllText(filename);
            }

            /// <summary>
            /// Returns all lines in a given file.
            /// </summary>
            public static IArray<string> ReadAllLines(string filename)
            {
                return File.ReadAllLines(filename).ToIArray();
            }

            /// <summary>
            /// A special-case version of reading all lines in a CSV (Comma Separated Value) format file, possibly identified
            /// by the extension, but example may be console output results.
            /// Separator can be any valid value, e.g. " " or "\t" etc.
            /// </summary>
            public static IArray<IArray<string>> ReadCSVData(string filename, string separator)
            {
                var lst = new List<IArray<string>>();
                // A null or empty filename gives an empty result instead of throwing. Any other
                // missing file still throws.
                if (!string.IsNullOrEmpty(filename))
                {
                    using (var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(filename))
                    {
                        parser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
                        // TextFieldParser handles quoted fields, so a separator inside quotes does
                        // not split the field.
                        parser.SetDelimiters(separator);
                        while (!parser.EndOfData)
                        {
                            // Rows may have different field counts, and blank lines are skipped by
                            // the parser.
                            var fields = parser.ReadFields();
                            lst.Add(fields.ToIArray());
                        }

                        parser.Close();
                    }
                }

                return lst.ToIArray();
            }

            /// <summary>
            /// In VIPER, the string (i.e., .NET String) is not considered a sequence and otherwise comparable
            /// to an array of strings.  However logically a string can be used to concatenate other strings.
            /// </summary>
            public static string ConcatenateStrings(string a, string b)
            {
                return string.Concat(a, b);
            }

            /// <summary>
            /// Converts all scalar types (i.e., PrimitiveTypes) to string, as well as a primitive
            /// string to itself.  VIPER does not implicitly converts values to strings as expected
            /// with e.g. the '+' operator found widely in popular programming languages; this primitive
            /// fills in the missing pieces and forces the user to be explicit with their conversion.
            /// </summary>
            public static string ToString<T>(T x)
            {
                return x.ToString();
            }
        }

        /// <summary>
        /// C# implementation of control flow operations.
        /// These operations are mapped from VIPER.
        /// </summary>
        public class ControlFlowOps
        {
            /// <summary>
            /// Execute the 'onTry' function; if it throws, return the result of 'onCatch' applied to the exception.
            /// </summary>
            [NotMappable]
            public static T TryCatch<T>(Func<T> onTry, Func<Exception, T> onCatch)
            {
                // Every exception thrown by onTry goes to onCatch, including
                // ExitGraphEvaluationException raised by ExitIf.
                try
                {
                    return onTry();
                }
                catch (Exception e)
                {
                    return onCatch(e);
                }
            }

            /// <summary>
            /// Execute the body while keeping track of the intermediate value, like foldl.
            /// Condition should check the intermediate value as well.
            /// </summary>
            [NotMappable]
            public static T While<T>(T init, Func<T, bool> condition, Func<T, T> body)
            {
                // The loop tests the condition before each body call, so a condition false at the
                // start returns init unchanged and the body never runs. Nothing here bounds the
                // loop, so the condition must eventually turn false.
                for (; condition(init); init = body(init)) ;
                return init;
            }

            /// <summary>
            /// Execute the body for n times.
            /// Start value is passed to the initial iteration, result of each body is passed to the next iteration and
            /// the iteration index is also provided.
            /// </summary>
            [NotMappable]
            public static T Repeat<T>(T init, int n, Func<T, int, T> body)
            {
                for (var i = 0; i < n; i++)
                    init = body(init, i);
                return init;
            }

            /// <summary>
            /// Execute the 'first' function and ignore the results.  Return the results from executing the 'second' function.
            /// </summary>
            [NotMappable]
            public static U Sequence<T, U>(Func<T> first, Func<U> second)
            {
                // The result of first is thrown away. It runs only for its side effects, and
                // always before second.
                first();
                return second();
            }

            /// <summary>
            /// Execute the 'onTrue' function if the condition is met, else execute 'onFalse' function.
            /// </summary>
            [NotMappable]
            public static T IfThen<T>(bool condition, Func<T> onTrue, Func<T> onFalse)
            {
                // Only the chosen branch is run, which is unlike If, where both arguments are
                // evaluated before the call.
                return !condition ? onFalse() : onTrue();
            }

            /// <summary>
            /// Always executes both arguments eagerly.  Then return the true argument if condition is met,
            /// else return the false argument.
            /// </summary>
            [NotMappable]
            public static T If<T>(bool condition, T @true, T @false)
            {
                // The body always throws. This method exists only so the compiler can resolve the
                // signature; the call is expected to be replaced.
                throw new NotImplementedException("This function is supposed to be implemented by the compiler.");
            }

            /// <summary>
            /// Perform a binary search from initial value.
            /// First, evaluate the condition over initial value - if true, apply final function and return.
            /// Then, evaluate left function which provides a left child, then recurse.
            /// Then, evaluate right function which provides a right child, then recurse.
            /// Accumulate result of both children through the combine function.
            /// </summary>
            [NotMappable]
            public static U BinaryRecursion<T, U>(T init, Func<T, bool> condition, Func<T, U> final, Func<T, T> left, Func<T, T> right,
                        Func<U, U, U> combine)
            {
                if (condition(init))
                    return final(init);

                // The left subtree is fully evaluated before the right one. Recursion depth grows
                // with tree height, so a condition that never becomes true ends in a stack
                // overflow.
                return combine(BinaryRecursion(left(init), condition, final, left, right, combine), BinaryRecursion(right(init), condition, final, left, right, combine));
            }

            /// <summary>
            /// Returns the value unless the condition is met, in which case causes an exception.
            /// </summary>
            [NotMappable]
            public static T ThrowIf<T>(T value, bool condition, string message)
            {
                // A null message falls back to the generic resource text, so the exception always
                // carries a message.
                if (condition) throw new Exception(message ?? Resource.AnErrorHasOccurred);
                return value;
            }

            /// <summary>
            /// Returns the value unless the condition is met, in which case exits the simulation engine.
            /// </summary>
            [NotMappable]
            public static T ExitIf<T>(T value, bool condition)
            {
                if (condition)
                    throw new ExitGraphEvaluationException();
                return value;
            }

            /// <summary>
            /// Performs a breadth-first search on a useful index amount of items starting from the start index.
            /// Maintains the collection of visited nodes so far.
            /// </summary>
            [NotMappable]
            public static IArray<int> BreadthFirstSearch(int startIndex, int numIndices, Func<int, IArray<int>> childIndices,
                Func<int, int, bool> terminationCondition)
            {
                var visited = new HashSet<int>();
                var nodes = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(startIndex);
                while (queue.Count != 0)
                {
                    var nextNode = queue.Dequeue();
                    // HashSet.Add returns false for a node already seen. A node can be queued
                    // twice before it is first dequeued, and this check stops it from being
                    // recorded or expanded a second time.
                    if (!visited.Add(nextNode))
                        continue;
                    nodes.Add(nextNode);
                    // The check runs after the node is recorded, so the node that meets the
                    // condition is the last one in the result. The count passed in includes that
                    // node.
                    if (terminationCondition(visited.Count, nextNode))
                        break;
                    // The numIndices argument is never read. The search is bounded only by
                    // childIndices and the termination condition.
                    foreach (var childNode in childIndices(nextNode).ToList())
                    {
                        // This only trims the queue. A child queued twice before being visited is
                        // still filtered by the visited check on dequeue.
                        if (!visited.Contains(childNode))
                            queue.Enqueue(childNode);
                    }
                }

                return nodes.ToIArray();
            }
        }

        /// <summary>
        /// C# implementation of utility operations.
        /// These operations are mapped from VIPER.
        /// </summary>
        public class UtilityOps
        {
            public static object Null()
            {
                return null;
            }

            [NotMappable]
            public static bool IsNull<T>(T x)
            {
                // For a non-nullable value type T this is always false.
                return x == null;
            }

            [NotMappable]
            public static T Identity<T>(T x)
            {
                return x;
            }

            [NotMappable]
            public static int HashCode<T>(T x)
            {
                // A null x throws NullReferenceException.
                return x.GetHashCode();
            }

            [NotMappable]
            public static T Trace<T>(T x)
            {
                System.Diagnostics.Trace.WriteLine(x);
                return x;
            }

            [NotMappable]
            public static T IgnoreSecond<T, U>(T x, U y)
            {
                return x;
            }

            [NotMappable]
            public static U IgnoreFirst<T, U>(T x, U y)
            {
                return y;
            }
        }

        /// <summary>
        /// C# implementation for caching primitive operations.
        /// These operations are mapped from VIPER.
        /// </summary>
        public class CachingPrimitiveOps
        {
            [NotMappable]
            public static Cache<T> CreateCache<T>(Func<T> initFunc, Func<T, T> updateFunc, int depth)
            {
                // A depth below one would leave the cache with no slot to hold a value.
                if (depth < 1)
                    throw new Exception(Resource.CacheDepthMustBeAtLeastOne);

                return new Cache<T>(initFunc, updateFunc, depth, false);
            }

            [NotMappable]
            public static Cache<T> CreateStaticCache<T>(Func<T> initFunc)
            {
                // A static cache has no update function and a depth of one.
                return new Cache<T>(initFunc, null, 1, true);
            }

            [NotMappable]
            public static Cache<T> ForceUpdateCache<T>(Cache<T> cache)
            {
                cache.ForceUpdateCacheBuffer();
                return cache;
            }

            public static T CachedValue<T>(Cache<T> cache, int depth)
            {
                return cache.GetValue(depth);
            }

            public static bool IsAValueCached<T>(Cache<T> cache, int depth)
            {
                return cache.HasValue(depth);
            }
        }

        /// <summary>
        /// C# implementation of the type casting operations required to support
        /// Viper (nominal) type. This occurs because the Viper primitive
        /// numerical types (e.g. int, float) are mapped to .NET primitives
        /// and so a static "cast" is invalid in this context (e.g., int as System.Int32)
        /// </summary>
        public class ViperPrimitiveTypeCastingOps
        {
            /// <summary>
            /// Convert FLOAT to INT using banker's rounding algorithm.
            /// </summary>
            public static int FloatAsInt(float x)
            {
                // Convert.ToInt32 rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. This
                // differs from the cast in Truncate. Values outside the int range throw
                // OverflowException.
                return System.Convert.ToInt32(x);
            }

            /// <summary>
            /// Convert INT to FLOAT by value-preservation.
            /// </summary>
            public static float IntAsFloat(int x)
            {
                return System.Convert.ToSingle(x);
            }

            /// <summary>
            /// Create int from an integral type, i.e. could be byte, float, char or string.
            /// </summary>
            public static int AsInt<T>(T x)
            {
                return Convert.ToInt32(x);
            }

            /// <summary>
            /// Create float from a floating type, i.e. could be int, byte, char or string.
            /// </summary>
            public static float AsFloat<T>(T x)
            {
                return Convert.ToSingle(x);
            }

            /// <summary>
            /// Create char from a scalar type, i.e. could be int, byte, float or string.
            /// </summary>
            public static char AsChar<T>(T x)
            {
                return Convert.ToChar(x);
            }

            /// <summary>
            /// Create string from a literally any type
            /// </summary>
            public static string AsString<T>(T x)
            {
                return Convert.ToString(x);
            }

            /// <summary>
            /// Create boolean from a scalar type, i.e. could be int, byte, float or string.
            /// </summary>
            public static bool AsBool<T>(T x)
            {
                return Convert.ToBoolean(x);
            }

            /// <summary>
            /// Convert an existing reference type value into a statically-known other type (cast to).
            /// </summary>
            public static U As<T, U, V>(T x, Func<U, V> f)
            {
                // The Func argument is never called; it only fixes U through type inference. The
                // cast goes through object so any T compiles, and a value of another type throws
                // InvalidCastException at run time.
                return (U)(object)x;
            }

            /// <summary>
            /// Create int array from any conformed type.
            /// </summary>
            public static IArray<int> AsIntArray<T>(T x)
            {
                return (IArray<int>)(object)x;
            }

            /// <summary>
            /// Create float array from any conformed type.
            /// </summary>
            public static IArray<float> AsFloatArray<T>(T x)
            {
                return (IArray<float>)(object)x;
            }

            /// <summary>
            /// Create char array from any conformed type.
            /// </summary>
            public static IArray<char> AsCharArray<T>(T x)
            {
                return (IArray<char>)(object)x;
            }

            /// <summary>
            /// Create string array from any conformed type.
            /// </summary>
            public static IArray<string> AsStringArray<T>(T x)
            {
                return (IArray<string>)(object)x;
            }

            /// <summary>
            /// Create boolean array from any conformed type.
            /// </summary>
            public static IArray<bool> AsBoolArray<T>(T x)
            {
                return (IArray<bool>)(object)x;
            }

            /// <summary>
            /// Create Type for static expression of T.
            /// </summary>
            [NotMappable]
            public static Type TypeOfExpression<T>(T x)
            {
                return typeof(T);
            }

            /// <summary>
            /// Create Type at runtime.
            /// </summary>
            [NotMappable]
            public static Type TypeOfValue(object x)
            {
                // A null x throws NullReferenceException.
                return x.GetType();
            }

            /// <summary>
            /// Create Type for any array type.
            /// </summary>
            public static Type TypeOfElement<T>(IArray<T> x)
            {
                return typeof(T);
            }

            /// <summary>
            /// Create default value (i.e. empty constructor) value of a Type.
            /// </summary>
            [NotMappable]
            public static object DefaultValueOfType(Type t)
            {
                // This throws for a type with no public parameterless constructor, and returns
                // null for a Nullable<T> type.
                return Activator.CreateInstance(t);
            }

            /// <summary>
            /// Create default value (i.e. empty constructor) value of array's element Type.
            /// </summary>
            [NotMappable]
            public static T DefaultValueOfElement<T>(IArray<T> xs)
            {
                // A reference type element needs a public parameterless constructor. This is
                // unlike default(T), which would give null.
                return (T)Activator.CreateInstance(typeof(T));
            }
        }

        /// <summary>
        /// Primitive functional operations support lambda-expressions or binding of One/Two/All arguments in a method.
        /// </summary>
        public class ViperPrimitiveFunctionalOps
        {

            [NotMappable]
            public static Func<T> ValueAsFunction<T>(T value)
            {
                // The value is captured once, so every call returns the same instance.
                return () => value;
            }

            [NotMappable]
            public static Func<R> Bind<T, R>(Func<T, R> fxn, T arg)
            {
                // fxn runs again on every call of the returned function. It is not cached.
                return () => fxn(arg);
            }

            [NotMappable]
            public static Func<T1, R> Bind1of2<T0, T1, R>(Func<T0, T1, R> fxn, T0 arg)
            {
                return x => fxn(arg, x);
            }

            [NotMappable]
            public static Func<T0, R> Bind2of2<T0, T1, R>(Func<T0, T1, R> fxn, T1 arg)
            {
                return x => fxn(x, arg);
            }

            public static Func<R> Bind_All_of_2<T0, T1, R>(Func<T0, T1, R> fxn, T0 arg0, T1 arg1)
            {
                return () => fxn(arg0, arg1);
            }

            [NotMappable]
            public static Func<T1, T2, R> Bind1Of3<T0, T1, T2, R>(Func<T0, T1, T2, R> fxn, T0 arg)
            {
                return (x, y) => fxn(arg, x, y);
            }

            [NotMappable]
            public static Func<T0, T2, R> Bind2Of3<T0, T1, T2, R>(Func<T0, T1, T2, R> fxn, T1 arg)
            {
                return (x, y) => fxn(x, arg, y);
            }

            [NotMappable]
            public static Func<T0, T1, R> Bind3Of3<T0, T1, T2, R>(Func<T0, T1, T2, R> fxn, T2 arg)
            {
                return (x, y) => fxn(x, y, arg);
            }

            [NotMappable]
            public static Func<T2, R> Bind1And2Of3<T0, T1, T2, R>(Func<T0, T1, T2, R> fxn, T0 arg0, T1 arg1)
            {
                return x => fxn(arg0, arg1, x);
            }

            [NotMappable]
            public static Func<T1, R> Bind1And3Of3<T0, T1, T2, R>(Func<T0, T1, T2, R> fxn, T0 arg0, T2 arg2)
            {
                return x => fxn(arg0, x, arg2);
            }

            [NotMappable]
            public static Func<T0, R> Bind2And3Of3<T0, T1, T2, R>(Func<T0, T1, T2, R> fxn, T1 arg1, T2 arg2)
            {
                return x => fxn(x, arg1, arg2);
            }

            public static Func<R> Bind_All_of_3<T0, T1, T2, R>(Func<T0, T1, T2, R> fxn, T0 arg0, T1 arg1, T2 arg2)
            {
                return () => fxn(arg0, arg1, arg2);
            }

            [NotMappable]
            public static V Compose<T, U, V>(T init, Func<T, U> first, Func<U, V> second)
            {
                return second(first(init));
            }

            [NotMappable]
            public static R Apply0<R>(Func<R> f)
            {
                return f();
            }

            [NotMappable]
            public static R Apply1<T, R>(Func<T, R> f, T x)
            {
                return f(x);
            }

            [NotMappable]
            public static R Apply2<T0, T1, R>(Func<T0, T1, R> f, T0 x0, T1 x1)
            {
                return f(x0, x1);
            }

            [NotMappable]
            public static R Apply3<T0, T1, T2, R>(Func<T0, T1, T2, R> f, T0 x0, T1 x1, T2 x2)
            {
                return f(x0, x1, x2);
            }

            [NotMappable]
            public static R Apply4<T0, T1, T2, T3, R>(Func<T0, T1, T2, T3, R> f, T0 x0, T1 x1, T2 x2, T3 x3)
            {
                return f(x0, x1, x2, x3);
            }

            [NotMappable]
            public static R Apply5<T0, T1, T2, T3, T4, R>(Func<T0, T1, T2, T3, T4, R> f, T0 x0, T1 x1, T2 x2, T3 x3, T4 x4)
            {
                return f(x0, x1, x2, x3, x4);
            }
        }
    }
}
