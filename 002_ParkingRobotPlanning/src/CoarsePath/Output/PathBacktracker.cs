/*
 * Rebuilds the motion primitives of a successful Hybrid A* search by walking parent links from the
 * success node back to the root, then replaying each step forward through the primitive generator.
 * Each replayed primitive must match the recorded curvature, direction, goal-truncation flag and
 * length, and must end at the stored child pose. The end pose of one replay becomes the start of
 * the next. On any mismatch, cycle or bad index, TryBacktrack returns false and the path stays
 * null.
 */
using ParkingRobot.Planning.CoarsePath.Search;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Output;

/// <summary>
/// 从成功父链重建离散原语及其继承的曲率和方向。
/// </summary>
public sealed class BacktrackedPath
{
    internal BacktrackedPath(
        Pose2D start,
        TravelDirection startDirection,
        double startCurvaturePerMeter,
        IReadOnlyList<MotionPrimitive> primitives)
    {
        Start = start;
        StartDirection = startDirection;
        StartCurvaturePerMeter = startCurvaturePerMeter;
        Primitives = primitives;
    }

    public Pose2D Start { get; }

    public TravelDirection StartDirection { get; }

    public double StartCurvaturePerMeter { get; }

    public IReadOnlyList<MotionPrimitive> Primitives { get; }
}

/// <summary>
/// 只以当前解析扩展规则确定性回放父链；连续状态字段不是此服务的输入依据。
/// </summary>
public sealed class PathBacktracker
{
    /// <summary>
    /// Tolerances of 1e-7 for pose, curvature and length comparisons between recorded and replayed
    /// primitives.
    /// </summary>
    private const double PoseComparisonTolerance = 1.0e-7;
    private const double LengthComparisonTolerance = 1.0e-7;
    private readonly MotionPrimitiveGenerator _primitiveGenerator;

    public PathBacktracker()
        : this(new MotionPrimitiveGenerator())
    {
    }

    public PathBacktracker(MotionPrimitiveGenerator primitiveGenerator)
    {
        _primitiveGenerator = primitiveGenerator ??
             throw new ArgumentNullException(nameof(primitiveGenerator));
    }

    /// <summary>
    /// 沿父链回放原语；成功时输出从起点到成功节点的因果路径，失败时不暴露路径。
    /// </summary>
    public bool TryBacktrack(
        HybridAStarSearchResult? searchResult,
        PlanningRequest? request,
        out BacktrackedPath? path,
        out string failureReason)
    {
        path = null;
        failureReason = string.Empty;

        if (searchResult is null || request is null ||
            searchResult.Status != PlanningStatus.Success ||
            !searchResult.SuccessNodeIndex.HasValue || searchResult.Nodes is null)
        {
            failureReason = "搜索结果不含可回溯的成功节点。";
            return false;
        }

        // The walk stops at the first negative parent index. The visited set makes a parent cycle
        // fail instead of looping forever.
        int nodeIndex = searchResult.SuccessNodeIndex.Value;
        List<HybridAStarNode> reversed = new();
        HashSet<int> visited = new();
        while (nodeIndex >= 0)
        {
            if (nodeIndex >= searchResult.Nodes.Count || !visited.Add(nodeIndex))
            {
                failureReason = "搜索父链索引越界或存在环。";
                return false;
            }

            HybridAStarNode node = searchResult.Nodes[nodeIndex];
            // Each node must sit at its own index in Nodes, so parent indices can be followed
            // directly.
            if (node is null || node.NodeIndex != nodeIndex || node.Pose is null)
            {
                failureReason = "搜索节点索引或连续位姿不一致。";
                return false;
            }

            reversed.Add(node);
            nodeIndex = node.ParentNodeIndex;
        }

        // Reached when SuccessNodeIndex itself is negative, because the walk then never runs.
        if (reversed.Count == 0)
        {
            failureReason = "搜索父链为空。";
            return false;
        }

        // Reversing puts the root first and the success node last, in travel order.
        reversed.Reverse();
        HybridAStarNode start = reversed[0];
        // The root must store exactly -1 as its parent, not just any negative value, and must have
        // no incoming primitive.
        if (start.ParentNodeIndex != -1 || start.IncomingPrimitive is not null ||
            !IsFinitePose(start.Pose))
        {
            failureReason = "搜索父链根节点无效。";
            return false;
        }

        List<MotionPrimitive> reconstructed = new(Math.Max(0, reversed.Count - 1));
        Pose2D current = start.Pose!;
        for (int index = 1; index < reversed.Count; index++)
        {
            HybridAStarNode node = reversed[index];
            MotionPrimitive? recorded = node.IncomingPrimitive;
            if (node.ParentNodeIndex != reversed[index - 1].NodeIndex || recorded is null ||
                !IsFinitePose(node.Pose) || !NumericGuard.IsFinite(recorded.CurvaturePerMeter) ||
                !IsTravelDirection(recorded.Direction) || recorded.ActualLengthMeters <= 0.0)
            {
                failureReason = "搜索父链中的原语描述无效。";
                return false;
            }

            // Each step starts from the previous replayed end pose, so the whole chain is rebuilt
            // only from the root pose plus the recorded curvatures and directions.
            MotionPrimitive? generated = _primitiveGenerator.Generate(
                current, recorded.CurvaturePerMeter, recorded.Direction, request);
            if (generated is null || !IsEquivalent(recorded, generated) ||
                !IsSamePose(generated.End, node.Pose))
            {
                failureReason = "搜索原语无法按当前解析规则确定性重建。";
                return false;
            }

            reconstructed.Add(generated);
            current = generated.End;
        }

        // Primitives are exposed through a read-only wrapper over the local list.
        path = new BacktrackedPath(
            start.Pose!,
            start.Direction,
            start.CurvaturePerMeter,
            reconstructed.AsReadOnly());
        return true;
    }

    /// <summary>
    /// Goal truncation must agree too, so a truncated recorded step cannot be replayed as a full
    /// one or the other way round.
    /// </summary>
    private static bool IsEquivalent(
        MotionPrimitive expected,
        MotionPrimitive actual)
    {
        return expected.Direction == actual.Direction &&
             expected.IsGoalTruncation == actual.IsGoalTruncation &&
             Math.Abs(expected.CurvaturePerMeter - actual.CurvaturePerMeter) <=
             PoseComparisonTolerance &&
             Math.Abs(expected.ActualLengthMeters - actual.ActualLengthMeters) <=
             LengthComparisonTolerance;
    }

    private static bool IsSamePose(Pose2D? first, Pose2D? second)
    {
        return IsFinitePose(first) && IsFinitePose(second) &&
             Math.Abs(first!.X - second!.X) <= PoseComparisonTolerance &&
             Math.Abs(first.Y - second.Y) <= PoseComparisonTolerance &&
             Math.Abs(AngleMath.ShortestSignedDifference(
                 first.Heading, second.Heading)) <= PoseComparisonTolerance;
    }

    private static bool IsFinitePose(Pose2D? pose)
    {
        return pose is not null && NumericGuard.IsFinite(pose.X) &&
             NumericGuard.IsFinite(pose.Y) && NumericGuard.IsFinite(pose.Heading);
    }

    private static bool IsTravelDirection(TravelDirection direction)
    {
        return direction == TravelDirection.Forward || direction == TravelDirection.Reverse;
    }
}
