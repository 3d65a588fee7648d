/*
 * Finds the pose at a given arc length on one direction segment's original points, for comparing
 * against the reference path. Every point must be finite, with non-negative arc length and
 * clearance, and arc lengths may not decrease. A target that equals the first point, the last
 * point or any stored point returns that point object itself. Any other target in range is
 * interpolated linearly between the first pair whose right end is beyond it.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.Processing;

/// <summary>原始方向段路径参考判定内部工具。</summary>
internal static class PathReferenceInterpolator
{
    /// <summary>
    /// Returns false, with a null reference, when the input is invalid, when the target lies
    /// outside the range from the first to the last arc length, or when interpolation produces a
    /// non-finite value.
    /// </summary>
    internal static bool TryInterpolateByArcLength(
        IReadOnlyList<SmoothingPoint2D> points,
        double targetArcLength,
        out SmoothingPoint2D reference,
        out string reason)
    {
        reference = null;
        reason = string.Empty;
        if (points == null || points.Count == 0 || !NumericGuard.IsFinite(targetArcLength))
        {
            reason = "原始路径参考点或目标弧长无效。";
            return false;
        }

        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            // Equal neighbouring arc lengths pass this check; they are rejected only if a target
            // has to be interpolated inside such a zero-length pair.
            if (!IsValid(point) || (i > 0 && point.ArcLength < points[i - 1].ArcLength))
            {
                reason = "原始路径参考点包含非法数值或非递增弧长。";
                return false;
            }
        }

        var start = points[0];
        var end = points[^1];
        if (targetArcLength < start.ArcLength || targetArcLength > end.ArcLength)
        {
            reason = "目标弧长不在原始方向段范围内。";
            return false;
        }

        if (targetArcLength == start.ArcLength)
        {
            reference = start;
            return true;
        }

        if (targetArcLength == end.ArcLength)
        {
            reference = end;
            return true;
        }

        for (var i = 1; i < points.Count; i++)
        {
            var left = points[i - 1];
            var right = points[i];
            // Points are scanned from the start, so the first right point at or beyond the target
            // decides the pair; with repeated arc lengths, the earliest matching point is
            // returned.
            if (targetArcLength > right.ArcLength)
            {
                continue;
            }

            if (targetArcLength == right.ArcLength)
            {
                reference = right;
                return true;
            }

            var span = right.ArcLength - left.ArcLength;
            if (!NumericGuard.IsPositiveFinite(span))
            {
                reason = "原始路径参考点包含无法插值的重复弧长。";
                return false;
            }

            var proportion = (targetArcLength - left.ArcLength) / span;
            // Heading is blended on the unwrapped value and then normalized. Unlike the
            // resamplers, clearance is interpolated linearly here instead of taking the smaller
            // neighbour.
            var unwrapped = left.UnwrappedHeading + (proportion * (right.UnwrappedHeading - left.UnwrappedHeading));
            reference = new SmoothingPoint2D(
                left.X + (proportion * (right.X - left.X)),
                left.Y + (proportion * (right.Y - left.Y)),
                targetArcLength,
                AngleMath.NormalizeRadians(unwrapped),
                unwrapped,
                left.BodyClearance + (proportion * (right.BodyClearance - left.BodyClearance)),
                false,
                SmoothedPathPointSource.Interpolated);
            // The interpolated point is checked again because blending finite values can still
            // produce an invalid result, and a failed result is not handed out.
            if (!IsValid(reference))
            {
                reference = null;
                reason = "原始路径参考插值产生非法数值。";
                return false;
            }

            return true;
        }

        reason = "原始路径参考无法定位目标弧长。";
        return false;
    }

    private static bool IsValid(SmoothingPoint2D point)
    {
        return point != null
            && NumericGuard.IsFinite(point.X)
            && NumericGuard.IsFinite(point.Y)
            && NumericGuard.IsFinite(point.ArcLength)
            && NumericGuard.IsFinite(point.Heading)
            && NumericGuard.IsFinite(point.UnwrappedHeading)
            && NumericGuard.IsFinite(point.BodyClearance)
            && point.ArcLength >= 0d
            && point.BodyClearance >= 0d;
    }
}
