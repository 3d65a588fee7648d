/*
 * Resamples one direction segment's points at a fixed arc-length spacing, keeping the first and
 * last input points and interpolating everything between them. The list overload validates the
 * input, then walks it once: a target arc length moves forward by the spacing, and an input cursor
 * moves with it to find the pair of points that brackets each target. The segment overload checks
 * for a null segment and delegates to the list overload. It then rebuilds the segment with the new
 * points and copies the index, direction, gear-switch flags and start curvature unchanged.
 */
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.Processing;

/// <summary>
/// 路径弧长等间距重采样器。
/// 保留首末点，中间点按弧长线性插值；航向按展开航向插值后归一化。
/// </summary>
public sealed class ArcLengthResampler
{
    /// <summary>
    /// Smallest arc-length increase or point-to-point distance accepted between consecutive input
    /// points; anything at or below it counts as a repeated pose.
    /// </summary>
    private const double Tolerance = 1e-10;

    /// <summary>
    /// Returns false with a reason and an empty list on invalid input; on success the result is a
    /// new read-only list and the input list is not modified.
    /// </summary>
    public bool TryResample(
        IReadOnlyList<SmoothingPoint2D> points,
        double spacingMeters,
        out IReadOnlyList<SmoothingPoint2D> resampled,
        out string reason)
    {
        // The outputs are set before validation so that every false return leaves an empty list
        // and a non-null reason.
        resampled = EmptyPoints();
        reason = string.Empty;
        if (points == null || points.Count == 0 || !NumericGuard.IsPositiveFinite(spacingMeters))
        {
            reason = "重采样点集或采样间距无效。";
            return false;
        }

        for (var i = 0; i < points.Count; i++)
        {
            if (!IsValidPoint(points[i]))
            {
                reason = "重采样输入包含非法数值。";
                return false;
            }

            if (i != 0)
            {
                var previous = points[i - 1];
                var current = points[i];
                // Interpolation divides by the arc-length difference of neighbouring points, so
                // stored arc lengths must increase by more than Tolerance from point to point.
                if (current.ArcLength <= previous.ArcLength + Tolerance)
                {
                    reason = "同一方向段的弧长必须严格增加。";
                    return false;
                }

                // Arc length and geometry are checked separately: points can have increasing
                // stored arc length and still sit on the same position, and such points are
                // rejected here too.
                var distance = Distance(previous, current);
                if (!NumericGuard.IsFinite(distance) || distance <= Tolerance)
                {
                    reason = "同一方向段中不允许重复位姿或数值溢出的距离。";
                    return false;
                }
            }
        }

        // A single valid point has nothing to interpolate and is returned as a copy.
        if (points.Count == 1)
        {
            resampled = CopyReadOnly(points);
            return true;
        }

        // 工程假设：重采样按物理弧长线性插值。
        var output = new List<SmoothingPoint2D> { points[0] };
        var candidateStart = points[0].ArcLength;
        var candidateEnd = points[^1].ArcLength;
        var inputIndex = 1;
        // Targets start one spacing after the first point. For example, arc lengths 0 to 1.0 with
        // spacing 0.3 give targets 0.3, 0.6 and 0.9; the loop stops at 1.2, and the end point
        // follows, so the last interval is a 0.1 m remainder.
        var target = candidateStart + spacingMeters;
        while (target < candidateEnd - Tolerance)
        {
            // The cursor only moves forward because targets only grow, and it stops at Count - 1
            // so that the right index stays valid; since target is below the last arc length, the
            // pair found always brackets it.
            while (inputIndex < points.Count - 1 && points[inputIndex].ArcLength < target)
            {
                inputIndex++;
            }

            var left = points[inputIndex - 1];
            var right = points[inputIndex];
            var arcLength = target;
            // The proportion is in [0, 1] inside the bracketing pair. Heading is interpolated on
            // the unwrapped value so that a turn across ±π does not average through the wrong
            // side; it is normalized only afterwards.
            var proportion = (arcLength - left.ArcLength) / (right.ArcLength - left.ArcLength);
            var unwrapped = left.UnwrappedHeading + proportion * (right.UnwrappedHeading - left.UnwrappedHeading);
            // The interpolated point takes the smaller clearance of its two neighbours instead of
            // interpolating it, and it is never flagged as a gear-switch point.
            output.Add(new SmoothingPoint2D(
                left.X + proportion * (right.X - left.X),
                left.Y + proportion * (right.Y - left.Y),
                arcLength,
                AngleMath.NormalizeRadians(unwrapped),
                unwrapped,
                Math.Min(left.BodyClearance, right.BodyClearance),
                false,
                SmoothedPathPointSource.Interpolated));
            target += spacingMeters;
        }

        // The last input point is appended unchanged, so the end pose and its flags survive
        // resampling even when the final interval is short.
        output.Add(points[^1]);
        resampled = new System.Collections.ObjectModel.ReadOnlyCollection<SmoothingPoint2D>(output);
        return true;
    }

    public bool TryResample(
        PreparedDirectionSegment segment,
        double spacingMeters,
        out PreparedDirectionSegment resampled,
        out string reason)
    {
        resampled = null;
        reason = string.Empty;
        if (segment == null)
        {
            reason = "待重采样方向段为空。";
            return false;
        }

        if (!TryResample(segment.Points, spacingMeters, out var points, out reason))
        {
            return false;
        }

        resampled = new PreparedDirectionSegment(
            segment.SegmentIndex,
            segment.Direction,
            points,
            segment.StartsAtGearSwitch,
            segment.EndsAtGearSwitch,
            segment.StartVehicleCurvaturePerMeter);
        return true;
    }

    private static bool IsValidPoint(SmoothingPoint2D point)
    {
        return point != null
            && NumericGuard.IsFinite(point.X)
            && NumericGuard.IsFinite(point.Y)
            && NumericGuard.IsFinite(point.ArcLength)
            && NumericGuard.IsFinite(point.Heading)
            && NumericGuard.IsFinite(point.UnwrappedHeading)
            && NumericGuard.IsFinite(point.BodyClearance)
            && point.BodyClearance >= 0d;
    }

    private static double Distance(SmoothingPoint2D left, SmoothingPoint2D right)
    {
        var dx = right.X - left.X;
        var dy = right.Y - left.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Copies element references into a new list, so later changes to the caller's list do not show
    /// through the returned collection.
    /// </summary>
    private static IReadOnlyList<T> CopyReadOnly<T>(IReadOnlyList<T> source)
    {
        var items = new List<T>(source.Count);
        for (var i = 0; i < source.Count; i++)
        {
            items.Add(source[i]);
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<T>(items);
    }

    private static IReadOnlyList<SmoothingPoint2D> EmptyPoints()
    {
        return new System.Collections.ObjectModel.ReadOnlyCollection<SmoothingPoint2D>(new List<SmoothingPoint2D>());
    }
}
