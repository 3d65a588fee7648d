// Stand-in for the upper host's ClumsyCore.G (process clock). The clock counts from 2020-01-01 UTC, so one fixed
// offset (1577836800000 ms, a Ga2D's GaReviewCaptureToUtcOffsetMs) maps its times, e.g. camera frames' st_time, to UTC.
namespace ClumsyCore
{
    public static class G
    {
        public static readonly HostClock watch = new();
    }

    /// <summary>The members of a stopwatch the callers use: ElapsedTicks in Stopwatch.Frequency units.</summary>
    public sealed class HostClock
    {
        private static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public long ElapsedMilliseconds => (DateTime.UtcNow - Epoch).Ticks / TimeSpan.TicksPerMillisecond;

        public long ElapsedTicks => (long)((DateTime.UtcNow - Epoch).TotalSeconds * System.Diagnostics.Stopwatch.Frequency);
    }
}
