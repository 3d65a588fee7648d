/*
 * Runs the local G2 bounded refinement smoother on a coarse path and compares the result with the
 * unsmoothed input. Compare first builds a baseline entry from the raw path analysis.
 * TryCompareLocalG2 then smooths the same request once untimed and five more times under a
 * stopwatch, and turns the first timed result into a single candidate whose metrics are given
 * relative to the baseline. Cancellation at any point yields a result flagged as cancelled with no
 * candidate, while any other exception from smoothing becomes a ValidationFailed candidate instead
 * of propagating. The only method the result can recommend is local G2, and only when its entry
 * reports itself eligible.
 */
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.PathSmoothing.Facade;
using MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Comparison;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing;

public sealed class PathSmoothingComparisonService
{
    /// <summary>
    /// Number of timed smoothing runs per comparison; it also sizes the zero-filled timing array
    /// used when smoothing throws.
    /// </summary>
    private const int ComparisonMeasurementCount = 5;
    /// <summary>
    /// A raw metric smaller than this in magnitude counts as zero, so its delta falls back from a
    /// percent to an absolute difference.
    /// </summary>
    private const double NumericalTolerance = 1e-12;

    private readonly PathSmoothingService _smoothingService = new PathSmoothingService();

    public PathSmoothingComparisonResult Compare(
        PathSmoothingComparisonRequest request,
        CancellationToken cancellationToken = default)
    {
        string rawFailureReason;
        // The baseline is built before the cancellation and null checks, so every returned result,
        // including cancelled and invalid ones, carries a baseline; for a null request it is a
        // failed baseline whose text lands in rawFailureReason.
        var baseline = CreateRawPathBaseline(request, out rawFailureReason);
        var entries = new List<PathSmoothingComparisonEntry>(1);
        if (cancellationToken.IsCancellationRequested)
        {
            // Cancellation takes precedence even over a null request, and entries is still empty
            // here.
            return Cancelled(baseline, entries);
        }

        if (request == null || request.SmoothingRequest == null)
        {
            return new PathSmoothingComparisonResult(
                baseline,
                entries,
                recommendedMethod: null,
                isCancelled: false,
                diagnostic: rawFailureReason);
        }

        PathSmoothingComparisonEntry localG2Entry;
        // False means cancellation was seen; an exception inside smoothing still returns true with
        // a failure entry.
        if (!TryCompareLocalG2(request.SmoothingRequest, baseline.Metrics, cancellationToken, out localG2Entry))
        {
            return Cancelled(baseline, entries);
        }

        entries.Add(localG2Entry);

        // The diagnostic comes from the raw baseline, not the candidate, so it is empty when the
        // raw path analysed successfully.
        return new PathSmoothingComparisonResult(
            baseline,
            entries,
            localG2Entry.IsEligibleForRecommendation ? (SmoothingMethod?)SmoothingMethod.LocalG2BoundedRefinement : null,
            isCancelled: false,
            diagnostic: rawFailureReason);
    }

    /// <summary>
    /// Returns false only on cancellation, whether signalled by the token or reported by the
    /// smoother as a Cancelled status. Otherwise entry holds a candidate built from the first timed
    /// run, or a ValidationFailed candidate when smoothing throws.
    /// </summary>
    private bool TryCompareLocalG2(
        PathSmoothingRequest smoothingRequest,
        PathQualityMetrics rawMetrics,
        CancellationToken cancellationToken,
        out PathSmoothingComparisonEntry entry)
    {
        entry = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This run is not timed and its result is used only for the cancellation check, so its
            // cost stays out of the measured milliseconds.
            var firstResult = _smoothingService.Smooth(smoothingRequest, cancellationToken);
            if (firstResult.Status == PathSmoothingStatus.Cancelled || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var milliseconds = new List<double>(ComparisonMeasurementCount);
            var results = new List<PathSmoothingResult>(ComparisonMeasurementCount);
            for (var index = 0; index < ComparisonMeasurementCount; ++index)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var stopwatch = Stopwatch.StartNew();
                var result = _smoothingService.Smooth(smoothingRequest, cancellationToken);
                stopwatch.Stop();
                if (result.Status == PathSmoothingStatus.Cancelled || cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                milliseconds.Add(stopwatch.Elapsed.TotalMilliseconds);
                results.Add(result);
            }

            // Only the first timed result supplies status, geometry, path and diagnostics; all
            // five results go into the timing summary.
            var representativeResult = results[0];
            var geometryDigest = StableGeometryDigest.Compute(representativeResult);
            var timing = SmoothingTimingSummary.FromMeasurements(milliseconds, results);
            // A non-blank timing diagnostic takes precedence over the smoother's termination
            // reason.
            var reason = string.IsNullOrWhiteSpace(timing.Diagnostic)
                ? representativeResult.Diagnostics.TerminationReason
                : timing.Diagnostic;
            // Deltas against the raw path are computed only for statuses that
            // IsPublishedLocalG2Status accepts; any other status gets default metrics.
            var deltaMetrics = PathSmoothingComparisonEntry.IsPublishedLocalG2Status(representativeResult.Status)
                ? NormalizeMetrics(representativeResult.Diagnostics.Metrics, rawMetrics)
                : new PathQualityMetrics();
            entry = PathSmoothingComparisonEntry.CreateCandidate(
                SmoothingMethod.LocalG2BoundedRefinement,
                representativeResult.Status,
                deltaMetrics,
                timing,
                geometryDigest,
                reason,
                representativeResult.Path,
                representativeResult.Segments);
            return true;
        }
        catch (OperationCanceledException)
        {
            // This catches both ThrowIfCancellationRequested and any cancellation exception raised
            // inside Smooth, and leaves entry null.
            return false;
        }
        catch (Exception error)
        {
            // Any other exception is folded into a candidate with an empty digest, no path or
            // segments, and the exception message as reason, so the comparison still completes.
            entry = PathSmoothingComparisonEntry.CreateCandidate(
                SmoothingMethod.LocalG2BoundedRefinement,
                PathSmoothingStatus.ValidationFailed,
                new PathQualityMetrics(),
                new SmoothingTimingSummary(new double[ComparisonMeasurementCount], false, error.GetType().Name),
                string.Empty,
                error.Message);
            return true;
        }
    }

    private PathSmoothingComparisonEntry CreateRawPathBaseline(PathSmoothingComparisonRequest request, out string reason)
    {
        reason = string.Empty;
        if (request == null || request.SmoothingRequest == null)
        {
            return FailedBaseline(PathSmoothingStatus.InvalidRequest, "Comparison request is required.", out reason);
        }

        RawPathAnalysis analysis;
        if (!RawPathAnalysisService.TryAnalyzeRawPath(request.SmoothingRequest, out analysis, out reason))
        {
            // The analysis reason is read as an argument before the out parameter is written, so
            // FailedBaseline receives the original text and hands it back through the same
            // variable.
            return FailedBaseline(PathSmoothingStatus.InvalidRequest, reason, out reason);
        }

        var rawDigest = StableGeometryDigest.Compute(
            PathSmoothingStatus.RawPathValidated,
            method: null,
            analysis.Path,
            analysis.Segments);
        return PathSmoothingComparisonEntry.CreateRawPathBaseline(
            PathSmoothingStatus.RawPathValidated,
            analysis.Metrics,
            rawDigest,
            string.Empty,
            path: analysis.Path,
            segments: analysis.Segments);
    }

    /// <summary>
    /// A null failure reason becomes an empty string; the entry gets default metrics and a digest
    /// computed with no path or segments.
    /// </summary>
    private static PathSmoothingComparisonEntry FailedBaseline(
        PathSmoothingStatus status,
        string failureReason,
        out string reason)
    {
        reason = failureReason ?? string.Empty;
        return PathSmoothingComparisonEntry.CreateRawPathBaseline(
            status,
            new PathQualityMetrics(),
            StableGeometryDigest.Compute(status, method: null, null, null),
            reason, path: null, segments: null);
    }

    private static PathSmoothingComparisonResult Cancelled(
        PathSmoothingComparisonEntry baseline,
        IReadOnlyList<PathSmoothingComparisonEntry> entries)
    {
        return new PathSmoothingComparisonResult(
            baseline,
            entries,
            recommendedMethod: null,
            isCancelled: true,
            diagnostic: "Path smoothing comparison was cancelled.");
    }

    /// <summary>
    /// Keeps the candidate's absolute metrics and adds three relative deltas, plus a clearance
    /// delta in plain meters, against the raw path. A missing candidate, missing raw metrics or an
    /// infeasible candidate yields default metrics.
    /// </summary>
    private static PathQualityMetrics NormalizeMetrics(PathQualityMetrics candidate, PathQualityMetrics raw)
    {
        if (candidate == null || raw == null || !candidate.IsFeasible)
        {
            return new PathQualityMetrics();
        }

        return new PathQualityMetrics(
            isFeasible: true,
            pathLengthMeters: candidate.PathLengthMeters,
            maximumAbsoluteVehicleCurvaturePerMeter: candidate.MaximumAbsoluteVehicleCurvaturePerMeter,
            maximumAbsoluteVehicleCurvatureDerivativePerSquareMeter: candidate.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
            rootMeanSquareVehicleCurvaturePerMeter: candidate.RootMeanSquareVehicleCurvaturePerMeter,
            totalAbsoluteCurvatureVariationPerMeter: candidate.TotalAbsoluteCurvatureVariationPerMeter,
            curvatureVariationEnergy: candidate.CurvatureVariationEnergy,
            minimumBodyClearanceMeters: candidate.MinimumBodyClearanceMeters,
            pathLengthDeltaPercent: RelativePercentOrAbsoluteDelta(candidate.PathLengthMeters, raw.PathLengthMeters),
            maximumCurvatureDeltaPercent: RelativePercentOrAbsoluteDelta(candidate.MaximumAbsoluteVehicleCurvaturePerMeter, raw.MaximumAbsoluteVehicleCurvaturePerMeter),
            totalCurvatureVariationDeltaPercent: RelativePercentOrAbsoluteDelta(
                candidate.TotalAbsoluteCurvatureVariationPerMeter,
                raw.TotalAbsoluteCurvatureVariationPerMeter),
            minimumBodyClearanceDeltaMeters: candidate.MinimumBodyClearanceMeters - raw.MinimumBodyClearanceMeters);
    }

    /// <summary>
    /// Percent change from raw to candidate: raw 10.0 and candidate 10.5 give 0.5 / 10.0 * 100 =
    /// 5.0. When raw is within 1e-12 of zero, the plain difference in the metric's own unit is
    /// returned instead: raw 0 and candidate 0.3 give 0.3.
    /// </summary>
    private static double RelativePercentOrAbsoluteDelta(double candidate, double raw)
    {
        var absolute = candidate - raw;
        return Math.Abs(raw) < NumericalTolerance
            ? absolute
            : absolute / raw * 100.0;
    }
}
