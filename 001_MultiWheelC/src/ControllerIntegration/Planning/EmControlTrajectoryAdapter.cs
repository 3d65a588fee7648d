using System;
using System.Collections.Generic;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using Pose2D = VehicleMotionControl.Primitives.Pose2D;

namespace MultiWheelC.ControllerIntegration.Planning;

/// <summary>
/// Converts E/M planner output to VehicleMotionControl's 2D trajectory without changing
/// either planner domain or the caller's coordinate objects.
/// </summary>
public sealed class EmControlTrajectoryAdapter
{
    private const double MinimumSegmentLengthMeters = 1.0e-6;

    /// <summary>
    /// Builds a validated arc-length trajectory in CAD/world coordinates.
    /// Paths with fewer than two distinct valid points are rejected.
    /// </summary>
    public Trajectory2D CreateVehicleTrajectory(EmTrajectory trajectory)
    {
        if (trajectory is null)
        {
            throw new ArgumentNullException(nameof(trajectory));
        }

        var direction = trajectory.Metadata.Direction;
        // Only Forward or Backward is accepted. Every point must match it, and a zero velocity is
        // allowed in either direction.
        if (direction is not TravelDirection.Forward and not TravelDirection.Reverse)
        {
            throw new ArgumentException(
                "控制轨迹必须声明前进或倒车方向。",
                nameof(trajectory));
        }

        foreach (var emPoint in trajectory.Points)
        {
            if (emPoint.Direction != direction)
            {
                throw new ArgumentException(
                    "控制轨迹的所有点必须与元数据声明的方向一致。",
                    nameof(trajectory));
            }
            if ((direction == TravelDirection.Forward && emPoint.SignedLongitudinalVelocity < 0.0)
                || (direction == TravelDirection.Reverse && emPoint.SignedLongitudinalVelocity > 0.0))
            {
                throw new ArgumentException(
                    "控制轨迹的速度符号必须与声明方向一致。",
                    nameof(trajectory));
            }
        }

        var points = new List<TrajectoryPoint>(trajectory.Points.Count);
        var arcLength = 0.0;

        for (var i = 0; i < trajectory.Points.Count; i++)
        {
            var emPoint = trajectory.Points[i];
            var pose = new Pose2D(emPoint.X, emPoint.Y, emPoint.Yaw);

            // Trajectory2D uses curvature in the motion direction.
            // A backward arc has a sign opposite to the vehicle curvature from E/M.
            var curvature = emPoint.Direction == TravelDirection.Reverse
                ? -emPoint.VehicleCurvature
                : emPoint.VehicleCurvature;

            // Only the speed magnitude is kept. The travel direction is checked against the
            // metadata above.
            var speedCommand = Math.Abs(emPoint.SignedLongitudinalVelocity);
            var next = new TrajectoryPoint(
                arcLength,
                pose,
                curvature,
                speedCommand);

            if (points.Count == 0)
            {
                points.Add(next);
                continue;
            }

            var previous = points[^1];
            var dx = pose.XMeters - previous.PoseInWorld.XMeters;
            var dy = pose.YMeters - previous.PoseInWorld.YMeters;
            var segmentLength = Math.Sqrt(dx * dx + dy * dy);

            // Points closer than 1e-6 m to the last kept point replace it in place. For example,
            // (0,0), (0,5e-7), (1,0) gives arc lengths 0 and 1. Each step is measured from the
            // replaced point, so a chain of sub-micrometre steps can collapse into one point.
            if (segmentLength < MinimumSegmentLengthMeters)
            {
                // A stationary pair keeps the later point's pose and command
                // at the previous arc length.
                points[^1] = new TrajectoryPoint(
                    previous.ArcLengthMeters,
                    pose,
                    curvature,
                    Math.Abs(emPoint.SignedLongitudinalVelocity));
                continue;
            }
            // Arc length is the sum of straight chords between kept points, not the length of a
            // curve through them.
            arcLength += segmentLength;
            points.Add(new TrajectoryPoint(
                arcLength,
                pose,
                curvature,
                speedCommand));
        }

        // Rejects empty input, a single point, or points that all coincide.
        if (points.Count < 2)
        {
            throw new ArgumentException(
                "EM轨迹至少需要包含两个不同位置的有效控制点。",
                nameof(trajectory));
        }

        return new Trajectory2D(points);
    }
}
