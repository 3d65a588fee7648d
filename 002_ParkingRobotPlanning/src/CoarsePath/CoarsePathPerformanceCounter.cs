/*
 * Two internal enums that index coarse path performance measurements. CoarsePathPerformanceCounter
 * names event counters for primitive integration, swept and pose collision checks, bounded-heading
 * outcomes, and cell and index scans. CoarsePathPerformancePhase names the timing phases that
 * group the same work.
 */
namespace ParkingRobot.Planning.CoarsePath;

internal enum CoarsePathPerformanceCounter
{
    PrimitiveIntegrationStep = 0,
    SweptMotionCheck = 1,
    FixedHeadingSweep = 2,
    RotatingSweep = 3,
    PoseCollisionCheck = 4,
    PoseDistanceFastAccept = 5,
    PrimaryMidpointRejected = 6,
    BoundedHeadingAttempt = 7,
    BoundedHeadingAccepted = 8,
    BoundedHeadingConstructionRejected = 9,
    BoundedHeadingBoundsRejected = 10,
    BoundedHeadingOccupiedCellRejected = 11,
    BoundedHeadingClearanceRejected = 12,
    PoseCellVisit = 13,
    PoseOccupiedCellTest = 14,
    FixedTranslationCellVisit = 15,
    FixedTranslationOccupiedCellTest = 16,
    BoundedCellVisit = 17,
    BoundedOccupiedCellTest = 18,
    PoseIndexRowVisit = 19,
    PoseIndexColumnRead = 20,
    FixedTranslationIndexRowVisit = 21,
    FixedTranslationIndexColumnRead = 22,
    BoundedIndexRowVisit = 23,
    BoundedIndexColumnRead = 24,
    /// <summary>
    /// Count takes the next implicit value, 25, so it equals the number of named counters only
    /// while it stays last.
    /// </summary>
    Count
}

internal enum CoarsePathPerformancePhase
{
    StateAndOther = 0,
    PrimitiveGeneration = 1,
    SweepPrimary = 2,
    BoundedCertification = 3,
    PoseCellScan = 4,
    FixedTranslationCellScan = 5,
    BoundedCellScan = 6,
    /// <summary>
    /// Count is pinned explicitly to 7, so adding a phase also means raising this value by hand.
    /// </summary>
    Count = 7
}
