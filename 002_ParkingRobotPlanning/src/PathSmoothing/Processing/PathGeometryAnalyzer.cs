/*
 * Turns an ordered list of prepared direction segments into one analysed path. Each segment is
 * checked on its own and against its predecessor's gear-switch boundary. It is then resampled on
 * its own point-to-point geometry, and then measured for headings, geometric and vehicle
 * curvature, curvature derivatives and clearance. The cumulative arc length and the last heading
 * are passed by reference from segment to segment, so arc length keeps growing and the unwrapped
 * heading stays continuous across gear switches. Curvature differences are never taken across a
 * segment boundary. Per-segment statistics are combined into a PathGeometryAnalysis, and any
 * failing step ends the whole analysis with its reason.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.Processing;

/// <summary>
/// 候选路径几何分析器。
/// 单位：米、弧度；曲率为 1/m，曲率导数为 1/m²。
/// 按输出采样间距对每个方向段重采样，计算航向、几何曲率、车辆曲率及其对弧长的导数，
/// 并汇总路径长度、曲率统计、曲率变化量与最小车身间隙。
/// CurvatureVariationEnergy=Σ(Δκ_j/Δs_j)²Δs_j。
/// </summary>
public sealed class PathGeometryAnalyzer
{
    /// <summary>
    /// Smallest chord between consecutive samples that is treated as distinct. It is also the
    /// minimum interval passed to the gradient builder, and the slack that keeps rounding from
    /// adding an extra resampling interval.
    /// </summary>
    private const double MinimumDistanceMeters = 1e-10;
    /// <summary>
    /// Used both as a position tolerance in metres and as a heading tolerance in radians when
    /// boundary poses are compared.
    /// </summary>
    private const double BoundaryToleranceMeters = 1e-8;

    /// <summary>
    /// On any failure, analysis stays null and reason carries the message of the first step that
    /// failed.
    /// </summary>
    public bool TryAnalyze(
        IReadOnlyList<PreparedDirectionSegment> candidateSegments,
        double spacingMeters,
        out PathGeometryAnalysis analysis,
        out string reason)
    {
        analysis = null;
        reason = string.Empty;
        if (candidateSegments == null || candidateSegments.Count == 0 || !NumericGuard.IsPositiveFinite(spacingMeters))
        {
            reason = "候选方向段或输出采样间距无效。";
            return false;
        }

        var outputPoints = new List<SmoothedPathPoint>();
        var outputSegments = new List<SmoothedPathSegment>();
        // 工程假设：第4步报告离散累计弧长度量，不表示Reeds-Shepp连续曲线真实长度。
        var cumulativeArcLength = 0d;
        var maximumCurvature = 0d;
        var curvatureDerivative = 0d;
        var curvatureSquareSum = 0d;
        var curvatureSampleCount = 0;
        var variation = 0d;
        var energy = 0d;
        // Starts at positive infinity so that the first sample's clearance always replaces it.
        var minimumClearance = double.PositiveInfinity;
        // These three values carry the last output heading from one segment into the next;
        // hasPreviousOutputHeading stays false until the first segment has been analysed.
        var previousOutputHeading = 0d;
        var previousOutputUnwrappedHeading = 0d;
        var hasPreviousOutputHeading = false;

        for (var segmentIndex = 0; segmentIndex < candidateSegments.Count; segmentIndex++)
        {
            var segment = candidateSegments[segmentIndex];
            if (!IsValidSegment(segment, segmentIndex, out reason))
            {
                return false;
            }

            if (!TryValidateBoundary(candidateSegments, segmentIndex, out reason))
            {
                return false;
            }

            if (!TryResampleByGeometry(segment.Points, spacingMeters, out var samples, out reason))
            {
                return false;
            }

            if (!TryAnalyzeSegment(
                    segment,
                    samples,
                    ref cumulativeArcLength,
                    ref previousOutputHeading,
                    ref previousOutputUnwrappedHeading,
                    ref hasPreviousOutputHeading,
                    outputPoints,
                    out var segmentMaximum,
                    out var segmentDerivative,
                    out var segmentSquareSum,
                    out var segmentSampleCount,
                    out var segmentVariation,
                    out var segmentEnergy,
                    out var segmentClearance,
                    out reason))
            {
                return false;
            }

            maximumCurvature = Math.Max(maximumCurvature, segmentMaximum);
            curvatureDerivative = Math.Max(curvatureDerivative, segmentDerivative);
            curvatureSquareSum += segmentSquareSum;
            curvatureSampleCount += segmentSampleCount;
            // 工程假设：变化量与变化能量跨方向段累加，但每段只在段内求差分，不跨越换向边界。
            variation += segmentVariation;
            energy += segmentEnergy;
            minimumClearance = Math.Min(minimumClearance, segmentClearance);
            // The segment's samples were just appended at the end of outputPoints. For example,
            // with 10 points already present and 5 new samples, the range is 10 to 14. The shared
            // gear-switch pose therefore appears twice in Path: last in the earlier segment and
            // first in the next.
            var lastIndex = outputPoints.Count - 1;
            var firstOutputIndexForSegment = lastIndex - samples.Count + 1;
            outputSegments.Add(new SmoothedPathSegment(
                segment.SegmentIndex,
                segment.Direction,
                firstOutputIndexForSegment,
                lastIndex,
                segment.StartsAtGearSwitch,
                segment.EndsAtGearSwitch));
        }

        // The RMS is taken over every output sample, including both copies of each gear-switch
        // pose; the zero-count branch only guards the division.
        var rms = curvatureSampleCount == 0 ? 0d : Math.Sqrt(curvatureSquareSum / curvatureSampleCount);
        analysis = new PathGeometryAnalysis(
            outputPoints,
            outputSegments,
            cumulativeArcLength,
            maximumCurvature,
            curvatureDerivative,
            rms,
            variation,
            energy,
            minimumClearance);
        return true;
    }

    /// <summary>
    /// 测试入口：由给定站点弧长与曲率直接构建曲率对弧长的梯度剖面。
    /// </summary>
    internal static bool TryMeasureVehicleCurvatureGradientForTesting(
        IReadOnlyList<double> stations,
        IReadOnlyList<double> curvatures,
        double minimumInterval,
        out SpatialCurvatureGradientProfile profile,
        out string failureReason)
    {
        // Passes the arguments straight to the profile builder, so tests can exercise the same
        // gradient measurement that TryAnalyzeSegment uses.
        return SpatialCurvatureGradientProfileBuilder.TryBuild(
            stations,
            curvatures,
            minimumInterval,
            out profile,
            out failureReason);
    }

    /// <summary>
    /// Computes every per-sample quantity in separate passes: local arc length, heading, geometric
    /// curvature, vehicle curvature and derivative. It then emits points and statistics. The ref
    /// arguments are read for continuity and updated only after every pass has succeeded.
    /// </summary>
    private static bool TryAnalyzeSegment(
        PreparedDirectionSegment segment,
        IReadOnlyList<SmoothingPoint2D> samples,
        ref double cumulativeArcLength,
        ref double previousOutputHeading,
        ref double previousOutputUnwrappedHeading,
        ref bool hasPreviousOutputHeading,
        List<SmoothedPathPoint> output,
        out double maximumAbsoluteVehicleCurvature,
        out double maximumAbsoluteVehicleCurvatureDerivative,
        out double curvatureSquareSum,
        out int curvatureSampleCount,
        out double totalCurvatureVariation,
        out double curvatureVariationEnergy,
        out double minimumClearance,
        out string reason)
    {
        maximumAbsoluteVehicleCurvature = 0d;
        maximumAbsoluteVehicleCurvatureDerivative = 0d;
        curvatureSquareSum = 0d;
        curvatureSampleCount = 0;
        totalCurvatureVariation = 0d;
        curvatureVariationEnergy = 0d;
        minimumClearance = double.PositiveInfinity;
        reason = string.Empty;
        var count = samples.Count;
        var localArcLengths = new double[count];
        var normalizedHeadings = new double[count];
        var unwrappedHeadings = new double[count];
        var geometricCurvatures = new double[count];
        var effectiveVehicleCurvatures = new double[count];
        var curvatureDerivatives = new double[count];
        // Local arc length restarts at 0 for each segment and is the sum of chord lengths between
        // samples; cumulativeArcLength is added only when points are emitted.
        for (var i = 1; i < count; i++)
        {
            var distance = Distance(samples[i - 1], samples[i]);
            if (!NumericGuard.IsFinite(distance) || distance <= MinimumDistanceMeters)
            {
                reason = "同一方向段中包含重复或退化的路径点。";
                return false;
            }

            localArcLengths[i] = localArcLengths[i - 1] + distance;
        }

        for (var i = 0; i < count; i++)
        {
            double rawHeading;
            // Endpoint headings come from the stored sample heading, shifted by π for reverse so
            // that both branches give the direction of travel. Interior points use the central
            // chord from i-1 to i+1, which is already a travel direction.
            if (i == 0 || i == count - 1)
            {
                var reference = segment.Direction == TravelDirection.Forward
                    ? samples[i].Heading
                    : samples[i].Heading - Math.PI;
                rawHeading = reference;
            }
            else
            {
                rawHeading = Math.Atan2(
                    samples[i + 1].Y - samples[i - 1].Y,
                    samples[i + 1].X - samples[i - 1].X);
            }

            // 车身航向：倒车段在行进方向上加 π 后归一化。
            var bodyHeading = AngleMath.NormalizeRadians(
                segment.Direction == TravelDirection.Forward ? rawHeading : rawHeading + Math.PI);
            if (!NumericGuard.IsFinite(bodyHeading))
            {
                reason = "候选路径航向无法归一化。";
                return false;
            }

            normalizedHeadings[i] = bodyHeading;
            // Only the very first sample of the path seeds the unwrapped heading directly; later
            // segments continue from the previous output heading, which the boundary check
            // requires to match within tolerance.
            if (i == 0 && !hasPreviousOutputHeading)
            {
                unwrappedHeadings[i] = bodyHeading;
            }
            else if (i == 0)
            {
                unwrappedHeadings[i] = previousOutputUnwrappedHeading
                    + AngleMath.ShortestSignedDifference(previousOutputHeading, bodyHeading);
            }
            else
            {
                // Each step adds the shortest signed difference, so consecutive samples must turn
                // by less than π, or the unwrapped heading would take the opposite turn.
                unwrappedHeadings[i] = unwrappedHeadings[i - 1]
                    + AngleMath.ShortestSignedDifference(
                        normalizedHeadings[i - 1],
                        bodyHeading);
            }
        }

        for (var i = 0; i < count; i++)
        {
            if (count == 1)
            {
                geometricCurvatures[i] = 0d;
            }
            else
            {
                // Interior points use their two neighbours; endpoints use themselves and their
                // single neighbour, giving a one-sided estimate.
                var leftIndex = i == 0 ? 0 : i - 1;
                var rightIndex = i == count - 1 ? count - 1 : i + 1;
                if (!TryEstimateGeometricCurvature(
                        samples,
                        unwrappedHeadings,
                        leftIndex,
                        rightIndex,
                        out geometricCurvatures[i],
                        out reason))
                {
                    return false;
                }
            }

            if (!NumericGuard.IsFinite(geometricCurvatures[i]))
            {
                reason = "候选路径曲率计算产生了非法数值。";
                return false;
            }
        }

        // 车辆曲率：倒车段取几何曲率的相反数。
        for (var i = 0; i < count; i++)
        {
            // The sign is constant within a segment, so reverse segments simply negate every
            // geometric curvature.
            var directionSign = segment.Direction == TravelDirection.Forward ? 1d : -1d;
            effectiveVehicleCurvatures[i] = directionSign * geometricCurvatures[i];
        }

        // 若方向段给定起点车辆曲率，则以其覆盖首点的估计值。
        if (segment.StartVehicleCurvaturePerMeter.HasValue)
        {
            // The given start curvature replaces the estimate at the first sample. The geometric
            // value is then derived back with the same sign, since multiplying by the sign twice
            // returns the original value.
            var directionSign = segment.Direction == TravelDirection.Forward ? 1d : -1d;
            effectiveVehicleCurvatures[0] = segment.StartVehicleCurvaturePerMeter.Value;
            geometricCurvatures[0] = directionSign * effectiveVehicleCurvatures[0];
        }

        // The reported maximum curvature derivative comes from this profile, not from the
        // per-point derivatives computed below, which are stored on the output points only.
        if (!SpatialCurvatureGradientProfileBuilder.TryBuild(
                localArcLengths,
                effectiveVehicleCurvatures,
                MinimumDistanceMeters,
                out var curvatureDerivativeProfile,
                out reason))
        {
            return false;
        }

        maximumAbsoluteVehicleCurvatureDerivative =
            curvatureDerivativeProfile.MaximumAbsoluteGradientPerSquareMeter;

        for (var i = 0; i < count; i++)
        {
            if (count == 1)
            {
                curvatureDerivatives[i] = 0d;
            }
            else if (i == 0)
            {
                // The ends use one-sided differences and interior points use central differences
                // over two intervals. For example, curvatures 0.1, 0.3, 0.6 at s = 0, 0.2, 0.4
                // give 1.0, 1.25 and 1.5.
                curvatureDerivatives[i] =
                    (effectiveVehicleCurvatures[1] - effectiveVehicleCurvatures[0])
                    / (localArcLengths[1] - localArcLengths[0]);
            }
            else if (i == count - 1)
            {
                curvatureDerivatives[i] =
                    (effectiveVehicleCurvatures[i]
                        - effectiveVehicleCurvatures[i - 1])
                    / (localArcLengths[i] - localArcLengths[i - 1]);
            }
            else
            {
                curvatureDerivatives[i] =
                    (effectiveVehicleCurvatures[i + 1]
                        - effectiveVehicleCurvatures[i - 1])
                    / (localArcLengths[i + 1] - localArcLengths[i - 1]);
            }

            if (!NumericGuard.IsFinite(curvatureDerivatives[i]))
            {
                reason = "候选路径曲率导数计算产生了非法数值。";
                return false;
            }
        }

        for (var i = 0; i < count; i++)
        {
            var sample = samples[i];
            var finalCurvature = effectiveVehicleCurvatures[i];
            var arcLength = cumulativeArcLength + localArcLengths[i];
            // Only the first point of a segment that starts at a gear switch is flagged, and its
            // source is overridden to GearSwitch; every other point keeps its sample's source.
            var switchPoint = i == 0 && segment.StartsAtGearSwitch;
            var source = switchPoint
                ? SmoothedPathPointSource.GearSwitch
                : sample.Source;
            output.Add(new SmoothedPathPoint(
                sample.X,
                sample.Y,
                normalizedHeadings[i],
                unwrappedHeadings[i],
                arcLength,
                segment.Direction,
                geometricCurvatures[i],
                finalCurvature,
                curvatureDerivatives[i],
                sample.BodyClearance,
                switchPoint,
                source));

            maximumAbsoluteVehicleCurvature = Math.Max(maximumAbsoluteVehicleCurvature, Math.Abs(finalCurvature));
            curvatureSquareSum = curvatureSquareSum + (finalCurvature * finalCurvature);
            curvatureSampleCount = curvatureSampleCount + 1;
            minimumClearance = Math.Min(minimumClearance, sample.BodyClearance);
            if (i > 0)
            {
                // 相邻采样间按几何曲率差分累加变化量与变化能量。
                var deltaKappa = geometricCurvatures[i]
                    - geometricCurvatures[i - 1];
                var deltaArcLength = localArcLengths[i] - localArcLengths[i - 1];
                var intervalDerivative = deltaKappa / deltaArcLength;
                totalCurvatureVariation += Math.Abs(deltaKappa);
                curvatureVariationEnergy += intervalDerivative * intervalDerivative * deltaArcLength;
            }
        }

        // The shared state is advanced only after the whole segment has succeeded, so the next
        // segment starts at this segment's end length and heading.
        cumulativeArcLength = cumulativeArcLength + localArcLengths[count - 1];
        previousOutputHeading = normalizedHeadings[count - 1];
        previousOutputUnwrappedHeading = unwrappedHeadings[count - 1];
        hasPreviousOutputHeading = true;
        return true;
    }

    /// <summary>
    /// Uses the chord formula κ = 2·sin(Δθ/2)/chord, which is exact for a circular arc. For
    /// example, radius 2 and Δθ = 0.4 give a chord of 4·sin 0.2 ≈ 0.7947, and 2·sin 0.2 / 0.7947 =
    /// 0.5.
    /// </summary>
    private static bool TryEstimateGeometricCurvature(
        IReadOnlyList<SmoothingPoint2D> samples,
        IReadOnlyList<double> unwrappedHeadings,
        int leftIndex,
        int rightIndex,
        out double curvature,
        out string reason)
    {
        curvature = 0d;
        reason = string.Empty;
        var span = Distance(samples[leftIndex], samples[rightIndex]);
        if (!NumericGuard.IsFinite(span) || span <= 0d)
        {
            reason = "候选路径曲率估计弦长无效。";
            return false;
        }

        var deltaHeading = unwrappedHeadings[rightIndex] - unwrappedHeadings[leftIndex];
        if (!NumericGuard.IsFinite(deltaHeading))
        {
            reason = "候选路径曲率估计航向差无效。";
            return false;
        }

        // At |Δθ| ≥ π the unwrapped difference could mean a turn either way, so the estimate is
        // refused instead of giving an ambiguous sign.
        if (Math.Abs(deltaHeading) >= Math.PI)
        {
            // 工程假设：要求采样间隔使相邻估计点的 |Δθ|<π，否则展开存在歧义。
            reason = "候选路径曲率估计航向差存在π歧义。";
            return false;
        }

        curvature = 2d * Math.Sin(deltaHeading / 2d) / span;
        if (!NumericGuard.IsFinite(curvature))
        {
            reason = "候选路径曲率计算产生了非法数值。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Incoming ArcLength values only need to be finite. Arc length is rebuilt from point-to-point
    /// distances inside this segment, starting at 0. Ends are kept and interior points are
    /// interpolated at the even spacing that divides the segment and is no longer than spacingMeters.
    /// </summary>
    private static bool TryResampleByGeometry(
        IReadOnlyList<SmoothingPoint2D> input,
        double spacingMeters,
        out IReadOnlyList<SmoothingPoint2D> samples,
        out string reason)
    {
        samples = null;
        reason = string.Empty;
        var withGeometryArcLength = new List<SmoothingPoint2D>(input.Count);
        var geometryArcLength = 0d;
        for (var i = 0; i < input.Count; i++)
        {
            var point = input[i];
            if (!IsValidPoint(point))
            {
                reason = "候选路径点包含非法数值。";
                return false;
            }

            // Incoming ArcLength values are ignored for distance; each point gets the running
            // chord sum within this segment, starting at 0.
            if (i > 0)
            {
                // 几何弧长只在方向段内部累加。
                var distance = Distance(input[i - 1], point);
                if (!NumericGuard.IsFinite(distance) || distance <= MinimumDistanceMeters)
                {
                    reason = "同一方向段中包含重复或退化的路径点。";
                    return false;
                }

                geometryArcLength = geometryArcLength + distance;
            }

            withGeometryArcLength.Add(new SmoothingPoint2D(
                point.X,
                point.Y,
                geometryArcLength,
                point.Heading,
                point.UnwrappedHeading,
                point.BodyClearance,
                point.IsGearSwitchPoint,
                point.Source));
        }

        // A single point is returned with arc length 0 and no interpolation.
        if (withGeometryArcLength.Count == 1)
        {
            samples = withGeometryArcLength;
            return true;
        }

        // 工程假设：按几何累计弧长 s 分段线性插值。
        var output = new List<SmoothingPoint2D> { withGeometryArcLength[0] };
        var start = withGeometryArcLength[0].ArcLength;
        var end = withGeometryArcLength[^1].ArcLength;
        var index = 1;
        // The segment is split into equal intervals no longer than the spacing, so the last
        // interval is not a short remainder: the chord headings of the interior points then stay
        // centred and the curvature estimated at the end of an arc stays exact. (At a fixed spacing
        // a 0.025 m remainder read 1.5 1/m at the end of a 1 1/m arc, so a valid coarse path
        // failed validation and smoothing returned InvalidInput.)
        var intervalCount = Math.Max(1d, Math.Ceiling(((end - start) / spacingMeters) - MinimumDistanceMeters));
        var step = (end - start) / intervalCount;
        var targetIndex = 1;
        var target = start + step;
        while (target < end - MinimumDistanceMeters)
        {
            while (index < withGeometryArcLength.Count - 1
                && withGeometryArcLength[index].ArcLength < target)
            {
                index = index + 1;
            }

            var left = withGeometryArcLength[index - 1];
            var right = withGeometryArcLength[index];
            var proportion = (target - left.ArcLength) / (right.ArcLength - left.ArcLength);
            var unwrapped = left.UnwrappedHeading
                + (proportion * (right.UnwrappedHeading - left.UnwrappedHeading));
            output.Add(new SmoothingPoint2D(
                left.X + (proportion * (right.X - left.X)),
                left.Y + (proportion * (right.Y - left.Y)),
                target,
                AngleMath.NormalizeRadians(unwrapped),
                unwrapped,
                Math.Min(left.BodyClearance, right.BodyClearance),
                false,
                SmoothedPathPointSource.Interpolated));
            targetIndex = targetIndex + 1;
            // Each target is computed as start plus index times step, instead of adding step
            // repeatedly, so rounding does not build up along long segments.
            target = start + (targetIndex * step);
        }

        // The original last point is appended with its rebuilt arc length, so the end pose,
        // heading and gear-switch flag are kept unchanged.
        output.Add(withGeometryArcLength[^1]);
        samples = output;
        return true;
    }

    /// <summary>
    /// The segment index must equal its position in the list, the direction must be Forward or
    /// Reverse, and there must be at least one point.
    /// </summary>
    private static bool IsValidSegment(PreparedDirectionSegment segment, int expectedIndex, out string reason)
    {
        reason = string.Empty;
        if (segment == null
            || segment.SegmentIndex != expectedIndex
            || (segment.Direction != TravelDirection.Forward
                && segment.Direction != TravelDirection.Reverse)
            || segment.Points == null
            || segment.Points.Count == 0)
        {
            reason = "候选方向段索引、方向或点集无效。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the first segment may start without a gear switch, and only the last may end without
    /// one. Each inner boundary must pair an ending switch with a starting switch between opposite
    /// directions.
    /// </summary>
    private static bool TryValidateBoundary(
        IReadOnlyList<PreparedDirectionSegment> segments,
        int segmentIndex,
        out string reason)
    {
        reason = string.Empty;
        var segment = segments[segmentIndex];
        if (segmentIndex == segments.Count - 1 && segment.EndsAtGearSwitch)
        {
            reason = "末个方向段不得声明不存在的后续换向点。";
            return false;
        }

        if (segmentIndex == 0)
        {
            if (segment.StartsAtGearSwitch)
            {
                reason = "首个方向段不得从换向点开始。";
                return false;
            }

            return true;
        }

        var previous = segments[segmentIndex - 1];
        if (previous == null
            || !previous.EndsAtGearSwitch
            || !segment.StartsAtGearSwitch
            || previous.Direction == segment.Direction)
        {
            reason = "方向段边界必须是前后成对且方向相反的换向点。";
            return false;
        }

        // The previous segment's last point and this segment's first point must be the same pose.
        // Position and heading are compared with the same tolerance value, and the first point
        // must also carry the gear-switch flag.
        var leftBoundary = previous.Points[previous.Points.Count - 1];
        var rightBoundary = segment.Points[0];
        if (!rightBoundary.IsGearSwitchPoint
            || Math.Abs(leftBoundary.X - rightBoundary.X) > BoundaryToleranceMeters
            || Math.Abs(leftBoundary.Y - rightBoundary.Y) > BoundaryToleranceMeters
            || Math.Abs(AngleMath.ShortestSignedDifference(leftBoundary.Heading, rightBoundary.Heading))
                > BoundaryToleranceMeters)
        {
            reason = "换向点两侧必须保留同一位姿和航向。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finite values are required on every field the analyzer reads; a negative clearance is also
    /// rejected.
    /// </summary>
    private static bool IsValidPoint(SmoothingPoint2D point)
    {
        return point != null
            && NumericGuard.IsFinite(point.X)
            && NumericGuard.IsFinite(point.Y)
            && NumericGuard.IsFinite(point.Heading)
            && NumericGuard.IsFinite(point.UnwrappedHeading)
            && NumericGuard.IsFinite(point.ArcLength)
            && NumericGuard.IsFinite(point.BodyClearance)
            && point.BodyClearance >= 0d;
    }

    private static double Distance(SmoothingPoint2D left, SmoothingPoint2D right)
    {
        var dx = right.X - left.X;
        var dy = right.Y - left.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
