/*
 * Test helpers that compare an expected sequence with an IArray, printing the first mismatch to
 * the console, and that check that an action throws. Arrays, enumerables and nested IArrays are
 * converted or flattened into single IArrays and passed to the element-by-element comparison.
 */
using System;
using System.Linq;
using NUnit.Framework;
using Autodesk.Sequences;

namespace ViperEngine.Tests
{
    public class TestUtil
    {
        /// <summary>
        /// True if we're running NUnit.
        /// </summary>
        public static readonly bool IsRunningFromNUnit = AppDomain.CurrentDomain.GetAssemblies().Any(
            a => a.FullName.ToLowerInvariant().StartsWith("nunit.framework"));

        /// <summary>
        /// Returns false at the first count or element mismatch; elements are compared with the
        /// expected side's Equals, so a null expected element throws.
        /// </summary>
        public static bool CompareIArray<T>(IArray<T> expected, IArray<T> actual)
        {
            // Counts need to match up
            if (expected.Count != actual.Count)
            {
                Console.WriteLine("Bad count: {0}/{1}", expected.Count, actual.Count);
                return false;
            }

            // Each member needs to match up
            for (int i = 0; i < expected.Count; ++i)
            {
                if (!expected[i].Equals(actual[i]))
                {
                    Console.WriteLine("Bad member {0}:{1}", i, expected[i]);
                    return false;
                }
            }

            return true;

        }

        public static bool CompareIArray<T>(IArray<IArray<T>> expected, IArray<IArray<T>> actual)
        {
            // The outer and inner counts are checked before both sides are flattened and compared.
            if (expected.Count != actual.Count)
                return false;
            // Per-row counts are checked because flattening alone would accept [[1,2],[3]] as
            // equal to [[1],[2,3]].
            for (int i = 0; i < expected.Count; i++)
                if (expected[i].Count != actual[i].Count)
                    return false;
            return CompareIArray<T>(ImmutableArray.Flatten<T>(expected), ImmutableArray.Flatten<T>(actual));
        }

        public static bool CompareIArray<T>(T[] expected, IArray<T> actual)
        {
            return CompareIArray<T>(ImmutableArray.ToIArray<T>(expected), actual);
        }

        public static bool CompareIArray<T>(System.Collections.Generic.IEnumerable<T> expected, IArray<T> actual)
        {
            return CompareIArray<T>(ImmutableArray.ToIArray<T>(expected), actual);
        }

        /// <summary>
        /// Passes when the action throws any exception type, logging its message; if nothing is
        /// thrown, Assert.Fail fails the test.
        /// </summary>
        public static void ExpectThrow(Action a)
        {
            try
            {
                a();
            } 
            catch (Exception e)
            {
                Console.WriteLine("Expected exception: " + e.Message);
                return;
            }
            // Fail
            Assert.Fail("Expected an exception");
        }
    }
}
