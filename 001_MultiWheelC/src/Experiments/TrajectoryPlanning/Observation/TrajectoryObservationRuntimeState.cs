using System;
using ParkingRobot.Planning.EMPlanner;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    /// <summary>
    /// Observation-only state carried to live visualization. A world notice is emitted only
    /// while the controller owns an actual direction gate; it never appears during ordinary cruise.
    /// </summary>
    public sealed class TrajectoryObservationRuntimeState
    {
        public const string GearSwitchWaitingNotice =
            "等待真实档位/方向确认；观察模式不会激活下一方向段";

        private TrajectoryObservationRuntimeState(bool waitingAtGearSwitch)
        {
            WaitingAtGearSwitch = waitingAtGearSwitch;
            // The notice text is empty whenever no gate is held.
            WorldNotice = waitingAtGearSwitch ? GearSwitchWaitingNotice : string.Empty;
        }

        public bool WaitingAtGearSwitch { get; }
        public string WorldNotice { get; }

        public static TrajectoryObservationRuntimeState Create(
            TrajectoryObservationSegmentState segmentState)
        {
            if (segmentState is null) throw new ArgumentNullException(nameof(segmentState));

            // Both gate phases count as waiting. Cruise never does.
            bool atDirectionGate =
                segmentState.Phase == TrajectoryObservationSegmentPhase.WaitingForStop ||
                segmentState.Phase == TrajectoryObservationSegmentPhase.WaitingForDirection;
            return new TrajectoryObservationRuntimeState(atDirectionGate);
        }

        /// <summary>
        /// Cross-over metadata is recorded while the segment-zero path still holds at its gear switch. Once its
        /// selected terminal reference has elapsed, the visualization reports the held gate directly.
        /// Record time alone never toggles this state.
        /// </summary>
        public static TrajectoryObservationRuntimeState Create(DateTimeOffset now, EmTrajectory trajectory)
        {
            // A null trajectory, or any other terminal type, never reports waiting.
            if (trajectory is null ||
                trajectory.Metadata.TerminalType != EmTerminalType.GearSwitch)
            {
                return new TrajectoryObservationRuntimeState(waitingAtGearSwitch: false);
            }

            // Points must be non-empty here. The last point's TimeFromStart is the terminal time.
            EmTrajectoryPoint terminal = trajectory.Points[trajectory.Points.Count - 1];
            double referenceTime = (now - trajectory.Metadata.EffectiveAtUtc).TotalSeconds;
            // Example: with the terminal at 4.0 s, 3.9 s after EffectiveAtUtc reports not waiting,
            // and 4.0 s or later reports waiting.
            bool waiting = referenceTime >= terminal.TimeFromStart;
            return new TrajectoryObservationRuntimeState(waiting);
        }
    }
}
