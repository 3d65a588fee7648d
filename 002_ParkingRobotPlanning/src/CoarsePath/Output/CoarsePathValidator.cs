/*
 * Re-checks a finished coarse path and its direction segments against the request, returning false
 * with a reason on the first violated rule. TryValidate first checks the inputs, the
 * direction-change policy, the curvature limit and the start point. It then walks every point for
 * finite values, curvature, pose collision and honestly reported clearance. Each point is compared
 * with its predecessor for arc length, unwrapped heading, gear-switch duplicates and swept
 * collision. It ends with the last point's goal tolerance and source, then segment coverage in
 * AreSegmentsValid. The reported minimum combines per-point stored clearances and per-step swept
 * clearances.
 */
using ParkingRobot.Planning.CoarsePath.Search;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Output;

/// <summary>
/// 复核最终粗路径点序列本身满足的连续约束，不替搜索过程背书。
/// </summary>
public sealed class CoarsePathValidator
{
    /// <summary>
    /// Shared absolute tolerance for metres, radians and arc lengths below; e.g. an expected 0.5 m
    /// step passes when measured at 0.5000008 m.
    /// </summary>
    private const double NumericTolerance = 1.0e-6;
    private readonly FootprintCollisionChecker _collisionChecker;

    public CoarsePathValidator()
        : this(new FootprintCollisionChecker())
    {
    }

    public CoarsePathValidator(FootprintCollisionChecker collisionChecker)
    {
        _collisionChecker = collisionChecker ??
             throw new ArgumentNullException(nameof(collisionChecker));
    }

    /// <summary>
    /// 当且仅当路径与分段的索引、弧长、换向、起终点、曲率、障碍裕量和重复点契约成立时通过。
    /// </summary>
    public bool TryValidate(
        IReadOnlyList<CoarsePathPoint> path,
        IReadOnlyList<PathSegment> segments,
        PlanningRequest? request,
        out double minimumBodyClearanceMeters,
        out string failureReason)
    {
        minimumBodyClearanceMeters = 0.0;
        failureReason = string.Empty;

        if (path is null || segments is null || request is null || request.Map is null ||
            request.Vehicle is null || request.Configuration is null || path.Count == 0 || segments.Count == 0)
        {
            failureReason = "最终路径或复核请求为空。";
            return false;
        }

        if (!request.Configuration.AllowDirectionChanges && segments.Count != 1)
        {
            failureReason = "最终路径包含请求禁止的换向。";
            return false;
        }

        if (!VehicleKinematics.TryGetMaximumCurvaturePerMeter(
                request.Vehicle, out double maximumCurvature))
        {
            failureReason = "车辆曲率约束无效。";
            return false;
        }

        CoarsePathPoint first = path[0];
        if (!IsValidPoint(first) || first.Source != CoarsePathPointSource.Start ||
            first.IsGearSwitchPoint || Math.Abs(first.ArcLength) > NumericTolerance ||
            !IsSamePose(first, request.Start))
        {
            failureReason = "最终路径首点不符合起点契约。";
            return false;
        }

        // Starts at infinity, so a path with no obstacle in range can report an infinite minimum
        // clearance.
        double minimumClearance = double.PositiveInfinity;
        for (int index = 0; index < path.Count; index++)
        {
            CoarsePathPoint point = path[index];
            if (!IsValidPoint(point) ||
                Math.Abs(point.VehicleCurvature) > maximumCurvature + NumericTolerance)
            {
                failureReason = "最终路径包含非法数值或超限曲率。";
                return false;
            }

            Pose2D pose = new(point.X, point.Y, point.Heading);
            // The stored BodyClearance may understate but must not exceed the clearance the
            // checker measures at this pose with zero extra margin.
            if (!_collisionChecker.IsPoseCollisionFree(
                    pose,
                    request.Map,
                    request.Vehicle,
                    additionalMarginMeters: 0.0,
                    out double poseClearanceMeters) ||
                IsClearanceOverclaimed(point.BodyClearance, poseClearanceMeters))
            {
                failureReason = "最终路径点未通过连续车体碰撞复核。";
                return false;
            }
            // The stored value, not the measured one, enters the minimum, so the result never
            // exceeds what the path itself claims.
            minimumClearance = Math.Min(minimumClearance, point.BodyClearance);

            if (index == 0)
            {
                continue;
            }

            CoarsePathPoint previous = path[index - 1];
            // Arc length may stay equal but must not drop by more than the tolerance. The
            // unwrapped heading must move by exactly the shortest wrapped difference: headings 3.1
            // and -3.1 need an unwrapped step of about 0.083 rad in magnitude, not 6.2.
            if (point.ArcLength + NumericTolerance < previous.ArcLength ||
                !IsUnwrappedHeadingContinuous(previous, point))
            {
                failureReason = "最终路径的弧长或展开航向不连续。";
                return false;
            }

            // A repeated pose at the same arc length is allowed only as a gear-switch pair: the
            // second point flips direction and carries the switch flag.
            if (IsDuplicatePoseAndArcLength(previous, point))
            {
                if (previous.Direction == point.Direction || !point.IsGearSwitchPoint)
                {
                    failureReason = "相邻重复点不是合法换向对。";
                    return false;
                }
            }
            else if (point.IsGearSwitchPoint ||
                     point.ArcLength <= previous.ArcLength + NumericTolerance ||
                     !IsArcIncrementConsistent(previous, point))
            {
                failureReason = "非换向路径点的弧长增量不一致。";
                return false;
            }

            Pose2D previousPose = new(previous.X, previous.Y, previous.Heading);
            // Runs for every step, including the zero-length gear-switch pair, using the
            // configured maximum collision-check step.
            if (!_collisionChecker.IsSweptMotionCollisionFree(
                    previousPose,
                    pose,
                    request.Map,
                    request.Vehicle,
                    request.Configuration.MaximumCollisionCheckStepMeters,
                    out double segmentClearanceMeters))
            {
                failureReason = "最终路径相邻点之间的车体扫掠碰撞复核失败。";
                return false;
            }
            minimumClearance = Math.Min(minimumClearance, segmentClearanceMeters);
        }

        // A single-point path is the start itself and only has to meet the goal tolerance; longer
        // paths must end on a goal truncation point.
        CoarsePathPoint last = path[^1];
        if (!GoalToleranceChecker.IsSatisfied(
                new Pose2D(last.X, last.Y, last.Heading),
                request.Goal,
                request.Configuration,
                last.Direction,
                request.GoalDirection) ||
            (path.Count > 1 && last.Source != CoarsePathPointSource.GoalTruncation))
        {
            failureReason = "最终路径末点未满足终点容差、方向或来源契约。";
            return false;
        }

        if (!AreSegmentsValid(path, segments, out failureReason))
        {
            return false;
        }

        // Set only on success; every failure leaves the initial 0.0.
        minimumBodyClearanceMeters = minimumClearance;
        return true;
    }

    /// <summary>
    /// Segments must be numbered 0, 1, 2 and so on, tile the path contiguously from index 0 to the
    /// last point, keep one direction each, and carry switch flags that match the points. Example:
    /// a 10-point path with a switch at index 5 needs segment [0..4] ending at a switch and segment
    /// [5..9] starting at one.
    /// </summary>
    private static bool AreSegmentsValid(
        IReadOnlyList<CoarsePathPoint> path,
        IReadOnlyList<PathSegment> segments,
        out string failureReason)
    {
        failureReason = string.Empty;
        int expectedStartIndex = 0;
        for (int segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            PathSegment segment = segments[segmentIndex];
            if (segment is null || segment.SegmentIndex != segmentIndex ||
                segment.StartIndex != expectedStartIndex || segment.StartIndex < 0 ||
                segment.EndIndex < segment.StartIndex || segment.EndIndex >= path.Count ||
                segment.StartsAtGearSwitch != path[segment.StartIndex].IsGearSwitchPoint)
            {
                failureReason = "方向分段索引或起始换向标记无效。";
                return false;
            }

            for (int pointIndex = segment.StartIndex; pointIndex <= segment.EndIndex; pointIndex++)
            {
                if (path[pointIndex].Direction != segment.Direction)
                {
                    failureReason = "方向分段包含不同方向的路径点。";
                    return false;
                }
            }

            // The last segment never counts as ending at a switch, because no segment follows it.
            bool endsAtSwitch = segmentIndex + 1 < segments.Count &&
                 segment.EndIndex + 1 < path.Count &&
                 path[segment.EndIndex + 1].IsGearSwitchPoint;
            if (segment.EndsAtGearSwitch != endsAtSwitch)
            {
                failureReason = "方向分段末尾换向标记无效。";
                return false;
            }

            expectedStartIndex = segment.EndIndex + 1;
        }

        if (expectedStartIndex != path.Count)
        {
            failureReason = "方向分段未完整覆盖路径点。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clearance may be positive infinity but not NaN or negative. Direction must be one of the two
    /// named enum values, which rejects other integers cast to the enum.
    /// </summary>
    private static bool IsValidPoint(CoarsePathPoint? point)
    {
        if (point is null || !NumericGuard.IsFinite(point.X) ||
            !NumericGuard.IsFinite(point.Y) || !NumericGuard.IsFinite(point.Heading) ||
            !NumericGuard.IsFinite(point.UnwrappedHeading) ||
            !NumericGuard.IsFinite(point.ArcLength) || point.ArcLength < 0.0 ||
            !NumericGuard.IsFinite(point.VehicleCurvature) ||
            !IsTravelDirection(point.Direction) || !IsValidClearance(point.BodyClearance))
        {
            return false;
        }

        return Math.Abs(AngleMath.ShortestSignedDifference(
            point.Heading,
            AngleMath.NormalizeRadians(point.Heading))) <= NumericTolerance;
    }

    private static bool IsSamePose(CoarsePathPoint? point, Pose2D? pose)
    {
        return point is not null && pose is not null &&
             Math.Abs(point.X - pose.X) <= NumericTolerance &&
             Math.Abs(point.Y - pose.Y) <= NumericTolerance &&
             Math.Abs(AngleMath.ShortestSignedDifference(point.Heading, pose.Heading)) <=
             NumericTolerance;
    }

    private static bool IsUnwrappedHeadingContinuous(
        CoarsePathPoint previous,
        CoarsePathPoint current)
    {
        double wrappedDifference = AngleMath.ShortestSignedDifference(
            previous.Heading,
            current.Heading);
        return NumericGuard.IsFinite(wrappedDifference) &&
             Math.Abs((current.UnwrappedHeading - previous.UnwrappedHeading) -
                 wrappedDifference) <= NumericTolerance;
    }

    private static bool IsDuplicatePoseAndArcLength(
        CoarsePathPoint previous,
        CoarsePathPoint current)
    {
        return Math.Abs(previous.X - current.X) <= NumericTolerance &&
             Math.Abs(previous.Y - current.Y) <= NumericTolerance &&
             Math.Abs(AngleMath.ShortestSignedDifference(
                 previous.Heading,
                 current.Heading)) <= NumericTolerance &&
             Math.Abs(previous.ArcLength - current.ArcLength) <= NumericTolerance;
    }

    /// <summary>
    /// At zero curvature the expected step is the straight-line distance; otherwise it is the
    /// heading change divided by the current point's curvature. Example: curvature 0.2 per m with a
    /// 0.1 rad heading change expects 0.5 m. A curved step with no heading change expects 0 and is
    /// rejected by the positive-length rule.
    /// </summary>
    private static bool IsArcIncrementConsistent(
        CoarsePathPoint previous,
        CoarsePathPoint current)
    {
        double expectedLength;
        if (Math.Abs(current.VehicleCurvature) < 1.0e-12)
        {
            double dx = current.X - previous.X;
            double dy = current.Y - previous.Y;
            expectedLength = Math.Sqrt((dx * dx) + (dy * dy));
        }
        else
        {
            double wrappedDifference = AngleMath.ShortestSignedDifference(
                previous.Heading,
                current.Heading);
            expectedLength = Math.Abs(wrappedDifference / current.VehicleCurvature);
        }

        return NumericGuard.IsFinite(expectedLength) && expectedLength > 0.0 &&
             Math.Abs((current.ArcLength - previous.ArcLength) - expectedLength) <=
             NumericTolerance;
    }

    /// <summary>
    /// An infinite stored clearance is honest only if the checker also measured infinity. Any
    /// finite claim may exceed the measurement by at most the tolerance.
    /// </summary>
    private static bool IsClearanceOverclaimed(
        double reportedClearanceMeters,
        double checkedClearanceMeters)
    {
        if (double.IsPositiveInfinity(reportedClearanceMeters))
        {
            return !double.IsPositiveInfinity(checkedClearanceMeters);
        }

        return reportedClearanceMeters >
             checkedClearanceMeters + NumericTolerance;
    }

    private static bool IsValidClearance(double clearanceMeters)
    {
        return !double.IsNaN(clearanceMeters) && clearanceMeters >= 0.0;
    }

    private static bool IsTravelDirection(TravelDirection direction)
    {
        return direction == TravelDirection.Forward || direction == TravelDirection.Reverse;
    }
}
