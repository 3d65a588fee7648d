using System;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class PlanningHorizonSelection
{
    public PlanningHorizonSelection(
        double windowEndReferenceS,
        EmTerminalType terminalType,
        EmLongitudinalMode longitudinalMode)
    {
        WindowEndReferenceS = windowEndReferenceS;
        TerminalType = terminalType;
        LongitudinalMode = longitudinalMode;
    }

    public double WindowEndReferenceS { get; }

    public EmTerminalType TerminalType { get; }

    public EmLongitudinalMode LongitudinalMode { get; }
}

/// <summary>
/// Chooses how far along the direction segment one cycle plans and how it ends. The full-segment
/// scope always plans to the segment end and stops there. The rolling scope plans a window of the
/// distance horizon; a window short of the segment end continues rolling, one that reaches it
/// approaches the boundary, and stops exactly on it once that stop fits in the time horizon.
/// </summary>
internal sealed class PlanningHorizonSelector
{
    private const double TimeSampleSeconds = 0.01;

    public EmPlanningStatus Select(
        DirectionSegmentView segment,
        double startReferenceS,
        double initialProgressSpeed,
        double initialAcceleration,
        EmPlanningScope scope,
        EmPlannerConfiguration configuration,
        out PlanningHorizonSelection selection,
        out string failureReason)
    {
        selection = null;
        failureReason = string.Empty;
        if (segment is null || configuration?.Scheduling is null || configuration.Longitudinal is null ||
            !double.IsFinite(startReferenceS) || !double.IsFinite(initialProgressSpeed) || !double.IsFinite(initialAcceleration))
        {
            failureReason = "Horizon selection needs a segment, a finite start and a configuration.";
            return EmPlanningStatus.InvalidInput;
        }

        LongitudinalConfiguration longitudinal = configuration.Longitudinal;
        double remaining = segment.LengthMeters - startReferenceS;
        if (remaining <= 0.0)
        {
            failureReason = "The start projection lies at or beyond the segment end.";
            return EmPlanningStatus.NoProgress;
        }

        EmTerminalType boundaryTerminal = segment.EndBoundary.BoundaryType == EmBoundaryType.GearSwitchApproach
            ? EmTerminalType.GearSwitch
            : EmTerminalType.Goal;
        if (!JerkLimitedStoppingMath.TryCalculateStoppingDistance(
                initialProgressSpeed,
                initialAcceleration,
                longitudinal.MaximumDecelerationMetersPerSecondSquared,
                longitudinal.MaximumJerkMetersPerSecondCubed,
                out double stoppingDistance))
        {
            failureReason = "The jerk-limited stopping distance cannot be computed.";
            return EmPlanningStatus.InvalidInput;
        }

        double windowEnd = Math.Min(segment.LengthMeters, startReferenceS + configuration.Scheduling.DistanceHorizonMeters);
        if (scope == EmPlanningScope.RollingHorizon && windowEnd < segment.LengthMeters)
        {
            selection = new PlanningHorizonSelection(
                windowEnd, EmTerminalType.RollingSafetyStop, EmLongitudinalMode.RollingContinuation);
            return EmPlanningStatus.Success;
        }

        if (stoppingDistance > remaining + configuration.Validation.SpatialToleranceMeters)
        {
            failureReason = "The remaining segment is shorter than the jerk-limited stopping distance.";
            return EmPlanningStatus.StoppingDistanceInsufficient;
        }

        bool exactStop = scope == EmPlanningScope.FullDirectionSegment ||
            remaining <= ReachableStopDistance(initialProgressSpeed, initialAcceleration, segment.Direction, configuration);
        selection = new PlanningHorizonSelection(
            segment.LengthMeters,
            boundaryTerminal,
            exactStop ? EmLongitudinalMode.ExactStopAtBoundary : EmLongitudinalMode.ApproachStopBoundary);
        return EmPlanningStatus.Success;
    }

    /// <summary>
    /// Longest distance covered within the time horizon (less two output steps for the terminal
    /// hold) and ending at rest: a moving vehicle holds its speed and then makes the jerk-limited
    /// stop; a standing one speeds up under the limits first.
    /// </summary>
    private static double ReachableStopDistance(
        double speed,
        double acceleration,
        TravelDirection direction,
        EmPlannerConfiguration configuration)
    {
        LongitudinalConfiguration limits = configuration.Longitudinal;
        double maximumSpeed = direction == TravelDirection.Forward
            ? limits.MaximumForwardSpeedMetersPerSecond
            : limits.MaximumReverseSpeedMetersPerSecond;
        double available = configuration.Scheduling.TimeHorizonSeconds - 2.0 * configuration.Scheduling.OutputTimeStepSeconds;
        double jerk = limits.MaximumJerkMetersPerSecondCubed;
        if (speed > limits.StopSpeedToleranceMetersPerSecond)
        {
            if (!JerkLimitedStoppingMath.TryCalculate(speed, acceleration, limits.MaximumDecelerationMetersPerSecondSquared,
                    jerk, out JerkLimitedStoppingProfile brake, out _) || brake.DurationSeconds > available)
            {
                return 0.0;
            }

            return speed * (available - brake.DurationSeconds) + brake.DistanceMeters;
        }

        double best = 0.0;
        double s = 0.0;
        double u = speed;
        double a = acceleration;
        for (double t = 0.0; t <= available; t += TimeSampleSeconds)
        {
            if (JerkLimitedStoppingMath.TryCalculate(u, a, limits.MaximumDecelerationMetersPerSecondSquared, jerk,
                    out JerkLimitedStoppingProfile stop, out _) &&
                t + stop.DurationSeconds <= available)
            {
                best = Math.Max(best, s + stop.DistanceMeters);
            }

            // Speed up with bounded jerk toward the acceleration limit, easing off before the speed limit.
            double easeSpeed = u + a * a / (2.0 * jerk);
            double targetAcceleration = easeSpeed >= maximumSpeed ? 0.0 : limits.MaximumAccelerationMetersPerSecondSquared;
            double j = Math.Clamp((targetAcceleration - a) / TimeSampleSeconds, -jerk, jerk);
            double d = TimeSampleSeconds;
            s += u * d + 0.5 * a * d * d + j * d * d * d / 6.0;
            u = Math.Min(maximumSpeed, Math.Max(0.0, u + a * d + 0.5 * j * d * d));
            a += j * d;
        }

        return best;
    }
}
