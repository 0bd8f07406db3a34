/*
 * NUnit tests for immutable int, float, vector and matrix arrays, each building small inputs with
 * ImmutableArray or ToIArray, calling one ArrayOps operation and checking count and elements.
 * Sliding-window results are compared against two-dimensional expected tables through a shared
 * helper. Generic helpers run the same empty, first, last and default checks over several element
 * types, from bool to Matrix, tuples and nested arrays. Tests share no state, and the random
 * inputs use a fixed seed, so every run sees the same data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;
using NUnit.Framework;
using static ViperEngine.ViperPrimitiveOps;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class ArrayTests
    {
        #region Methods

        /// <summary>
        /// Walks one array variable through a chain of operations, each step replacing it with a
        /// new array and checking count and order.
        /// </summary>
        [Test]
        public void TestBuilding()
        {
            // The asserts show the argument order: the value 10 repeated once, giving [10].
            IArray<int> one = ImmutableArray.Repeat(10, 1);

            Assert.AreEqual(1, one.Count);
            Assert.AreEqual(10, one[0]);

            one = ArrayOps.Append(one, 11);
            Assert.AreEqual(2, one.Count);
            Assert.AreEqual(10, one[0]);
            Assert.AreEqual(11, one[1]);

            one = ArrayOps.Prepend(one, 8);
            Assert.AreEqual(3, one.Count);
            Assert.AreEqual(8, one[0]);
            Assert.AreEqual(10, one[1]);
            Assert.AreEqual(11, one[2]);

            // The asserts show the argument order: value 9 goes to index 1, so [8, 10, 11] becomes
            // [8, 9, 10, 11].
            one = one.Insert(9, 1);
            Assert.AreEqual(4, one.Count);
            Assert.AreEqual(8, one[0]);
            Assert.AreEqual(9, one[1]);
            Assert.AreEqual(10, one[2]);
            Assert.AreEqual(11, one[3]);

            one = ImmutableArray.Create(new[] { 5, 3, 1, 4, 2 });
            Assert.AreEqual(5, one.Count);
            Assert.IsFalse(ImmutableArray.IsSorted(one));

            one = ArrayOps.Sort(one);
            Assert.IsTrue(ImmutableArray.IsSorted(one));

            // A strict greater-than check works here only because the five input values are
            // distinct.
            for (int i = 1; i < one.Count; i++)
                Assert.IsTrue(one[i] > one[i - 1]);

            const int arg1 = 678;
            const int arg2 = 345;
            const int arg3 = 3986;
            const int arg4 = 835;

            one = ArrayOps.Array_2(arg1, arg2);
            Assert.AreEqual(2, one.Count);
            Assert.AreEqual(arg1, one[0]);
            Assert.AreEqual(arg2, one[1]);

            one = ArrayOps.Array_3(arg1, arg2, arg3);
            Assert.AreEqual(3, one.Count);
            Assert.AreEqual(arg1, one[0]);
            Assert.AreEqual(arg2, one[1]);
            Assert.AreEqual(arg3, one[2]);

            one = ArrayOps.Array_4(arg1, arg2, arg3, arg4);
            Assert.AreEqual(4, one.Count);
            Assert.AreEqual(arg1, one[0]);
            Assert.AreEqual(arg2, one[1]);
            Assert.AreEqual(arg3, one[2]);
            Assert.AreEqual(arg4, one[3]);

            one = ImmutableArray.Create(1, 8, 3, 10, 2, 1);
            // Each entry is the running total of the input, e.g. 1, 1+8=9, 9+3=12, 12+10=22,
            // 22+2=24, 24+1=25.
            var expSums = new[] {1, 9, 12, 22, 24, 25};
            IArray<int> actSums = one.Partial_Sums();

            for (int i = 0; i < actSums.Count; i++)
                Assert.AreEqual(expSums[i], actSums[i]);

            // The same totals are checked for floats; small whole numbers add exactly in float, so
            // exact equality is used.
            IArray<float> floats = ImmutableArray.Create(1f, 8f, 3f, 10f, 2f, 1f);
            float[] expFSums = {1, 9, 12, 22, 24, 25};
            IArray<float> actFSums = floats.Partial_Sums();

            for (int i = 0; i < actFSums.Count; i++)
                Assert.AreEqual(expFSums[i], actFSums[i]);

            one = ImmutableArray.Create(0, 1, 2, 3, 4, 5);
            // Row k of each table wN is the window starting at index k; with window size n over
            // six items there are 6-n+1 rows, e.g. size 2 gives 5 rows.
            var w1 = new[,]
                     {
                         {0},
                         {1},
                         {2},
                         {3},
                         {4},
                         {5}
                     };

            var w2 = new[,]
                     {
                         {0, 1},
                         {1, 2},
                         {2, 3},
                         {3, 4},
                         {4, 5}
                     };

            var w3 = new[,]
                     {
                         {0, 1, 2},
                         {1, 2, 3},
                         {2, 3, 4},
                         {3, 4, 5}
                     };

            var w4 = new[,]
                     {
                         {0, 1, 2, 3},
                         {1, 2, 3, 4},
                         {2, 3, 4, 5}
                     };

            var w5 = new[,]
                     {
                         {0, 1, 2, 3, 4},
                         {1, 2, 3, 4, 5}
                     };

            var w6 = new[,]
                     {
                         {0, 1, 2, 3, 4, 5}
                     };

            // Window sizes -1, 0 and 7 are expected to give a single window holding the whole
            // array, the same as size 6, so these tables share w6.
            var w7 = w6;
            var w8 = w6;
            var w9 = w6;

            IArray<IArray<int>> sw1 = ArrayOps.Sliding_Window(one, -1);
            IArray<IArray<int>> sw2 = ArrayOps.Sliding_Window(one, 0);
            IArray<IArray<int>> sw3 = ArrayOps.Sliding_Window(one, 1);
            IArray<IArray<int>> sw4 = ArrayOps.Sliding_Window(one, 2);
            IArray<IArray<int>> sw5 = ArrayOps.Sliding_Window(one, 3);
            IArray<IArray<int>> sw6 = ArrayOps.Sliding_Window(one, 4);
            IArray<IArray<int>> sw7 = ArrayOps.Sliding_Window(one, 5);
            IArray<IArray<int>> sw8 = ArrayOps.Sliding_Window(one, 6);
            IArray<IArray<int>> sw9 = ArrayOps.Sliding_Window(one, 7);

            // Each call pairs a window size with its table: -1, 0 and 7 with the full-array table,
            // and sizes 1 to 6 with w1 to w6.
            assert_sliding_window_is_equal(sw1, w9);
            assert_sliding_window_is_equal(sw2, w7);
            assert_sliding_window_is_equal(sw3, w1);
            assert_sliding_window_is_equal(sw4, w2);
            assert_sliding_window_is_equal(sw5, w3);
            assert_sliding_window_is_equal(sw6, w4);
            assert_sliding_window_is_equal(sw7, w5);
            assert_sliding_window_is_equal(sw8, w6);
            assert_sliding_window_is_equal(sw9, w8);

            one = new List<int>().ToIArray();

            // One row with zero columns, so an empty array may produce either no windows or one
            // empty window and still pass.
            var w0 = new int[1, 0];
            sw1 = ArrayOps.Sliding_Window(one, -1);
            sw2 = ArrayOps.Sliding_Window(one, 0);
            sw3 = ArrayOps.Sliding_Window(one, 1);
            sw4 = ArrayOps.Sliding_Window(one, 2);
            assert_sliding_window_is_equal(sw1, w0);
            assert_sliding_window_is_equal(sw2, w0);
            assert_sliding_window_is_equal(sw3, w0);
            assert_sliding_window_is_equal(sw4, w0);

            one = ImmutableArray.Create(new[] { 0 });

            // A 1x1 int table holds the default 0, which matches the single element of the
            // one-item array for every window size.
            var w00 = new int[1, 1];
            sw1 = ArrayOps.Sliding_Window(one, -1);
            sw2 = ArrayOps.Sliding_Window(one, 0);
            sw3 = ArrayOps.Sliding_Window(one, 1);
            sw4 = ArrayOps.Sliding_Window(one, 2);
            assert_sliding_window_is_equal(sw1, w00);
            assert_sliding_window_is_equal(sw2, w00);
            assert_sliding_window_is_equal(sw3, w00);
            assert_sliding_window_is_equal(sw4, w00);
        }

        /// <summary>
        /// Only the windows and elements present in sw are visited, so a result with fewer windows
        /// than rows in expected still passes, while an extra window or element beyond the table
        /// bounds throws IndexOutOfRangeException.
        /// </summary>
        private void assert_sliding_window_is_equal<T>(IArray<IArray<T>> sw, T[,] expected)
        {
            for (int i = 0; i < sw.Count; i++)
            {
                for (int j = 0; j < sw[i].Count; j++)
                    Assert.AreEqual(sw[i][j], expected[i, j]);
            }
        }

        /// <summary>
        /// Runs the empty-array contract over value types, structs, a tuple and a nested array.
        /// </summary>
        [Test]
        public void TestEmpty_Array()
        {
            ValidateEmpty_Array(false);
            ValidateEmpty_Array(15);
            ValidateEmpty_Array(15f);
            ValidateEmpty_Array(new Vector3(15));
            ValidateEmpty_Array(Matrix.Identity);
            ValidateEmpty_Array(new Tuple<int, Matrix>(1, Matrix.Identity));
            ValidateEmpty_Array(ImmutableArray.Create(1));
        }

        /// <summary>
        /// initValue serves both to build the empty array and to fill a one-element array, so
        /// Array_Default can be compared across an empty and a non-empty array of the same type.
        /// </summary>
        private static void ValidateEmpty_Array<T>(T initValue)
        {
            // Arrange
            IArray<T> empty = ArrayOps.Empty_Array(initValue);

            // Assert initial status
            Assert.AreEqual(0, empty.Count);
            Assert.That(ArrayOps.Array_Is_Empty(empty));

            // Arrange non-empty, and ensure that the default value for it is the same as the empty value per contract
            IArray<T> notEmpty = ImmutableArray.Create(initValue);
            Assert.AreEqual(ArrayOps.Array_Default(empty), ArrayOps.Array_Default(notEmpty));
            Assert.IsFalse(ArrayOps.Array_Is_Empty(notEmpty));
        }

        [Test]
        public void TestFirst_or_Default()
        {
            // Each mapper turns the float sources into a different T, e.g. bools (0 gives true, 15
            // gives false), ints, floats, vectors, nested arrays, matrices and tuples.
            ValidateFirst_Last_Default(v => (int)v % 2 == 0);
            ValidateFirst_Last_Default(v => (int)v);
            ValidateFirst_Last_Default(v => v);
            ValidateFirst_Last_Default(v => new Vector3(v, v, v));
            ValidateFirst_Last_Default(v => ImmutableArray.Create(v));
            ValidateFirst_Last_Default(v =>
            {
                var mat = Matrix.Identity;
                mat.Translation = new Vector3(v, v, v);
                return mat;
            });
            ValidateFirst_Last_Default(v =>
            {
                var mat = Matrix.Identity;
                mat.Translation = new Vector3(v, v, v);
                return new Tuple<float, Matrix>(v, mat);
            });
        }

        /// <summary>
        /// Checks that first, last and default all give default(T) on an empty array, and that on a
        /// filled array first and last match the end elements while default stays default(T).
        /// </summary>
        private static void ValidateFirst_Last_Default<T>(Func<float, T> mapFunc)
        {
            // Source values for the filled array; only the first and last matter for the asserts.
            float[] expectedFirsts = {0f, 15f, 20f, 2002f, 501f, 300101f};
            
            IArray<T> emptyTArr = ImmutableArray.Create<T>();
            T emptyFirstTArr = ArrayOps.First_or_Default(emptyTArr);
            T emptyDefTArr = ArrayOps.Array_Default(emptyTArr);
            T emptyLastTArr = ArrayOps.Last_or_Default(emptyTArr);
            var expFirstTArr = default(T);
            var expDefTArr = default(T);
            var expLastTArr = default(T);

            Assert.AreEqual(expFirstTArr, emptyFirstTArr);
            Assert.AreEqual(expDefTArr, emptyDefTArr);
            Assert.AreEqual(expLastTArr, emptyLastTArr);

            // The emptyXxx variables are reused below to hold the results for this non-empty
            // array.
            IArray<T> tArr = expectedFirsts.Select(mapFunc).ToIArray();

            emptyFirstTArr = ArrayOps.First_or_Default(tArr);
            emptyDefTArr = ArrayOps.Array_Default(tArr);
            emptyLastTArr = ArrayOps.Last_or_Default(tArr);
            expFirstTArr = tArr[0];
            // Array_Default is expected to ignore the contents, giving default(T) even when the
            // array has elements.
            expDefTArr = default(T);
            expLastTArr = tArr[tArr.Count - 1];

            Assert.AreEqual(expFirstTArr, emptyFirstTArr);
            Assert.AreEqual(expDefTArr, emptyDefTArr);
            Assert.AreEqual(expLastTArr, emptyLastTArr);
        }

        [Test]
        public void TestSort_by_Key()
        {
            // Sorting by Z alone; X and Y play no part in the order.
            Func<Vector3, float> keyFunc = vec => vec.Z;

            // Expect that an empty array will return its own (empty) contents
            IArray<Vector3> emptyVec3 = ArrayOps.Empty_Array(Vector3.Zero);
            IArray<Vector3> result = ArrayOps.Sort_by_Key(emptyVec3, keyFunc);

            Assert.AreEqual(0, result.Count);

            // Expect that sorting a random array yields ascending keys
            var r = new Random(1234);
            // r.Next() gives non-negative ints that are converted to float, so nearby values can
            // round to the same key; the check below allows equal neighbours for that reason.
            result = ArrayOps.Sort_by_Key(Enumerable.Range(0, 500).Select(i => new Vector3(r.Next(), r.Next(), r.Next())).ToIArray(), keyFunc);

            // Consecutive keys must never decrease.
            for (int i = 1; i < result.Count; i++)
                Assert.LessOrEqual(result[i - 1].Z, result[i].Z);
        }

        [Test]
        public void TestGroup_by_Key()
        {
            Func<Vector3, float> groupFunc = vec => vec.Z;

            // Expect that an empty array will return no groups
            IArray<Vector3> emptyVec3 = ArrayOps.Empty_Array(Vector3.Zero);
            IArray<Tuple<float, IArray<Vector3>>> result = ArrayOps.Group_by_Key(emptyVec3, groupFunc);

            Assert.AreEqual(0, result.Count);

            // Expect one group per distinct key, where every group contains equal keys
            var r = new Random(1234);
            // Z takes r.Next() % 20, so keys fall in 0..19; asserting exactly 20 groups relies on
            // the fixed seed producing every residue among the 500 samples.
            int numGroups = 20;

            result = ArrayOps.Group_by_Key(Enumerable.Range(0, 500).Select(i => new Vector3(r.Next(), r.Next(), r.Next() % numGroups)).ToIArray(), groupFunc);

            Assert.AreEqual(result.Count, numGroups);
            // The inner Assert.That throws on a mismatch, so the lambda returns true only to let
            // All visit every group.
            Assert.That(result.All(g =>
                                   {
                                       float key = g.Item1;
                                       Assert.That(g.Item2.All(value => groupFunc(value) == key));
                                       return true;
                                   }));
        }

        [Test]
        public void ClosestItemsArrayTests()
        {
            // Arrange
            IArray<float> seq1 = ImmutableArray.Range(1000).Select(i => (float)i);
            // seq1 holds 0..999 ascending and seq2 the same values descending, so every value of
            // seq1 has an exact partner at distance zero.
            IArray<float> seq2 = ImmutableArray.Range(1000).Select(i => (float)i).Reverse();

            // Expect items in seq1 to match exactly their counterparts in seq2, since both hold the same values
            IArray<float> matches = ArrayOps.Match_Items_by_Distance(seq1, seq2, (float1, float2) => Math.Abs(float1 - float2));

            // Result index i must hold the value i, i.e. each item of seq1 is matched to the equal
            // value wherever it sits in seq2.
            for (int i = 0; i < matches.Count; i++)
                Assert.AreEqual((float)i, matches[i], 0.000001);

            // Expect that matching a sequence against itself pairs every item with itself
            matches = ArrayOps.Match_Items_by_Distance(seq1, seq1, (float1, float2) => Math.Abs(float1 - float2));
            Assert.IsTrue(matches.Count == seq1.Count);

            for (int i = 0; i < matches.Count; i++)
                Assert.AreEqual((float)i, matches[i], 0.000001);

            // Arrange
            IArray<int> seqI1 = ImmutableArray.Range(1000);
            // The second sequence is ten times longer, 0..9999, while values 0..999 still have
            // exact partners in it.
            IArray<int> seqI2 = ImmutableArray.Range(10000);

            IArray<int> matchInts;

            // Expect that the match sequence will always be the size of the shorter sequence
            matchInts = ArrayOps.Match_Items_by_Distance(seqI1, seqI2, (int1, int2) => Math.Abs(int1 - int2));
            // The count follows the shorter input, here 1000, and each match equals its own value.
            Assert.IsTrue(matchInts.Count == seqI1.Count);

            for (int i = 0; i < matchInts.Count; i++)
                Assert.AreEqual((float)i, matchInts[i], 0.000001);

            // Swapping the arguments must still give 1000 matches.
            matchInts = ArrayOps.Match_Items_by_Distance(seqI2, seqI1, (int1, int2) => Math.Abs(int1 - int2));
            Assert.IsTrue(matchInts.Count == seqI1.Count);

            for (int i = 0; i < matchInts.Count; i++)
                Assert.AreEqual((float)i, matchInts[i], 0.000001);

            // Empty source sequence -> empty match sequence
            matches = ArrayOps.Match_Items_by_Distance(seq1, ImmutableArray.Create<float>(), (float1, float2) => Math.Abs(float1 - float2));
            Assert.IsTrue(matches.Count == 0);

            // Empty target sequence -> empty match sequence
            matches = ArrayOps.Match_Items_by_Distance(ImmutableArray.Create<float>(), seq2, (float1, float2) => Math.Abs(float1 - float2));
            Assert.IsTrue(matches.Count == 0);

            // Arrange
            Func<IArray<int>, int, int> indMin = (array, item) =>
                               {
                                   int index = -1;
                                   int min = int.MaxValue;

                                   for (int i = 0; i < array.Count; i++)
                                   {
                                       int curItem = array[i];
                                       if (curItem >= min)
                                           continue;

                                       min = curItem;
                                       index = i;
                                   }

                                   return index;
                               };

            // Also ignores item; returns the index of the largest element, taking the last one on
            // ties because only smaller values are skipped, and -1 for an empty array.
            Func<IArray<int>, int, int> indMax = (array, item) =>
                                                 {
                                                     int index = -1;
                                                     int max = int.MinValue;

                                                     for (int i = 0; i < array.Count; i++)
                                                     {
                                                         int curItem = array[i];
                                                         if (curItem < max)
                                                             continue;

                                                         max = curItem;
                                                         index = i;
                                                     }
                                                     return index;
                                                 };

            IArray<int> indexMatches;

            // Expect:
            // - Sequences shall have same length
            // - Min index function shall produce range 0..n
            // - Max index function shall produce range n-1..0
            indexMatches = ArrayOps.Match_Items_by_Index(ImmutableArray.Range(1000), ImmutableArray.Range(1000).Reverse(), indMin);
            // Equal lengths of 1000 give 1000 results, with the min chooser expected to yield 0,
            // 1, 2, ...
            Assert.IsTrue(indexMatches.Count == 1000);

            for (int i = 0; i < indexMatches.Count; i++)
                Assert.IsTrue(indexMatches[i] == i);

            indexMatches = ArrayOps.Match_Items_by_Index(ImmutableArray.Range(1000), ImmutableArray.Range(1000).Reverse(), indMax);
            Assert.IsTrue(indexMatches.Count == 1000);

            // With the max chooser the results run backwards, 999 down to 0.
            for (int i = 0; i < indexMatches.Count; i++)
                Assert.IsTrue(indexMatches[i] == 999 - i);

            // The second input is longer, but the result keeps the length of the shorter one.
            indexMatches = ArrayOps.Match_Items_by_Index(ImmutableArray.Range(1000), ImmutableArray.Range(10000).Reverse(), indMin);
            Assert.IsTrue(indexMatches.Count == 1000);

            for (int i = 0; i < indexMatches.Count; i++)
                Assert.IsTrue(indexMatches[i] == i);

            // Here the first input is the longer one, and the count is still 1000.
            indexMatches = ArrayOps.Match_Items_by_Index(ImmutableArray.Range(10000), ImmutableArray.Range(1000).Reverse(), indMax);
            Assert.IsTrue(indexMatches.Count == 1000);

            for (int i = 0; i < indexMatches.Count; i++)
                Assert.IsTrue(indexMatches[i] == 999 - i);

            // An empty array on either side gives an empty result, whichever chooser is used.
            indexMatches = ArrayOps.Match_Items_by_Index(ImmutableArray.Create<int>(), ImmutableArray.Range(1000).Reverse(), indMax);
            Assert.IsTrue(indexMatches.Count == 0);

            indexMatches = ArrayOps.Match_Items_by_Index(ImmutableArray.Range(1000), ImmutableArray.Create<int>().Reverse(), indMin);
            Assert.IsTrue(indexMatches.Count == 0);
        }
        #endregion
    }
}
