/*
 * Computes wheel-level limits and inverse kinematics for the two-vehicle fleet. Modules walks the
 * leader's wheels and then the follower's, moving each wheel position from its vehicle's frame
 * into the fleet frame. Every other method works from those module positions and their radii. The
 * speed limit and motion coefficient bound centre speed for a path with a given heading change per
 * metre. CalculateWheelMotions turns a centre velocity and yaw rate into a per-wheel speed and a
 * steering angle inside each module's limits, flipping the wheel and reversing its speed when only
 * that branch fits.
 */
using System;
using System.Collections.Generic;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.FleetPlanning;

/// <summary>
/// Pure wheel-motion feasibility and inverse kinematics. Angular motion is isolated so its stricter
/// bound can be used without weakening the already verified straight-line envelope.
/// </summary>
public static class FleetWheelLimits
{
    public static double FarthestDriveWheelRadiusMeters(PlanningFleetCapabilities capabilities)
    {
        if (capabilities == null) throw new ArgumentNullException(nameof(capabilities));
        double radius = 0d;
        foreach (Module module in Modules(capabilities))
        {
            radius = Math.Max(radius, module.Radius + module.Wheel.WheelSpacingMeters / 2d);
        }
        // The negated comparison rejects NaN as well as zero.
        if (!(radius > 0d)) throw new InvalidOperationException("Fleet rotation requires a nonzero drive-wheel radius.");
        return radius;
    }

    public static double ConservativeCenterSpeedLimit(PlanningFleetCapabilities capabilities,
        double absoluteHeadingDerivativePerMeter)
    {
        PositiveOrZero(absoluteHeadingDerivativePerMeter, nameof(absoluteHeadingDerivativePerMeter));
        double limit = double.PositiveInfinity;
        foreach (Module module in Modules(capabilities))
        {
            // With heading change κ per metre, centre speed v turns the fleet at κ·v. A module at
            // radius r then moves at most v·(1 + κ·r), and its outer drive wheel at most v·(1 +
            // κ·(r + s/2)). Example: κ 0.5, r 1 m, s 0.4 m, with limits 1.0 and 1.2 m/s, gives
            // min(1.0/1.5, 1.2/1.6) ≈ 0.667 m/s.
            double module1 = 1d + absoluteHeadingDerivativePerMeter * module.Radius;
            double wheelRadius = module1 + absoluteHeadingDerivativePerMeter * module.Wheel.WheelSpacingMeters / 2d;
            limit = Math.Min(limit, Math.Min(module.Wheel.MaximumSpeedMetersPerSecond / module1,
                module.Wheel.MaximumDriveWheelSpeedMetersPerSecond / wheelRadius));
        }
        return limit;
    }

    public static double ConservativeMotionCoefficient(PlanningFleetCapabilities capabilities,
        double absoluteHeadingDerivativePerMeter)
    {
        PositiveOrZero(absoluteHeadingDerivativePerMeter, nameof(absoluteHeadingDerivativePerMeter));
        double coefficient = 0d;
        foreach (Module module in Modules(capabilities))
        {
            // This is the largest ratio of outer drive-wheel speed to centre speed over all
            // modules; with κ zero it is 1.
            coefficient = Math.Max(coefficient, 1d + absoluteHeadingDerivativePerMeter *
                (module.Radius + module.Wheel.WheelSpacingMeters / 2d));
        }
        return coefficient;
    }

    public static IReadOnlyList<FleetWheelMotion> CalculateWheelMotions(
        PlanningFleetCapabilities capabilities, double centerVx, double centerVy, double angularSpeed)
    {
        Finite(centerVx, nameof(centerVx));
        Finite(centerVy, nameof(centerVy));
        Finite(angularSpeed, nameof(angularSpeed));
        var results = new List<FleetWheelMotion>();
        foreach (Module module in Modules(capabilities))
        {
            // Rigid-body velocity at the module is the centre velocity plus ω crossed with the
            // module position (x, y).
            double vx = centerVx - angularSpeed * module.Y;
            double vy = centerVy + angularSpeed * module.X;
            double speed = Math.Sqrt(vx * vx + vy * vy);
            double angle = 0d;
            double signed = speed;
            // Below 1e-12 m/s the wheel keeps angle 0 and its tiny speed, since no direction can
            // be read from it.
            if (speed > 1e-12)
            {
                // Direction of travel is taken relative to the vehicle's heading, because steering
                // limits are in the vehicle frame.
                double desired = Math.Atan2(vy, vx) - module.CarPose.Heading;
                if (!TryAngle(desired, module.Wheel, out angle))
                {
                    // Choose the alternate-equivalent angle and negative speed only when that exact
                    // branch is inside the module limits.
                    if (!TryAngle(desired + Math.PI, module.Wheel, out angle))
                        throw new InvalidOperationException($"Fleet wheel {module.VehicleId}/{module.Wheel.Id} has no legal steering branch.");
                    signed = -speed;
                }
            }

            // The drive-wheel figure adds the rotation's share at half the wheel spacing to the
            // module speed, an upper bound for the outer wheel.
            results.Add(new FleetWheelMotion(module.VehicleId, module.Wheel.Id, module.X, module.Y,
                signed, angle, speed + Math.Abs(angularSpeed) * module.Wheel.WheelSpacingMeters / 2d,
                module.Wheel.MaximumSpeedMetersPerSecond, module.Wheel.MaximumDriveWheelSpeedMetersPerSecond));
        }
        return results.AsReadOnly();
    }

    internal static IEnumerable<Module> Modules(PlanningFleetCapabilities capabilities)
    {
        if (capabilities == null) throw new ArgumentNullException(nameof(capabilities));
        foreach (PlanningFleetVehicle car in new[] { capabilities.Leader, capabilities.Follower })
        {
            Pose2D pose = car.PoseInFleet;
            double cos = Math.Cos(pose.Heading), sin = Math.Sin(pose.Heading);
            foreach (PlanningFleetWheel wheel in car.Wheels)
            {
                // Rotates the wheel's vehicle-frame offset by the vehicle heading, then adds the
                // vehicle position.
                double x = pose.X + cos * wheel.XMeters - sin * wheel.YMeters;
                double y = pose.Y + sin * wheel.XMeters + cos * wheel.YMeters;
                yield return new Module(car.VehicleId, pose, wheel, x, y);
            }
        }
    }

    private static bool TryAngle(double angle, PlanningFleetWheel wheel, out double selected)
    {
        const double tau = 2d * Math.PI;
        // Picks the smallest 2π shift of angle that is not below the minimum (with 1e-10 slack),
        // and accepts it only if it is also not above the maximum. Example: with limits ±π/2,
        // angle 3π/4 gets shift 0 and fails. Trying 3π/4 + π gets shift −1, i.e. −π/4, which fits,
        // so the caller reverses the speed.
        double offset = Math.Ceiling((wheel.MinimumSteeringAngleRadians - angle - 1e-10) / tau);
        selected = angle + offset * tau;
        return selected <= wheel.MaximumSteeringAngleRadians + 1e-10;
    }

    public static double ShortestHeadingDifference(double target, double source)
    {
        // Wraps target minus source into (-π, π] and snaps anything within 1e-12 of ±π to +π, so a
        // half turn always has a positive sign.
        double value = Math.Atan2(Math.Sin(target - source), Math.Cos(target - source));
        return Math.Abs(Math.Abs(value) - Math.PI) <= 1e-12 ? Math.PI : value;
    }

    internal static void Finite(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException(name);
    }

    internal static void PositiveOrZero(double value, string name)
    {
        Finite(value, name);
        if (value < 0d) throw new ArgumentOutOfRangeException(name);
    }

    internal readonly struct Module
    {
        public Module(int id, Pose2D pose, PlanningFleetWheel wheel, double x, double y)
        {
            VehicleId = id;
            CarPose = pose;
            Wheel = wheel;
            X = x;
            Y = y;
        }
        public int VehicleId { get; }
        public Pose2D CarPose { get; }
        public PlanningFleetWheel Wheel { get; }
        public double X { get; }
        public double Y { get; }
        /// <summary>
        /// Distance from the fleet origin, which the rotation code treats as the rotation centre.
        /// </summary>
        public double Radius => Math.Sqrt(X * X + Y * Y);
    }
}

public sealed class FleetWheelMotion
{
    internal FleetWheelMotion(int vehicleId, string wheelId, double x, double y, double speed,
        double steering, double driveSpeed, double moduleLimit, double driveLimit)
    {
        VehicleId = vehicleId;
        WheelId = wheelId;
        XMeters = x;
        YMeters = y;
        SignedModuleSpeedMetersPerSecond = speed;
        SteeringAngleRadians = steering;
        // Holds the computed outer drive-wheel speed for this motion; the two Limit properties
        // hold the wheel's configured caps to compare against.
        MaximumDriveWheelSpeedMetersPerSecond = driveSpeed;
        ModuleSpeedLimitMetersPerSecond = moduleLimit;
        DriveWheelSpeedLimitMetersPerSecond = driveLimit;
    }

    public int VehicleId { get; }
    public string WheelId { get; }
    public double XMeters { get; }
    public double YMeters { get; }
    public double SignedModuleSpeedMetersPerSecond { get; }
    public double SteeringAngleRadians { get; }
    public double MaximumDriveWheelSpeedMetersPerSecond { get; }
    public double ModuleSpeedLimitMetersPerSecond { get; }
    public double DriveWheelSpeedLimitMetersPerSecond { get; }
}
