/*
 * Converts a GcpMotionCommand into a body-frame Twist2D from the front angle, the rear angle and a
 * control-point radius. There are three cases: a near-zero speed gives a zero twist, near-parallel
 * directions give a pure translation, and all other inputs give a rotation about an instantaneous
 * centre whose angular rate is sized so the body origin moves at the commanded speed.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Control.Allocation;

/// <summary>
/// GCP平面运动学。由前后GCP方向和命令速度求车体速度；
/// 前后方向平行时沿两方向的平均方向平移，角速度为零。
/// </summary>
public static class GcpKinematics
{
    /// <summary>
    /// Threshold on |sin(rear − front)|, below which the two directions are treated as parallel and
    /// the centre-of-rotation formulas, which divide by that sine, are skipped.
    /// </summary>
    private const double ParallelDirectionTolerance = 1e-9;
    private const double StopSpeedDeadbandMetersPerSecond = 1e-6;

    public static Twist2D ToBodyTwist(GcpMotionCommand command, double controlPointRadiusMeters)
    {
        NumericGuard.EnsureFinitePositive(controlPointRadiusMeters, nameof(controlPointRadiusMeters));
        // Any command speed within ±1e-6 m/s returns Twist2D.Zero, whatever the angles are.
        if (Math.Abs(command.SpeedMetersPerSecond) <= StopSpeedDeadbandMetersPerSecond)
        {
            return Twist2D.Zero;
        }

        double d = command.FrontAngleRadians;
        double g = command.RearAngleRadians;
        double delta = Math.Sin(g - d);
        if (Math.Abs(delta) <= ParallelDirectionTolerance)
        {
            // Atan2 of the summed unit vectors gives the mean direction. For front = rear = 0.2
            // rad the body translates along 0.2 rad with zero yaw rate.
            double parallelAngle = Math.Atan2(Math.Sin(d) + Math.Sin(g), Math.Cos(d) + Math.Cos(g));
            return new Twist2D(
                command.SpeedMetersPerSecond * Math.Cos(parallelAngle),
                command.SpeedMetersPerSecond * Math.Sin(parallelAngle),
                0.0);
        }

        double cosD = Math.Cos(d);
        double sinD = Math.Sin(d);
        double cosG = Math.Cos(g);
        double sinG = Math.Sin(g);

        // 瞬时旋转中心在车体系中的坐标；车体速度满足旋转中心 = (-Vy/ω, Vx/ω)。
        double frontGcpXBody = controlPointRadiusMeters * (cosD * sinG + sinD * cosG) / delta;
        double frontGcpYBody = -2.0 * controlPointRadiusMeters * cosD * cosG / delta;
        // This is the distance from the body origin to the centre of rotation. It sets |ω| =
        // |speed| / distance, so a centre 2 m away at 0.4 m/s gives |ω| = 0.2 rad/s.
        double motionMagnitude = Math.Sqrt(frontGcpXBody * frontGcpXBody + frontGcpYBody * frontGcpYBody);
        // A zero or non-finite distance would make the division below meaningless, so it throws
        // instead of returning a twist.
        if (!NumericGuard.IsFinite(motionMagnitude) || motionMagnitude <= 0.0)
        {
            throw new InvalidOperationException("前后GCP方向不能生成有效的车体中心旋转半径。");
        }

        double sign = Math.Sign(command.SpeedMetersPerSecond);
        double signedRotationRadiusNumerator = frontGcpYBody;
        double signedRotationRadiusDenominator = controlPointRadiusMeters - frontGcpXBody;
        // The expression is the velocity that a unit positive ω gives the point (radius, 0),
        // dotted with the front direction and multiplied by the sign of the speed. ω takes the
        // sign that moves that point along the front direction for a positive speed, or against it
        // for a negative one. A zero product counts as positive.
        double angularNumerator = signedRotationRadiusNumerator * sign * cosD
                                  + signedRotationRadiusDenominator * sign * sinD;
        double angularSign = angularNumerator >= 0.0 ? 1.0 : -1.0;

        // 角速度符号由旋转中心与前GCP方向确定，幅值使车体原点速度等于命令速度。
        double angularSpeedRadiansPerSecond = angularSign * Math.Abs(command.SpeedMetersPerSecond)
                               / motionMagnitude;
        // The velocity of the origin is ω × (origin − centre), which gives (ω·y, −ω·x). Its
        // magnitude equals the commanded speed by construction.
        return new Twist2D(
            angularSpeedRadiansPerSecond * frontGcpYBody,
            -angularSpeedRadiansPerSecond * frontGcpXBody,
            angularSpeedRadiansPerSecond);
    }
}
