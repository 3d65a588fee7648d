/*
 * Validates and normalises a coordinated rotation request. The public constructor treats the
 * target as an absolute yaw and stores the shortest signed turn from the wrapped start.
 * FromRelativeAngle runs the same checks through a private constructor, then replaces the delta
 * and target with the unwrapped relative angle.
 */
namespace MultiWheelC.TaskExecution;

using System;

/// <summary>A boundary-specific coordinated rotation request.</summary>
internal sealed class FleetRotationGoal
{
    public const double MinimumSpeedRadiansPerSecond = 0.05;

    public FleetRotationGoal(double startYaw, double targetYaw, double speed, double acceleration, double deceleration)
    {
        // Both yaws need only be finite; the error names startYaw even when the target is at
        // fault.
        foreach (double value in new[] { startYaw, targetYaw })
            if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(startYaw));
        // Speed, acceleration and deceleration must be finite and strictly positive before the
        // cruise-speed floor is applied.
        foreach (double value in new[] { speed, acceleration, deceleration })
            if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(nameof(speed));
        if (speed < MinimumSpeedRadiansPerSecond)
            throw new ArgumentOutOfRangeException(nameof(speed), "Fleet rotation cruise speed must be at least 0.05 rad/s.");
        StartYawRadians = Math.Atan2(Math.Sin(startYaw), Math.Cos(startYaw));
        SignedDeltaYawRadians = Difference(targetYaw, StartYawRadians);
        // The target is start plus delta, so it can lie outside (-π, π]. For example, start 3.0
        // and target -3.0 give a delta of about 0.283 and a target of about 3.283.
        TargetYawRadians = StartYawRadians + SignedDeltaYawRadians;
        MaximumSpeed = speed;
        Acceleration = acceleration;
        Deceleration = deceleration;
    }

    public double StartYawRadians { get; }
    public double TargetYawRadians { get; }
    public double SignedDeltaYawRadians { get; }
    public double MaximumSpeed { get; }
    public double Acceleration { get; }
    public double Deceleration { get; }

    internal static FleetRotationGoal FromRelativeAngle(double startYaw, double relativeAngle, double speed, double acceleration, double deceleration)
        => new(startYaw, relativeAngle, speed, acceleration, deceleration, true);

    private FleetRotationGoal(double startYaw, double angle, double speed, double acceleration, double deceleration, bool relative)
        : this(startYaw, angle, speed, acceleration, deceleration)
    {
        // The relative angle is not wrapped, so 2π means one full turn rather than none.
        if (relative) { SignedDeltaYawRadians = angle; TargetYawRadians = StartYawRadians + angle; }
    }

    /// <summary>
    /// Both angles are wrapped and subtracted, and the result is wrapped again. Results within
    /// 1e-12 of ±π return +π, so a half turn always goes in the positive direction.
    /// </summary>
    internal static double Difference(double target, double source)
    {
        double value = Math.Atan2(Math.Sin(target), Math.Cos(target)) - Math.Atan2(Math.Sin(source), Math.Cos(source));
        value = Math.Atan2(Math.Sin(value), Math.Cos(value));
        return Math.Abs(Math.Abs(value) - Math.PI) <= 1e-12 ? Math.PI : value;
    }
}
