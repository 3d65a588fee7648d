/*
 * Runs local G2 pre-smoothing over a prepared path. It detects curvature transitions, plans
 * smoothing regions and orders them. For each region it builds candidates from the untouched input
 * segment, evaluates every candidate against both the input path and the current working path, and
 * picks one; an accepted pick replaces the working path with its spliced path. The finished path
 * is then analysed and validated as a whole. If that fails, accepted regions are undone
 * newest-first until validation passes. Region counts decide the status, cancellation and
 * exceptions become failure results, and the elapsed time is attached to every result.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.PathSmoothing.Validation;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// 阶段 2/5/6 的局部 G2 预平滑流水线。
/// 该对象是内部组合根；它只发布最终复核后的路径，不保留阶段 1 绕行语义。
/// </summary>
internal sealed class LocalG2PreSmoothingPipeline
{
    private readonly CurvatureTransitionDetector _detector = new();
    private readonly LocalG2WindowPlanner _windowPlanner = new();
    private readonly LocalG2CandidateBuilder _builder = new();
    private readonly LocalG2CandidateEvaluator _evaluator = new();
    private readonly LocalG2RegionWorkOrder _workOrder = new();
    private readonly PathGeometryAnalyzer _analyzer = new();
    private readonly SmoothedPathValidator _validator = new();

    internal PathSmoothingResult Smooth(
        PathSmoothingRequest request,
        PreparedPath preparedPath,
        RawPathBaseline rawBaseline,
        CancellationToken cancellationToken)
    {
        // The stopwatch starts before any check, so the elapsed time in every result, including
        // failures, covers the whole call.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Failing to derive the vehicle's maximum curvature is treated the same as a null
            // input.
            if (request == null ||
                preparedPath == null ||
                rawBaseline == null ||
                !VehicleKinematics.TryGetMaximumCurvaturePerMeter(request.Vehicle, out double maximumCurvature))
            {
                return Failure(PathSmoothingStatus.Failed, stopwatch, "局部 G2 预平滑输入无效。");
            }

            // An invalid configuration makes the snapshot constructor throw; the general catch
            // turns that into a Failed result carrying the exception message.
            var options = new LocalG2OptionsSnapshot(request.Configuration);
            // All steps share one reason variable, so a failure reports the message of whichever
            // step failed.
            if (!_detector.TryDetect(request, maximumCurvature, options, out IReadOnlyList<CurvatureTransition> transitions, out string reason) ||
                !_windowPlanner.TryPlan(preparedPath, transitions, options, out IReadOnlyList<LocalG2SmoothingRegion> plannedRegions, out reason))
            {
                return Failure(PathSmoothingStatus.Failed, stopwatch, reason);
            }

            // This frozen list keeps the planner's order and is used to order the reports;
            // processing follows the work order instead.
            var regions = new ReadOnlyCollection<LocalG2SmoothingRegion>(new List<LocalG2SmoothingRegion>(plannedRegions));
            if (!_workOrder.TryCreate(regions, out IReadOnlyList<LocalG2SmoothingRegion> ordered, out reason))
            {
                return Failure(PathSmoothingStatus.Failed, stopwatch, reason);
            }

            // current is the working path: it starts as the input path and is swapped for the
            // spliced path after each accepted region.
            PreparedPath current = preparedPath;
            // Dictionary.Add throws if a region repeats in the work order; the general catch
            // reports that as Failed.
            var reports = new Dictionary<LocalG2SmoothingRegion, PathSmoothingRegionReport>();
            var accepted = new List<AcceptedRegion>();
            int acceptedCount = 0;

            foreach (LocalG2SmoothingRegion region in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Candidates are always built from the input path's segment, so their arc-length
                // windows refer to original geometry even after earlier splices; the evaluator
                // receives both the input and current paths.
                PreparedDirectionSegment original = preparedPath.Segments[region.SegmentIndex];
                IReadOnlyList<LocalG2CandidateGeometry> candidates =
                    _builder.Build(original, region, request.Configuration.OutputSpacingMeters, options, cancellationToken);

                var evaluations = new List<LocalG2CandidateEvaluation>();
                for (int index = 0; index < candidates.Count; index++)
                {
                    evaluations.Add(_evaluator.Evaluate(preparedPath, current, region, candidates[index], request, options, cancellationToken));
                }

                LocalG2CandidateEvaluation chosen = LocalG2CandidateEvaluator.SelectBest(evaluations);
                if (chosen.Accepted)
                {
                    // The working path before this splice is saved so that rollback can restore
                    // it.
                    accepted.Add(new AcceptedRegion(region, current, chosen));
                    current = chosen.SplicedPreparedPath!;
                    acceptedCount++;
                    reports.Add(region, CreateImprovedReport(region, candidates.Count, chosen));
                }
                else
                {
                    reports.Add(region, CreateRetainedReport(region, candidates.Count, chosen));
                }
            }

            if (!TryValidateFinal(current, preparedPath, rawBaseline, request, options, out IReadOnlyList<SmoothedPathPoint> finalPath, out IReadOnlyList<SmoothedPathSegment> finalSegments, out PathQualityMetrics? finalMetrics, out reason))
            {
                // Undoes accepted regions from newest to oldest. Each step restores the path from
                // before that region, marks its report as a global-validation rollback, and
                // validates again, stopping at the first pass. Example: with A, B and C accepted,
                // undoing C still fails, undoing B passes, and A remains, so acceptedCount is 1.
                // Fully undone, current is the input path again.
                for (int index = accepted.Count - 1; index >= 0; index--)
                {
                    AcceptedRegion rollback = accepted[index];
                    current = rollback.Before;
                    reports[rollback.Region] = CreateRollbackReport(rollback.Region, rollback.Evaluation);
                    acceptedCount--;
                    if (TryValidateFinal(current, preparedPath, rawBaseline, request, options, out finalPath, out finalSegments, out finalMetrics, out reason))
                    {
                        break;
                    }
                }
            }

            // Metrics are still null only if every validation attempt failed, including the single
            // attempt made when no region was accepted.
            if (finalMetrics == null)
            {
                return Failure(PathSmoothingStatus.Failed, stopwatch, reason);
            }

            // Reports are emitted in planner order. The indexer throws if the work order left out
            // a region, and the general catch reports that as Failed.
            var reportList = new List<PathSmoothingRegionReport>(regions.Count);
            for (int index = 0; index < regions.Count; index++)
            {
                reportList.Add(reports[regions[index]]);
            }

            PathSmoothingStatus status;
            // No detected transitions gives NotNeeded, even though the path was still validated;
            // otherwise the status compares accepted regions with planned regions.
            if (transitions.Count == 0)
            {
                status = PathSmoothingStatus.NotNeeded;
            }
            else if (acceptedCount == regions.Count)
            {
                status = PathSmoothingStatus.Complete;
            }
            else if (acceptedCount > 0)
            {
                status = PathSmoothingStatus.PartialImprovement;
            }
            else
            {
                status = PathSmoothingStatus.Unchanged;
            }

            return PathSmoothingResult.PublishLocalG2(
                status,
                finalPath,
                finalSegments,
                new PathSmoothingDiagnostics(finalMetrics, stopwatch.Elapsed, reason ?? string.Empty),
                reportList);
        }
        catch (OperationCanceledException)
        {
            return Failure(PathSmoothingStatus.Cancelled, stopwatch, "路径平滑已取消。");
        }
        catch (Exception exception)
        {
            return Failure(PathSmoothingStatus.Failed, stopwatch, exception.Message);
        }
    }

    /// <summary>
    /// Validates a whole candidate path. It analyses the path at the output spacing, then validates
    /// it against the input path, map and vehicle. It then requires clearance at or above the
    /// configured reserve, and curvature variation cost at most the raw baseline cost × (1 +
    /// regression ratio); for example, a baseline of 2.0 with ratio 0.1 allows up to 2.2.
    /// </summary>
    private bool TryValidateFinal(
        PreparedPath current,
        PreparedPath rawPath,
        RawPathBaseline rawBaseline,
        PathSmoothingRequest request,
        LocalG2OptionsSnapshot options,
        out IReadOnlyList<SmoothedPathPoint> path,
        out IReadOnlyList<SmoothedPathSegment> segments,
        out PathQualityMetrics? metrics,
        out string reason)
    {
        path = null!;
        segments = null!;
        metrics = null;
        reason = string.Empty;
        // The checks short-circuit, so the validator runs only on a successful analysis.
        if (!_analyzer.TryAnalyze(current.Segments, request.Configuration.OutputSpacingMeters, out PathGeometryAnalysis analysis, out reason) ||
            !_validator.TryValidate(
                analysis.Path,
                analysis.Segments,
                rawPath,
                request.Map,
                request.Vehicle,
                request.Configuration.MaximumCollisionCheckStepMeters,
                request.Configuration.CurvatureLimitRadiusToleranceMeters,
                out IReadOnlyList<SmoothedPathPoint> validatedPath,
                out double clearance,
                out reason) ||
            clearance < request.Configuration.MinimumClearanceReserveMeters ||
            analysis.CurvatureVariationCost > rawBaseline.Metrics.CurvatureVariationCost * (1d + options.MaximumVariationCostRegressionRatio))
        {
            // The clearance and cost checks set no reason of their own, so a generic message is
            // used when nothing else supplied one.
            if (string.IsNullOrEmpty(reason))
            {
                reason = "局部 G2 完整路径复核未通过。";
            }

            return false;
        }

        // The published points come from the validator, while the segments come from the analysis.
        path = validatedPath;
        segments = analysis.Segments;
        metrics = new PathQualityMetrics(
            true,
            analysis.PathLengthMeters,
            analysis.MaximumAbsoluteVehicleCurvaturePerMeter,
            analysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
            analysis.RootMeanSquareVehicleCurvaturePerMeter,
            analysis.TotalAbsoluteCurvatureVariationPerMeter,
            analysis.CurvatureVariationCost,
            clearance,
            0d,
            0d,
            0d,
            0d);
        return true;
    }

    private static PathSmoothingRegionReport CreateImprovedReport(
        LocalG2SmoothingRegion region,
        int candidateCount,
        LocalG2CandidateEvaluation evaluation)
    {
        return CreateReport(region, candidateCount, evaluation, PathSmoothingRegionStatus.Improved, PathSmoothingRegionFailureReason.None);
    }

    private static PathSmoothingRegionReport CreateRetainedReport(
        LocalG2SmoothingRegion region,
        int candidateCount,
        LocalG2CandidateEvaluation evaluation)
    {
        return CreateReport(
            region,
            candidateCount,
            evaluation,
            PathSmoothingRegionStatus.RetainedOriginal,
            evaluation.FailureReason);
    }

    /// <summary>
    /// The candidate count is taken from the region's window variants because AcceptedRegion does
    /// not keep the number of candidates actually built.
    /// </summary>
    private static PathSmoothingRegionReport CreateRollbackReport(
        LocalG2SmoothingRegion region,
        LocalG2CandidateEvaluation evaluation)
    {
        return CreateReport(
            region,
            region.WindowVariants.Count,
            evaluation,
            PathSmoothingRegionStatus.RetainedOriginal,
            PathSmoothingRegionFailureReason.GlobalValidationRollback);
    }

    /// <summary>
    /// The window bounds always come from the region's first window variant, whichever candidate
    /// was chosen, and an empty variant list throws. Each mismatch is right minus left vehicle
    /// curvature, so left 0.1 and right 0.3 give 0.2. The window length is passed twice.
    /// </summary>
    private static PathSmoothingRegionReport CreateReport(
        LocalG2SmoothingRegion region,
        int candidateCount,
        LocalG2CandidateEvaluation evaluation,
        PathSmoothingRegionStatus status,
        PathSmoothingRegionFailureReason failureReason)
    {
        LocalG2WindowVariant variant = region.WindowVariants[0];
        var mismatches = new List<double>(region.Transitions.Count);
        for (int index = 0; index < region.Transitions.Count; index++)
        {
            mismatches.Add(
                region.Transitions[index].RightVehicleCurvaturePerMeter -
                region.Transitions[index].LeftVehicleCurvaturePerMeter);
        }

        return new PathSmoothingRegionReport(
            region.SegmentIndex,
            variant.StartArcLengthMeters,
            variant.EndArcLengthMeters,
            mismatches,
            variant.EndArcLengthMeters - variant.StartArcLengthMeters,
            variant.EndArcLengthMeters - variant.StartArcLengthMeters,
            variant.LeftWindowLengthMeters,
            variant.RightWindowLengthMeters,
            candidateCount,
            evaluation.CandidateIndex,
            status,
            failureReason,
            evaluation.RawPeakCurvatureDerivativePerSquareMeter,
            evaluation.ResultPeakCurvatureDerivativePerSquareMeter,
            evaluation.RawCurvatureVariationCost,
            evaluation.ResultCurvatureVariationCost,
            evaluation.MaximumDeviationMeters,
            evaluation.MinimumBodyClearanceMeters,
            evaluation.MaximumAbsoluteVehicleCurvaturePerMeter,
            evaluation.SupportsConfiguredMinimumSpeed);
    }

    /// <summary>
    /// Failure results carry default-constructed metrics, the elapsed time and the given reason.
    /// </summary>
    private static PathSmoothingResult Failure(
        PathSmoothingStatus status,
        Stopwatch stopwatch,
        string reason)
    {
        return PathSmoothingResult.Failure(
            status,
            new PathSmoothingDiagnostics(new PathQualityMetrics(), stopwatch.Elapsed, reason));
    }

    /// <summary>
    /// Records an accepted region, the working path before its splice, and the chosen evaluation,
    /// so the rollback loop can restore the path and rebuild the region's report.
    /// </summary>
    private sealed class AcceptedRegion
    {
        internal AcceptedRegion(
            LocalG2SmoothingRegion region,
            PreparedPath before,
            LocalG2CandidateEvaluation evaluation)
        {
            Region = region;
            Before = before;
            Evaluation = evaluation;
        }

        internal LocalG2SmoothingRegion Region { get; }

        internal PreparedPath Before { get; }

        internal LocalG2CandidateEvaluation Evaluation { get; }
    }
}
