/*
 * Finds the closest point on a reference polyline to a vehicle position and derives tracking
 * errors from it. The Trajectory2D overloads run ProjectRange over either the whole trajectory or
 * an arc-length window around the previous result. ProjectRange uses FindClosestProjection to pick
 * one segment and ratio, and BuildProjection turns that single match into lateral, heading and
 * distance values. The list overloads validate a raw reference window, can measure against
 * separate matching positions, and return an interpolated point plus an optional tangent. The
 * class holds no state, so each call stands alone.
 */
using System;
using System.Collections.Generic;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Trajectory;

/// <summary>
/// 将车辆位姿投影到参考轨迹，并计算横向误差和航向误差。
/// </summary>
public static class TrajectoryProjector
{
    // 有限精度计算会在几何上等距的线段交点附近产生极小的距离差。
    // 1e-12m²对应约1μm的距离差；后续线段只有在明显更近时才替换当前匹配。
    private const double DistanceTieToleranceSquaredMeters = 1e-12;

    /// <summary>
    /// 寻找轨迹上离车辆当前几何位置最近的投影点。
    /// </summary>
    /// <param name="trajectory">参考轨迹。</param>
    /// <param name="vehiclePoseInWorld">车辆在世界坐标系中的当前位姿。</param>
    /// <returns>包含线性插值参考点、横向误差和航向误差的投影结果。</returns>
    public static TrajectoryProjection Project(
        Trajectory2D trajectory,
        Pose2D vehiclePoseInWorld)
    {
        // This is a full-range search with no preferred arc length. Segments within the tie
        // tolerance of each other therefore resolve to the earliest one in order.
        EnsureTrajectoryNotNull(trajectory);
        return ProjectRange(
            trajectory,
            vehiclePoseInWorld,
            0.0,
            trajectory.TotalLengthMeters,
            preferredArcLengthMeters: null);
    }

    /// <summary>
    /// 在上一次投影弧长附近搜索，避免轨迹闭合或自交时跳到不相关的另一段。
    /// 后向搜索距离应足以容纳定位延迟和一个控制周期内的车辆运动。
    /// </summary>
    public static TrajectoryProjection Project(
        Trajectory2D trajectory,
        Pose2D vehiclePoseInWorld,
        double previousArcLengthMeters,
        double maximumBackwardSearchDistanceMeters,
        double maximumForwardSearchDistanceMeters)
    {
        EnsureTrajectoryNotNull(trajectory);
        NumericGuard.EnsureFiniteNonNegative(
            previousArcLengthMeters,
            nameof(previousArcLengthMeters));
        NumericGuard.EnsureFiniteNonNegative(
            maximumBackwardSearchDistanceMeters,
            nameof(maximumBackwardSearchDistanceMeters));
        NumericGuard.EnsureFinitePositive(
            maximumForwardSearchDistanceMeters,
            nameof(maximumForwardSearchDistanceMeters));
        // The previous arc length must lie on the trajectory; the window bounds below are clamped,
        // but this value is not.
        if (previousArcLengthMeters > trajectory.TotalLengthMeters)
        {
            throw new ArgumentOutOfRangeException(
                nameof(previousArcLengthMeters),
                "上次投影弧长不能超过轨迹总长度。");
        }

        // Example: total 100 m, previous 10 m, backward 5 m and forward 20 m give the window [5,
        // 30] m. A previous value of 2 m with backward 5 m clamps the lower end to 0.
        var minimumArcLengthMeters = Math.Max(
            0.0,
            previousArcLengthMeters - maximumBackwardSearchDistanceMeters);
        var maximumArcLengthMeters = Math.Min(
            trajectory.TotalLengthMeters,
            previousArcLengthMeters + maximumForwardSearchDistanceMeters);
        // The previous arc length is passed as the preferred value. Among candidates within the
        // tie tolerance, the one nearest to it along the path wins.
        return ProjectRange(
            trajectory,
            vehiclePoseInWorld,
            minimumArcLengthMeters,
            maximumArcLengthMeters,
            previousArcLengthMeters);
    }

    /// <summary>Projects a point onto the supplied non-empty reference window.</summary>
    /// <param name="referencePoints">Ordered reference window.</param>
    /// <param name="positionInWorld">World-frame position to project.</param>
    /// <param name="projectedPositionInWorld">Closest point on the selected reference window.</param>
    /// <param name="matchingPositionsInWorld">Optional horizontal matching positions for the reference points.</param>
    /// <returns>The nearest reference point interpolated within its segment.</returns>
    public static TrajectoryPoint Project(
        IReadOnlyList<TrajectoryPoint> referencePoints,
        Point2D positionInWorld,
        out Point2D projectedPositionInWorld,
        IReadOnlyList<Point2D> matchingPositionsInWorld = null)
    {
        // Runs the same search as the overload below and discards the tangent output.
        return Project(
            referencePoints,
            positionInWorld,
            out projectedPositionInWorld,
            out _,
            matchingPositionsInWorld);
    }

    /// <summary>
    /// Projects a point onto a reference window and returns the oriented reference line's tangent.
    /// </summary>
    public static TrajectoryPoint Project(
        IReadOnlyList<TrajectoryPoint> referencePoints,
        Point2D positionInWorld,
        out Point2D projectedPositionInWorld,
        out double? pathTangentYawRadians,
        IReadOnlyList<Point2D> matchingPositionsInWorld = null)
    {
        ValidateReference(referencePoints, matchingPositionsInWorld);
        // Every segment of the window is searched with zero tie tolerance and no preferred arc
        // length, so only a strictly smaller distance replaces an earlier match. The bounds equal
        // the first and last arc lengths, so the window clamp leaves ratios unchanged.
        var match = FindClosestProjection(
            referencePoints,
            matchingPositionsInWorld,
            positionInWorld,
            0,
            Math.Max(0, referencePoints.Count - 2),
            referencePoints[0].ArcLengthMeters,
            referencePoints[referencePoints.Count - 1].ArcLengthMeters,
            preferredArcLength: null,
            distanceTieToleranceSquared: 0.0);
        // The returned point interpolates the reference points' own poses, curvature and speed.
        // projectedPositionInWorld comes from the matching positions when they are supplied, so
        // the two positions can differ.
        var nearest = referencePoints.Count == 1
            ? referencePoints[0]
            : Trajectory2D.InterpolateSegment(
                referencePoints[match.SegmentStartIndex],
                referencePoints[match.SegmentStartIndex + 1],
                match.InterpolationRatio);
        projectedPositionInWorld = match.Position;
        pathTangentYawRadians = null;
        // The tangent follows the selected segment in whichever geometry was searched. It stays
        // null for a single point and for a zero-length segment, which matching positions can
        // contain because only reference points are checked for coincidence.
        if (referencePoints.Count > 1)
        {
            var segmentStart = GetPosition(
                referencePoints,
                matchingPositionsInWorld,
                match.SegmentStartIndex);
            var segmentEnd = GetPosition(
                referencePoints,
                matchingPositionsInWorld,
                match.SegmentStartIndex + 1);
            var tangentX = segmentEnd.XMeters - segmentStart.XMeters;
            var tangentY = segmentEnd.YMeters - segmentStart.YMeters;

            // The reference sequence is the oriented reference path, independent
            // of the vehicle's current heading.
            if (tangentX != 0.0 || tangentY != 0.0)
            {
                // For example, a segment from (0, 0) to (0, 2) gives π/2.
                pathTangentYawRadians = Math.Atan2(tangentY, tangentX);
            }
        }

        return nearest;
    }

    // 只在调用方给出的弧长窗口内逐段求投影；各类轨迹投影共享同一数学路径。
    private static TrajectoryProjection ProjectRange(
        Trajectory2D trajectory,
        Pose2D vehiclePoseInWorld,
        double minimumArcLengthMeters,
        double maximumArcLengthMeters,
        double? preferredArcLengthMeters)
    {
        // The search uses the trajectory's own point positions, and the segment range comes from
        // the window bounds. A bound landing exactly on a stored point includes the segment
        // starting there, whose ratio is then clamped to 0.
        var match = FindClosestProjection(
            trajectory.Points,
            matchingPositions: null,
            new Point2D(
                vehiclePoseInWorld.XMeters,
                vehiclePoseInWorld.YMeters),
            trajectory.FindSegmentStartIndex(minimumArcLengthMeters),
            trajectory.FindSegmentStartIndex(maximumArcLengthMeters),
            minimumArcLengthMeters,
            maximumArcLengthMeters,
            preferredArcLengthMeters,
            DistanceTieToleranceSquaredMeters);
        return BuildProjection(trajectory, vehiclePoseInWorld, match);
    }

    private static ProjectionMatch FindClosestProjection(
        IReadOnlyList<TrajectoryPoint> points,
        IReadOnlyList<Point2D> matchingPositions,
        Point2D position,
        int firstSegment,
        int lastSegment,
        double minimumArcLength,
        double maximumArcLength,
        double? preferredArcLength,
        double distanceTieToleranceSquared)
    {
        if (points.Count == 1)
        {
            // A single finite reference point is a point, not a segment.
            // Returning it also prevents division by the zero-length tangent.
            var point = GetPosition(points, matchingPositions, 0);
            return new ProjectionMatch(0, 0.0, point, SquaredDistance(point, position));
        }
        // Any finite squared distance is below infinity minus the tolerance, so the first
        // evaluated segment always replaces these starting values.
        var bestMatch = new ProjectionMatch();
        var minimumDistance = double.PositiveInfinity;
        var smallestArcLengthError = double.PositiveInfinity;
        var segmentStart = GetPosition(points, matchingPositions, firstSegment);

        for (var index = firstSegment; index <= lastSegment; index++)
        {
            var segmentEnd = GetPosition(
                points,
                matchingPositions,
                index + 1);
            var xDifferenceMeters = EnsureFiniteCalculation(
                segmentEnd.XMeters - segmentStart.XMeters);
            var yDifferenceMeters = EnsureFiniteCalculation(
                segmentEnd.YMeters - segmentStart.YMeters);

            // 同一轨迹点序列的相邻坐标不应重合。若退化，投影比例设为0，等价于采用前一个端点。
            var segmentLengthSquared = EnsureFiniteCalculation(
                (xDifferenceMeters * xDifferenceMeters) +
                (yDifferenceMeters * yDifferenceMeters));
            var relativeX = EnsureFiniteCalculation(
                position.XMeters - segmentStart.XMeters);
            var relativeY = EnsureFiniteCalculation(
                position.YMeters - segmentStart.YMeters);
            // The ratio is dot(position - start, segment) / |segment|², clamped to [0, 1].
            // Example: segment (0, 0)→(2, 0) and position (1.5, 1) give 3 / 4 = 0.75, nearest
            // point (1.5, 0) and squared distance 1.
            var unclampedRatio = segmentLengthSquared == 0.0
                ? 0.0
                : InterpolationMath.Clamp01(EnsureFiniteCalculation(
                    ((relativeX * xDifferenceMeters) +
                     (relativeY * yDifferenceMeters)) /
                    segmentLengthSquared));
            // Applied after the [0, 1] clamp so that, on the window's end segments, the candidate
            // stays inside the arc-length window.
            var interpolationRatio = ClampToSearchWindow(
                points[index],
                points[index + 1],
                unclampedRatio,
                minimumArcLength,
                maximumArcLength);
            var nearestPosition = new Point2D(
                EnsureFiniteCalculation(
                    segmentStart.XMeters +
                    (interpolationRatio * xDifferenceMeters)),
                EnsureFiniteCalculation(
                    segmentStart.YMeters +
                    (interpolationRatio * yDifferenceMeters)));
            var distanceSquared = SquaredDistance(nearestPosition, position);
            // This arc length is used only to compare against the preferred arc length when
            // distances tie.
            var candidateArcLength = InterpolationMath.Lerp(
                points[index].ArcLengthMeters,
                points[index + 1].ArcLengthMeters,
                interpolationRatio);
            var arcLengthError = preferredArcLength.HasValue
                ? Math.Abs(candidateArcLength - preferredArcLength.Value)
                : 0.0;

            // A later segment wins outright only by being closer by more than the tolerance. A
            // near-tie wins only when a preferred arc length exists and the candidate's arc length
            // is strictly nearer to it than the current best's.
            var isCloser =
                distanceSquared < minimumDistance - distanceTieToleranceSquared;
            var isEquallyCloseButCloserToHistory =
                preferredArcLength.HasValue &&
                Math.Abs(distanceSquared - minimumDistance) <=
                    distanceTieToleranceSquared &&
                arcLengthError < smallestArcLengthError;
            if (isCloser || isEquallyCloseButCloserToHistory)
            {
                bestMatch = new ProjectionMatch(
                    index,
                    interpolationRatio,
                    nearestPosition,
                    distanceSquared);
                minimumDistance = distanceSquared;
                smallestArcLengthError = arcLengthError;
            }
            // Moving a single point at a time keeps the prior point available as the next segment start.
            segmentStart = segmentEnd;
        }

        return bestMatch;
    }

    private static Point2D GetPosition(
        IReadOnlyList<TrajectoryPoint> points,
        IReadOnlyList<Point2D> matchingPositions,
        int index)
    {
        // When supplied, matching positions replace the points' poses for all distance and tangent
        // geometry, while arc lengths still come from the points.
        if (matchingPositions is { })
        {
            return matchingPositions[index];
        }

        return new Point2D(
            points[index].PoseInWorld.XMeters,
            points[index].PoseInWorld.YMeters);
    }

    private static double SquaredDistance(
        Point2D first,
        Point2D second)
    {
        var xDifferenceMeters = EnsureFiniteCalculation(
            first.XMeters - second.XMeters);
        var yDifferenceMeters = EnsureFiniteCalculation(
            first.YMeters - second.YMeters);
        // Each difference and the sum are checked, so overflow on extreme coordinates raises
        // ArithmeticException instead of producing infinity.
        return EnsureFiniteCalculation(
            (xDifferenceMeters * xDifferenceMeters) +
            (yDifferenceMeters * yDifferenceMeters));
    }

    private static void ValidateReference(
        IReadOnlyList<TrajectoryPoint> points,
        IReadOnlyList<Point2D> matchingPositions)
    {
        if (points is null)
        {
            throw new ArgumentNullException(nameof(points));
        }
        if (points.Count == 0)
        {
            throw new ArgumentException(
                "参考窗口不能为空。",
                nameof(points));
        }
        // Matching positions are indexed in step with the reference points, so their counts must
        // agree.
        if (matchingPositions is { } && matchingPositions.Count != points.Count)
        {
            throw new ArgumentException(
                "匹配几何须与参考点一一对应。",
                nameof(matchingPositions));
        }

        for (var index = 1; index < points.Count; index++)
        {
            if (points[index].ArcLengthMeters <= points[index - 1].ArcLengthMeters)
            {
                throw new ArgumentException(
                    "参考窗口弧长必须严格递增。",
                    nameof(points));
            }

            // Uses exact equality rather than Trajectory2D's 1e-6 m rule, so nearly coincident
            // neighbours are accepted here.
            if (points[index].PoseInWorld.XMeters ==
                    points[index - 1].PoseInWorld.XMeters &&
                points[index].PoseInWorld.YMeters ==
                    points[index - 1].PoseInWorld.YMeters)
            {
                throw new ArgumentException(
                    "相邻参考点位置不能重合。",
                    nameof(points));
            }
        }
    }

    private static double EnsureFiniteCalculation(double value)
    {
        if (!NumericGuard.IsFinite(value))
        {
            throw new ArithmeticException("轨迹投影产生了非有限值。");
        }

        return value;
    }

    private static double ClampToSearchWindow(
        TrajectoryPoint segmentStart,
        TrajectoryPoint segmentEnd,
        double interpolationRatio,
        double minimumArcLengthMeters,
        double maximumArcLengthMeters)
    {
        var arcLengthIncrement =
            segmentEnd.ArcLengthMeters - segmentStart.ArcLengthMeters;
        // Converts the arc-length window into ratio limits on this segment. Example: a segment
        // from 10 m to 20 m with window [12, 30] m gives limits 0.2 and 1, so a ratio of 0.1
        // becomes 0.2.
        var minimumRatio = Math.Max(
            0.0,
            (minimumArcLengthMeters - segmentStart.ArcLengthMeters) /
                arcLengthIncrement);
        var maximumRatio = Math.Min(
            1.0,
            (maximumArcLengthMeters - segmentStart.ArcLengthMeters) /
                arcLengthIncrement);
        if (interpolationRatio < minimumRatio)
        {
            return minimumRatio;
        }

        if (interpolationRatio > maximumRatio)
        {
            return maximumRatio;
        }

        return interpolationRatio;
    }

    // 结果中的所有几何量都来自单个被选择的线段和单次插值比例。
    private static TrajectoryProjection BuildProjection(
        Trajectory2D trajectory,
        Pose2D vehiclePoseInWorld,
        ProjectionMatch match)
    {
        // Uses the trajectory's own points, which is the same geometry FindClosestProjection
        // searched, since ProjectRange passes no matching positions.
        var segmentStart = trajectory[match.SegmentStartIndex];
        var segmentEnd = trajectory[match.SegmentStartIndex + 1];

        // Re-interpolating with the stored ratio takes arc length, yaw, curvature and speed from
        // the same place along the segment.
        var referencePoint = trajectory.InterpolateSegment(
            match.SegmentStartIndex,
            match.InterpolationRatio);

        var segmentXDifferenceMeters =
            segmentEnd.PoseInWorld.XMeters -
            segmentStart.PoseInWorld.XMeters;
        var segmentYDifferenceMeters =
            segmentEnd.PoseInWorld.YMeters -
            segmentStart.PoseInWorld.YMeters;
        var segmentLengthMeters = Math.Sqrt(
            (segmentXDifferenceMeters * segmentXDifferenceMeters) +
            (segmentYDifferenceMeters * segmentYDifferenceMeters));

        // 横向误差使用线段长度归一化；车辆位于轨迹右侧时为正，左侧时为负。
        var vehicleToReferenceXMeters =
            referencePoint.PoseInWorld.XMeters -
            vehiclePoseInWorld.XMeters;
        var vehicleToReferenceYMeters =
            referencePoint.PoseInWorld.YMeters -
            vehiclePoseInWorld.YMeters;
        // Computes the cross product of the segment direction with the vehicle-to-reference
        // vector, divided by segment length. Example: a segment along +x of length 2, vehicle (1,
        // -1) and reference (1, 0) give (2 × 1 - 0 × 0) / 2 = 1, positive for a vehicle right of
        // travel. The length is non-zero because Trajectory2D rejects coincident neighbours.
        var lateralErrorMeters =
            ((segmentXDifferenceMeters * vehicleToReferenceYMeters) -
             (segmentYDifferenceMeters * vehicleToReferenceXMeters)) /
            segmentLengthMeters;

        // Takes the reference yaw minus the vehicle yaw, wrapped. For example, reference 0.1 and
        // vehicle -0.1 give +0.2.
        var headingErrorRadians = AngleMath.ShortestDifferenceRadians(
            referencePoint.PoseInWorld.YawRadians,
            vehiclePoseInWorld.YawRadians);

        // The distance is the root of the search match's squared distance, and the remaining
        // length is taken from the interpolated arc length.
        return new TrajectoryProjection(
            match.SegmentStartIndex,
            referencePoint,
            lateralErrorMeters,
            headingErrorRadians,
            Math.Sqrt(match.DistanceSquared),
            trajectory.GetRemainingDistanceMeters(
                referencePoint.ArcLengthMeters));
    }

    private static void EnsureTrajectoryNotNull(
        Trajectory2D trajectory)
    {
        if (trajectory == null)
        {
            throw new ArgumentNullException(nameof(trajectory));
        }
    }

    /// <summary>
    /// Holds the segment search result: the segment, the position along it, the nearest position in
    /// the searched geometry and its squared distance. Its default value points at segment 0 with
    /// ratio 0.
    /// </summary>
    private readonly struct ProjectionMatch
    {
        internal ProjectionMatch(
            int segmentStartIndex,
            double interpolationRatio,
            Point2D position,
            double distanceSquared)
        {
            SegmentStartIndex = segmentStartIndex;
            InterpolationRatio = interpolationRatio;
            Position = position;
            DistanceSquared = distanceSquared;
        }

        internal int SegmentStartIndex { get; }

        internal double InterpolationRatio { get; }

        internal Point2D Position { get; }

        internal double DistanceSquared { get; }
    }
}
