/*
 * Times delegates with a Stopwatch and reports the results on the console. TimeFunction and
 * TimeAction do the timing. CompareFunction runs a baseline and a candidate through TimeFunction
 * in that order and leaves the verdict to a comparison supplied by the caller. OutputTiming wraps
 * either timer and prints the elapsed time. Each timer logs a failure message and then rethrows
 * the original exception.
 */
using System;
using System.Diagnostics;

namespace ViperEngine
{
    public class Performance
    {
        /// <summary>
        /// Returns the result of f and passes the elapsed time out through timing; only the call to
        /// f falls between Start and Stop.
        /// </summary>
        public static T TimeFunction<T>(Func<T> f, out TimeSpan timing)
        {
            try
            {
                Stopwatch sw = new Stopwatch();

                sw.Start();
                T result = f();
                sw.Stop();

                timing = sw.Elapsed;
                return result;
            }
            catch(Exception ex)
            {
                string errorMessage = String.Format("failed: {0}", ex.Message);
                Console.WriteLine(errorMessage);
                // A bare throw keeps the original stack trace, so the console message adds context
                // without hiding where the failure happened.
                throw;
            }
        }

        public static TimeSpan TimeAction(Action action)
        {
            try
            {
                Stopwatch sw = new Stopwatch();

                sw.Start();
                action();
                sw.Stop();
                return sw.Elapsed;
            }
            catch (Exception ex)
            {
                string errorMessage = String.Format("failed: {0}", ex.Message);
                Console.WriteLine(errorMessage);
                throw;
            }
        }

        public static bool CompareFunction<T,U>(string name, Func<T> baseline, Func<U> actual, Func<T, U, bool> comparison)
        {
            TimeSpan timing0, timing1;
            // This overload throws the two timings away; it still prints them through the overload
            // it calls.
            return CompareFunction<T, U>(name, baseline, actual, comparison, out timing0, out timing1);
        }

        public static bool CompareFunction<T, U>(string name, Func<T> baseline, Func<U> actual, Func<T, U, bool> comparison, out TimeSpan timing1, out TimeSpan timing2)
        {
            // The two runs are sequential and timed separately; an exception from either one
            // propagates before anything is printed or compared.
            T baseResult = TimeFunction(baseline, out timing1);
            U newResult = TimeFunction(actual, out timing2);
            Console.WriteLine("During test {0}", name);
            Console.WriteLine("   baseline {0}", timing1);
            Console.WriteLine("   measured {0}", timing2);
            return comparison(baseResult, newResult);
        }

        public static void OutputTiming(Action action)
        {
            var ts = TimeAction(action);
            // The "c" format is the invariant constant format, so 1.5 seconds prints as
            // 00:00:01.5000000.
            Console.WriteLine("Time elapsed = {0}", ts.ToString(@"c"));
            return;
        }

        public static T OutputTiming<T>(Func<T> fxn)
        {
            TimeSpan ts; 
            var t = TimeFunction(fxn, out ts);
            Console.WriteLine("Time elapsed = {0}", ts.ToString(@"c"));
            return t;
        }
    }

}
