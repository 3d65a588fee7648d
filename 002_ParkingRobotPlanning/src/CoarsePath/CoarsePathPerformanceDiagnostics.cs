/*
 * Holds a fixed snapshot of Coarse Path envelope timings and counters. The constructor copies a
 * per-phase elapsed array and a per-counter count array, and each public property reads one slot
 * by casting an enum member to an index. The arrays are indexed by CoarsePathPerformancePhase and
 * CoarsePathPerformanceCounter, so their lengths must cover every member read here. Empty sizes
 * them from each enum's Count member. ObservedElapsed is the sum of all phase durations and is
 * computed once, at construction.
 */
namespace ParkingRobot.Planning.CoarsePath;

/// <summary>Transport-neutral timing/counting report for Coarse Path envelope work.</summary>
public sealed class CoarsePathPerformanceDiagnostics
{
    /// <summary>
    /// Counter values indexed by CoarsePathPerformanceCounter; this is a private copy, so later
    /// writes to the caller's array do not change the report.
    /// </summary>
    private readonly long[] _counts;
    private readonly TimeSpan[] _elapsed;

    internal CoarsePathPerformanceDiagnostics(bool enabled, long[] counts, TimeSpan[] elapsed)
    {
        Enabled = enabled;
        // Cloning detaches the report from the arrays the caller passed in; a shallow clone is
        // enough because long and TimeSpan are value types.
        _counts = (long[])counts.Clone();
        _elapsed = (TimeSpan[])elapsed.Clone();
        // Sums raw ticks over every phase slot; for example, phases of 20,000 and 30,000 ticks
        // give 50,000 ticks, which is 5 ms.
        long ticks = 0;
        foreach (var value in _elapsed) ticks += value.Ticks;
        ObservedElapsed = TimeSpan.FromTicks(ticks);
    }

    /// <summary>
    /// A disabled, all-zero report whose arrays are sized by each enum's Count member, so every
    /// property below reads an in-range slot and returns zero.
    /// </summary>
    internal static readonly CoarsePathPerformanceDiagnostics Empty = new(false, new long[(int)CoarsePathPerformanceCounter.Count], new TimeSpan[(int)CoarsePathPerformancePhase.Count]);
    public bool Enabled { get; }
    /// <summary>
    /// A constant label for how the cell-visit counters are to be read; it is the same for every
    /// instance and ignores Enabled.
    /// </summary>
    public string CellVisitSemantics => "dense-row-major-prefix-equivalent";
    public TimeSpan ObservedElapsed { get; }
    /// <summary>
    /// Each elapsed property reads one phase slot; an array shorter than the phase enum requires
    /// makes that read throw IndexOutOfRangeException.
    /// </summary>
    public TimeSpan StateAndOtherElapsed => _elapsed[(int)CoarsePathPerformancePhase.StateAndOther];
    public TimeSpan PrimitiveGenerationElapsed => _elapsed[(int)CoarsePathPerformancePhase.PrimitiveGeneration];
    public TimeSpan SweepPrimaryElapsed => _elapsed[(int)CoarsePathPerformancePhase.SweepPrimary];
    public TimeSpan BoundedCertificationElapsed => _elapsed[(int)CoarsePathPerformancePhase.BoundedCertification];
    public TimeSpan PoseCellScanElapsed => _elapsed[(int)CoarsePathPerformancePhase.PoseCellScan];
    public TimeSpan FixedTranslationCellScanElapsed => _elapsed[(int)CoarsePathPerformancePhase.FixedTranslationCellScan];
    public TimeSpan BoundedCellScanElapsed => _elapsed[(int)CoarsePathPerformancePhase.BoundedCellScan];
    /// <summary>
    /// The count properties read the counter array the same way, with one enum member per property.
    /// </summary>
    public long PrimitiveIntegrationStepCount => _counts[(int)CoarsePathPerformanceCounter.PrimitiveIntegrationStep];
    public long SweptMotionCheckCount => _counts[(int)CoarsePathPerformanceCounter.SweptMotionCheck];
    public long FixedHeadingSweepCount => _counts[(int)CoarsePathPerformanceCounter.FixedHeadingSweep];
    public long RotatingSweepCount => _counts[(int)CoarsePathPerformanceCounter.RotatingSweep];
    public long PoseCollisionCheckCount => _counts[(int)CoarsePathPerformanceCounter.PoseCollisionCheck];
    public long PoseDistanceFastAcceptCount => _counts[(int)CoarsePathPerformanceCounter.PoseDistanceFastAccept];
    public long PrimaryMidpointRejectedCount => _counts[(int)CoarsePathPerformanceCounter.PrimaryMidpointRejected];
    public long BoundedHeadingAttemptCount => _counts[(int)CoarsePathPerformanceCounter.BoundedHeadingAttempt];
    public long BoundedHeadingAcceptedCount => _counts[(int)CoarsePathPerformanceCounter.BoundedHeadingAccepted];
    public long BoundedHeadingConstructionRejectedCount => _counts[(int)CoarsePathPerformanceCounter.BoundedHeadingConstructionRejected];
    public long BoundedHeadingBoundsRejectedCount => _counts[(int)CoarsePathPerformanceCounter.BoundedHeadingBoundsRejected];
    public long BoundedHeadingOccupiedCellRejectedCount => _counts[(int)CoarsePathPerformanceCounter.BoundedHeadingOccupiedCellRejected];
    public long BoundedHeadingClearanceRejectedCount => _counts[(int)CoarsePathPerformanceCounter.BoundedHeadingClearanceRejected];
    public long PoseCellVisitCount => _counts[(int)CoarsePathPerformanceCounter.PoseCellVisit];
    public long PoseOccupiedCellTestCount => _counts[(int)CoarsePathPerformanceCounter.PoseOccupiedCellTest];
    public long FixedTranslationCellVisitCount => _counts[(int)CoarsePathPerformanceCounter.FixedTranslationCellVisit];
    public long FixedTranslationOccupiedCellTestCount => _counts[(int)CoarsePathPerformanceCounter.FixedTranslationOccupiedCellTest];
    public long BoundedCellVisitCount => _counts[(int)CoarsePathPerformanceCounter.BoundedCellVisit];
    public long BoundedOccupiedCellTestCount => _counts[(int)CoarsePathPerformanceCounter.BoundedOccupiedCellTest];
    public long PoseIndexRowVisitCount => _counts[(int)CoarsePathPerformanceCounter.PoseIndexRowVisit];
    public long PoseIndexColumnReadCount => _counts[(int)CoarsePathPerformanceCounter.PoseIndexColumnRead];
    public long FixedTranslationIndexRowVisitCount => _counts[(int)CoarsePathPerformanceCounter.FixedTranslationIndexRowVisit];
    public long FixedTranslationIndexColumnReadCount => _counts[(int)CoarsePathPerformanceCounter.FixedTranslationIndexColumnRead];
    public long BoundedIndexRowVisitCount => _counts[(int)CoarsePathPerformanceCounter.BoundedIndexRowVisit];
    public long BoundedIndexColumnReadCount => _counts[(int)CoarsePathPerformanceCounter.BoundedIndexColumnRead];
}
