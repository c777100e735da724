/*
 * Keeps one shared Stopwatch across the app for rough timing, with its output in milliseconds as a
 * string.
 */
using System.Diagnostics;

namespace PelveRa
{
    /// <summary>
    /// Helper class of Stopwatch functionality
    /// </summary>
    public static class StopWatch
    {
        private static Stopwatch s;

        /// <summary>
        /// Resumes the running total rather than clearing it; StartNew clears it first.
        /// </summary>
        public static void Start()
        {
            if (s == null)
                s = new Stopwatch();
            s.Start();
        }

        public static void StartNew()
        {
            if (s == null)
                s = new Stopwatch();
            s.Reset();
            s.Start();
        }

        public static string Elapsed()
        {
            // Returns the text "null" if no Start has ever created the stopwatch.
            if (s == null)
                return "null";
            return s.ElapsedMilliseconds.ToString();
        }

        public static void Stop()
        {
            s?.Stop();
        }
    }
}
