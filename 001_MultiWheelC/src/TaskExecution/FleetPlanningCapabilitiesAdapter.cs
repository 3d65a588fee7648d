/*
 * Converts a captured fleet motion-capability snapshot into the planning library's fleet
 * capability types. Capture rejects a null snapshot, then builds the leader vehicle and then the
 * follower vehicle. Each vehicle takes its pose within the fleet from the snapshot's layout,
 * converted between the two Pose2D types, and copies its wheels' limits in their original order.
 */
namespace MultiWheelC.TaskExecution;

using System;
using System.Linq;
using MultiWheelC.Fleet;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.FleetPlanning;
using VehicleMotionControl.Primitives;

/// <summary>Uses an exact, deterministic motion-capability snapshot for pure FleetGo planning.</summary>
public static class FleetPlanningCapabilitiesAdapter
{
    public static PlanningFleetCapabilities Capture(FleetMotionCapabilitiesSnapshot source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        return new PlanningFleetCapabilities(Vehicle(source.Leader, source), Vehicle(source.Follower, source));
    }

    private static PlanningFleetVehicle Vehicle(FleetMotionCapabilities vehicle, FleetMotionCapabilitiesSnapshot source)
    {
        VehicleMotionControl.Primitives.Pose2D pose = source.Layout.GetPoseInFleet(vehicle.VehicleId);
        // Wheel maximum speed and maximum drive-wheel speed are copied as two separate values, and
        // steering limits stay in radians.
        return new(vehicle.VehicleId, new ParkingRobot.Planning.CoarsePath.Pose2D(pose.XMeters, pose.YMeters, pose.YawRadians),
            vehicle.Wheels.Select(w => new PlanningFleetWheel(w.Id, w.XMeters, w.YMeters, w.WheelSpacingMeters, w.MaximumSpeedMetersPerSecond,
                w.MaximumDriveWheelSpeedMetersPerSecond, w.MinimumSteeringAngleRadians, w.MaximumSteeringAngleRadians)).ToArray(),
            vehicle.MaximumLinearAccelerationMetersPerSecondSquared, vehicle.MaximumLinearDecelerationMetersPerSecondSquared);
    }
}
