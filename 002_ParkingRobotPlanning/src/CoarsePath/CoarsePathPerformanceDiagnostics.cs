namespace ParkingRobot.Planning.CoarsePath;

/// <summary>Transport-neutral timing/counting report for Coarse Path envelope work.</summary>
public sealed class CoarsePathPerformanceDiagnostics
{
    /// <summary>
    /// Each index maps to exactly one named property below. The arrays must hold at least 25 counts
    /// and 7 elapsed buckets.
    /// </summary>
    private readonly long[] _counts;
    private readonly TimeSpan[] _elapsed;

    internal CoarsePathPerformanceDiagnostics(bool enabled, long[] counts, TimeSpan[] elapsed)
    {
        Enabled = enabled;
        // The cloned arrays keep the report fixed after the caller's arrays change.
        _counts = (long[])counts.Clone();
        _elapsed = (TimeSpan[])elapsed.Clone();
        long ticks = 0;
        // The observed total is the sum of all seven elapsed buckets, so any time outside those
        // buckets is not included.
        foreach (var value in _elapsed) ticks += value.Ticks;
        ObservedElapsed = TimeSpan.FromTicks(ticks);
    }

    /// <summary>
    /// A disabled report with all counts and times zero, sized to match the property indexes.
    /// </summary>
    internal static readonly CoarsePathPerformanceDiagnostics Empty = new(false, new long[25], new TimeSpan[7]);
    public bool Enabled { get; }
    public string CellVisitSemantics => "dense-row-major-prefix-equivalent";
    public TimeSpan ObservedElapsed { get; }
    public TimeSpan StateAndOtherElapsed => _elapsed[0];
    public TimeSpan PrimitiveGenerationElapsed => _elapsed[1];
    public TimeSpan SweepPrimaryElapsed => _elapsed[2];
    public TimeSpan BoundedCertificationElapsed => _elapsed[3];
    public TimeSpan PoseCellScanElapsed => _elapsed[4];
    public TimeSpan FixedTranslationCellScanElapsed => _elapsed[5];
    public TimeSpan BoundedCellScanElapsed => _elapsed[6];
    public long PrimitiveIntegrationStepCount => _counts[0];
    public long SweptMotionCheckCount => _counts[1];
    public long FixedHeadingSweepCount => _counts[2];
    public long RotatingSweepCount => _counts[3];
    public long PoseCollisionCheckCount => _counts[4];
    public long PoseDistanceFastAcceptCount => _counts[5];
    public long PrimaryMidpointRejectedCount => _counts[6];
    public long BoundedHeadingAttemptCount => _counts[7];
    public long BoundedHeadingAcceptedCount => _counts[8];
    public long BoundedHeadingConstructionRejectedCount => _counts[9];
    public long BoundedHeadingBoundsRejectedCount => _counts[10];
    public long BoundedHeadingOccupiedCellRejectedCount => _counts[11];
    public long BoundedHeadingClearanceRejectedCount => _counts[12];
    public long PoseCellVisitCount => _counts[13];
    public long PoseOccupiedCellTestCount => _counts[14];
    public long FixedTranslationCellVisitCount => _counts[15];
    public long FixedTranslationOccupiedCellTestCount => _counts[16];
    public long BoundedCellVisitCount => _counts[17];
    public long BoundedOccupiedCellTestCount => _counts[18];
    public long PoseIndexRowVisitCount => _counts[19];
    public long PoseIndexColumnReadCount => _counts[20];
    public long FixedTranslationIndexRowVisitCount => _counts[21];
    public long FixedTranslationIndexColumnReadCount => _counts[22];
    public long BoundedIndexRowVisitCount => _counts[23];
    public long BoundedIndexColumnReadCount => _counts[24];
}
