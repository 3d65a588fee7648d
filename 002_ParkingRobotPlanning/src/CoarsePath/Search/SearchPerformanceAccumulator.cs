/*
 * Splits main search time among named phases by charging the interval between timestamp switches
 * to whichever phase was current, and keeps counters indexed by enum value. Enter switches to a
 * phase and returns a Measurement; disposing it switches back to the previous phase, so nested
 * using blocks restore the outer phase. Timing begins only after Start, while counters accumulate
 * at any time. Snapshot charges the final interval, stops timing and converts raw timestamps to
 * TimeSpans.
 */
using System.Diagnostics;

namespace ParkingRobot.Planning.CoarsePath.Search;

internal sealed class SearchPerformanceAccumulator
{
    /// <summary>
    /// Both arrays are sized by the Count member of their enum, so each real member has one slot.
    /// </summary>
    private readonly long[] _counts = new long[(int)CoarsePathPerformanceCounter.Count];
    private readonly long[] _elapsed = new long[(int)CoarsePathPerformancePhase.Count];
    private CoarsePathPerformancePhase _phase;
    private long _lastTimestamp;
    private bool _running;
    private bool _started;

    internal void Start()
    {
        _phase = CoarsePathPerformancePhase.StateAndOther;
        _lastTimestamp = Stopwatch.GetTimestamp();
        _running = true;
        _started = true;
    }

    internal void Increment(CoarsePathPerformanceCounter counter)
    {
        _counts[(int)counter]++;
    }

    internal void Add(CoarsePathPerformanceCounter counter, long value)
    {
        _counts[(int)counter] += value;
    }

    internal Measurement Enter(CoarsePathPerformancePhase phase)
    {
        if (!_running)
        {
            // Before Start or after Snapshot, a default Measurement with no owner is returned, and
            // disposing it does nothing.
            return default;
        }

        CoarsePathPerformancePhase previous = _phase;
        Switch(phase);
        return new Measurement(this, previous);
    }

    private void Switch(CoarsePathPerformancePhase phase)
    {
        if (!_running)
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        // The time since the last switch goes to the phase being left, not the one being entered.
        _elapsed[(int)_phase] += now - _lastTimestamp;
        _lastTimestamp = now;
        _phase = phase;
    }

    internal CoarsePathPerformanceDiagnostics Snapshot()
    {
        if (_running)
        {
            // Switching to the current phase charges the final open interval to it without
            // changing phase.
            Switch(_phase);
            _running = false;
        }

        TimeSpan[] elapsed = new TimeSpan[_elapsed.Length];
        for (int index = 0; index < elapsed.Length; index++)
        {
            // Stopwatch ticks are scaled to TimeSpan ticks; with a 10 MHz stopwatch frequency the
            // factor is exactly 1.
            long ticks = (long)(_elapsed[index] *
                ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency));
            elapsed[index] = TimeSpan.FromTicks(ticks);
        }

        // The started flag lets readers tell a run that was never started apart from one where
        // every phase took zero time.
        return new CoarsePathPerformanceDiagnostics(_started, _counts, elapsed);
    }

    internal readonly struct Measurement : IDisposable
    {
        private readonly SearchPerformanceAccumulator? _owner;
        private readonly CoarsePathPerformancePhase _previous;

        internal Measurement(
            SearchPerformanceAccumulator owner,
            CoarsePathPerformancePhase previous)
        {
            _owner = owner;
            _previous = previous;
        }

        public void Dispose()
        {
            _owner?.Switch(_previous);
        }
    }
}
