/*
 * Finds the point on a Trajectory2D closest to a vehicle position and turns it into a
 * TrajectoryProjection. Each Project overload validates its input and chooses an inclusive range
 * of segment start indices: either the whole trajectory or a window around a previous arc length.
 * ProjectRange then computes each segment's clamped foot point and keeps the nearest.
 * BuildProjection derives lateral error, heading error and remaining distance from that winner.
 * The class keeps no state; a caller tracking a vehicle passes the previous result's
 * ArcLengthMeters back in to keep the windowed search near it.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Trajectory
{
    /// <summary>
    /// 将车辆位姿投影到二维轨迹上，计算横向误差、横摆角误差和剩余距离。
    /// </summary>
    /// <remarks>
    /// 投影对搜索范围内的每一条离散线段计算垂足，选择距离最短的线段；带弧长窗口的重载把搜索
    /// 范围限制在上次投影弧长附近，并在距离相同时优先选择弧长更接近上次投影的候选。
    /// </remarks>
    public static class TrajectoryProjector
    {
        /// <summary>
        /// Squared distances within this many square metres of the best so far count as equal. A
        /// later segment must beat the best by more than this to replace it.
        /// </summary>
        private const double DistanceTieToleranceSquaredMeters = 1.0e-12;

        /// <summary>
        /// 在整条轨迹上将车辆投影到最近的离散线段。
        /// </summary>
        /// <param name="trajectory">用于投影的离散二维轨迹，不能为null。</param>
        /// <param name="vehiclePoseInWorld">当前车辆世界坐标中的二维位姿。</param>
        /// <returns>整条轨迹上最近的参考点和误差。</returns>
        /// <exception cref="ArgumentNullException"><paramref name="trajectory"/>为null。</exception>
        /// <exception cref="ArgumentOutOfRangeException">位姿的任一字段不是有限数值。</exception>
        /// <remarks>
        /// 扫描复杂度是轨迹线段数量的线性时间。
        /// </remarks>
        public static TrajectoryProjection Project(Trajectory2D trajectory, Pose2D vehiclePoseInWorld)
        {
            ValidateProjectionInput(trajectory, vehiclePoseInWorld, nameof(vehiclePoseInWorld));

            // Count-2 is the last valid segment start, and construction guarantees at least one
            // segment. Passing null disables the arc-length tie-break, so among equally close
            // segments the lowest index wins.
            return ProjectRange(
                trajectory,
                vehiclePoseInWorld,
                0,
                trajectory.Count - 2,
                null);
        }

        /// <summary>
        /// 在上次投影弧长附近的有限弧长窗口内将车辆投影到轨迹上。
        /// </summary>
        /// <param name="trajectory">用于投影的离散二维轨迹，不能为null。</param>
        /// <param name="vehiclePoseInWorld">当前车辆世界坐标中的二维位姿。</param>
        /// <param name="previousArcLengthMeters">上次投影在轨迹上的累计弧长，单位为米。</param>
        /// <param name="maximumBackwardSearchDistanceMeters">允许向轨迹起点回退的最大累计弧长，单位为米。</param>
        /// <param name="maximumForwardSearchDistanceMeters">允许向轨迹终点前进的最大累计弧长，单位为米。</param>
        /// <returns>搜索窗口内找到的最近参考点和误差。</returns>
        /// <exception cref="ArgumentNullException"><paramref name="trajectory"/>为null。</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// 位姿的任一字段不是有限数值、弧长或回退距离为负、前进距离不为正，或上次弧长超过轨迹总长度。
        /// </exception>
        /// <remarks>
        /// 范围端点由两次对数复杂度的弧长查询得出，因此扫描长度受弧长窗口约束，而不受整条轨迹长度约束。
        /// </remarks>
        public static TrajectoryProjection Project(
            Trajectory2D trajectory,
            Pose2D vehiclePoseInWorld,
            double previousArcLengthMeters,
            double maximumBackwardSearchDistanceMeters,
            double maximumForwardSearchDistanceMeters)
        {
            ValidateProjectionInput(trajectory, vehiclePoseInWorld, nameof(vehiclePoseInWorld));
            NumericGuard.EnsureFiniteNonNegative(previousArcLengthMeters, nameof(previousArcLengthMeters));
            NumericGuard.EnsureFiniteNonNegative(
                maximumBackwardSearchDistanceMeters,
                nameof(maximumBackwardSearchDistanceMeters));
            NumericGuard.EnsureFinitePositive(
                maximumForwardSearchDistanceMeters,
                nameof(maximumForwardSearchDistanceMeters));
            // Requiring a previous arc length inside the trajectory keeps the window below
            // anchored on it.
            if (previousArcLengthMeters > trajectory.TotalLengthMeters)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(previousArcLengthMeters),
                    "上次投影弧长不能超过轨迹总长度。");
            }

            // Example: on a 10 m trajectory with previous arc length 4 m, backward 1 m and forward
            // 2 m, the window is [3 m, 6 m]. With points every metre, segment starts 3 to 6 are
            // scanned, and the last segment reaches 7 m. The Max and Min keep both ends inside the
            // trajectory.
            var firstArcLength = Math.Max(
                0.0,
                previousArcLengthMeters - maximumBackwardSearchDistanceMeters);
            var lastArcLength = Math.Min(
                trajectory.TotalLengthMeters,
                previousArcLengthMeters + maximumForwardSearchDistanceMeters);
            // FindSegmentStartIndex never decreases as its argument grows, and firstArcLength is
            // at most lastArcLength. The first index therefore never exceeds the last, and the
            // scan covers at least one segment.
            var firstSegmentStartIndex = trajectory.FindSegmentStartIndex(firstArcLength);
            var lastSegmentStartIndex = trajectory.FindSegmentStartIndex(lastArcLength);

            return ProjectRange(
                trajectory,
                vehiclePoseInWorld,
                firstSegmentStartIndex,
                lastSegmentStartIndex,
                previousArcLengthMeters);
        }

        private static TrajectoryProjection ProjectRange(
            Trajectory2D trajectory,
            Pose2D vehiclePoseInWorld,
            int firstSegmentStartIndex,
            int lastSegmentStartIndex,
            double? preferredArcLengthMeters)
        {
            // These defaults are never returned: the first scanned segment always beats the
            // infinite best distance and overwrites them.
            var selectedSegmentStartIndex = 0;
            var selectedInterpolationRatio = 0.0;
            var bestDistanceSquared = double.PositiveInfinity;
            var bestArcLengthDifferenceMeters = double.PositiveInfinity;

            for (var segmentStartIndex = firstSegmentStartIndex;
                 segmentStartIndex <= lastSegmentStartIndex;
                 segmentStartIndex++)
            {
                var segmentStart = trajectory[segmentStartIndex];
                var segmentEnd = trajectory[segmentStartIndex + 1];
                var segmentDisplacementX = segmentEnd.PoseInWorld.XMeters - segmentStart.PoseInWorld.XMeters;
                var segmentDisplacementY = segmentEnd.PoseInWorld.YMeters - segmentStart.PoseInWorld.YMeters;
                var segmentLengthSquared =
                    segmentDisplacementX * segmentDisplacementX +
                    segmentDisplacementY * segmentDisplacementY;
                var vehicleDisplacementX = vehiclePoseInWorld.XMeters - segmentStart.PoseInWorld.XMeters;
                var vehicleDisplacementY = vehiclePoseInWorld.YMeters - segmentStart.PoseInWorld.YMeters;
                // The foot parameter is the dot product of the vehicle offset and the segment
                // vector, divided by the squared length, then clamped so the candidate stays on
                // the segment. Example: segment (0,0)→(2,0) and vehicle (3,1) give 6/4 = 1.5,
                // clamped to 1, so the candidate is (2,0). Squared length is at least 1e-12 m²
                // after construction.
                var interpolationRatio = InterpolationMath.Clamp01(
                    ((vehicleDisplacementX * segmentDisplacementX) +
                     (vehicleDisplacementY * segmentDisplacementY)) / segmentLengthSquared);
                var interpolatedX = InterpolationMath.Lerp(
                    segmentStart.PoseInWorld.XMeters,
                    segmentEnd.PoseInWorld.XMeters,
                    interpolationRatio);
                var interpolatedY = InterpolationMath.Lerp(
                    segmentStart.PoseInWorld.YMeters,
                    segmentEnd.PoseInWorld.YMeters,
                    interpolationRatio);
                var deltaX = interpolatedX - vehiclePoseInWorld.XMeters;
                var deltaY = interpolatedY - vehiclePoseInWorld.YMeters;
                var distanceSquared = deltaX * deltaX + deltaY * deltaY;
                // The candidate's own interpolated arc length is compared with the previous
                // projection. Without a preferred arc length the difference is 0 and the tie rule
                // below ignores it.
                var preferredArcLengthDifferenceMeters = preferredArcLengthMeters.HasValue
                    ? Math.Abs(
                        InterpolationMath.Lerp(
                            segmentStart.ArcLengthMeters,
                            segmentEnd.ArcLengthMeters,
                            interpolationRatio) -
                        preferredArcLengthMeters.Value)
                    : 0.0;

                // Subtracting the tolerance from the best makes near-equal later candidates lose
                // unless the tie rule below applies.
                var isCloserProjection = distanceSquared < bestDistanceSquared - DistanceTieToleranceSquaredMeters;
                // Near-ties, such as the clamped end of one segment and the clamped start of the
                // next at a shared vertex, go to the candidate whose arc length is closest to the
                // previous projection.
                var isEqualDistanceHigherConfidenceProjection =
                    preferredArcLengthMeters.HasValue &&
                    Math.Abs(distanceSquared - bestDistanceSquared) <= DistanceTieToleranceSquaredMeters &&
                    preferredArcLengthDifferenceMeters < bestArcLengthDifferenceMeters;
                if (!isCloserProjection && !isEqualDistanceHigherConfidenceProjection)
                {
                    continue;
                }

                selectedSegmentStartIndex = segmentStartIndex;
                selectedInterpolationRatio = interpolationRatio;
                bestDistanceSquared = distanceSquared;
                bestArcLengthDifferenceMeters = preferredArcLengthDifferenceMeters;
            }

            return BuildProjection(
                trajectory,
                vehiclePoseInWorld,
                selectedSegmentStartIndex,
                selectedInterpolationRatio,
                bestDistanceSquared);
        }

        private static TrajectoryProjection BuildProjection(
            Trajectory2D trajectory,
            Pose2D vehiclePoseInWorld,
            int segmentStartIndex,
            double interpolationRatio,
            double distanceSquared)
        {
            var segmentStart = trajectory[segmentStartIndex];
            var segmentEnd = trajectory[segmentStartIndex + 1];
            // The reference point comes from the same segment and ratio that produced the winning
            // distance, so its arc length, yaw, curvature and speed describe that exact foot
            // point.
            var referencePoint = trajectory.InterpolateSegment(segmentStartIndex, interpolationRatio);
            var displacementX = segmentEnd.PoseInWorld.XMeters - segmentStart.PoseInWorld.XMeters;
            var displacementY = segmentEnd.PoseInWorld.YMeters - segmentStart.PoseInWorld.YMeters;
            // Segment length is at least 1e-6 m after construction, so the lateral-error division
            // below is defined.
            var segmentLengthMeters = Math.Sqrt(
                displacementX * displacementX +
                displacementY * displacementY);
            var deltaX = referencePoint.PoseInWorld.XMeters - vehiclePoseInWorld.XMeters;
            var deltaY = referencePoint.PoseInWorld.YMeters - vehiclePoseInWorld.YMeters;
            // This is the cross product of the segment vector with reference-minus-vehicle,
            // divided by the segment length. For segment (0,0)→(1,0) and vehicle (0.5,-1), the
            // reference is (0.5,0), the delta is (0,1) and the result is +1. A positive value thus
            // means the vehicle lies on the negative-y side of the travel direction. When the foot
            // is clamped to an end, only the perpendicular part is counted, so this can be smaller
            // than DistanceToTrajectoryMeters.
            var lateralErrorMeters = (displacementX * deltaY - displacementY * deltaX) / segmentLengthMeters;
            var headingErrorRadians = AngleMath.ShortestDifferenceRadians(
                referencePoint.PoseInWorld.YawRadians,
                vehiclePoseInWorld.YawRadians);

            return new TrajectoryProjection(
                segmentStartIndex,
                referencePoint,
                lateralErrorMeters,
                headingErrorRadians,
                Math.Sqrt(distanceSquared),
                trajectory.GetRemainingDistanceMeters(referencePoint.ArcLengthMeters));
        }

        private static void ValidateProjectionInput(
            Trajectory2D trajectory,
            Pose2D pose,
            string parameterName)
        {
            // Null is checked before any member access, so callers get ArgumentNullException
            // rather than a failure inside trajectory.Count or TotalLengthMeters.
            if (trajectory == null)
            {
                throw new ArgumentNullException(nameof(trajectory));
            }

            NumericGuard.EnsureFinite(pose, parameterName);
        }
    }
}
