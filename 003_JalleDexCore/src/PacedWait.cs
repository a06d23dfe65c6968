using System;

namespace JalleDex.Core
{
    /// <summary>
    /// The pacing loop overlays refresh on: how long is still left of the interval, what is done once it
    /// is, waiting out a stop requested while doing so.
    /// </summary>
    public static class PacedWait
    {
        /// <summary>
        /// Whether a stop was requested before the full interval passed; <paramref name="sleep"/> gives
        /// up as soon as a stop is requested, and <paramref name="job"/> is done between slices while
        /// the interval still runs.
        /// </summary>
        public static bool Run(TimeSpan interval, TimeSpan slice, Func<TimeSpan> elapsed,
            Func<TimeSpan, bool> sleep, Action job)
        {
            for (;;)
            {
                // Elapsed is read again on every pass, so time spent in the job counts against the
                // interval.
                TimeSpan remaining = interval - elapsed();
                // An interval already over returns at once, without sleeping or running the job.
                if (remaining <= TimeSpan.Zero) return false;

                // The last sleep is cut to what remains, so the loop never overshoots by a whole
                // slice.
                if (sleep(remaining < slice ? remaining : slice)) return true;
                // Checked again after sleeping, so the job never runs once the interval has
                // passed.
                if (interval - elapsed() <= TimeSpan.Zero) return false;
                job();
            }
        }
    }
}
