/*
 * Holds the data produced by a hybrid A* style search. Immutable nodes each record a pose, costs,
 * a parent index and the incoming motion primitive. A key type gives value equality for
 * discretized search states. A result object snapshots the node list together with the search
 * counters and status. Nodes refer to their parent by an integer index rather than by a reference.
 */
namespace ParkingRobot.Planning.CoarsePath.Search;

public sealed class HybridAStarNode
{
    /// <summary>
    /// This shorter overload is for nodes that are not goal candidates; it forwards isGoalCandidate
    /// as false.
    /// </summary>
    public HybridAStarNode(
        int nodeIndex,
        HybridAStarNodeKey key,
        Pose2D pose,
        int parentNodeIndex,
        MotionPrimitive incomingPrimitive,
        double curvaturePerMeter,
        double gCostMeters,
        double hCostMeters)
        : this(
            nodeIndex,
            key,
            pose,
            parentNodeIndex,
            incomingPrimitive,
            curvaturePerMeter,
            gCostMeters,
            hCostMeters,
            isGoalCandidate: false)
    {
    }

    public HybridAStarNode(
        int nodeIndex,
        HybridAStarNodeKey key,
        Pose2D pose,
        int parentNodeIndex,
        MotionPrimitive incomingPrimitive,
        double curvaturePerMeter,
        double gCostMeters,
        double hCostMeters,
        bool isGoalCandidate)
    {
        // Key and pose are required because Direction and CurvatureLevelIndex read through Key,
        // and Pose is exposed as given.
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (pose == null)
        {
            throw new ArgumentNullException(nameof(pose));
        }

        NodeIndex = nodeIndex;
        Key = key;
        Pose = pose;
        ParentNodeIndex = parentNodeIndex;
        IncomingPrimitive = incomingPrimitive;
        CurvaturePerMeter = curvaturePerMeter;
        GCostMeters = gCostMeters;
        HCostMeters = hCostMeters;
        IsGoalCandidate = isGoalCandidate;
    }

    public int NodeIndex { get; }
    public HybridAStarNodeKey Key { get; }
    public Pose2D Pose { get; }
    public int ParentNodeIndex { get; }
    public MotionPrimitive IncomingPrimitive { get; }
    /// <summary>
    /// Primitive is an alias of IncomingPrimitive, and both return the same value.
    /// </summary>
    public MotionPrimitive Primitive => IncomingPrimitive;
    public double CurvaturePerMeter { get; }
    public double GCostMeters { get; }
    public double HCostMeters { get; }
    public bool IsGoalCandidate { get; }
    /// <summary>
    /// F is computed on each read, so with G at 3.0 and H at 1.5 it is 4.5.
    /// </summary>
    public double FCostMeters => GCostMeters + HCostMeters;
    public TravelDirection Direction => Key.Direction;
    public int CurvatureLevelIndex => Key.CurvatureLevelIndex;
}

/// <summary>
/// Two keys are equal only when all five fields match, which lets search states serve as dictionary
/// or set keys.
/// </summary>
public sealed class HybridAStarNodeKey : IEquatable<HybridAStarNodeKey>
{
    public HybridAStarNodeKey(
        int row,
        int column,
        int headingIndex,
        TravelDirection direction,
        int curvatureLevelIndex)
    {
        Row = row;
        Column = column;
        HeadingIndex = headingIndex;
        Direction = direction;
        CurvatureLevelIndex = curvatureLevelIndex;
    }

    public int Row { get; }
    public int Column { get; }
    public int Col => Column;
    public int HeadingIndex { get; }
    public TravelDirection Direction { get; }
    public int CurvatureLevelIndex { get; }

    public bool Equals(HybridAStarNodeKey? other)
    {
        return other != null &&
               Row == other.Row &&
               Column == other.Column &&
               HeadingIndex == other.HeadingIndex &&
               Direction == other.Direction &&
               CurvatureLevelIndex == other.CurvatureLevelIndex;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as HybridAStarNodeKey);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            var hash = Row;
            // Each field is folded in by multiplying and then XOR-ing; unchecked lets the product
            // wrap on overflow rather than throw.
            hash = hash * 397 ^ Column;
            hash = hash * 397 ^ HeadingIndex;
            hash = hash * 397 ^ (int)Direction;
            hash = hash * 397 ^ CurvatureLevelIndex;
            return hash;
        }
    }
}

public sealed class HybridAStarSearchResult
{
    internal HybridAStarSearchResult(
        PlanningStatus status,
        IEnumerable<HybridAStarNode> nodes,
        int expandedNodeCount,
        int generatedNodeCount,
        int reopenedNodeCount,
        int staleOpenListEntryCount,
        int peakOpenListCount,
        int? successNodeIndex,
        string terminationReason,
        CoarsePathSearchDiagnostics searchDetails)
    {
        Status = status;
        // The incoming sequence is copied into a new list, so later changes to the caller's
        // collection do not show here; a null sequence becomes an empty list.
        Nodes = new List<HybridAStarNode>(nodes ?? Array.Empty<HybridAStarNode>()).AsReadOnly();
        ExpandedNodeCount = expandedNodeCount;
        GeneratedNodeCount = generatedNodeCount;
        ReopenedNodeCount = reopenedNodeCount;
        StaleOpenListEntryCount = staleOpenListEntryCount;
        PeakOpenListCount = peakOpenListCount;
        // Outside Success the success index is dropped to null. On Success any termination reason
        // is replaced by an empty string, and a null reason also becomes empty, so these fields
        // never contradict the status.
        SuccessNodeIndex = status == PlanningStatus.Success ? successNodeIndex : null;
        TerminationReason = status == PlanningStatus.Success
            ? string.Empty
            : terminationReason ?? string.Empty;
        // A null diagnostics argument falls back to CoarsePathSearchDiagnostics.Empty, so
        // SearchDetails is never null.
        SearchDetails = searchDetails ?? CoarsePathSearchDiagnostics.Empty;
    }

    public PlanningStatus Status { get; }
    public IReadOnlyList<HybridAStarNode> Nodes { get; }
    public int ExpandedNodeCount { get; }
    public int GeneratedNodeCount { get; }
    public int ReopenedNodeCount { get; }
    public int StaleOpenListEntryCount { get; }
    public int PeakOpenListCount { get; }
    public int? SuccessNodeIndex { get; }
    public string TerminationReason { get; }
    public CoarsePathSearchDiagnostics SearchDetails { get; }
}
