namespace InitiativeTrack;

/// Members newer frameworks have and net48 lacks, so the lines that use them stay as written.
static class Net48
{
    extension(Environment)
    {
        /// Milliseconds since the system started, without the 25-day wrap of TickCount.
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}
