/*
 * Checks a candidate smoothed path before it is published and measures its clearance. The steps
 * run in a fixed order: input checks, then the curvature limit, then direction-segment topology
 * against the original prepared path, then a zero starting arc length, then a pass over every
 * point. Each point must be finite and within the curvature limit, and it must pass a full-body
 * pose collision check. Each move between non-duplicate neighbours must also pass a swept
 * collision check. Infinite clearances are capped at the map diagonal. On success the points are
 * rebuilt with per-point minimum clearance. The first failure stops the run and is reported
 * through reason, leaving an empty path and zero clearance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.Validation
{
    public sealed class SmoothedPathValidator
    {
        /// <summary>
        /// Absolute tolerance shared by the position, angle, arc-length and curvature-limit
        /// comparisons below.
        /// </summary>
        private const double Tolerance = 1e-6;

        private readonly FootprintCollisionChecker _collisionChecker;

        public SmoothedPathValidator()
            : this(new FootprintCollisionChecker())
        {
        }

        public SmoothedPathValidator(FootprintCollisionChecker collisionChecker)
        {
            _collisionChecker = collisionChecker ?? throw new ArgumentNullException(nameof(collisionChecker));
        }

        /// <summary>
        /// Overload with no radius tolerance. With 0.0, the allowed curvature equals the vehicle's
        /// own maximum (1/(1/κ) = κ).
        /// </summary>
        public bool TryValidate(
            IReadOnlyList<SmoothedPathPoint> candidatePath,
            IReadOnlyList<SmoothedPathSegment> candidateSegments,
            PreparedPath originalPath,
            PlanningGridMap map,
            VehicleParameters vehicle,
            double maximumCollisionCheckStepMeters,
            out IReadOnlyList<SmoothedPathPoint> pathWithClearance,
            out double minimumClearanceMeters,
            out string reason)
        {
            return TryValidate(
                candidatePath,
                candidateSegments,
                originalPath,
                map,
                vehicle,
                maximumCollisionCheckStepMeters,
                0.0,
                out pathWithClearance,
                out minimumClearanceMeters,
                out reason);
        }

        public bool TryValidate(
            IReadOnlyList<SmoothedPathPoint> candidatePath,
            IReadOnlyList<SmoothedPathSegment> candidateSegments,
            PreparedPath originalPath,
            PlanningGridMap map,
            VehicleParameters vehicle,
            double maximumCollisionCheckStepMeters,
            double curvatureLimitRadiusToleranceMeters,
            out IReadOnlyList<SmoothedPathPoint> pathWithClearance,
            out double minimumClearanceMeters,
            out string reason)
        {
            // Outputs are set first so that every early return leaves an empty path, zero
            // clearance and a reason.
            pathWithClearance = EmptyPath();
            minimumClearanceMeters = 0.0;
            reason = string.Empty;
            if (candidatePath == null || candidateSegments == null ||
                originalPath == null || map == null || vehicle == null ||
                candidatePath.Count == 0 || candidateSegments.Count == 0 ||
                !NumericGuard.IsPositiveFinite(maximumCollisionCheckStepMeters))
            {
                reason = "平滑候选、原始路径、地图、车辆或碰撞步长无效。";
                return false;
            }
            double allowedMaximumCurvaturePerMeter;
            if (!CurvatureLimitPolicy.TryGetAllowedMaximumVehicleCurvaturePerMeter(
                    vehicle,
                    curvatureLimitRadiusToleranceMeters,
                    out allowedMaximumCurvaturePerMeter))
            {
                reason = "车辆曲率约束无效。";
                return false;
            }

            // Runs before the per-point checks. It also rejects null points within the segment
            // ranges, and the segments must cover every index, so the loop below never reaches an
            // uncovered point.
            if (!TryValidateSegmentTopology(
                    candidatePath,
                    candidateSegments,
                    originalPath,
                    out reason))
            {
                return false;
            }

            // Arc length is global, so the path must start at zero. Later points are only required
            // to increase.
            if (Math.Abs(candidatePath[0].ArcLength) > Tolerance)
            {
                reason = "平滑路径首点的全局弧长必须为零。";
                return false;
            }

            double finiteClearanceCapMeters;
            // Infinite clearances from the checker are replaced with this cap, so the minimum
            // clearance reported is finite.
            if (!TryGetFiniteClearanceCap(
                    map,
                    out finiteClearanceCapMeters))
            {
                reason = "Planning map bounds cannot produce a finite clearance cap.";
                return false;
            }

            // Each entry starts as the point's pose clearance and is then lowered by the swept
            // clearance of the move on each side.
            double[] minimumClearanceByIndex = new double[candidatePath.Count];
            double overallMinimumClearance = double.PositiveInfinity;
            for (int index = 0; index < candidatePath.Count; index++)
            {
                SmoothedPathPoint point = candidatePath[index];
                // The tolerance is added to the limit. A curvature of 0.2000005 against a limit of
                // 0.2 still passes.
                if (!IsValidPoint(point) ||
                    Math.Abs(point.VehicleCurvature) >
                    allowedMaximumCurvaturePerMeter + Tolerance)
                {
                    reason = "平滑路径包含非法数值或超限车辆曲率。";
                    return false;
                }

                var pose = new Pose2D(point.X, point.Y, point.Heading);
                double poseClearance;
                if (!_collisionChecker.IsPoseCollisionFree(
                        pose,
                        map,
                        vehicle,
                        0.0,
                        out poseClearance))
                {
                    reason = "平滑路径点未通过完整车体碰撞或边界复核。";
                    return false;
                }
                if (!TryNormalizeClearance(
                        poseClearance,
                        finiteClearanceCapMeters,
                        out poseClearance))
                {
                    reason = "Pose collision verification returned an invalid clearance.";
                    return false;
                }

                minimumClearanceByIndex[index] = poseClearance;
                overallMinimumClearance = Math.Min(overallMinimumClearance, poseClearance);
                // The first point has no predecessor, so only its pose is checked.
                if (index == 0)
                {
                    continue;
                }

                SmoothedPathPoint previous = candidatePath[index - 1];
                if (!IsUnwrappedHeadingContinuous(previous, point))
                {
                    reason = "平滑路径展开航向不连续。";
                    return false;
                }

                // A repeated pose and arc length is allowed only as a gear-switch pair: the
                // direction must change and the second point must carry the switch flag.
                if (IsDuplicatePoseAndArcLength(previous, point))
                {
                    if (previous.Direction == point.Direction || !point.IsGearSwitchPoint)
                    {
                        reason = "相邻重复点不是合法换向对。";
                        return false;
                    }

                    // A duplicate pair involves no motion, so the swept check is skipped for it.
                    continue;
                }

                // Outside a duplicate pair, a point may not be flagged as a gear switch, and arc
                // length must grow by more than Tolerance. For example, a step from 1.0 to
                // 1.0000005 m with a changed pose fails here.
                if (point.IsGearSwitchPoint || point.ArcLength <= previous.ArcLength + Tolerance)
                {
                    reason = "非换向点必须保持正弧长增量，换向点必须保留重复位姿。";
                    return false;
                }

                var startPose = new Pose2D(previous.X, previous.Y, previous.Heading);
                double sweptClearance;
                if (!_collisionChecker.IsSweptMotionCollisionFree(
                        startPose,
                        pose,
                        map,
                        vehicle,
                        maximumCollisionCheckStepMeters,
                        out sweptClearance))
                {
                    reason = "平滑路径相邻点之间的完整车体扫掠碰撞复核失败。";
                    return false;
                }
                if (!TryNormalizeClearance(
                        sweptClearance,
                        finiteClearanceCapMeters,
                        out sweptClearance))
                {
                    reason = "Swept collision verification returned an invalid clearance.";
                    return false;
                }

                // A move's swept clearance lowers both of its endpoints. With pose clearances 0.8
                // and 0.6 and a swept value of 0.5, both points get 0.5.
                minimumClearanceByIndex[index - 1] = Math.Min(
                    minimumClearanceByIndex[index - 1],
                    sweptClearance);
                minimumClearanceByIndex[index] = Math.Min(
                    minimumClearanceByIndex[index],
                    sweptClearance);
                overallMinimumClearance = Math.Min(
                    overallMinimumClearance,
                    sweptClearance);
            }

            // Every field except BodyClearance is carried over unchanged from the candidate.
            var clearancePath = new List<SmoothedPathPoint>(candidatePath.Count);
            for (int index = 0; index < candidatePath.Count; index++)
            {
                SmoothedPathPoint source = candidatePath[index];
                clearancePath.Add(new SmoothedPathPoint(
                    source.X,
                    source.Y,
                    source.Heading,
                    source.UnwrappedHeading,
                    source.ArcLength,
                    source.Direction,
                    source.GeometricCurvature,
                    source.VehicleCurvature,
                    source.VehicleCurvatureDerivative,
                    minimumClearanceByIndex[index],
                    source.IsGearSwitchPoint,
                    source.Source));
            }

            pathWithClearance = new ReadOnlyCollection<SmoothedPathPoint>(clearancePath);
            minimumClearanceMeters = overallMinimumClearance;
            return true;
        }

        /// <summary>
        /// Requires the candidate to keep the original segment structure. The segment count must
        /// match, and each segment's index must equal its position. Segments must be contiguous,
        /// with inclusive bounds inside the list. Direction and gear-switch flags must match the
        /// original segment. Endpoint poses and switch flags must match the original segment's
        /// first and last points, and every point inside a segment must share its direction. For
        /// example, 10 points split as [0..4] and [5..9] end with expectedStart equal to 10, which
        /// equals Count.
        /// </summary>
        private static bool TryValidateSegmentTopology(
            IReadOnlyList<SmoothedPathPoint> candidatePath,
            IReadOnlyList<SmoothedPathSegment> candidateSegments,
            PreparedPath originalPath,
            out string reason)
        {
            reason = string.Empty;
            if (originalPath.Segments == null ||
                originalPath.Segments.Count != candidateSegments.Count)
            {
                reason = "平滑路径方向段数量必须保持原始换向拓扑。";
                return false;
            }

            int expectedStart = 0;
            for (int index = 0; index < candidateSegments.Count; index++)
            {
                SmoothedPathSegment candidateSegment = candidateSegments[index];
                PreparedDirectionSegment originalSegment = originalPath.Segments[index];
                if (candidateSegment == null ||
                    originalSegment == null ||
                    candidateSegment.SegmentIndex != index ||
                    candidateSegment.StartIndex != expectedStart ||
                    candidateSegment.StartIndex < 0 ||
                    candidateSegment.EndIndex < candidateSegment.StartIndex ||
                    candidateSegment.EndIndex >= candidatePath.Count ||
                    candidateSegment.Direction != originalSegment.Direction ||
                    candidateSegment.StartsAtGearSwitch != originalSegment.StartsAtGearSwitch ||
                    candidateSegment.EndsAtGearSwitch != originalSegment.EndsAtGearSwitch ||
                    originalSegment.Points == null ||
                    originalSegment.Points.Count == 0)
                {
                    reason = "平滑路径方向段索引、方向或换向拓扑无效。";
                    return false;
                }

                SmoothedPathPoint segmentStart = candidatePath[candidateSegment.StartIndex];
                SmoothedPathPoint segmentEnd = candidatePath[candidateSegment.EndIndex];
                SmoothingPoint2D originalStart =
                    originalSegment.Points[0];
                SmoothingPoint2D originalEnd =
                    originalSegment.Points[originalSegment.Points.Count - 1];
                if (!SamePose(segmentStart, originalStart) ||
                    !SamePose(segmentEnd, originalEnd) ||
                    segmentStart.Direction != originalSegment.Direction ||
                    segmentEnd.Direction != originalSegment.Direction ||
                    segmentStart.IsGearSwitchPoint != originalStart.IsGearSwitchPoint ||
                    segmentEnd.IsGearSwitchPoint != originalEnd.IsGearSwitchPoint)
                {
                    reason = "平滑路径改变了原始方向段端点或换向点。";
                    return false;
                }

                for (int pointIndex = candidateSegment.StartIndex;
                     pointIndex <= candidateSegment.EndIndex;
                     pointIndex++)
                {
                    if (candidatePath[pointIndex] == null ||
                        candidatePath[pointIndex].Direction != originalSegment.Direction)
                    {
                        reason = "平滑路径方向段包含与段方向不一致的点。";
                        return false;
                    }
                }

                // The next segment must start immediately after this one, so gaps and overlaps
                // both fail the StartIndex test.
                expectedStart = candidateSegment.EndIndex + 1;
            }

            // Catches segments that stop before the last candidate point.
            if (expectedStart != candidatePath.Count)
            {
                reason = "平滑路径方向段未完整覆盖候选点。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Besides finiteness, arc length must be non-negative, direction must be exactly Forward
        /// or Reverse, and Source must be a defined enum value.
        /// </summary>
        private static bool IsValidPoint(SmoothedPathPoint point)
        {
            return point != null &&
                   NumericGuard.IsFinite(point.X) &&
                   NumericGuard.IsFinite(point.Y) &&
                   NumericGuard.IsFinite(point.Heading) &&
                   NumericGuard.IsFinite(point.UnwrappedHeading) &&
                   NumericGuard.IsFinite(point.ArcLength) &&
                   point.ArcLength >= 0.0 &&
                   NumericGuard.IsFinite(point.GeometricCurvature) &&
                   NumericGuard.IsFinite(point.VehicleCurvature) &&
                   NumericGuard.IsFinite(point.VehicleCurvatureDerivative) &&
                   IsDirection(point.Direction) &&
                   Enum.IsDefined(typeof(SmoothedPathPointSource), point.Source) &&
                   Math.Abs(
                       AngleMath.ShortestSignedDifference(
                           point.Heading,
                           AngleMath.NormalizeRadians(point.Heading))) <= Tolerance;
        }

        /// <summary>
        /// Compares position and heading only. Heading uses the wrapped difference, so headings
        /// just either side of ±π count as equal.
        /// </summary>
        private static bool SamePose(SmoothedPathPoint candidate,
                                     SmoothingPoint2D original)
        {
            return candidate != null && original != null &&
                   Math.Abs(candidate.X - original.X) <= Tolerance &&
                   Math.Abs(candidate.Y - original.Y) <= Tolerance &&
                   Math.Abs(AngleMath.ShortestSignedDifference(
                       candidate.Heading, original.Heading)) <= Tolerance;
        }

        /// <summary>
        /// The unwrapped step must equal the wrapped step. For example, headings 3.1 and -3.1 are
        /// about 0.083 rad apart across ±π, so the unwrapped headings must differ by that small
        /// amount, not by about 6.2.
        /// </summary>
        private static bool IsUnwrappedHeadingContinuous(
            SmoothedPathPoint previous,
            SmoothedPathPoint current)
        {
            double wrappedDelta = AngleMath.ShortestSignedDifference(
                previous.Heading,
                current.Heading);
            return NumericGuard.IsFinite(wrappedDelta) &&
                   Math.Abs(
                       current.UnwrappedHeading -
                       previous.UnwrappedHeading -
                       wrappedDelta) <= Tolerance;
        }

        /// <summary>
        /// All four quantities must agree within Tolerance. Gear-switch pairs are expected to look
        /// like this.
        /// </summary>
        private static bool IsDuplicatePoseAndArcLength(
            SmoothedPathPoint previous,
            SmoothedPathPoint current)
        {
            return Math.Abs(previous.X - current.X) <= Tolerance &&
                   Math.Abs(previous.Y - current.Y) <= Tolerance &&
                   Math.Abs(AngleMath.ShortestSignedDifference(
                       previous.Heading,
                       current.Heading)) <= Tolerance &&
                   Math.Abs(previous.ArcLength - current.ArcLength) <= Tolerance;
        }

        private static bool IsDirection(TravelDirection direction)
        {
            return direction == TravelDirection.Forward ||
                   direction == TravelDirection.Reverse;
        }

        /// <summary>
        /// The cap is the diagonal of the map bounds, computed the same way as in
        /// PathSmoothingRequest. Missing bounds, or spans that give a zero, NaN or infinite
        /// diagonal, make it fail.
        /// </summary>
        private static bool TryGetFiniteClearanceCap(
            PlanningGridMap map,
            out double capMeters)
        {
            capMeters = 0.0;
            if (map == null || map.Bounds == null)
            {
                return false;
            }

            double mapWidthMeters = (map.Bounds.XMax - map.Bounds.XMin) / 1000.0;
            double mapHeightMeters = (map.Bounds.YMax - map.Bounds.YMin) / 1000.0;
            capMeters = Math.Sqrt(
                mapWidthMeters * mapWidthMeters +
                mapHeightMeters * mapHeightMeters);
            return NumericGuard.IsPositiveFinite(capMeters);
        }

        /// <summary>
        /// Positive infinity becomes the cap. NaN, negative infinity and negative values are
        /// rejected, and any other value is returned unchanged.
        /// </summary>
        private static bool TryNormalizeClearance(
            double clearanceMeters,
            double capMeters,
            out double normalizedMeters)
        {
            normalizedMeters = 0.0;
            if (double.IsPositiveInfinity(clearanceMeters))
            {
                normalizedMeters = capMeters;
                return true;
            }
            if (!NumericGuard.IsFinite(clearanceMeters) ||
                clearanceMeters < 0.0)
            {
                return false;
            }

            normalizedMeters = clearanceMeters;
            return true;
        }

        /// <summary>
        /// Builds a new empty read-only list on each call; it is used for the failure output.
        /// </summary>
        private static IReadOnlyList<SmoothedPathPoint> EmptyPath()
        {
            return new ReadOnlyCollection<SmoothedPathPoint>(
                new List<SmoothedPathPoint>());
        }
    }
}
