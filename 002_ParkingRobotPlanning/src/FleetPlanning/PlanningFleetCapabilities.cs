/*
 * Describes the fleet's physical make-up: two vehicles, each with a pose in the fleet frame, its
 * wheel modules and linear acceleration and deceleration limits. Each wheel carries its offset in
 * the vehicle frame, drive-wheel spacing, speed caps and steering range. Every constructor
 * validates its inputs and throws on the first bad value. Any object that exists therefore holds
 * finite positive limits and at least one wheel per vehicle, and all properties are read-only
 * after construction.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.FleetPlanning;

/// <summary>
/// Static physical capability for the unchanged two-car bicycle. Angular feasibility is derived from
/// the wheel modules; steering rate is deliberately not incorporated into this conservative bound.
/// </summary>
public sealed class PlanningFleetCapabilities
{
    public PlanningFleetCapabilities(PlanningFleetVehicle leader, PlanningFleetVehicle follower)
    {
        Leader = leader ?? throw new ArgumentNullException(nameof(leader));
        Follower = follower ?? throw new ArgumentNullException(nameof(follower));
        // Vehicle ids must differ, since wheel motions and error messages name a wheel by vehicle
        // id and wheel id together.
        if (leader.VehicleId == follower.VehicleId)
        {
            throw new ArgumentException("The two vehicles must have distinct identities.");
        }
    }

    public PlanningFleetVehicle Leader { get; }
    public PlanningFleetVehicle Follower { get; }
}

public sealed class PlanningFleetVehicle
{
    public PlanningFleetVehicle(int vehicleId, Pose2D poseInFleet,
        IReadOnlyList<PlanningFleetWheel> wheels, double maximumLinearAccelerationMetersPerSecondSquared,
        double maximumLinearDecelerationMetersPerSecondSquared)
    {
        // Ids must be positive; zero and negatives throw.
        if (vehicleId <= 0) throw new ArgumentOutOfRangeException(nameof(vehicleId));
        if (!CoordinateTransform.IsFinitePose(poseInFleet)) throw new ArgumentException("A finite body pose is required.", nameof(poseInFleet));
        if (wheels == null || wheels.Count == 0) throw new ArgumentException("Physical wheel modules are required.", nameof(wheels));
        // The wheels are copied into a private array, so later changes to the caller's list do not
        // reach this vehicle; the wheel objects themselves are shared.
        var copy = new PlanningFleetWheel[wheels.Count];
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < wheels.Count; index++)
        {
            // Null is tested first, so a null entry's Id is never read. The ordinal set rejects a
            // repeated wheel id within this vehicle, while the same id on the other vehicle is
            // allowed.
            if (wheels[index] == null || !ids.Add(wheels[index].Id))
            {
                throw new ArgumentException("Wheel modules must be non-null and distinct.", nameof(wheels));
            }
            copy[index] = wheels[index];
        }
        // Acceleration and deceleration must be finite and above zero, because the rotation
        // planner divides them by a radius to get angular limits.
        RequirePositive(maximumLinearAccelerationMetersPerSecondSquared, nameof(maximumLinearAccelerationMetersPerSecondSquared));
        RequirePositive(maximumLinearDecelerationMetersPerSecondSquared, nameof(maximumLinearDecelerationMetersPerSecondSquared));

        VehicleId = vehicleId;
        PoseInFleet = poseInFleet;
        Wheels = Array.AsReadOnly(copy);
        MaximumLinearAccelerationMetersPerSecondSquared = maximumLinearAccelerationMetersPerSecondSquared;
        MaximumLinearDecelerationMetersPerSecondSquared = maximumLinearDecelerationMetersPerSecondSquared;
    }

    public int VehicleId { get; }
    public Pose2D PoseInFleet { get; }
    public IReadOnlyList<PlanningFleetWheel> Wheels { get; }
    public double MaximumLinearAccelerationMetersPerSecondSquared { get; }
    public double MaximumLinearDecelerationMetersPerSecondSquared { get; }

    internal static void RequirePositive(double value, string name)
    {
        // Rejects NaN, infinities, zero and negatives alike.
        if (!NumericGuard.IsFinite(value) || value <= 0d)
            throw new ArgumentOutOfRangeException(name);
    }
}

public sealed class PlanningFleetWheel
{
    public PlanningFleetWheel(string id, double xMeters, double yMeters, double wheelSpacingMeters,
        double maximumSpeedMetersPerSecond, double maximumDriveWheelSpeedMetersPerSecond,
        double minimumSteeringAngleRadians, double maximumSteeringAngleRadians)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A wheel identity is required.", nameof(id));
        // The steering minimum must be strictly below the maximum; equal limits throw.
        if (!NumericGuard.IsFinite(xMeters) || !NumericGuard.IsFinite(yMeters)
            || !NumericGuard.IsFinite(minimumSteeringAngleRadians)
            || !NumericGuard.IsFinite(maximumSteeringAngleRadians)
            || minimumSteeringAngleRadians >= maximumSteeringAngleRadians)
        {
            throw new ArgumentException("Module position and steering limits must be finite and valid.");
        }
        // Spacing and both speed caps must be finite and above zero, since later code divides the
        // caps by radii built from them.
        PlanningFleetVehicle.RequirePositive(wheelSpacingMeters, nameof(wheelSpacingMeters));
        PlanningFleetVehicle.RequirePositive(maximumSpeedMetersPerSecond, nameof(maximumSpeedMetersPerSecond));
        PlanningFleetVehicle.RequirePositive(maximumDriveWheelSpeedMetersPerSecond, nameof(maximumDriveWheelSpeedMetersPerSecond));

        Id = id;
        XMeters = xMeters;
        YMeters = yMeters;
        WheelSpacingMeters = wheelSpacingMeters;
        MaximumSpeedMetersPerSecond = maximumSpeedMetersPerSecond;
        MaximumDriveWheelSpeedMetersPerSecond = maximumDriveWheelSpeedMetersPerSecond;
        MinimumSteeringAngleRadians = minimumSteeringAngleRadians;
        MaximumSteeringAngleRadians = maximumSteeringAngleRadians;
    }

    public string Id { get; }
    public double XMeters { get; }
    public double YMeters { get; }
    public double WheelSpacingMeters { get; }
    public double MaximumSpeedMetersPerSecond { get; }
    public double MaximumDriveWheelSpeedMetersPerSecond { get; }
    public double MinimumSteeringAngleRadians { get; }
    public double MaximumSteeringAngleRadians { get; }
}
