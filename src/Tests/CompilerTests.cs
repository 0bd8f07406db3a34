/*
 * NUnit tests for ViperCompiler.Internal__Memoize. Two tests time a count and a parallel map, each
 * built once on the plain thunk and once on the memoized one, and expect the memoized version to
 * be faster. A third test checks that a thunk with a side effect, called from many threads through
 * its wrapper, gives every caller the same value.
 */
using System;
using System.Linq;
using NUnit.Framework;
using System.Linq.Expressions;
using ViperEngine;

using Autodesk.Sequences;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class CompilerTests
    {
        [Test]
        public void TestMemoization()
        {
            // Each call of the thunk averages n numbers, so calling it once per element makes the
            // plain version do about n times n steps.
            int n = 10000;
            Func<float> thunk = () =>
                { 
                    return ImmutableArray.Average(ImmutableArray.Range(0, n));
                };
            var memoizedThunk = ViperCompiler.Internal__Memoize(thunk);
            // The plain thunk runs here only to check its value; the expected 4999 with a
            // tolerance of 1 accepts any result from 4998 to 5000.
            var res = thunk();
            Assert.AreEqual(4999, res, 1);

            // This delegate calls the plain thunk inside the predicate and the next one calls
            // memoizedThunk. Only their timings should differ, and the comparer checks that both
            // give the same count.
            Func<int> memoized = () => ImmutableArray.Count(ImmutableArray.Range(0, n), i => i < thunk());
            Func<int> unmemoized = () => ImmutableArray.Count(ImmutableArray.Range(0, n), i => i < memoizedThunk());
            TimeSpan x, y;
            Performance.CompareFunction("Thunk test", memoized, unmemoized, (a,b) => a.Equals(b), out x, out y);
            // x and y receive the two timings from CompareFunction; the test passes only when y is
            // the lower one.
            Assert.IsTrue(y < x);
        }

        [Test]
        public void TestMemoizationInParallelEnv()
        {
            int n = 10000;
            Func<float> thunk = () =>
                { 
                    return ImmutableArray.Average(ImmutableArray.Range(0, n));
                };
            var memoizedThunk = ViperCompiler.Internal__Memoize(thunk);
            var res = thunk();
            Assert.AreEqual(4999, res, 1);

            // Same comparison with a parallel map, so memoizedThunk is also called from several
            // threads at once.
            Func<IArray<float>> memoized = () => ImmutableArray.ParallelSelect(ImmutableArray.Range(0, n), i => i + thunk());
            Func<IArray<float>> unmemoized = () => ImmutableArray.ParallelSelect(ImmutableArray.Range(0, n), i => i + memoizedThunk());
            TimeSpan x, y;
            Performance.CompareFunction("Thunk test", memoized, unmemoized, (a,b) => ImmutableArray.AreSequenceEqual(a,b), out x, out y);
            Assert.IsTrue(y < x);
        }

        [Test]
        public void TestMemoizationInParallelEnv2()
        {
            // Starting at 0, one evaluation of the thunk returns 1. If the wrapper evaluates it
            // only once, every element is 1 + 1 = 2, which the assertion expects.
            int increment = 0;
            // Test to verify the __Memoize method is thread safe in ViperCompiler
            Func<int> thunk =
                () =>
                    { 
                        increment++; 
                        return increment;
                    };
            var memoizedThunk = ViperCompiler.Internal__Memoize(thunk);

            // Parallel environment, each thread invokes the thunk once, so the
            // increment will change nondeterminstically as each thread changes
            // the shared state increment
            var res = ImmutableArray.ParallelSelect(
                        ImmutableArray.Repeat(1, 1000), i => i + memoizedThunk());

            // Since memoized values are deterministic, the result of invoking
            // the thunk here must be deterministic
            Assert.IsTrue(ImmutableArray.AreSequenceEqual(ImmutableArray.Repeat(2, 1000), res));
        }
    }
}
