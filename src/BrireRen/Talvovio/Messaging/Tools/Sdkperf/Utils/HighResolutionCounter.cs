using System;
using System.Diagnostics;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils
{
    /// <summary>
    /// A monotonic high-resolution tick counter, backed by System.Diagnostics.Stopwatch. Tick
    /// values are only meaningful as differences taken within one process.
    /// </summary>
    public static class HighResolutionCounter
    {
        /// <summary>
        /// Ticks per second of GetTickCount.
        /// </summary>
        public static long Frequency
        {
            get { return Stopwatch.Frequency; }
        }

        /// <summary>
        /// The current tick count. It never goes backwards.
        /// </summary>
        public static long GetTickCount()
        {
            return Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Converts a number of ticks (usually a difference of two GetTickCount values) to
        /// milliseconds.
        /// </summary>
        public static double TotalMilliseconds(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }
    }
}
