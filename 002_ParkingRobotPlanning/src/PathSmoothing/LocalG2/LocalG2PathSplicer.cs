/*
 * Builds a new PreparedPath in which one arc-length window of a single direction segment is
 * replaced by a candidate's interior points. The steps are: check the inputs; interpolate the
 * original segment at both window ends and require the candidate's endpoints to match within 1e-9
 * m; assemble the original points before the window, the interpolated start, the candidate
 * interior, the interpolated end and the original points after the window; drop consecutive
 * coincident non-gear points; then recompute arc lengths from zero. The input path is never
 * modified. Segments other than the replaced one are placed into the new path as the same objects.
 */
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// 将单段内局部 G2 候选几何接入完整方向段路径。
/// 内部新点、前端原始点和后端原始点在接缝处执行唯一化重编号；非换向方向段最终仍不得出现重复坐标。
/// </summary>
internal sealed class LocalG2PathSplicer
{
    /// <summary>
    /// On failure this returns false, leaves replacedPath null and sets reason to a message; on
    /// success reason is whatever the last step left.
    /// </summary>
    internal bool TryReplace(
        PreparedPath currentPath,
        LocalG2CandidateGeometry candidate,
        out PreparedPath? replacedPath,
        out string reason)
    {
        replacedPath = null;
        reason = string.Empty;
        if (currentPath == null ||
            candidate == null ||
            candidate.SegmentIndex < 0 ||
            candidate.SegmentIndex >= currentPath.Segments.Count ||
            candidate.RegionPoints == null ||
            candidate.RegionPoints.Count < 2)
        {
            reason = "局部 G2 拼接输入无效。";
            return false;
        }

        PreparedDirectionSegment original = currentPath.Segments[candidate.SegmentIndex];
        // The segment found at the index must carry the same SegmentIndex. A failed interpolation
        // keeps the interpolator's reason, and an endpoint mismatch after successful interpolation
        // falls back to the generic message below if reason was left empty.
        if (original == null ||
            original.SegmentIndex != candidate.SegmentIndex ||
            !PathReferenceInterpolator.TryInterpolateByArcLength(
                original.Points,
                candidate.StartArcLengthMeters,
                out SmoothingPoint2D expectedStart,
                out reason) ||
            !PathReferenceInterpolator.TryInterpolateByArcLength(
                original.Points,
                candidate.EndArcLengthMeters,
                out SmoothingPoint2D expectedEnd,
                out reason) ||
            !SamePosition(candidate.RegionPoints[0], expectedStart) ||
            !SamePosition(candidate.RegionPoints[candidate.RegionPoints.Count - 1], expectedEnd))
        {
            if (string.IsNullOrEmpty(reason))
            {
                reason = "局部 G2 候选端点不匹配原始窗口。";
            }

            return false;
        }

        var combined = new List<SmoothingPoint2D>();
        for (int index = 0; index < original.Points.Count; index++)
        {
            SmoothingPoint2D point = original.Points[index];
            // The comparison is strict, so an original point lying exactly on a window end is
            // dropped in favour of the interpolated end. Example: original arc lengths 0, 1, 2, 3
            // with window [1, 2.5] keep 0, add the interpolated point at 1, the interior points
            // and the interpolated point at 2.5, then keep 3; the point at 2 is removed.
            if (point.ArcLength < candidate.StartArcLengthMeters)
            {
                AddWithoutNonGearDuplicates(combined, point);
            }
        }

        // The interpolated endpoint is used, not the candidate's first point, so the seam carries
        // the original segment's exact coordinates; the two agree within 1e-9 m anyway.
        AddWithoutNonGearDuplicates(combined, expectedStart);
        for (int index = 1; index < candidate.RegionPoints.Count - 1; index++)
        {
            AddWithoutNonGearDuplicates(combined, candidate.RegionPoints[index]);
        }

        AddWithoutNonGearDuplicates(combined, expectedEnd);
        for (int index = 0; index < original.Points.Count; index++)
        {
            SmoothingPoint2D point = original.Points[index];
            if (point.ArcLength > candidate.EndArcLengthMeters)
            {
                AddWithoutNonGearDuplicates(combined, point);
            }
        }

        // The interior points replace a span of a different length, so every arc length after the
        // seam must be renumbered.
        if (!TryRecalculateArcLengths(combined, out IReadOnlyList<SmoothingPoint2D> recalculated, out reason))
        {
            return false;
        }

        var replacedSegments = new List<PreparedDirectionSegment>(currentPath.Segments.Count);
        for (int index = 0; index < currentPath.Segments.Count; index++)
        {
            PreparedDirectionSegment segment = currentPath.Segments[index];
            if (index != candidate.SegmentIndex)
            {
                replacedSegments.Add(segment);
                continue;
            }

            // Only the points change; the direction, gear-switch flags and start curvature are
            // taken from the original segment.
            replacedSegments.Add(new PreparedDirectionSegment(
                segment.SegmentIndex,
                segment.Direction,
                recalculated,
                segment.StartsAtGearSwitch,
                segment.EndsAtGearSwitch,
                segment.StartVehicleCurvaturePerMeter));
        }

        replacedPath = new PreparedPath(replacedSegments);
        return true;
    }

    /// <summary>
    /// Accumulates Euclidean distance between consecutive points, starting at zero. It fails on
    /// fewer than two points, on any point that fails IsValid, and on any step that is not positive
    /// and finite, such as a zero step between coincident points.
    /// </summary>
    private static bool TryRecalculateArcLengths(
        IReadOnlyList<SmoothingPoint2D> points,
        out IReadOnlyList<SmoothingPoint2D> recalculated,
        out string reason)
    {
        recalculated = null!;
        reason = string.Empty;
        if (points == null || points.Count < 2)
        {
            reason = "局部 G2 拼接后方向段没有足够点。";
            return false;
        }

        var result = new List<SmoothingPoint2D>(points.Count);
        double arcLength = 0d;
        for (int index = 0; index < points.Count; index++)
        {
            SmoothingPoint2D point = points[index];
            if (!IsValid(point))
            {
                reason = "局部 G2 拼接点包含非法数值。";
                return false;
            }

            if (index > 0)
            {
                double step = Distance(points[index - 1], point);
                if (!NumericGuard.IsPositiveFinite(step))
                {
                    reason = "局部 G2 拼接后存在重复非换向点。";
                    return false;
                }

                arcLength += step;
            }

            // Every field except arc length is copied from the input point.
            result.Add(new SmoothingPoint2D(
                point.X,
                point.Y,
                arcLength,
                point.Heading,
                point.UnwrappedHeading,
                point.BodyClearance,
                point.IsGearSwitchPoint,
                point.Source));
        }

        recalculated = result;
        return true;
    }

    /// <summary>
    /// A point is dropped only when both it and the last kept point are non-gear points at the same
    /// position. Only the immediately preceding point is compared.
    /// </summary>
    private static void AddWithoutNonGearDuplicates(List<SmoothingPoint2D> output, SmoothingPoint2D point)
    {
        if (output.Count == 0)
        {
            output.Add(point);
            return;
        }

        SmoothingPoint2D previous = output[output.Count - 1];
        if (!previous.IsGearSwitchPoint &&
            !point.IsGearSwitchPoint &&
            SamePosition(previous, point))
        {
            return;
        }

        output.Add(point);
    }

    /// <summary>
    /// Arc length is not checked because TryRecalculateArcLengths replaces it; clearance must also
    /// be non-negative.
    /// </summary>
    private static bool IsValid(SmoothingPoint2D point)
    {
        return point != null &&
               NumericGuard.IsFinite(point.X) &&
               NumericGuard.IsFinite(point.Y) &&
               NumericGuard.IsFinite(point.Heading) &&
               NumericGuard.IsFinite(point.UnwrappedHeading) &&
               NumericGuard.IsFinite(point.BodyClearance) &&
               point.BodyClearance >= 0d;
    }

    /// <summary>
    /// Uses a fixed tolerance of 1e-9 in coordinate units, and returns false if either point is
    /// null.
    /// </summary>
    private static bool SamePosition(SmoothingPoint2D left, SmoothingPoint2D right)
    {
        return left != null &&
               right != null &&
               Distance(left, right) <= 1e-9;
    }

    private static double Distance(SmoothingPoint2D left, SmoothingPoint2D right)
    {
        double dx = right.X - left.X;
        double dy = right.Y - left.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
