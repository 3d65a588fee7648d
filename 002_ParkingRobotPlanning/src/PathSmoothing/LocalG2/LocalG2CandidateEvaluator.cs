/*
 * Decides whether one local G2 candidate may replace a window of a prepared path segment, and
 * ranks the candidates that pass. Evaluate runs a fixed sequence of gates, and the first one that
 * fails returns a rejected evaluation with its failure reason. The gates are: input checks, raw
 * and candidate window analysis, the vehicle curvature limit, curvature overshoot against the raw
 * window, deviation from the raw window, splicing into the full path and reanalysing it, safety
 * validation against the map, and the clearance reserve. After those come the improvement in peak
 * curvature derivative and the regression in curvature variation cost. The analyzer, splicer and
 * validator are held as shared instances and reused across calls. SelectBest then picks one
 * accepted evaluation with a lexicographic Compare, and TestHooks builds fixture paths, maps and
 * vehicles to drive named scenarios.
 */
using System.Collections.ObjectModel;
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.PathSmoothing.Validation;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

internal sealed class LocalG2CandidateEvaluator
{
    /// <summary>
    /// Added to curvature limits and range bounds so that values equal up to rounding still pass.
    /// The same constant is also added to the curvature-derivative bound used for the minimum-speed
    /// flag.
    /// </summary>
    private const double CurvatureRangeTolerance = 1e-6;
    /// <summary>
    /// Two window points closer than this distance in meters count as the same position.
    /// SamePosition compares squared distances against this value squared.
    /// </summary>
    private const double WindowPointToleranceMeters = 1e-10;
    private readonly PathGeometryAnalyzer _analyzer;
    private readonly LocalG2PathSplicer _splicer;
    private readonly SmoothedPathValidator _validator;

    /// <summary>
    /// Builds fresh default collaborators, so each evaluator created this way owns its own
    /// analyzer, splicer and validator.
    /// </summary>
    internal LocalG2CandidateEvaluator()
        : this(new PathGeometryAnalyzer(), new LocalG2PathSplicer(), new SmoothedPathValidator())
    {
    }

    /// <summary>
    /// Every collaborator is required, because Evaluate calls each of them with no null checks of
    /// its own.
    /// </summary>
    internal LocalG2CandidateEvaluator(
        PathGeometryAnalyzer analyzer,
        LocalG2PathSplicer splicer,
        SmoothedPathValidator validator)
    {
        _analyzer = analyzer ?? throw new ArgumentNullException(nameof(analyzer));
        _splicer = splicer ?? throw new ArgumentNullException(nameof(splicer));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
    }

    /// <summary>
    /// Cancellation is checked only on entry, so a long validator run is not interrupted. The
    /// window is cut from currentPath, while safety validation and the path-length change use
    /// rawPath. Most rejections zero every metric; the clearance and peak-improvement rejections
    /// instead carry the window metrics computed so far.
    /// </summary>
    internal LocalG2CandidateEvaluation Evaluate(
        PreparedPath rawPath,
        PreparedPath currentPath,
        LocalG2SmoothingRegion region,
        LocalG2CandidateGeometry candidate,
        PathSmoothingRequest request,
        LocalG2OptionsSnapshot options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Uses -1 when the candidate is null, so even an input rejection reports an index.
        int candidateIndex = candidate?.CandidateIndex ?? -1;
        if (!TryGetCandidateInputs(
                rawPath,
                currentPath,
                region,
                candidate,
                request,
                options,
                out PathSmoothingConfiguration configuration,
                out CoarsePath.VehicleParameters vehicle))
        {
            return Rejected(candidateIndex, PathSmoothingRegionFailureReason.CandidateGenerationFailed, "局部 G2 候选评价输入无效。");
        }

        // The index is safe here: TryGetCandidateInputs has already checked it against
        // currentPath.Segments and the region's segment index.
        PreparedDirectionSegment segment = currentPath.Segments[candidate.SegmentIndex];
        // Cuts the raw window out of the current segment and analyses it. Then it analyses the
        // candidate's own points as a separate one-segment window. Both results must have finite
        // metrics and at least two path points. The reason variable is shared by every call, so
        // whichever call failed last supplies it, and an empty reason falls back to the generic
        // message.
        if (!TryExtractWindow(
                segment,
                candidate.StartArcLengthMeters,
                candidate.EndArcLengthMeters,
                out IReadOnlyList<SmoothingPoint2D> windowPoints,
                out string? reason) ||
            !TryAnalyzeWindow(
                segment,
                windowPoints,
                configuration.OutputSpacingMeters,
                out PathGeometryAnalysis windowRawAnalysis,
                out reason) ||
            !TryAnalyzeWindow(
                segment,
                candidate.RegionPoints,
                configuration.OutputSpacingMeters,
                out PathGeometryAnalysis windowCandidateAnalysis,
                out reason) ||
            !HasFiniteMetrics(windowRawAnalysis) ||
            !HasFiniteMetrics(windowCandidateAnalysis))
        {
            return Rejected(
                candidateIndex,
                PathSmoothingRegionFailureReason.CandidateGenerationFailed,
                string.IsNullOrEmpty(reason) ? "局部 G2 区域几何分析失败。" : reason);
        }

        // The allowed peak curvature comes from the vehicle and the configured radius tolerance;
        // if no valid limit can be derived, the candidate is rejected rather than left unchecked.
        if (!CurvatureLimitPolicy.TryGetAllowedMaximumVehicleCurvaturePerMeter(
                vehicle,
                configuration.CurvatureLimitRadiusToleranceMeters,
                out double maximumAbsoluteCurvature))
        {
            return Rejected(candidateIndex, PathSmoothingRegionFailureReason.CandidateGenerationFailed, "车辆曲率约束无效。");
        }

        // Only the candidate window is checked against the vehicle limit. With a limit of 10 per
        // meter, a peak of 10.0000005 passes because of the 1e-6 tolerance, while 10.00001 is
        // rejected.
        if (windowCandidateAnalysis.MaximumAbsoluteVehicleCurvaturePerMeter >
            maximumAbsoluteCurvature + CurvatureRangeTolerance)
        {
            return Rejected(candidateIndex, PathSmoothingRegionFailureReason.CurvatureExceeded, "局部 G2 候选超过车辆曲率上限。");
        }

        // Takes the smallest and largest signed vehicle curvature over the analysed raw window.
        // The candidate must stay inside that band widened by the tolerance. For a raw window
        // whose curvature is zero throughout, the band is [-1e-6, 1e-6], so any real bend is
        // reported as an overshoot.
        GetCurvatureRange(
            windowRawAnalysis.Path,
            out double minimumRawCurvature,
            out double maximumRawCurvature);
        if (ExceedsRawCurvatureRange(
                windowCandidateAnalysis.Path,
                minimumRawCurvature,
                maximumRawCurvature))
        {
            return Rejected(candidateIndex, PathSmoothingRegionFailureReason.CurvatureOvershoot, "局部 G2 候选超出原始区域曲率范围。");
        }

        // Measures deviation one way only. Each candidate vertex is compared with the raw window
        // polyline, and the straight lines between candidate vertices are not sampled.
        double maximumDeviation = MaximumDistanceToPolyline(candidate.RegionPoints, windowPoints);
        // NaN appears when an input list is too short or a raw segment has zero length. Math.Min
        // and Math.Max pass NaN through, so a single degenerate raw segment makes the whole result
        // NaN.
        if (!Utils.NumericGuard.IsFinite(maximumDeviation))
        {
            return Rejected(candidateIndex, PathSmoothingRegionFailureReason.CandidateGenerationFailed, "局部 G2 候选偏差计算失败。");
        }

        // The comparison is strict, so a deviation exactly equal to the configured maximum is
        // accepted.
        if (maximumDeviation > options.MaximumDeviationMeters)
        {
            return Rejected(candidateIndex, PathSmoothingRegionFailureReason.DeviationExceeded, "局部 G2 候选偏离原始窗口过远。");
        }

        // Splices the candidate into the current path and reanalyses every segment at the output
        // spacing. This full-path analysis is what the safety validator checks.
        if (!_splicer.TryReplace(currentPath, candidate, out PreparedPath candidatePath, out reason) ||
            !_analyzer.TryAnalyze(candidatePath.Segments, configuration.OutputSpacingMeters, out PathGeometryAnalysis candidateAnalysis, out reason) ||
            !HasFiniteMetrics(candidateAnalysis))
        {
            return Rejected(
                candidateIndex,
                PathSmoothingRegionFailureReason.CandidateGenerationFailed,
                string.IsNullOrEmpty(reason) ? "局部 G2 完整路径几何分析失败。" : reason);
        }

        // The validator receives the spliced analysis together with rawPath and the map. Map is
        // known to be non-null from TryGetCandidateInputs. Every validator failure is reported as
        // Collision, whatever its reason text says.
        if (!_validator.TryValidate(
                candidateAnalysis.Path,
                candidateAnalysis.Segments,
                rawPath,
                request.Map!,
                vehicle,
                configuration.MaximumCollisionCheckStepMeters,
                configuration.CurvatureLimitRadiusToleranceMeters,
                out _,
                out double minimumClearance,
                out reason))
        {
            return Rejected(candidateIndex, PathSmoothingRegionFailureReason.Collision, string.IsNullOrEmpty(reason) ? "局部 G2 完整路径安全复核失败。" : reason);
        }

        // Clearance is checked only after the path passed validation. A non-finite clearance is
        // treated as insufficient.
        if (!Utils.NumericGuard.IsFinite(minimumClearance) ||
            minimumClearance < configuration.MinimumClearanceReserveMeters)
        {
            // Unlike Rejected, this keeps the window metrics, deviation and clearance for
            // reporting, but it carries no path and a zero length change.
            return new LocalG2CandidateEvaluation(
                false,
                PathSmoothingRegionFailureReason.InsufficientClearance,
                candidateIndex,
                null,
                windowRawAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
                windowCandidateAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
                windowRawAnalysis.CurvatureVariationCost,
                windowCandidateAnalysis.CurvatureVariationCost,
                maximumDeviation,
                minimumClearance,
                windowCandidateAnalysis.MaximumAbsoluteVehicleCurvaturePerMeter,
                0d,
                false,
                "局部 G2 候选净空不足。");
        }

        // The candidate peak must be at most the raw peak times (1 - ratio). With ratio 0.2 and a
        // raw peak of 3, the limit is 2.4, so 2.5 fails and 2.4 passes. If the raw peak is 0, only
        // a candidate peak of exactly 0 passes.
        if (windowCandidateAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter >
            windowRawAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter *
            (1.0 - options.MinimumPeakGradientImprovementRatio))
        {
            return new LocalG2CandidateEvaluation(
                false,
                PathSmoothingRegionFailureReason.InsufficientImprovement,
                candidateIndex,
                null,
                windowRawAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
                windowCandidateAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
                windowRawAnalysis.CurvatureVariationCost,
                windowCandidateAnalysis.CurvatureVariationCost,
                maximumDeviation,
                minimumClearance,
                windowCandidateAnalysis.MaximumAbsoluteVehicleCurvaturePerMeter,
                0d,
                false,
                "局部 G2 候选曲率导数峰值改善不足。");
        }

        // The variation cost may grow by at most the regression ratio. With ratio 0.02 and a raw
        // cost of 10, a candidate cost up to 10.2 is accepted and 10.3 is rejected.
        if (windowCandidateAnalysis.CurvatureVariationCost >
            windowRawAnalysis.CurvatureVariationCost *
            (1.0 + options.MaximumVariationCostRegressionRatio))
        {
            return Rejected(candidateIndex, PathSmoothingRegionFailureReason.VariationCostRegression, "局部 G2 候选曲率变化代价回退。");
        }

        // This flag is not a gate. It records whether the candidate's peak curvature derivative
        // fits the configured spatial gradient bound, and Compare ranks on it first.
        bool supportsMinimumSpeed =
            windowCandidateAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter <=
            options.MaximumSpatialCurvatureGradientPerSquareMeter + CurvatureRangeTolerance;
        // The complete raw path is analysed only to measure the change in path length, so this
        // analysis is skipped whenever an earlier gate has already rejected the candidate.
        if (!_analyzer.TryAnalyze(rawPath.Segments, configuration.OutputSpacingMeters, out PathGeometryAnalysis completeRawAnalysis, out reason) ||
            !HasFiniteMetrics(completeRawAnalysis))
        {
            return Rejected(
                candidateIndex,
                PathSmoothingRegionFailureReason.CandidateGenerationFailed,
                string.IsNullOrEmpty(reason) ? "原始完整路径几何分析失败。" : reason);
        }

        // The length change is the absolute difference between the spliced full path and the
        // complete raw path, not the current path. A candidate that only shortens the path is
        // therefore scored the same as one that lengthens it by the same amount.
        return new LocalG2CandidateEvaluation(
            true,
            PathSmoothingRegionFailureReason.None,
            candidateIndex,
            candidatePath,
            windowRawAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
            windowCandidateAnalysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
            windowRawAnalysis.CurvatureVariationCost,
            windowCandidateAnalysis.CurvatureVariationCost,
            maximumDeviation,
            minimumClearance,
            windowCandidateAnalysis.MaximumAbsoluteVehicleCurvaturePerMeter,
            Math.Abs(candidateAnalysis.PathLengthMeters - completeRawAnalysis.PathLengthMeters),
            supportsMinimumSpeed,
            "Accepted");
    }

    /// <summary>
    /// Null entries and rejected evaluations are skipped. The test is a strict less-than, so among
    /// candidates that tie on every key the first one in list order is kept. An empty list, or one
    /// with no accepted entries, yields a rejection with index -1.
    /// </summary>
    internal static LocalG2CandidateEvaluation SelectBest(IReadOnlyList<LocalG2CandidateEvaluation> evaluations)
    {
        if (evaluations == null)
        {
            throw new ArgumentNullException(nameof(evaluations));
        }

        LocalG2CandidateEvaluation? best = null;
        for (int index = 0; index < evaluations.Count; index++)
        {
            LocalG2CandidateEvaluation candidate = evaluations[index];
            if (candidate != null &&
                candidate.Accepted &&
                (best is null || Compare(candidate, best) < 0))
            {
                best = candidate;
            }
        }

        return best ?? Rejected(-1, PathSmoothingRegionFailureReason.CandidateGenerationFailed, "没有通过质量门的局部 G2 候选。");
    }

    /// <summary>
    /// Orders candidates on these keys in turn: support for the minimum speed first, then lower
    /// peak curvature derivative, lower variation cost, lower deviation, smaller change in path
    /// length, and finally lower candidate index. The index key means two distinct candidates never
    /// compare as equal.
    /// </summary>
    private static int Compare(LocalG2CandidateEvaluation left, LocalG2CandidateEvaluation right)
    {
        // bool.CompareTo ranks false below true. Swapping the operands makes a candidate that
        // supports the minimum speed sort ahead of one that does not.
        int result = right.SupportsConfiguredMinimumSpeed.CompareTo(left.SupportsConfiguredMinimumSpeed);
        if (result != 0)
        {
            return result;
        }

        result = left.ResultPeakCurvatureDerivativePerSquareMeter.CompareTo(right.ResultPeakCurvatureDerivativePerSquareMeter);
        if (result != 0)
        {
            return result;
        }

        result = left.ResultCurvatureVariationCost.CompareTo(right.ResultCurvatureVariationCost);
        if (result != 0)
        {
            return result;
        }

        result = left.MaximumDeviationMeters.CompareTo(right.MaximumDeviationMeters);
        if (result != 0)
        {
            return result;
        }

        result = left.AbsolutePathLengthChangeMeters.CompareTo(right.AbsolutePathLengthChangeMeters);
        return result != 0 ? result : left.CandidateIndex.CompareTo(right.CandidateIndex);
    }

    /// <summary>
    /// Both out values are set to null! before any return, so they are always assigned. Only a full
    /// success guarantees they are non-null and usable.
    /// </summary>
    private static bool TryGetCandidateInputs(
        PreparedPath rawPath,
        PreparedPath currentPath,
        LocalG2SmoothingRegion region,
        LocalG2CandidateGeometry candidate,
        PathSmoothingRequest request,
        LocalG2OptionsSnapshot options,
        out PathSmoothingConfiguration configuration,
        out CoarsePath.VehicleParameters vehicle)
    {
        configuration = null!;
        vehicle = null!;
        // Any missing argument fails the check as a whole, and Evaluate turns this into a single
        // generic rejection.
        if (rawPath == null || currentPath == null || region == null || candidate == null || request == null || options == null)
        {
            return false;
        }

        // The null-forgiving operator only silences the compiler; the explicit null test on the
        // next line is what rejects a missing configuration.
        configuration = request.Configuration!;
        if (configuration == null || request.Map == null)
        {
            return false;
        }

        vehicle = request.Vehicle!;
        // The candidate must target the region's own segment, and that segment must exist in
        // currentPath. The spacing and collision step must be positive and finite, and the
        // clearance reserve must be finite and at least zero.
        return vehicle != null &&
               candidate.SegmentIndex == region.SegmentIndex &&
               candidate.SegmentIndex >= 0 &&
               candidate.SegmentIndex < currentPath.Segments.Count &&
               Utils.NumericGuard.IsPositiveFinite(configuration.OutputSpacingMeters) &&
               Utils.NumericGuard.IsPositiveFinite(configuration.MaximumCollisionCheckStepMeters) &&
               Utils.NumericGuard.IsFinite(configuration.MinimumClearanceReserveMeters) &&
               configuration.MinimumClearanceReserveMeters >= 0d;
    }

    /// <summary>
    /// Builds the raw window: points interpolated at the start and end arc lengths, with every
    /// original point strictly between them in the middle. For segment points at arc lengths 0, 0.5
    /// and 1.0 and a window from 0.25 to 1.0, the result is interpolated 0.25, original 0.5, then
    /// interpolated 1.0. The original point at 1.0 is left out because the test is strict.
    /// </summary>
    private static bool TryExtractWindow(
        PreparedDirectionSegment segment,
        double startArcLength,
        double endArcLength,
        out IReadOnlyList<SmoothingPoint2D> window,
        out string? reason)
    {
        window = null!;
        // A null segment returns false with this empty reason, so the caller falls back to its own
        // message.
        reason = string.Empty;
        if (segment == null ||
            !PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, startArcLength, out SmoothingPoint2D start, out reason) ||
            !PathReferenceInterpolator.TryInterpolateByArcLength(segment.Points, endArcLength, out SmoothingPoint2D end, out reason))
        {
            return false;
        }

        List<SmoothingPoint2D> points = new() { start };
        for (int index = 0; index < segment.Points.Count; index++)
        {
            SmoothingPoint2D point = segment.Points[index];
            // A point is compared only with the last point already added, so only consecutive
            // duplicates are dropped.
            if (point.ArcLength > startArcLength && point.ArcLength < endArcLength && !SamePosition(points[^1], point))
            {
                points.Add(point);
            }
        }

        // When the last kept point coincides with the interpolated end, the end point replaces it
        // instead of being added as a duplicate. This keeps the window's last arc length exactly
        // at endArcLength. If start and end coincide, the window ends up with a single point.
        if (SamePosition(points[^1], end))
        {
            points[^1] = end;
        }
        else
        {
            points.Add(end);
        }

        window = new ReadOnlyCollection<SmoothingPoint2D>(points);
        return true;
    }

    /// <summary>
    /// A null point never counts as matching, so it is kept instead of being merged.
    /// </summary>
    private static bool SamePosition(SmoothingPoint2D left, SmoothingPoint2D right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        double dx = right.X - left.X;
        double dy = right.Y - left.Y;
        return dx * dx + dy * dy <= WindowPointToleranceMeters * WindowPointToleranceMeters;
    }

    /// <summary>
    /// Wraps the points as a one-segment path so the analyzer can process them in isolation. The
    /// source segment's start curvature is passed on only when the window's first arc length
    /// exactly equals the source's first arc length; otherwise none is given.
    /// </summary>
    private bool TryAnalyzeWindow(
        PreparedDirectionSegment source,
        IReadOnlyList<SmoothingPoint2D> points,
        double spacing,
        out PathGeometryAnalysis analysis,
        out string? reason)
    {
        var window = new PreparedDirectionSegment(
            0,
            source.Direction,
            points,
            false,
            false,
            source.Points[0].ArcLength == points[0].ArcLength
                ? source.StartVehicleCurvaturePerMeter
                : null);
        return _analyzer.TryAnalyze(new[] { window }, spacing, out analysis, out reason);
    }

    /// <summary>
    /// Later steps compute ratios, ranges and per-point curvature bands from these values, so every
    /// metric must be finite and the path must have at least two points.
    /// </summary>
    private static bool HasFiniteMetrics(PathGeometryAnalysis analysis)
    {
        return analysis != null &&
               Utils.NumericGuard.IsFinite(analysis.PathLengthMeters) &&
               Utils.NumericGuard.IsFinite(analysis.MaximumAbsoluteVehicleCurvaturePerMeter) &&
               Utils.NumericGuard.IsFinite(analysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter) &&
               Utils.NumericGuard.IsFinite(analysis.CurvatureVariationCost) &&
               analysis.Path != null &&
               analysis.Path.Count >= 2;
    }

    /// <summary>
    /// An empty path would leave the range at +infinity and -infinity. Evaluate calls this only
    /// after HasFiniteMetrics has guaranteed at least two points.
    /// </summary>
    private static void GetCurvatureRange(IReadOnlyList<SmoothedPathPoint> path, out double minimum, out double maximum)
    {
        minimum = double.PositiveInfinity;
        maximum = double.NegativeInfinity;
        for (int index = 0; index < path.Count; index++)
        {
            minimum = Math.Min(minimum, path[index].VehicleCurvature);
            maximum = Math.Max(maximum, path[index].VehicleCurvature);
        }
    }

    /// <summary>
    /// Returns true at the first point outside the widened band, so there is no need to scan the
    /// rest of the points.
    /// </summary>
    private static bool ExceedsRawCurvatureRange(
        IReadOnlyList<SmoothedPathPoint> candidate,
        double minimum,
        double maximum)
    {
        for (int index = 0; index < candidate.Count; index++)
        {
            double curvature = candidate[index].VehicleCurvature;
            if (curvature < minimum - CurvatureRangeTolerance ||
                curvature > maximum + CurvatureRangeTolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares every candidate vertex with every raw segment, which costs candidate count times
    /// segment count. Returns NaN for a missing or empty candidate, or for a raw polyline with
    /// fewer than two points.
    /// </summary>
    private static double MaximumDistanceToPolyline(
        IReadOnlyList<SmoothingPoint2D> candidate,
        IReadOnlyList<SmoothingPoint2D> raw)
    {
        if (candidate == null || raw == null || candidate.Count == 0 || raw.Count < 2)
        {
            return double.NaN;
        }

        double maximum = 0d;
        for (int candidateIndex = 0; candidateIndex < candidate.Count; candidateIndex++)
        {
            double nearest = double.PositiveInfinity;
            for (int index = 1; index < raw.Count; index++)
            {
                nearest = Math.Min(nearest, PointToSegmentDistance(candidate[candidateIndex], raw[index - 1], raw[index]));
            }

            maximum = Math.Max(maximum, nearest);
        }

        return maximum;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the parameter to [0, 1], so distance is
    /// measured to the segment and not to the infinite line. For the segment (0,0)-(1,0), the point
    /// (0.5,0.3) gives t = 0.5 and distance 0.3, while (2,1) gives t = 2, clamped to 1, and
    /// distance 1.
    /// </summary>
    private static double PointToSegmentDistance(SmoothingPoint2D point, SmoothingPoint2D start, SmoothingPoint2D end)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double denominator = dx * dx + dy * dy;
        // A zero-length or non-finite segment has no direction to project onto, so the function
        // returns NaN.
        if (!Utils.NumericGuard.IsPositiveFinite(denominator))
        {
            return double.NaN;
        }

        double t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / denominator;
        t = Math.Max(0d, Math.Min(1d, t));
        double projectedX = start.X + t * dx;
        double projectedY = start.Y + t * dy;
        double deltaX = point.X - projectedX;
        double deltaY = point.Y - projectedY;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    /// <summary>
    /// Every metric is zero, the path is null and the speed flag is false. The failure reason and
    /// the text are the only information carried.
    /// </summary>
    private static LocalG2CandidateEvaluation Rejected(
        int candidateIndex,
        PathSmoothingRegionFailureReason failureReason,
        string reason)
    {
        return new LocalG2CandidateEvaluation(
            false,
            failureReason,
            candidateIndex,
            null,
            0d,
            0d,
            0d,
            0d,
            0d,
            0d,
            0d,
            0d,
            false,
            reason);
    }

    /// <summary>
    /// Runs named scenarios end to end and returns a flat snapshot, so outcomes can be checked
    /// without reaching the internal evaluation type.
    /// </summary>
    public static class TestHooks
    {
        public static EvaluationTestSnapshot Execute(string scenario)
        {
            // Most scenarios build a fixture path and candidate and run the full Evaluate.
            // SafeLowSpeedOnly returns a hand-made accepted evaluation directly, and the two
            // ranking scenarios run SelectBest. Any other name throws ArgumentOutOfRangeException.
            LocalG2CandidateEvaluation evaluation = scenario switch
            {
                "TooFar" => Evaluate(CreateWavyPath(1d), CreateCandidate(CreateWavyPath(1d), 0, 1.12)),
                "Overshoot" => Evaluate(CreateStraightPath(1d), CreateCandidate(CreateStraightPath(1d), 0, 1.15)),
                "NoOp" => Evaluate(CreateLowCurvaturePath(1d), CreateCandidateFromPath(CreateLowCurvaturePath(1d), 0)),
                "Oscillating" => Evaluate(CreateOscillationBaseline(1d), CreateOscillatingCandidate(CreateOscillationBaseline(1d))),
                "LowClearance" => Evaluate(
                    CreatePath(
                        Point(0.2, 1.279),
                        Point(0.5, 1.279),
                        Point(0.8, 1.279)),
                    CreateCandidateFromPath(
                        CreatePath(
                            Point(0.2, 1.279),
                            Point(0.5, 1.279),
                            Point(0.8, 1.279)),
                        0),
                    0.02,
                    useNearObstacle: true),
                "Improved" => Evaluate(CreateWavyPath(1d), CreateCandidate(CreateWavyPath(1d), 0, 1d)),
                "SmallestDeviation" => Evaluate(CreateWavyPath(1d), CreateCandidate(CreateWavyPath(1d), 4, 1d)),
                "ExecutableBeatsCloser" => SelectExecutableRankingFixture(),
                "SafeLowSpeedOnly" => AcceptedForRanking(20, false, 2d, 0.005),
                "Best" => SelectPeakGradientRankingFixture(),
                _ => throw new ArgumentOutOfRangeException(nameof(scenario)),
            };

            // Status becomes "Accepted" or "Rejected", and the failure reason is reported by its
            // enum name.
            return new EvaluationTestSnapshot(
                evaluation.Accepted ? "Accepted" : "Rejected",
                evaluation.FailureReason.ToString(),
                evaluation.CandidateIndex,
                evaluation.MinimumBodyClearanceMeters,
                evaluation.SupportsConfiguredMinimumSpeed,
                evaluation.Reason);
        }

        /// <summary>
        /// Every metric except the index, the speed flag, the peak gradient and the deviation is
        /// fixed. That way SelectBest's choice between these fixtures is decided by the speed flag,
        /// then the peak, then the deviation.
        /// </summary>
        private static LocalG2CandidateEvaluation AcceptedForRanking(
            int candidateIndex,
            bool supportsConfiguredMinimumSpeed,
            double peakGradient,
            double deviation)
        {
            return new LocalG2CandidateEvaluation(
                true,
                PathSmoothingRegionFailureReason.None,
                candidateIndex,
                null,
                3d,
                peakGradient,
                10d,
                5d,
                deviation,
                1d,
                0.2,
                0d,
                supportsConfiguredMinimumSpeed,
                string.Empty);
        }

        /// <summary>
        /// Candidate 20 has the lower peak (2.0) and the lower deviation (0.005), but it does not
        /// support the minimum speed. Candidate 21 wins on the first key.
        /// </summary>
        private static LocalG2CandidateEvaluation SelectExecutableRankingFixture()
        {
            return SelectBest(new[]
            {
                AcceptedForRanking(20, false, 2d, 0.005),
                AcceptedForRanking(21, true, 1.5d, 0.01),
            });
        }

        /// <summary>
        /// Both candidates support the minimum speed, so the peak decides. Candidate 5 (peak 1.5)
        /// beats candidate 4 (peak 1.6), even though its deviation is 0.01 against 0.005.
        /// </summary>
        private static LocalG2CandidateEvaluation SelectPeakGradientRankingFixture()
        {
            return SelectBest(new[]
            {
                AcceptedForRanking(4, true, 1.6d, 0.005),
                AcceptedForRanking(5, true, 1.5d, 0.01),
            });
        }

        /// <summary>
        /// The same path is passed as both raw and current, so the window, the safety check and the
        /// length change all refer to one path. The default zero clearance reserve means the
        /// clearance gate passes for any non-negative clearance.
        /// </summary>
        private static LocalG2CandidateEvaluation Evaluate(
            PreparedPath path,
            LocalG2CandidateGeometry candidate,
            double minimumClearance = 0d,
            bool useNearObstacle = false,
            bool useEmptyMap = false)
        {
            PathSmoothingConfiguration configuration = CreateConfiguration(minimumClearance);
            PathSmoothingRequest request = new(
                null,
                null,
                useEmptyMap ? CreateEmptyMap() : CreateMap(useNearObstacle),
                CreateVehicle(),
                configuration);
            // The options snapshot is built from the same configuration, so the deviation and
            // ratio limits set in CreateConfiguration apply.
            LocalG2OptionsSnapshot options = new(configuration);
            var evaluator = new LocalG2CandidateEvaluator();
            return evaluator.Evaluate(path, path, CreateRegion(), candidate, request, options, CancellationToken.None);
        }

        /// <summary>
        /// Eleven points, 0.1 m apart in x over 1 m, with y rising to 1.08, dipping to 0.92 and
        /// rising again. This gives the raw window several changes in curvature.
        /// </summary>
        private static PreparedPath CreateWavyPath(double startX)
        {
            return CreatePath(
                Point(startX, 1d),
                Point(startX + 0.1d, 1.04d),
                Point(startX + 0.2d, 1.08d),
                Point(startX + 0.3d, 1.05d),
                Point(startX + 0.4d, 0.98d),
                Point(startX + 0.5d, 0.92d),
                Point(startX + 0.6d, 0.98d),
                Point(startX + 0.7d, 1.05d),
                Point(startX + 0.8d, 1.08d),
                Point(startX + 0.9d, 1.04d),
                Point(startX + 1d, 1d));
        }

        /// <summary>
        /// A gentle bump that peaks at y = 1.024 and returns to 1.0 at both ends, with the first
        /// and last steps flat.
        /// </summary>
        private static PreparedPath CreateLowCurvaturePath(double startX)
        {
            return CreatePath(
                Point(startX, 1d),
                Point(startX + 0.1d, 1d),
                Point(startX + 0.2d, 1.004d),
                Point(startX + 0.3d, 1.012d),
                Point(startX + 0.4d, 1.02d),
                Point(startX + 0.5d, 1.024d),
                Point(startX + 0.6d, 1.02d),
                Point(startX + 0.7d, 1.012d),
                Point(startX + 0.8d, 1.004d),
                Point(startX + 0.9d, 1d),
                Point(startX + 1d, 1d));
        }

        /// <summary>
        /// Three collinear points, so the raw curvature band has no width to absorb a bent
        /// candidate.
        /// </summary>
        private static PreparedPath CreateStraightPath(double startX)
        {
            return CreatePath(
                Point(startX, 1d),
                Point(startX + 0.5d, 1d),
                Point(startX + 1d, 1d));
        }

        /// <summary>
        /// A short bump in the first 0.1 m followed by a long straight run to startX + 2.03.
        /// </summary>
        private static PreparedPath CreateOscillationBaseline(double startX)
        {
            return CreatePath(
                Point(startX, 1d),
                Point(startX + 0.05d, 1.022d),
                Point(startX + 0.1d, 1d),
                Point(startX + 2.03d, 1d));
        }

        /// <summary>
        /// Recomputes the arc length as the cumulative Euclidean distance between the given points
        /// and ignores their own arc-length field. For (1,1), (1.5,1), (2,1) the arc lengths become
        /// 0, 0.5 and 1.0. The result is always a single forward segment with index 0.
        /// </summary>
        private static PreparedPath CreatePath(params SmoothingPoint2D[] points)
        {
            List<SmoothingPoint2D> renumbered = new(points.Length);
            double arcLength = 0d;
            for (int index = 0; index < points.Length; index++)
            {
                if (index > 0)
                {
                    double dx = points[index].X - points[index - 1].X;
                    double dy = points[index].Y - points[index - 1].Y;
                    arcLength += Math.Sqrt(dx * dx + dy * dy);
                }

                renumbered.Add(new SmoothingPoint2D(
                    points[index].X,
                    points[index].Y,
                    arcLength,
                    0d,
                    0d,
                    1d,
                    false,
                    SmoothedPathPointSource.LocalG2Transition));
            }

            return new PreparedPath(new[]
            {
                new PreparedDirectionSegment(0, Planning.CoarsePath.TravelDirection.Forward, renumbered, false, false),
            });
        }

        /// <summary>
        /// A three-point candidate that spans the whole first segment: the original start, a
        /// midpoint at the average x and the given middleY, and the original end. For the wavy path
        /// starting at x = 1, this is (1,1), (1.5,middleY), (2,1). The index argument becomes the
        /// candidate index, and the segment index is always 0.
        /// </summary>
        private static LocalG2CandidateGeometry CreateCandidate(
            PreparedPath path,
            int index,
            double middleY)
        {
            IReadOnlyList<SmoothingPoint2D> source = path.Segments[0].Points;
            SmoothingPoint2D start = source[0];
            SmoothingPoint2D end = source[^1];
            return new LocalG2CandidateGeometry(
                index,
                0,
                start.ArcLength,
                end.ArcLength,
                0d,
                0d,
                new[]
                {
                    Point(start.X, start.Y),
                    Point((start.X + end.X) * 0.5, middleY),
                    Point(end.X, end.Y),
                },
                0d,
                0d,
                0d,
                0d,
                true);
        }

        /// <summary>
        /// Uses the source points themselves as region points, so the candidate reproduces the raw
        /// geometry exactly.
        /// </summary>
        private static LocalG2CandidateGeometry CreateCandidateFromPath(PreparedPath path, int index)
        {
            IReadOnlyList<SmoothingPoint2D> source = path.Segments[0].Points;
            return new LocalG2CandidateGeometry(
                index,
                0,
                source[0].ArcLength,
                source[^1].ArcLength,
                0d,
                0d,
                source,
                0d,
                0d,
                0d,
                0d,
                true);
        }

        /// <summary>
        /// Keeps the start point and the second-to-last point, then adds 19 points alternating
        /// 0.004 m below and above that point's y before the end. For the baseline at x = 1, the
        /// step is (3.03 - 1.1) / 20 = 0.0965, so the first added point is (1.1965, 0.996) and the
        /// second is (1.293, 1.004).
        /// </summary>
        private static LocalG2CandidateGeometry CreateOscillatingCandidate(PreparedPath path)
        {
            IReadOnlyList<SmoothingPoint2D> source = path.Segments[0].Points;
            SmoothingPoint2D start = source[0];
            SmoothingPoint2D end = source[^1];
            List<SmoothingPoint2D> points = new() { Point(start.X, start.Y) };
            SmoothingPoint2D protectedPoint = source[^2];
            points.Add(Point(protectedPoint.X, protectedPoint.Y));
            for (int index = 1; index < 20; index++)
            {
                double x = protectedPoint.X + index * (end.X - protectedPoint.X) / 20d;
                points.Add(Point(x, protectedPoint.Y + (index % 2 == 0 ? 0.004d : -0.004d)));
            }

            points.Add(Point(end.X, end.Y));
            return new LocalG2CandidateGeometry(
                0,
                0,
                start.ArcLength,
                end.ArcLength,
                0d,
                0d,
                points,
                0d,
                0d,
                0d,
                0d,
                true);
        }

        /// <summary>
        /// Evaluate reads only the region's segment index, so the transition and window-variant
        /// values here only have to make a valid region for segment 0.
        /// </summary>
        private static LocalG2SmoothingRegion CreateRegion()
        {
            var transition = new CurvatureTransition(0, 1, 2, 0.5d, 0.5d, 0d, 0d, 0d, 0d);
            return new LocalG2SmoothingRegion(
                0,
                new[] { transition },
                0d,
                1d,
                new[] { new LocalG2WindowVariant(0, 0d, 1d, 0d, 0d) });
        }

        /// <summary>
        /// With these values, deviation may not exceed 0.1 m. The peak curvature derivative must
        /// improve by at least 20%, and the variation cost may grow by at most 2%.
        /// </summary>
        private static PathSmoothingConfiguration CreateConfiguration(double minimumClearance)
        {
            return new PathSmoothingConfiguration
            {
                OutputSpacingMeters = 0.05d,
                MaximumCollisionCheckStepMeters = 0.05d,
                MinimumClearanceReserveMeters = minimumClearance,
                LocalG2Quintic =
                {
                    MaximumDeviationMeters = 0.1d,
                    MinimumPeakGradientImprovementRatio = 0.2d,
                    MaximumVariationCostRegressionRatio = 0.02d,
                },
            };
        }

        /// <summary>
        /// A 0.2 m square vehicle with no safety margin. Its curvature cap of 10 per meter matches
        /// the 0.1 m minimum turning radius.
        /// </summary>
        private static CoarsePath.VehicleParameters CreateVehicle()
        {
            return new CoarsePath.VehicleParameters
            {
                LengthMeters = 0.2d,
                WidthMeters = 0.2d,
                SafetyMarginMeters = 0d,
                MaximumCurvaturePerMeter = 10d,
                MinimumTurningRadiusMeters = 0.1d,
            };
        }

        /// <summary>
        /// The map covers 4000 mm by 4000 mm at a 20 mm resolution and holds one rectangle, the
        /// near one or the far one depending on the flag. A failed build throws, so a scenario
        /// never runs against a missing map.
        /// </summary>
        private static Mapping.PlanningGridMap CreateMap(bool useNearObstacle)
        {
            Mapping.PlanningMapRequest request = new()
            {
                Bounds = new Mapping.MapBoundsMm(0f, 4000f, 0f, 4000f),
                ResolutionMm = 20f,
                ObstacleSources = new Mapping.IMapObstacleSource[]
                {
                    new Mapping.ManualObstacleSource(
                        "local-g2-evaluator",
                        1L,
                        true,
                        new Mapping.IMapObstacle[]
                        {
                            useNearObstacle
                                ? new Mapping.AxisAlignedRectangleObstacle(100f, 150f, 900f, 1100f)
                                : new Mapping.AxisAlignedRectangleObstacle(3000f, 3100f, 3000f, 3100f),
                        }),
                },
            };
            Mapping.PlanningMapBuildResult result = new Mapping.PlanningMapFactory().Create(request);
            return result.Succeeded && result.Map != null
                ? result.Map
                : throw new InvalidOperationException("测试地图创建失败。");
        }

        /// <summary>
        /// The empty map needs AllowExplicitEmptyMap set, because no obstacle sources are given.
        /// </summary>
        private static Mapping.PlanningGridMap CreateEmptyMap()
        {
            Mapping.PlanningMapRequest request = new()
            {
                Bounds = new Mapping.MapBoundsMm(0f, 4000f, 0f, 4000f),
                ResolutionMm = 20f,
                ObstacleSources = Array.Empty<Mapping.IMapObstacleSource>(),
                AllowExplicitEmptyMap = true,
            };
            Mapping.PlanningMapBuildResult result = new Mapping.PlanningMapFactory().Create(request);
            return result.Succeeded && result.Map != null
                ? result.Map
                : throw new InvalidOperationException("测试空地图创建失败。");
        }

        /// <summary>
        /// Creates points with an arc length of zero; CreatePath recomputes the real values when
        /// the points become a path.
        /// </summary>
        private static SmoothingPoint2D Point(double x, double y)
        {
            return new SmoothingPoint2D(
                x,
                y,
                0d,
                0d,
                0d,
                1d,
                false,
                SmoothedPathPointSource.LocalG2Transition);
        }

        /// <summary>
        /// A read-only copy of the evaluation fields that the scenarios check, exposed publicly
        /// while the evaluation type itself stays internal.
        /// </summary>
        public sealed class EvaluationTestSnapshot
        {
            internal EvaluationTestSnapshot(
                string status,
                string failureReason,
                int candidateIndex,
                double minimumClearanceMeters,
                bool supportsConfiguredMinimumSpeed,
                string reason)
            {
                Status = status;
                FailureReason = failureReason;
                CandidateIndex = candidateIndex;
                MinimumClearanceMeters = minimumClearanceMeters;
                SupportsConfiguredMinimumSpeed = supportsConfiguredMinimumSpeed;
                Reason = reason;
            }

            public string Status { get; }

            public string FailureReason { get; }

            public int CandidateIndex { get; }

            public double MinimumClearanceMeters { get; }

            public bool SupportsConfiguredMinimumSpeed { get; }

            public string Reason { get; }
        }
    }
}
