/*
 * Computes a speed limit for every point of a lateral path so that the rigid leader-and-follower
 * pair stays within its motion limits. For each segment, it evaluates the start, middle and end.
 * At each, it takes the tightest of three bounds: normal acceleration at both vehicle poses,
 * lateral speed of each actuator after the fleet twist is decomposed, and a yaw-rate cap. The
 * segment's limit is applied to both of its endpoints, so each point keeps the minimum of its
 * neighbouring segments.
 */
namespace MultiWheelC.TaskExecution;

using System;
using System.Collections.Generic;
using System.Linq;
using MultiWheelC.Fleet;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Utils;
using VehicleMotionControl.Primitives;

/// <summary>Limits the rigid leader and follower together, with normal acceleration derived from both actual poses.</summary>
internal sealed class FleetSpeedLimitCalculator
{
    internal const double MaximumAngularSpeedRadiansPerSecond = 0.1308996938995747;
    private readonly FleetLayout layout;
    private readonly double maximumNormalAcceleration;
    private readonly double maximumLateralSpeed;

    internal FleetSpeedLimitCalculator(FleetLayout layout, double maximumNormalAcceleration, double maximumLateralSpeed)
    {
        this.layout = layout ?? throw new ArgumentNullException(nameof(layout));
        // Both limits must be positive and finite because SpeedLimit divides by or takes the
        // square root of them.
        if (!double.IsFinite(maximumNormalAcceleration) || maximumNormalAcceleration <= 0) throw new ArgumentOutOfRangeException(nameof(maximumNormalAcceleration));
        if (!double.IsFinite(maximumLateralSpeed) || maximumLateralSpeed <= 0) throw new ArgumentOutOfRangeException(nameof(maximumLateralSpeed));
        this.maximumNormalAcceleration = maximumNormalAcceleration;
        this.maximumLateralSpeed = maximumLateralSpeed;
    }

    /// <summary>
    /// Treats (a, b) as the velocity of a point at offset (x, y) per unit path speed, and (dA, dB)
    /// as its rate of change along the path. The result is normal acceleration per speed squared.
    /// For example, curvature 0.5, derivative 0 and x = 2, y = 0 give a = 1, b = 1, dA = -0.5, dB =
    /// 0.5. The result is 1/√2 ≈ 0.707, which matches v²/r for radius 2√2.
    /// </summary>
    internal static double NormalAccelerationCoefficient(double curvature, double derivative, double x, double y)
    {
        if (!double.IsFinite(curvature) || !double.IsFinite(derivative) || !double.IsFinite(x) || !double.IsFinite(y))
            throw new ArgumentException("Fleet acceleration geometry must be finite.");
        double a = 1.0 - (curvature * y), b = curvature * x;
        double dA = -(derivative * y) - (curvature * curvature * x), dB = curvature + (derivative * x) - (curvature * curvature * y);
        double length = Math.Sqrt((a * a) + (b * b));
        // Near the instantaneous centre of rotation the velocity direction is undefined, so the
        // whole acceleration magnitude is used.
        double result = length < 1e-8
            ? Math.Sqrt((dA * dA) + (dB * dB))
            : Math.Abs((a * dB) - (b * dA)) / length;
        if (!double.IsFinite(result)) throw new InvalidOperationException("Fleet acceleration calculation overflowed.");
        return result;
    }

    internal IReadOnlyList<double> CalculateLocal(LateralPath path, AckermannHeadingPolicy policy, bool reverse)
    {
        IReadOnlyList<LateralPathPoint> points = path.Points;
        // Each point starts unlimited, so a path with fewer than two points returns only
        // infinities.
        double[] limits = Enumerable.Repeat(double.PositiveInfinity, points.Count).ToArray();
        double direction = reverse ? -1.0 : 1.0;
        for (int i = 1; i < points.Count; i++)
        {
            var a = points[i - 1]; var b = points[i]; double length = b.PathS - a.PathS;
            // A zero-length segment makes this non-finite, and Coefficients then throws
            // InvalidOperationException.
            double curvatureDerivative = (b.GeometricCurvature - a.GeometricCurvature) / length;
            double headingDelta = AngleMath.NormalizeRadians(b.VehicleYaw - a.VehicleYaw);
            double chordYaw = Math.Atan2(b.Y - a.Y, b.X - a.X);
            double limit = double.PositiveInfinity;
            // Samples are taken at ratios 0, 0.5 and 1 of the segment, with curvature and heading
            // interpolated linearly.
            for (int sample = 0; sample <= 2; sample++)
            {
                double ratio = sample / 2.0;
                double curvature = a.GeometricCurvature + ((b.GeometricCurvature - a.GeometricCurvature) * ratio);
                // The vehicle's curvature derivative has its sign flipped when reversing.
                double wheelDerivative = direction * (a.VehicleCurvatureDerivative + ((b.VehicleCurvatureDerivative - a.VehicleCurvatureDerivative) * ratio));
                var centerCoefficients = Coefficients(curvature, curvatureDerivative, policy, reverse);
                var wheelCoefficients = Coefficients(curvature, wheelDerivative, policy, reverse);
                // Takes the worst of four coefficients: two derivative sources (finite-difference
                // and vehicle), each applied to both leader and follower.
                double normalCoefficient = Math.Max(Math.Max(centerCoefficients.LeaderNormalCoefficient, centerCoefficients.FollowerNormalCoefficient),
                    Math.Max(wheelCoefficients.LeaderNormalCoefficient, wheelCoefficients.FollowerNormalCoefficient));
                // This is the direction of travel measured in the policy-adjusted vehicle heading.
                double motionAngle = chordYaw - policy.Apply(a.VehicleYaw + (headingDelta * ratio));
                // Tests two yaw rates per metre, the path curvature and the segment's heading
                // change over its length. Absolute heading means the fleet does not rotate, so the
                // yaw rate is zero.
                for (int driveSign = 0; driveSign < 2; driveSign++)
                {
                    double yawRatePerSpeed = policy.UseAbsoluteHeading
                        ? 0.0
                        : driveSign == 0 ? curvature : headingDelta / length;
                    var lateral = LateralSpeedCoefficients(motionAngle, yawRatePerSpeed);
                    limit = Math.Min(limit, SpeedLimit(normalCoefficient,
                        Math.Max(lateral.Leader, lateral.Follower), yawRatePerSpeed));
                }
            }
            // A point shared by two segments keeps the smaller of their limits.
            limits[i - 1] = Math.Min(limits[i - 1], limit); limits[i] = Math.Min(limits[i], limit);
        }
        return limits;
    }

    private (double LeaderNormalCoefficient, double FollowerNormalCoefficient) Coefficients(double curvature, double derivative, AckermannHeadingPolicy policy, bool reverse)
    {
        if (!double.IsFinite(curvature) || !double.IsFinite(derivative)) throw new InvalidOperationException("Non-finite Fleet curvature geometry.");
        // Without rotation, every point has the path's normal acceleration, so both coefficients
        // are |curvature|.
        if (policy.UseAbsoluteHeading) { double v = Math.Abs(curvature); return (v, v); }
        // The bias, plus π when reversing, rotates each vehicle's fleet pose into the path frame
        // before the coefficient is computed.
        double bias = policy.BiasRadians + (reverse ? Math.PI : 0.0);
        double c = Math.Cos(bias), s = Math.Sin(bias);
        static double Coefficient(VehicleMotionControl.Primitives.Pose2D pose, double curvature, double derivative, double c, double s)
            => NormalAccelerationCoefficient(curvature, derivative, (c * pose.XMeters) - (s * pose.YMeters), (s * pose.XMeters) + (c * pose.YMeters));
        return (Coefficient(layout.LeaderPoseInFleet, curvature, derivative, c, s), Coefficient(layout.FollowerPoseInFleet, curvature, derivative, c, s));
    }

    private (double Leader, double Follower) LateralSpeedCoefficients(double motionAngle, double yawRatePerSpeed)
    {
        // The twist is built for a unit travel speed, so each decomposed actuator Vy is lateral
        // speed per m/s of path speed.
        Twist2D fleet = new(Math.Cos(motionAngle), Math.Sin(motionAngle), yawRatePerSpeed);
        var actuators = FleetKinematics.Decompose(layout, fleet);
        return (Math.Abs(actuators.Item1.VyMetersPerSecond), Math.Abs(actuators.Item2.VyMetersPerSecond));
    }

    /// <summary>
    /// The three caps are v ≤ √(acceleration limit / coefficient), v ≤ lateral limit / coefficient,
    /// and v ≤ the angular constant / |yaw rate|; a zero coefficient or yaw rate removes that cap.
    /// For example, an acceleration limit of 0.5 with a coefficient of 0.5 gives 1 m/s.
    /// </summary>
    private double SpeedLimit(double normalCoefficient, double lateralCoefficient, double yawRatePerSpeed)
        => Math.Min(Math.Min(normalCoefficient == 0.0 ? double.PositiveInfinity : Math.Sqrt(maximumNormalAcceleration / normalCoefficient),
                lateralCoefficient == 0.0 ? double.PositiveInfinity : maximumLateralSpeed / lateralCoefficient),
            yawRatePerSpeed == 0.0 ? double.PositiveInfinity : 0.13089956299988081 / Math.Abs(yawRatePerSpeed));
}
