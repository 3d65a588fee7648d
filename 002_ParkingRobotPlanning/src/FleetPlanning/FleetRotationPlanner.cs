/*
 * Plans a rotation in place about the fleet centre. Plan checks its inputs, derives an angular
 * speed limit from every wheel module through FleetWheelLimits, and confirms each module can steer
 * for that rotation. It then turns the smaller of the two vehicles' linear acceleration limits
 * into angular ones. FleetRotationReference fixes a trapezoidal profile over the shortest signed
 * yaw change, or a triangular one for short turns. Sample reads yaw, angular speed and angular
 * acceleration at any time from zero onward, and the centre's X and Y are the same in every
 * sample.
 */
using System;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.FleetPlanning;

/// <summary>
/// Converts a measured global-heading error into a bounded trapezoidal yaw reference about the fleet
/// centre. No wheel command is emitted and no vehicle motion authority is acquired.
/// </summary>
public static class FleetRotationPlanner
{
    /// <summary>
    /// Creates a rotation-only centre reference. The selected branch is the shortest signed angular
    /// displacement from the measured fleet yaw to the requested world yaw target.
    /// </summary>
    public static FleetRotationReference Plan(Pose2D fleetPose, double targetWorldYaw,
        PlanningFleetCapabilities capabilities, double maximumWheelSpeedMetersPerSecond = 0.5)
    {
        if (fleetPose == null) throw new ArgumentNullException(nameof(fleetPose));
        FleetWheelLimits.Finite(fleetPose.X, nameof(fleetPose));
        FleetWheelLimits.Finite(fleetPose.Y, nameof(fleetPose));
        FleetWheelLimits.Finite(fleetPose.Heading, nameof(fleetPose));
        FleetWheelLimits.Finite(targetWorldYaw, nameof(targetWorldYaw));
        FleetWheelLimits.Finite(maximumWheelSpeedMetersPerSecond, nameof(maximumWheelSpeedMetersPerSecond));
        if (maximumWheelSpeedMetersPerSecond <= 0d) throw new ArgumentOutOfRangeException(nameof(maximumWheelSpeedMetersPerSecond));

        // This is the farthest outer drive-wheel radius, and the call throws when it is zero.
        // Dividing the caller's wheel-speed cap by it gives the first angular limit, e.g. 0.5 m/s
        // over 1.5 m is about 0.333 rad/s.
        double radius = FleetWheelLimits.FarthestDriveWheelRadiusMeters(capabilities);
        double speed = maximumWheelSpeedMetersPerSecond / radius;
        foreach (FleetWheelLimits.Module module in FleetWheelLimits.Modules(capabilities))
        {
            // At rate ω a module at radius r moves at ω·r, so each module's own limit caps ω at
            // limit/r. A module at the exact centre is skipped so there is no division by zero.
            if (module.Radius > 0d) speed = Math.Min(speed, module.Wheel.MaximumSpeedMetersPerSecond / module.Radius);
            // The outer drive wheel sits half the wheel spacing farther out than the module
            // centre, so its bound uses that larger radius.
            double driveRadius = module.Radius + module.Wheel.WheelSpacingMeters / 2d;
            if (driveRadius > 0d) speed = Math.Min(speed, module.Wheel.MaximumDriveWheelSpeedMetersPerSecond / driveRadius);
        }

        // This is the signed change in (-π, π]; an exact half turn comes back as +π.
        double delta = FleetWheelLimits.ShortestHeadingDifference(targetWorldYaw, fleetPose.Heading);
        if (Math.Abs(delta) > 1e-12)
        {
            // The returned motions are discarded. The call throws InvalidOperationException when a
            // module has no legal steering branch for rotation at the chosen rate and direction.
            FleetWheelLimits.CalculateWheelMotions(capabilities, 0d, 0d, Math.Sign(delta) * speed);
        }

        // Dividing the linear limits by the farthest radius keeps the outermost drive wheel's
        // tangential acceleration within the smaller of the two vehicles' limits.
        double acceleration = Math.Min(capabilities.Leader.MaximumLinearAccelerationMetersPerSecondSquared,
            capabilities.Follower.MaximumLinearAccelerationMetersPerSecondSquared) / radius;
        double deceleration = Math.Min(capabilities.Leader.MaximumLinearDecelerationMetersPerSecondSquared,
            capabilities.Follower.MaximumLinearDecelerationMetersPerSecondSquared) / radius;
        return new FleetRotationReference(fleetPose, targetWorldYaw, delta, radius, speed, acceleration, deceleration);
    }
}

public sealed class FleetRotationReference
{
    private readonly double accelerationTime;
    private readonly double cruiseTime;
    private readonly double decelerationTime;
    private readonly double peakSpeed;

    internal FleetRotationReference(Pose2D center, double target, double delta, double radius,
        double speed, double acceleration, double deceleration)
    {
        CenterPose = center;
        // The stored target is wrapped to (-π, π]. The final sampled yaw is start plus delta,
        // which can differ from it by a multiple of 2π.
        TargetWorldYawRadians = Math.Atan2(Math.Sin(target), Math.Cos(target));
        SignedDeltaYawRadians = delta;
        FarthestDriveWheelRadiusMeters = radius;
        MaximumAngularSpeedRadiansPerSecond = speed;
        MaximumAngularAccelerationRadiansPerSecondSquared = acceleration;
        MaximumAngularDecelerationRadiansPerSecondSquared = deceleration;

        double distance = Math.Abs(delta);
        // This is the triangular peak that covers |delta| with no cruise, capped by the speed
        // limit. Example: delta 0.5 rad, acceleration and deceleration 1 rad/s², limit 0.333
        // rad/s. The triangle would peak at 0.707, so the peak is 0.333 and both ramps last 0.333
        // s. Cruise then lasts 0.5/0.333 − 0.333 ≈ 1.167 s, giving 1.833 s in all.
        peakSpeed = Math.Min(speed, Math.Sqrt(2d * distance / (1d / acceleration + 1d / deceleration)));
        accelerationTime = peakSpeed / acceleration;
        decelerationTime = peakSpeed / deceleration;
        // A zero delta gives a zero peak; the guard avoids 0/0 and leaves a zero duration.
        cruiseTime = peakSpeed == 0d ? 0d : Math.Max(0d, distance / peakSpeed - (accelerationTime + decelerationTime) / 2d);
    }

    public Pose2D CenterPose { get; }
    public double StartYawRadians => CenterPose.Heading;
    public double TargetWorldYawRadians { get; }
    public double SignedDeltaYawRadians { get; }
    public double FarthestDriveWheelRadiusMeters { get; }
    public double MaximumAngularSpeedRadiansPerSecond { get; }
    public double MaximumAngularAccelerationRadiansPerSecondSquared { get; }
    public double MaximumAngularDecelerationRadiansPerSecondSquared { get; }
    public double DurationSeconds => accelerationTime + cruiseTime + decelerationTime;

    public FleetRotationSample Sample(double timeSeconds)
    {
        // Negative or non-finite times throw.
        FleetWheelLimits.PositiveOrZero(timeSeconds, nameof(timeSeconds));
        // At or after the end, the exact final yaw is returned with zero speed and acceleration.
        // With a zero delta, every valid time lands here.
        if (timeSeconds >= DurationSeconds)
        {
            return new FleetRotationSample(new Pose2D(CenterPose.X, CenterPose.Y,
                StartYawRadians + SignedDeltaYawRadians), 0d, 0d);
        }

        // unsigned is the magnitude of yaw travelled, value the magnitude of speed, and omega the
        // acceleration of the current phase. All three are taken before the direction is applied.
        double unsigned, value, omega;
        if (timeSeconds < accelerationTime)
        {
            omega = MaximumAngularAccelerationRadiansPerSecondSquared;
            value = omega * timeSeconds;
            unsigned = .5d * omega * timeSeconds * timeSeconds;
        }
        else if (timeSeconds < accelerationTime + cruiseTime)
        {
            omega = 0d;
            value = peakSpeed;
            // This is the area of the acceleration ramp plus constant peak speed since the ramp
            // ended.
            unsigned = .5d * peakSpeed * accelerationTime + peakSpeed * (timeSeconds - accelerationTime);
        }
        else
        {
            // The deceleration phase is measured back from the end, so the yaw reaches exactly
            // |delta| at DurationSeconds.
            double remaining = DurationSeconds - timeSeconds;
            omega = -MaximumAngularDecelerationRadiansPerSecondSquared;
            value = -omega * remaining;
            unsigned = Math.Abs(SignedDeltaYawRadians) + 0.5 * omega * remaining * remaining;
        }

        // The sign of delta is applied to yaw offset, speed and acceleration alike, so a negative
        // turn mirrors the positive profile.
        double direction = Math.Sign(SignedDeltaYawRadians);
        return new FleetRotationSample(new Pose2D(CenterPose.X, CenterPose.Y,
            StartYawRadians + direction * unsigned), direction * value, direction * omega);
    }
}

/// <summary>Fleet center yaw, angular speed, and angular acceleration at one instant.</summary>
public readonly struct FleetRotationSample
{
    internal FleetRotationSample(Pose2D pose, double speed, double acceleration)
    {
        Pose = pose;
        AngularSpeedRadiansPerSecond = speed;
        AngularAccelerationRadiansPerSecondSquared = acceleration;
    }

    public Pose2D Pose { get; }
    public double AngularSpeedRadiansPerSecond { get; }
    public double AngularAccelerationRadiansPerSecondSquared { get; }
}
