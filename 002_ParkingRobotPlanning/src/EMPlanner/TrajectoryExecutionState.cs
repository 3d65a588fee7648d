/*
 * TrajectoryExecutor picks the trajectory point matching the current time and derives gear-switch
 * and terminal flags from its boundary type. It feeds these, with measured speed and direction
 * information, into its own GearSwitchStateMachine. The outcome is stored as a
 * TrajectoryExecutionState, which UpdateCommand passes to TrajectoryControlAdapter. Gear-switch
 * progress lives in the executor's state machine, so it carries over between calls on the same
 * executor.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class TrajectoryExecutionState
    {
        /// <summary>
        /// Copies the update's flags, so the snapshot keeps the values from the call that produced
        /// it.
        /// </summary>
        internal TrajectoryExecutionState(
            EmTrajectoryPoint selectedPoint,
            GearSwitchStateUpdate gearSwitchUpdate)
        {
            SelectedPoint = selectedPoint ?? throw new ArgumentNullException(nameof(selectedPoint));
            if (gearSwitchUpdate == null)
            {
                throw new ArgumentNullException(nameof(gearSwitchUpdate));
            }

            GearSwitchState = gearSwitchUpdate.State;
            HoldZero = gearSwitchUpdate.HoldZero;
            RequestDirectionChange = gearSwitchUpdate.RequestDirectionChange;
            AllowsTrajectoryMotion = gearSwitchUpdate.AllowsTrajectoryMotion;
            IsTrajectoryComplete = gearSwitchUpdate.IsTrajectoryComplete;
            Reason = gearSwitchUpdate.Reason;
        }

        public EmTrajectoryPoint SelectedPoint { get; }
        public GearSwitchState GearSwitchState { get; }
        public bool HoldZero { get; }
        public bool RequestDirectionChange { get; }
        public bool AllowsTrajectoryMotion { get; }
        public bool IsTrajectoryComplete { get; }
        public string Reason { get; }
    }

    public sealed class TrajectoryExecutor
    {
        private readonly GearSwitchStateMachine gearSwitchStateMachine;
        private readonly TrajectorySampler sampler = new TrajectorySampler();
        private readonly TrajectoryControlAdapter controlAdapter = new TrajectoryControlAdapter();

        public TrajectoryExecutor()
            : this(EmPlannerConfiguration.CreateDefault())
        {
        }

        public TrajectoryExecutor(EmPlannerConfiguration configuration)
        {
            // A null configuration and a missing Longitudinal block both throw
            // ArgumentNullException naming configuration; the tolerance and hold values are
            // validated by the state machine constructor.
            if (configuration?.Longitudinal == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            gearSwitchStateMachine = new GearSwitchStateMachine(
                configuration.Longitudinal.StopSpeedToleranceMetersPerSecond,
                configuration.Longitudinal.ZeroSpeedHoldSeconds);
        }

        public TrajectoryExecutionState State { get; private set; }

        public TrajectoryExecutionState Update(
            DateTimeOffset now,
            VehicleMotionState measuredState,
            EmTrajectory trajectory,
            CoarsePath.TravelDirection desiredDirection,
            CoarsePath.TravelDirection currentDirection,
            bool directionConfirmed)
        {
            if (measuredState == null)
            {
                throw new ArgumentNullException(nameof(measuredState));
            }
            if (trajectory == null)
            {
                throw new ArgumentNullException(nameof(trajectory));
            }

            EmTrajectoryPoint selectedPoint = SelectPoint(trajectory, now);
            // Boundary flags come only from the selected point, so a gear switch or terminal is
            // seen only when the selected point carries that boundary type.
            bool atGearSwitchBoundary =
                selectedPoint.BoundaryType == EmBoundaryType.GearSwitchApproach;
            // Goal and RollingSafetyStop both count as terminal, which latches the state machine
            // in Completed.
            bool atTerminal = selectedPoint.BoundaryType == EmBoundaryType.Goal ||
                selectedPoint.BoundaryType == EmBoundaryType.RollingSafetyStop;

            GearSwitchStateUpdate update = gearSwitchStateMachine.Update(
                now,
                measuredState.SignedLongitudinalSpeedMetersPerSecond,
                desiredDirection,
                currentDirection,
                directionConfirmed,
                atGearSwitchBoundary,
                atTerminal);

            State = new TrajectoryExecutionState(selectedPoint, update);
            return State;
        }

        public TrajectoryControlCommand UpdateCommand(
            DateTimeOffset now,
            VehicleMotionState measuredState,
            EmTrajectory trajectory,
            CoarsePath.TravelDirection desiredDirection,
            CoarsePath.TravelDirection currentDirection,
            bool directionConfirmed)
        {
            // Updates State as a side effect before building the command.
            TrajectoryExecutionState executionState = Update(
                now,
                measuredState,
                trajectory,
                desiredDirection,
                currentDirection,
                directionConfirmed);
            return controlAdapter.CreateCommand(
                executionState.SelectedPoint,
                executionState);
        }

        /// <summary>
        /// Trajectory time is measured from the metadata's EffectiveAtUtc, and Points must not be
        /// empty because index 0 is read unconditionally. Times before the first point return the
        /// first, and times past the last return the last; with points at 0, 0.1 and 0.2 s, an
        /// elapsed 0.35 s gives the 0.2 s point.
        /// </summary>
        private EmTrajectoryPoint SelectPoint(EmTrajectory trajectory, DateTimeOffset now)
        {
            double elapsedSeconds = (now - trajectory.Metadata.EffectiveAtUtc).TotalSeconds;
            EmTrajectoryPoint first = trajectory.Points[0];
            EmTrajectoryPoint last = trajectory.Points[trajectory.Points.Count - 1];
            if (elapsedSeconds <= first.TimeFromStart)
            {
                return first;
            }
            if (elapsedSeconds >= last.TimeFromStart)
            {
                return last;
            }

            EmTrajectoryPoint sampledPoint;
            // If interpolation fails, the latest point at or before the elapsed time is used; with
            // the same points, 0.15 s gives the 0.1 s point.
            if (sampler.TrySample(trajectory, elapsedSeconds, out sampledPoint))
            {
                return sampledPoint;
            }

            for (int index = trajectory.Points.Count - 1; index >= 0; index--)
            {
                if (trajectory.Points[index].TimeFromStart <= elapsedSeconds)
                {
                    return trajectory.Points[index];
                }
            }
            return first;
        }
    }
}
