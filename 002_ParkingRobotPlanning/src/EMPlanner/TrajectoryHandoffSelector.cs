/*
 * Chooses the start state for the next EM planning cycle. It uses a point on the previous
 * trajectory one lookahead step ahead of now when that is allowed; otherwise it uses the measured
 * state and records why. Select runs its checks in a fixed order and the first one that fails sets
 * the rejection reason. The checks cover the trajectory being present, the configuration, the
 * segment and direction, the trajectory's age, how closely the vehicle tracks the current sample,
 * how far the lookahead reaches, and gear or terminal boundaries within the lookahead window.
 * Sampling is done by TrajectorySampler, so exact time matches and interpolation follow its rules.
 */
using System;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner
{
    /// <summary>
    /// Selects which exact common feedback state may start the next EM planning
    /// cycle. All inputs are snapshots; the caller owns synchronization and publish.
    /// </summary>
    public sealed class TrajectoryHandoffSelector
    {
        /// <summary>
        /// Slack used in every time comparison, in seconds.
        /// </summary>
        private const double TimeEpsilonSeconds = 1e-9;

        private readonly TrajectorySampler sampler;

        /// <summary>
        /// The public constructor creates its own sampler. The internal one takes a sampler as
        /// input and throws on null.
        /// </summary>
        public TrajectoryHandoffSelector() : this(new TrajectorySampler())
        {
        }

        internal TrajectoryHandoffSelector(TrajectorySampler sampler)
        {
            this.sampler = sampler ?? throw new ArgumentNullException(nameof(sampler));
        }

        public TrajectoryHandoffSelection Select(
            EmTrajectory previousTrajectory,
            VehicleMotionState measuredState,
            int expectedSegmentIndex,
            TravelDirection expectedDirection,
            DateTimeOffset now,
            EmPlannerConfiguration configuration)
        {
            // A missing measured state throws, because every fallback path returns that state.
            if (measuredState == null)
            {
                throw new ArgumentNullException(nameof(measuredState));
            }
            // This also throws for an undefined direction value, even though the exception names
            // the segment index.
            if (expectedSegmentIndex < 0 || !Enum.IsDefined(typeof(TravelDirection), expectedDirection))
            {
                throw new ArgumentOutOfRangeException(nameof(expectedSegmentIndex));
            }
            // Having no previous trajectory is a normal fallback to the measured state, not an
            // error.
            if (previousTrajectory == null)
            {
                return Measured(measuredState, TrajectoryHandoffRejectionReason.MissingTrajectory);
            }

            if (!TryReadConfiguration(configuration, out double maximumAgeSeconds,
                out double lookaheadSeconds, out double spatialToleranceMeters,
                out double headingToleranceRadians, out double speedToleranceMetersPerSecond))
            {
                return Measured(measuredState, TrajectoryHandoffRejectionReason.InvalidConfiguration);
            }
            if (previousTrajectory.Metadata.SegmentIndex != expectedSegmentIndex)
            {
                return Measured(measuredState, TrajectoryHandoffRejectionReason.SegmentMismatch);
            }
            if (previousTrajectory.Metadata.Direction != expectedDirection)
            {
                return Measured(measuredState, TrajectoryHandoffRejectionReason.DirectionMismatch);
            }

            // How far into the previous trajectory now lies. If now is 0.25 s after
            // EffectiveAtUtc, the result is 0.25.
            double previousTimeFromStart =
                (now - previousTrajectory.Metadata.EffectiveAtUtc).TotalSeconds;
            // A trajectory that takes effect up to 1e-9 s in the future is still treated as
            // started.
            if (previousTimeFromStart < -TimeEpsilonSeconds)
            {
                return Measured(measuredState,
                    TrajectoryHandoffRejectionReason.TrajectoryNotYetEffective);
            }
            if (previousTimeFromStart > maximumAgeSeconds + TimeEpsilonSeconds)
            {
                return Measured(measuredState, TrajectoryHandoffRejectionReason.TrajectoryTooOld);
            }
            // The trajectory is sampled at the current time so that it can be compared with the
            // measured state.
            if (!sampler.TrySample(previousTrajectory, previousTimeFromStart,
                out EmTrajectoryPoint previousPoint))
            {
                return Measured(measuredState, TrajectoryHandoffRejectionReason.SampleUnavailable);
            }
            if (!Tracks(previousPoint, measuredState, spatialToleranceMeters,
                headingToleranceRadians, speedToleranceMetersPerSecond))
            {
                return Measured(measuredState,
                    TrajectoryHandoffRejectionReason.TrackingErrorExceeded);
            }

            // If the current time is 0.25 s and the lookahead is 0.1 s, the handoff is at 0.35 s,
            // and it must not pass the last point's time by more than 1e-9.
            double handoffTimeFromStart = previousTimeFromStart + lookaheadSeconds;
            double previousEnd = previousTrajectory.Points[previousTrajectory.Points.Count - 1].TimeFromStart;
            if (handoffTimeFromStart > previousEnd + TimeEpsilonSeconds)
            {
                return Measured(measuredState,
                    TrajectoryHandoffRejectionReason.HandoffBeyondTrajectory);
            }
            // Any gear-switch, safety-stop or goal point within the lookahead window blocks the
            // handoff.
            TrajectoryHandoffRejectionReason critical = BoundaryInInterval(previousTrajectory,
                previousTimeFromStart, handoffTimeFromStart);
            if (critical != TrajectoryHandoffRejectionReason.None)
            {
                return Measured(measuredState, critical);
            }
            if (!sampler.TrySample(previousTrajectory, handoffTimeFromStart, out EmTrajectoryPoint state))
            {
                return Measured(measuredState, TrajectoryHandoffRejectionReason.SampleUnavailable);
            }

            // Pose, speed and acceleration come from the sampled point. The timestamp is
            // EffectiveAtUtc plus the handoff time, and the sequence id is taken from the
            // measurement.
            var selected = new VehicleMotionState(
                new Pose2D(state.X, state.Y, state.Yaw),
                state.SignedLongitudinalVelocity,
                state.LongitudinalAcceleration,
                previousTrajectory.Metadata.EffectiveAtUtc.AddSeconds(handoffTimeFromStart),
                measuredState.SequenceId);
            return new TrajectoryHandoffSelection(TrajectoryHandoffSource.PreviousTrajectory,
                selected, previousTrajectory, state, TrajectoryHandoffRejectionReason.None);
        }

        private static TrajectoryHandoffSelection Measured(VehicleMotionState measuredState,
            TrajectoryHandoffRejectionReason rejectionReason)
        {
            return new TrajectoryHandoffSelection(TrajectoryHandoffSource.MeasuredState,
                measuredState, null, null, rejectionReason);
        }

        private static bool TryReadConfiguration(EmPlannerConfiguration configuration,
            out double maximumAgeSeconds, out double lookaheadSeconds,
            out double spatialToleranceMeters, out double headingToleranceRadians,
            out double speedToleranceMetersPerSecond)
        {
            // Any missing configuration part gives NaN, which makes the read fail. A handoff
            // tolerance that is absent from NumericalTolerances falls back to the Validation
            // values; heading and speed both fall back to KinematicTolerance.
            maximumAgeSeconds = configuration?.Scheduling?.MaximumVehicleStateAgeSeconds ?? double.NaN;
            lookaheadSeconds = configuration?.Scheduling?.HandoffLookaheadSeconds ?? double.NaN;
            spatialToleranceMeters = configuration?.NumericalTolerances?.HandoffPositionToleranceMeters
                ?? configuration?.Validation?.SpatialToleranceMeters ?? double.NaN;
            headingToleranceRadians = configuration?.NumericalTolerances?.HandoffHeadingToleranceRadians
                ?? configuration?.Validation?.KinematicTolerance ?? double.NaN;
            speedToleranceMetersPerSecond = configuration?.NumericalTolerances?.HandoffSpeedToleranceMetersPerSecond
                ?? configuration?.Validation?.KinematicTolerance ?? double.NaN;
            // Each value must be finite and not negative. Zero is allowed: a zero lookahead hands
            // off at the current sample, and zero tolerances require an exact match.
            return IsNonNegativeFinite(maximumAgeSeconds)
                && IsNonNegativeFinite(lookaheadSeconds)
                && IsNonNegativeFinite(spatialToleranceMeters)
                && IsNonNegativeFinite(headingToleranceRadians)
                && IsNonNegativeFinite(speedToleranceMetersPerSecond);
        }

        /// <summary>
        /// All three limits are inclusive. Position uses straight-line distance, and speed is
        /// compared signed, so 0.3 forward against 0.3 reverse counts as a 0.6 difference.
        /// </summary>
        private static bool Tracks(EmTrajectoryPoint trajectoryPoint, VehicleMotionState measuredState,
            double spatialToleranceMeters, double headingToleranceRadians,
            double speedToleranceMetersPerSecond)
        {
            double deltaX = trajectoryPoint.X - measuredState.Pose.X;
            double deltaY = trajectoryPoint.Y - measuredState.Pose.Y;
            if (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) > spatialToleranceMeters)
            {
                return false;
            }
            // atan2 of sin and cos wraps the heading difference into (-π, π]. Yaw 3.1 against
            // heading -3.1 gives about 0.083 rad, not 6.2.
            double headingDistance = Math.Atan2(
                Math.Sin(trajectoryPoint.Yaw - measuredState.Pose.Heading),
                Math.Cos(trajectoryPoint.Yaw - measuredState.Pose.Heading));
            return Math.Abs(headingDistance) <= headingToleranceRadians
                && Math.Abs(trajectoryPoint.SignedLongitudinalVelocity
                    - measuredState.SignedLongitudinalSpeedMetersPerSecond)
                    <= speedToleranceMetersPerSecond;
        }

        /// <summary>
        /// Scans every point in list order and checks only points in the half-open window
        /// (startTime, endTime]. The first boundary found in that window decides the reason, and on
        /// a single point a gear type is checked before a terminal type.
        /// </summary>
        private static TrajectoryHandoffRejectionReason BoundaryInInterval(
            EmTrajectory trajectory, double startTime, double endTime)
        {
            // A point exactly at the current time lies outside the checked interval.
            for (int i = 0; i < trajectory.Points.Count; i++)
            {
                EmTrajectoryPoint point = trajectory.Points[i];
                if (point.TimeFromStart <= startTime + TimeEpsilonSeconds
                    || point.TimeFromStart > endTime + TimeEpsilonSeconds)
                {
                    continue;
                }
                if (point.BoundaryType == EmBoundaryType.GearSwitchApproach
                    || point.BoundaryType == EmBoundaryType.GearSwitchDeparture)
                {
                    return TrajectoryHandoffRejectionReason.GearBoundary;
                }
                if (point.BoundaryType == EmBoundaryType.RollingSafetyStop
                    || point.BoundaryType == EmBoundaryType.Goal)
                {
                    return TrajectoryHandoffRejectionReason.TerminalBoundary;
                }
            }
            return TrajectoryHandoffRejectionReason.None;
        }

        private static bool IsNonNegativeFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0.0;
        }
    }
}
