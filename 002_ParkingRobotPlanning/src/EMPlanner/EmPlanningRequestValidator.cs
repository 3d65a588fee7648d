/*
 * Checks a planning request before any planning work and, on success, returns a snapshot that
 * holds a copy of the request's configuration. Validate runs the checks in a fixed order and
 * returns the first failure with its status. The order matters: the configuration is checked
 * before the state-age test, which reads its Scheduling section. EmPlanningRequestValidationResult
 * and EmPlanningRequestSnapshot carry the outcome back to the caller.
 */
using System;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.PathSmoothing;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Outcome of request validation. On success Snapshot holds a private copy of the configuration
/// that the rest of the cycle reads.
/// </summary>
internal sealed class EmPlanningRequestValidationResult
{
    /// <summary>
    /// Callers cannot build a result directly. They use Valid or Invalid, so a success always has a
    /// snapshot and a failure never does.
    /// </summary>
    private EmPlanningRequestValidationResult(
        bool isValid,
        EmPlanningStatus status,
        string failureReason,
        EmPlanningRequestSnapshot snapshot)
    {
        IsValid = isValid;
        Status = status;
        // A null reason becomes empty, so callers can read FailureReason without a null check.
        FailureReason = failureReason ?? string.Empty;
        Snapshot = snapshot;
    }

    public bool IsValid { get; }

    public EmPlanningStatus Status { get; }

    public string FailureReason { get; }

    public EmPlanningRequestSnapshot Snapshot { get; }

    /// <summary>
    /// The snapshot wraps whatever configuration it is given. Validate passes it a Copy, not the
    /// request's own instance.
    /// </summary>
    public static EmPlanningRequestValidationResult Valid(EmPlannerConfiguration configuration)
    {
        return new EmPlanningRequestValidationResult(
            true, EmPlanningStatus.Success, string.Empty, new EmPlanningRequestSnapshot(configuration));
    }

    public static EmPlanningRequestValidationResult Invalid(EmPlanningStatus status, string reason)
    {
        // A failed result has a null Snapshot, so callers must test IsValid before reading it.
        return new EmPlanningRequestValidationResult(false, status, reason, null);
    }
}

internal sealed class EmPlanningRequestSnapshot
{
    public EmPlanningRequestSnapshot(EmPlannerConfiguration configuration)
    {
        Configuration = configuration;
    }

    public EmPlannerConfiguration Configuration { get; }
}

/// <summary>
/// Checks everything a planning cycle needs before any geometry is touched: identifiers, times,
/// vehicle state age, the motion model, the reference input and every configuration section.
/// </summary>
internal static class EmPlanningRequestValidator
{
    public static EmPlanningRequestValidationResult Validate(EmPlanningRequest request)
    {
        if (request is null)
        {
            return Invalid(EmPlanningStatus.InvalidInput, "A planning request is required.");
        }

        if (string.IsNullOrWhiteSpace(request.OutputTrajectoryId) || string.IsNullOrWhiteSpace(request.ReferencePathId))
        {
            return Invalid(EmPlanningStatus.InvalidInput, "Output trajectory and reference path identifiers are required.");
        }

        if (request.MotionModel != EmMotionModel.NonholonomicForwardReverse)
        {
            return Invalid(EmPlanningStatus.UnsupportedMotionMode,
                "The EM planner supports only the nonholonomic forward/reverse motion model.");
        }

        // Rejects integer values cast to EmPlanningScope that match no declared member.
        if (!Enum.IsDefined(typeof(EmPlanningScope), request.PlanningScope))
        {
            return Invalid(EmPlanningStatus.InvalidInput, "The planning scope is undefined.");
        }

        // The curvature limit itself is thrown away here. Only its presence is required, and the
        // trajectory validator derives it again.
        if (request.Vehicle is null || !VehicleKinematics.TryGetMaximumCurvaturePerMeter(request.Vehicle, out _))
        {
            return Invalid(EmPlanningStatus.InvalidInput, "Vehicle parameters with a curvature limit are required.");
        }

        VehicleMotionState state = request.VehicleState;
        // The acceleration and curvature fields are nullable and are checked only when they hold a
        // value. The pattern binds that value for the finiteness test.
        if (state?.Pose is null || !double.IsFinite(state.Pose.X) || !double.IsFinite(state.Pose.Y) ||
            !double.IsFinite(state.Pose.Heading) || !double.IsFinite(state.SignedLongitudinalSpeedMetersPerSecond) ||
            (state.LongitudinalAccelerationMetersPerSecondSquared is double acceleration && !double.IsFinite(acceleration)) ||
            (state.GeometricCurvaturePerMeter is double curvature && !double.IsFinite(curvature)))
        {
            return Invalid(EmPlanningStatus.InvalidInput, "The vehicle state must be present and finite.");
        }

        if (request.EffectiveAtUtc < request.RequestedAtUtc)
        {
            return Invalid(EmPlanningStatus.InvalidInput, "The effective time must not precede the request time.");
        }

        // This must run before the state-age check below, which reads Scheduling. With a missing
        // section that read would throw instead of returning a failure.
        string configurationFailure = ValidateConfiguration(request.Configuration);
        if (configurationFailure.Length > 0)
        {
            return Invalid(EmPlanningStatus.InvalidInput, configurationFailure);
        }

        // Age is measured from capture to request time, and only an upper bound applies. Example:
        // requested at 10.0 s, captured at 9.7 s, limit 0.2 s gives age 0.3 s, so the state is
        // stale. A state captured after the request has a negative age and passes.
        double stateAge = (request.RequestedAtUtc - state.CapturedAtUtc).TotalSeconds;
        if (stateAge > request.Configuration.Scheduling.MaximumVehicleStateAgeSeconds)
        {
            return Invalid(EmPlanningStatus.StaleVehicleState, "The vehicle state is older than the configured maximum age.");
        }

        // When a trusted path is supplied, the smoothed reference path and the map are not checked
        // here.
        if (request.TrustedPath is null)
        {
            PathSmoothingResult reference = request.ReferencePath;
            // A usable reference needs at least two path points, at least one segment and a status
            // accepted by IsUsable.
            if (reference is null || reference.Path is null || reference.Path.Count < 2 ||
                reference.Segments is null || reference.Segments.Count == 0 || !IsUsable(reference.Status))
            {
                return Invalid(EmPlanningStatus.InvalidReferencePath, "A usable smoothed reference path is required.");
            }

            if (request.Map is null)
            {
                return Invalid(EmPlanningStatus.InvalidInput, "A planning map is required with a smoothed reference path.");
            }
        }

        if (request.PreviousTrajectory is not null && string.IsNullOrWhiteSpace(request.PreviousTrajectoryId))
        {
            return Invalid(EmPlanningStatus.InvalidInput, "A previous trajectory needs its identifier.");
        }

        // The configuration is copied, so later edits to the request's configuration do not reach
        // the rest of the cycle.
        return EmPlanningRequestValidationResult.Valid(request.Configuration.Copy());
    }

    private static bool IsUsable(PathSmoothingStatus status)
    {
        // Every other smoothing status makes the reference path unusable.
        return status is PathSmoothingStatus.Complete or PathSmoothingStatus.PartialImprovement or
            PathSmoothingStatus.NotNeeded or PathSmoothingStatus.Unchanged;
    }

    /// <summary>
    /// Returns the message of the first failing check, or string.Empty when all pass. Validate
    /// tests the Length of the result.
    /// </summary>
    private static string ValidateConfiguration(EmPlannerConfiguration configuration)
    {
        if (configuration is null)
        {
            return "A planner configuration is required.";
        }

        // Every section is null-checked before any field is read. A missing Lateral section is
        // treated the same as missing lateral weights.
        if (configuration.Scheduling is null || configuration.Frenet is null || configuration.Corridor is null ||
            configuration.Lateral?.Weights is null || configuration.Longitudinal?.Weights is null ||
            configuration.Solver is null || configuration.LongitudinalSolver is null ||
            configuration.Validation is null || configuration.LongitudinalFeasibility is null)
        {
            return "Every planner configuration section is required.";
        }

        SchedulingConfiguration scheduling = configuration.Scheduling;
        LongitudinalConfiguration longitudinal = configuration.Longitudinal;
        // The output step must be strictly shorter than the horizon, and at least two samples must
        // be publishable. The assembler and the trajectory validator both require two points.
        if (!Positive(scheduling.TimeHorizonSeconds) || !Positive(scheduling.DistanceHorizonMeters) ||
            !Positive(scheduling.OutputTimeStepSeconds) || !Positive(scheduling.SolverTimeoutSeconds) ||
            !Positive(scheduling.MaximumVehicleStateAgeSeconds) || scheduling.MaximumPublishedSampleCount < 2 ||
            scheduling.OutputTimeStepSeconds >= scheduling.TimeHorizonSeconds)
        {
            return "Scheduling horizons, steps, timeouts and sample counts must be positive and finite.";
        }

        if (!Positive(configuration.Frenet.MaximumProjectionDistanceMeters) ||
            !Positive(configuration.Lateral.SolverTimeoutSeconds))
        {
            return "Frenet and lateral limits must be positive and finite.";
        }

        // Desired speeds may be zero, but the hard limits must be strictly positive.
        if (!Positive(longitudinal.MaximumForwardSpeedMetersPerSecond) ||
            !Positive(longitudinal.MaximumReverseSpeedMetersPerSecond) ||
            !Positive(longitudinal.MaximumAccelerationMetersPerSecondSquared) ||
            !Positive(longitudinal.MaximumDecelerationMetersPerSecondSquared) ||
            !Positive(longitudinal.MaximumJerkMetersPerSecondCubed) ||
            !NonNegative(longitudinal.StopSpeedToleranceMetersPerSecond) ||
            !NonNegative(longitudinal.DesiredForwardSpeedMetersPerSecond) ||
            !NonNegative(longitudinal.DesiredReverseSpeedMetersPerSecond))
        {
            return "Longitudinal speed, acceleration and jerk limits must be positive and finite.";
        }

        if (configuration.Solver.MaximumOsqpIterations <= 0 || configuration.LongitudinalSolver.MaximumOsqpIterations <= 0 ||
            !Positive(configuration.Solver.AbsoluteTolerance) || !Positive(configuration.LongitudinalSolver.AbsoluteTolerance))
        {
            return "Solver iteration limits and tolerances must be positive.";
        }

        if (!Positive(configuration.Validation.SpatialToleranceMeters) ||
            !Positive(configuration.Validation.KinematicTolerance))
        {
            return "Validation tolerances must be positive and finite.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Rejects NaN and both infinities as well as zero and negative values.
    /// </summary>
    private static bool Positive(double value) => double.IsFinite(value) && value > 0.0;

    private static bool NonNegative(double value) => double.IsFinite(value) && value >= 0.0;

    private static EmPlanningRequestValidationResult Invalid(EmPlanningStatus status, string reason)
    {
        return EmPlanningRequestValidationResult.Invalid(status, reason);
    }
}
