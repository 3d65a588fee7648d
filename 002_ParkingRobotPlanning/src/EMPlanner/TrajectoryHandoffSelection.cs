/*
 * Immutable record of where a new planning cycle starts: the chosen source and a required start
 * state. It also carries the previous trajectory, the point sampled from it and a rejection
 * reason, each of which may be absent.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class TrajectoryHandoffSelection
    {
        internal TrajectoryHandoffSelection(
            TrajectoryHandoffSource source,
            VehicleMotionState startState,
            EmTrajectory previousTrajectory,
            EmTrajectoryPoint sampledPoint,
            TrajectoryHandoffRejectionReason rejectionReason)
        {
            Source = source;
            StartState = startState ?? throw new ArgumentNullException(nameof(startState));
            PreviousTrajectory = previousTrajectory;
            SampledPoint = sampledPoint;
            RejectionReason = rejectionReason;
        }

        public TrajectoryHandoffSource Source { get; }
        public VehicleMotionState StartState { get; }
        public EmTrajectory PreviousTrajectory { get; }
        public EmTrajectoryPoint SampledPoint { get; }
        public TrajectoryHandoffRejectionReason RejectionReason { get; }
    }
}
