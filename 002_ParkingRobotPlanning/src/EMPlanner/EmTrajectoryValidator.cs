/*
 * Checks a trajectory in world space before it is published. ValidateCommon runs per-point checks,
 * then checks between each point and the one before it, then checks the terminal anchor, and stops
 * at the first failure. Validate adds pose and swept-footprint collision tests against a grid map.
 * ValidateTrusted replaces those with a check against a path's hard speed limit. Every result
 * names a failure kind and either the index of the first offending point or −1.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Mapping;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class EmTrajectoryValidationResult
{
    private EmTrajectoryValidationResult(bool isValid, EmTrajectoryValidationFailure failure, int pointIndex, string message)
    {
        IsValid = isValid;
        Failure = failure;
        PointIndex = pointIndex;
        Message = message ?? string.Empty;
    }

    public bool IsValid { get; }

    public EmTrajectoryValidationFailure Failure { get; }

    /// <summary>
    /// Index of the first offending point, or −1 when the failure concerns the whole trajectory.
    /// </summary>
    public int PointIndex { get; }

    public string Message { get; }

    /// <summary>
    /// One shared instance stands for every successful validation.
    /// </summary>
    internal static EmTrajectoryValidationResult Valid { get; } =
        new(true, EmTrajectoryValidationFailure.None, -1, string.Empty);

    internal static EmTrajectoryValidationResult Fail(EmTrajectoryValidationFailure failure, int pointIndex, string message)
        => new(false, failure, pointIndex, message);
}

/// <summary>
/// World-space check of a trajectory before it is published: finite values, time and progress
/// order, segment bounds, direction and sign, self-consistency of the redundant speed, velocity
/// and yaw-rate fields and of positions with progress, the vehicle limits, the terminal anchor and
/// pose, and collision against the map (pose and swept motion) or, for a trusted path, its speed
/// limits.
/// </summary>
public sealed class EmTrajectoryValidator
{
    /// <summary>
    /// A single collision checker is created per validator instance and reused across calls.
    /// </summary>
    private readonly FootprintCollisionChecker collisionChecker = new();

    /// <summary>
    /// Structural and kinematic checks run first, so the more costly collision tests only see
    /// trajectories that are otherwise consistent.
    /// </summary>
    public EmTrajectoryValidationResult Validate(
        EmTrajectory trajectory,
        PlanningGridMap map,
        VehicleParameters vehicle,
        EmPlannerConfiguration configuration,
        int segmentIndex,
        double segmentLength,
        double pathUpperBoundS,
        Pose2D? expectedTerminalPose,
        EmBoundaryType boundaryType)
    {
        EmTrajectoryValidationResult common = ValidateCommon(trajectory, vehicle, configuration, segmentIndex,
            segmentLength, pathUpperBoundS, expectedTerminalPose, boundaryType);
        if (!common.IsValid)
        {
            return common;
        }

        if (map is null)
        {
            return EmTrajectoryValidationResult.Fail(EmTrajectoryValidationFailure.InvalidInput, -1, "A map is required.");
        }

        // The swept-motion step falls back to 0.025 m when the configuration has no Corridor
        // section.
        double step = configuration.Corridor?.MaximumCollisionCheckStepMeters ?? 0.025;
        IReadOnlyList<EmTrajectoryPoint> points = trajectory.Points;
        // The first point only gets a pose check. Each later point also sweeps the footprint from
        // the previous pose, so every gap between samples is covered.
        Pose2D previous = null;
        for (int index = 0; index < points.Count; index++)
        {
            var pose = new Pose2D(points[index].X, points[index].Y, points[index].Yaw);
            if (!collisionChecker.IsPoseCollisionFree(pose, map, vehicle, 0.0, out _))
            {
                return EmTrajectoryValidationResult.Fail(EmTrajectoryValidationFailure.PoseCollision, index,
                    "The vehicle footprint collides with the map.");
            }

            if (previous is not null && !collisionChecker.IsSweptMotionCollisionFree(previous, pose, map, vehicle, step, out _))
            {
                return EmTrajectoryValidationResult.Fail(EmTrajectoryValidationFailure.SweptCollision, index,
                    "The swept footprint collides with the map.");
            }

            previous = pose;
        }

        return EmTrajectoryValidationResult.Valid;
    }

    /// <summary>
    /// No map collision test is run here. The trusted path is validated as segment 0, using the
    /// length of its own segment.
    /// </summary>
    public EmTrajectoryValidationResult ValidateTrusted(
        EmTrajectory trajectory,
        TrustedReferencePath referencePath,
        VehicleParameters vehicle,
        EmPlannerConfiguration configuration,
        double pathUpperBoundS,
        Pose2D? expectedTerminalPose,
        EmBoundaryType boundaryType,
        PathSpeedLimit speedLimit)
    {
        if (referencePath is null || speedLimit is null)
        {
            return EmTrajectoryValidationResult.Fail(EmTrajectoryValidationFailure.InvalidInput, -1,
                "A trusted path and its speed limit are required.");
        }

        EmTrajectoryValidationResult common = ValidateCommon(trajectory, vehicle, configuration, 0,
            referencePath.Segment.LengthMeters, pathUpperBoundS, expectedTerminalPose, boundaryType);
        if (!common.IsValid)
        {
            return common;
        }

        // The allowed speed excess matches ValidateCommon's guard: the configured envelope excess
        // plus the kinematic tolerance.
        double guard = configuration.LongitudinalFeasibility.MaximumPublishedHardSpeedEnvelopeExcessMetersPerSecond +
                       configuration.Validation.KinematicTolerance;
        IReadOnlyList<EmTrajectoryPoint> points = trajectory.Points;
        for (int index = 0; index < points.Count; index++)
        {
            // The lookup is capped at the limit's upper bound, so points slightly past it, which
            // the common check allows within spatial tolerance, still get a limit.
            double limit = speedLimit.HardMaximumSpeedAt(Math.Min(points[index].PathS, speedLimit.PathUpperBoundS));
            if (points[index].Speed > limit + guard)
            {
                return EmTrajectoryValidationResult.Fail(EmTrajectoryValidationFailure.SpeedLimitExceeded, index,
                    "The speed exceeds the task speed limit.");
            }
        }

        return EmTrajectoryValidationResult.Valid;
    }

    /// <summary>
    /// Checks each point for finite values, segment and direction, sign, consistency of its
    /// redundant fields, bounds and vehicle limits. From the second point on it checks time,
    /// progress and curvature rate against the previous point. Stopping trajectories to a goal or
    /// gear switch then have their terminal point checked.
    /// </summary>
    private static EmTrajectoryValidationResult ValidateCommon(
        EmTrajectory trajectory,
        VehicleParameters vehicle,
        EmPlannerConfiguration configuration,
        int segmentIndex,
        double segmentLength,
        double pathUpperBoundS,
        Pose2D? expectedTerminalPose,
        EmBoundaryType boundaryType)
    {
        if (trajectory is null || trajectory.Points.Count < 2 || vehicle is null ||
            configuration?.Longitudinal is null || configuration.Validation is null ||
            !VehicleKinematics.TryGetMaximumCurvaturePerMeter(vehicle, out double maximumCurvature))
        {
            return EmTrajectoryValidationResult.Fail(EmTrajectoryValidationFailure.InvalidInput, -1,
                "A trajectory with two points, vehicle limits and a configuration are required.");
        }

        LongitudinalConfiguration limits = configuration.Longitudinal;
        double spatial = configuration.Validation.SpatialToleranceMeters;
        double kinematic = configuration.Validation.KinematicTolerance;
        // Without a LongitudinalFeasibility section, only the kinematic tolerance is allowed above
        // the speed limit.
        double speedGuard = (configuration.LongitudinalFeasibility?.MaximumPublishedHardSpeedEnvelopeExcessMetersPerSecond ?? 0.0) + kinematic;
        TravelDirection direction = trajectory.Metadata.Direction;
        double sign = direction == TravelDirection.Forward ? 1.0 : -1.0;
        double maximumSpeed = direction == TravelDirection.Forward
            ? limits.MaximumForwardSpeedMetersPerSecond
            : limits.MaximumReverseSpeedMetersPerSecond;
        IReadOnlyList<EmTrajectoryPoint> points = trajectory.Points;
        for (int index = 0; index < points.Count; index++)
        {
            EmTrajectoryPoint point = points[index];
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Yaw) ||
                !double.IsFinite(point.SignedLongitudinalVelocity) || !double.IsFinite(point.PathS))
            {
                return Fail(EmTrajectoryValidationFailure.NonFinite, index, "Non-finite trajectory value.");
            }

            if (point.SegmentIndex != segmentIndex || point.Direction != direction)
            {
                return Fail(EmTrajectoryValidationFailure.DirectionMismatch, index,
                    "The point belongs to another segment or direction.");
            }

            // A zero velocity, or one slightly against the direction within tolerance, is
            // accepted.
            if (point.SignedLongitudinalVelocity * sign < -kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.DirectionSignMismatch, index,
                    "The signed velocity opposes the travel direction.");
            }

            if (Math.Abs(point.Speed - Math.Abs(point.SignedLongitudinalVelocity)) > kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.RedundantSpeedMismatch, index, "Speed disagrees with the signed velocity.");
            }

            if (Math.Abs(point.VelocityX - point.SignedLongitudinalVelocity * Math.Cos(point.Yaw)) > kinematic ||
                Math.Abs(point.VelocityY - point.SignedLongitudinalVelocity * Math.Sin(point.Yaw)) > kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.WorldVelocityMismatch, index, "World velocity disagrees with speed and yaw.");
            }

            if (Math.Abs(point.YawRate - point.SignedLongitudinalVelocity * point.VehicleCurvature) > kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.YawRateMismatch, index, "Yaw rate disagrees with speed and curvature.");
            }

            if (point.PathS > pathUpperBoundS + spatial || point.SegmentLocalS > segmentLength + spatial)
            {
                return Fail(EmTrajectoryValidationFailure.SegmentBoundaryExceeded, index, "The point lies beyond the segment.");
            }

            if (point.Speed > maximumSpeed + speedGuard)
            {
                return Fail(EmTrajectoryValidationFailure.SpeedLimitExceeded, index, "The speed limit is exceeded.");
            }

            // Multiplying by the travel sign gives acceleration along the direction of travel.
            // Example: reversing with a stored acceleration of +1.5 gives −1.5 here, which is
            // checked against the deceleration limit.
            double acceleration = sign * point.LongitudinalAcceleration;
            if (acceleration > limits.MaximumAccelerationMetersPerSecondSquared + kinematic ||
                acceleration < -limits.MaximumDecelerationMetersPerSecondSquared - kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.AccelerationLimitExceeded, index, "The acceleration limit is exceeded.");
            }

            if (Math.Abs(point.LongitudinalJerk) > limits.MaximumJerkMetersPerSecondCubed + kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.JerkLimitExceeded, index, "The jerk limit is exceeded.");
            }

            // The curvature tolerance is relative plus absolute. Example: a limit of 0.2 per meter
            // with tolerance 0.01 allows up to 0.2 × 1.01 + 0.01 = 0.212.
            if (Math.Abs(point.VehicleCurvature) > maximumCurvature * (1.0 + kinematic) + kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.CurvatureLimitExceeded, index, "The curvature limit is exceeded.");
            }

            // The first point has no predecessor, so the checks between points start at index 1.
            if (index == 0)
            {
                continue;
            }

            EmTrajectoryPoint previous = points[index - 1];
            double dt = point.TimeFromStart - previous.TimeFromStart;
            // Written as a negated comparison so a NaN time step also fails.
            if (!(dt > 0.0))
            {
                return Fail(EmTrajectoryValidationFailure.TimeNotStrictlyIncreasing, index, "Time does not increase.");
            }

            double progress = point.PathS - previous.PathS;
            if (progress < -spatial)
            {
                return Fail(EmTrajectoryValidationFailure.PathSDecreased, index, "PathS decreases.");
            }

            // Progress over the step must match the mean speed, and the chord cannot exceed the arc.
            double meanSpeed = 0.5 * (point.Speed + previous.Speed);
            double chord = Math.Sqrt((point.X - previous.X) * (point.X - previous.X) + (point.Y - previous.Y) * (point.Y - previous.Y));
            // Under constant jerk, the trapezoid mean-speed estimate of distance is off by jerk ×
            // dt³ / 12. Example: jerk limit 2 m/s³ and dt 0.1 s allow about 0.00017 m beyond the
            // spatial and kinematic terms.
            double jerkAllowance = limits.MaximumJerkMetersPerSecondCubed * dt * dt * dt / 12.0;
            if (Math.Abs(progress - meanSpeed * dt) > spatial + kinematic * dt + jerkAllowance || chord > progress + spatial)
            {
                return Fail(EmTrajectoryValidationFailure.WorldVelocityMismatch, index,
                    "Positions disagree with the published speed.");
            }

            // Curvature rate is taken per second between samples. The limit is allowed 5% relative
            // slack plus the kinematic tolerance.
            double curvatureRate = Math.Abs(point.VehicleCurvature - previous.VehicleCurvature) / dt;
            if (curvatureRate > limits.MaximumCurvatureRatePerMeterPerSecond * (1.0 + 0.05) + kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.CurvatureRateLimitExceeded, index, "The curvature rate limit is exceeded.");
            }
        }

        // The terminal anchor, rest and pose checks apply only to exact stops at a goal or
        // gear-switch boundary. Rolling safety stops and non-stopping modes skip them.
        if ((boundaryType == EmBoundaryType.Goal || boundaryType == EmBoundaryType.GearSwitchApproach) &&
            trajectory.Metadata.LongitudinalMode == EmLongitudinalMode.ExactStopAtBoundary)
        {
            int last = points.Count - 1;
            EmTrajectoryPoint terminal = points[last];
            if (terminal.BoundaryType != boundaryType)
            {
                return Fail(EmTrajectoryValidationFailure.MissingTerminalAnchor, last, "The terminal anchor is missing.");
            }

            if (terminal.Speed > kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.TerminalSpeedNotZero, last, "The trajectory does not end at rest.");
            }

            if (Math.Abs(terminal.LongitudinalAcceleration) > kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.TerminalAccelerationNotZero, last, "The terminal acceleration is not zero.");
            }

            if (Math.Abs(terminal.YawRate) > kinematic)
            {
                return Fail(EmTrajectoryValidationFailure.TerminalYawRateNotZero, last, "The terminal yaw rate is not zero.");
            }

            // The pose check is skipped when no expected pose is given. The yaw difference is
            // normalized first, so headings on either side of the wrap point compare as close.
            if (expectedTerminalPose is not null &&
                (Math.Abs(terminal.X - expectedTerminalPose.X) > configuration.Validation.TerminalPositionToleranceMeters ||
                 Math.Abs(terminal.Y - expectedTerminalPose.Y) > configuration.Validation.TerminalPositionToleranceMeters ||
                 Math.Abs(LateralPathInterpolator.NormalizeYaw(terminal.Yaw - expectedTerminalPose.Heading)) >
                     configuration.Validation.TerminalYawToleranceRadians))
            {
                return Fail(EmTrajectoryValidationFailure.TerminalPoseMismatch, last, "The trajectory does not end on the boundary pose.");
            }
        }

        return EmTrajectoryValidationResult.Valid;
    }

    private static EmTrajectoryValidationResult Fail(EmTrajectoryValidationFailure failure, int index, string message)
        => EmTrajectoryValidationResult.Fail(failure, index, message);
}
