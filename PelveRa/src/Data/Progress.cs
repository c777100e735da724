/*
 * Tracks one progress run at a time in static fields. StartProgress resets the counters and
 * reports the label. Each later UpdateProgress call reports "label count/total" only when the
 * whole-number percentage has risen.
 */
using System;
using System.Threading.Tasks;

namespace PelveRa.Data
{
    public static class Progress
    {
        static int WholePercent = 0;
        static string ProgressText;
        static int Total = 0;

        public static void StartProgress(IProgress<string> progress, string text, int total)
        {
            WholePercent = 0;
            ProgressText = text;
            Total = total;
            progress.Report(ProgressText);
        }

        public static async Task UpdateProgress(IProgress<string> progress, int count)
        {
            int delay = 1;
            int frequency = 5; // A short delay is given every {frequency}%
            // For example, count 3 of Total 40 gives 7.5, which is floored to 7.
            int wholePercent = (int)Math.Floor((double)count / Total * 100);
            if (wholePercent > WholePercent)
            {
                WholePercent = wholePercent;
                progress.Report($"{ProgressText} {count}/{Total}");
                // Pauses briefly at every multiple of five percent and on the final count.
                if (wholePercent % frequency == 0 || count == Total)
                {
                    await Task.Delay(delay);
                }
            }
        }
    }
}
