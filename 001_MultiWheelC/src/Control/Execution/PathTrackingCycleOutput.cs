/*
 * Carries the outcome of one path-tracking computation: the result, an optional GCP command, the
 * trajectory projection, and the projection and controller timings. ParkingGeometricController
 * sends Command only when Result is CommandGenerated and a command is present.
 */
using MultiWheelC.Control.Abstractions;
using MultiWheelC.Control.Allocation;
using GallaZa.Shared;
using MultiWheelC.Trajectory;

namespace MultiWheelC.Control.Execution
{
	public readonly struct PathTrackingCycleOutput
	{
		public PathTrackingCycleOutput(
			PathTrackingCycleResult result,
			GcpMotionCommand? command,
			TrajectoryProjection? projection,
			double projectionMilliseconds,
			double controllerComputeMilliseconds)
		{
			Result = result;
			Command = command;
			Projection = projection;
			ProjectionMilliseconds = projectionMilliseconds;
			ControllerComputeMilliseconds = controllerComputeMilliseconds;
		}

		public PathTrackingCycleResult Result { get; }

		public GcpMotionCommand? Command { get; }

		public TrajectoryProjection? Projection { get; }

		public double ProjectionMilliseconds { get; }

		public double ControllerComputeMilliseconds { get; }
	}
}
