/*
 * Measures elapsed time from construction and writes labelled debug log lines. Report logs a
 * running total without stopping the watch, and Stop halts it and logs the final time.
 */
using System.Diagnostics;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Logs how long a piece of work takes, with intermediate steps.</summary>
    public class DebugTimer
    {
        private readonly string _label;
        /// <summary>
        /// Starts at construction, so every Report and Stop counts from the moment the timer was
        /// created.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public DebugTimer(string label)
        {
            _label = label;
        }

        public void Report(string step)
        {
            VPLogger.Debug($"{_label}: {step} at {_watch.ElapsedMilliseconds} ms");
        }

        public void Stop()
        {
            _watch.Stop();
            VPLogger.Debug($"{_label} took {_watch.ElapsedMilliseconds} ms");
        }
    }
}
