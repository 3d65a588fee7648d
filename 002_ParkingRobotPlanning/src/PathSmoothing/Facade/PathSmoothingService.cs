/*
 * Runs path smoothing as a fixed sequence of request validation, preprocessing, raw baseline
 * construction and the local G2 pipeline, turning each early rejection or exception into a failure
 * result with a reason and elapsed time. Each stage feeds the next: the validated configuration
 * supplies spacing and collision-step values for the baseline, and the prepared path and baseline
 * both go to the pipeline. Cancellation is checked once up front and otherwise passed to the
 * pipeline through its token.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.PathSmoothing.LocalG2;
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.PathSmoothing.Validation;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.Facade;

// Layer: Facade. Depends on Processing, Validation, and the local G2 pipeline.

/// <summary>
/// Deterministic synchronous path-smoothing orchestration facade.
/// </summary>
public sealed class PathSmoothingService
{
    /// <summary>
    /// One instance of each stage per service, reused by every Smooth call.
    /// </summary>
    private readonly PathSmoothingPreprocessor _preprocessor = new();
    private readonly PathGeometryAnalyzer _analyzer = new();
    private readonly SmoothedPathValidator _validator = new();
    private readonly LocalG2PreSmoothingPipeline _localG2Pipeline = new();

    /// <summary>
    /// Produces a validated Local G2 candidate or retains the original raw path.
    /// </summary>
    public PathSmoothingResult Smooth(
        PathSmoothingRequest request,
        CancellationToken cancellationToken = default)
    {
        // Started before any check so rejected requests also report elapsed time.
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryValidateRequest(request, out PathSmoothingConfiguration configuration, out string invalidReason))
            {
                return Failure(PathSmoothingStatus.InvalidInput, stopwatch, invalidReason);
            }

            if (!_preprocessor.TryPrepare(request, out PreparedPath prepared, out invalidReason))
            {
                return Failure(PathSmoothingStatus.InvalidInput, stopwatch, invalidReason);
            }

            if (!RawPathBaselineBuilder.TryCreate(
                    request,
                    prepared,
                    _analyzer,
                    configuration.OutputSpacingMeters,
                    _validator,
                    configuration.MaximumCollisionCheckStepMeters,
                    out RawPathBaseline raw,
                    out invalidReason))
            {
                return Failure(PathSmoothingStatus.InvalidInput, stopwatch, invalidReason);
            }

            return _localG2Pipeline.Smooth(request, prepared, raw, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Caught before the general handler, so cancellation from the initial check or from
            // inside the pipeline reports Cancelled rather than Failed.
            return Failure(PathSmoothingStatus.Cancelled, stopwatch, "Path smoothing was cancelled.");
        }
        catch (Exception exception)
        {
            // Any other exception from any stage becomes a Failed result carrying its message
            // instead of propagating.
            return Failure(PathSmoothingStatus.Failed, stopwatch, exception.Message);
        }
    }

    /// <summary>
    /// Checks in order: request present; configuration, vehicle and a planning-ready map present;
    /// positive length and width, finite non-negative margin, finite offsets and a derivable
    /// maximum curvature; configuration values and the tolerance-adjusted curvature; then the local
    /// G2 options. The first failure sets the reason and stops. Curvature outputs are discarded
    /// because only the success of the derivation matters.
    /// </summary>
    private static bool TryValidateRequest(
        PathSmoothingRequest request,
        out PathSmoothingConfiguration configuration,
        out string reason)
    {
        // Set before the null check because out parameters must be assigned on every return.
        configuration = null!;
        reason = string.Empty;
        if (request is null)
        {
            reason = "Path smoothing request is required.";
            return false;
        }
        configuration = request.Configuration;
        VehicleParameters vehicle = request.Vehicle;
        if (configuration is null || request.Map is null || !request.Map.PlanningReady || vehicle is null)
        {
            reason = "A planning-ready map, vehicle, and configuration are required.";
            return false;
        }
        if (!NumericGuard.IsPositiveFinite(vehicle.LengthMeters) ||
            !NumericGuard.IsPositiveFinite(vehicle.WidthMeters) ||
            !NumericGuard.IsFinite(vehicle.SafetyMarginMeters) ||
            vehicle.SafetyMarginMeters < 0 ||
            !NumericGuard.IsFinite(vehicle.FootprintOffsetXMeters) ||
            !NumericGuard.IsFinite(vehicle.FootprintOffsetYMeters) ||
            !VehicleKinematics.TryGetMaximumCurvaturePerMeter(vehicle, out double ignoredMaximumCurvature))
        {
            reason = "Vehicle geometry or curvature constraints are invalid.";
            return false;
        }
        if (!NumericGuard.IsPositiveFinite(configuration.MaximumSpatialCurvatureGradientPerSquareMeter) ||
            !NumericGuard.IsPositiveFinite(configuration.OutputSpacingMeters) ||
            !NumericGuard.IsPositiveFinite(configuration.MaximumCollisionCheckStepMeters) ||
            !NumericGuard.IsFinite(configuration.MinimumClearanceReserveMeters) ||
            configuration.MinimumClearanceReserveMeters < 0 ||
            !CurvatureLimitPolicy.TryGetAllowedMaximumVehicleCurvaturePerMeter(
                vehicle,
                configuration.CurvatureLimitRadiusToleranceMeters,
                out double ignoredAllowedMaximumCurvature))
        {
            reason = "Shared Local G2 configuration values are invalid.";
            return false;
        }
        return IsValidLocalG2Options(configuration.LocalG2Quintic, out reason);
    }

    /// <summary>
    /// Requires positive minimum window, minimum ≤ preferred ≤ maximum, positive deviation and jump
    /// floor, jump ratio in (0, 1], improvement ratio strictly between 0 and 1, non-negative
    /// regression ratio and at least one candidate per region; a 2 m minimum with a 1.5 m preferred
    /// window is rejected, as are null options.
    /// </summary>
    private static bool IsValidLocalG2Options(LocalG2QuinticOptions options, out string reason)
    {
        reason = string.Empty;
        if (options is null ||
            !NumericGuard.IsPositiveFinite(options.MinimumWindowLengthMeters) ||
            !NumericGuard.IsFinite(options.PreferredWindowLengthMeters) ||
            options.PreferredWindowLengthMeters < options.MinimumWindowLengthMeters ||
            !NumericGuard.IsFinite(options.MaximumWindowLengthMeters) ||
            options.MaximumWindowLengthMeters < options.PreferredWindowLengthMeters ||
            !NumericGuard.IsPositiveFinite(options.MaximumDeviationMeters) ||
            !NumericGuard.IsPositiveFinite(options.AbsoluteCurvatureJumpFloorPerMeter) ||
            !NumericGuard.IsFinite(options.CurvatureJumpRatioOfMaximum) ||
            options.CurvatureJumpRatioOfMaximum <= 0 ||
            options.CurvatureJumpRatioOfMaximum > 1 ||
            !NumericGuard.IsFinite(options.MinimumPeakGradientImprovementRatio) ||
            options.MinimumPeakGradientImprovementRatio <= 0 ||
            options.MinimumPeakGradientImprovementRatio >= 1 ||
            !NumericGuard.IsFinite(options.MaximumVariationCostRegressionRatio) ||
            options.MaximumVariationCostRegressionRatio < 0 ||
            options.MaximumCandidatesPerRegion < 1)
        {
            reason = "Local G2 configuration values are invalid.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Failure results carry freshly constructed default quality metrics alongside the elapsed time
    /// and reason.
    /// </summary>
    private static PathSmoothingResult Failure(PathSmoothingStatus status, Stopwatch stopwatch, string reason)
    {
        return PathSmoothingResult.Failure(status, new PathSmoothingDiagnostics(new PathQualityMetrics(), stopwatch.Elapsed, reason));
    }
}
