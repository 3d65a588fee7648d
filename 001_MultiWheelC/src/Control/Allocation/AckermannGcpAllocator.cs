/*
 * Turns a lateral curvature command into steering targets for a control point at a fixed radius,
 * limiting curvature so the resulting angle stays within plus or minus the configured maximum. The
 * constructor validates both parameters once, and Allocate derives the bound from them on each
 * call.
 */
using System;
using MultiWheelC.Control.Abstractions;

namespace MultiWheelC.Control.Allocation
{
    /// <summary>
    /// 把GCP曲率命令转换为四轮独立分配器可消费的Ackermann目标。
    /// </summary>
    public sealed class AckermannGcpAllocator
    {
        public AckermannGcpAllocator(double controlPointRadiusMeters, double maximumGcpAngleRadians)
        {
            EnsureFinitePositive(controlPointRadiusMeters, nameof(controlPointRadiusMeters));
            EnsureFinitePositive(maximumGcpAngleRadians, nameof(maximumGcpAngleRadians));
            // The angle must stay below π/2 so that tan in MaximumCurvaturePerMeter stays finite.
            if (maximumGcpAngleRadians >= Math.PI * 0.5d)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumGcpAngleRadians), "最大GCP转角必须小于π/2，避免曲率换算出现奇异值。");
            }

            ControlPointRadiusMeters = controlPointRadiusMeters;
            MaximumGcpAngleRadians = maximumGcpAngleRadians;
        }

        public double ControlPointRadiusMeters { get; }

        public double MaximumGcpAngleRadians { get; }

        /// <summary>
        /// For example, a 2 m radius and a π/4 maximum give tan = 1, so the curvature limit is 0.5
        /// per metre.
        /// </summary>
        public double MaximumCurvaturePerMeter => Math.Tan(MaximumGcpAngleRadians) / ControlPointRadiusMeters;

        /// <summary>
        /// 将目标曲率限幅后换算为GCP转角，并取其相反数作为Ackermann目标。
        /// </summary>
        public GcpMotionCommand Allocate(double speedMetersPerSecond, LateralControlCommand lateralCommand)
        {
            EnsureFinite(speedMetersPerSecond, nameof(speedMetersPerSecond));
            // The result of atan(tan(max)) is max, so clamping the curvature first bounds gcpAngle
            // to ±MaximumGcpAngleRadians.
            double targetCurvature = Clamp(
                lateralCommand.TargetCurvaturePerMeter,
                -MaximumCurvaturePerMeter,
                MaximumCurvaturePerMeter);
            // For example, a curvature of 0.25 with a radius of 2 gives atan(0.5) ≈ 0.4636 rad.
            double gcpAngle = Math.Atan(targetCurvature * ControlPointRadiusMeters);
            // The Ackermann target is the GCP angle with its sign flipped.
            double ackermannAngle = -gcpAngle;
            return new GcpMotionCommand(speedMetersPerSecond, gcpAngle, ackermannAngle);
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        private static void EnsureFinitePositive(double value, string parameterName)
        {
            EnsureFinite(value, parameterName);
            // A zero radius would make the division in MaximumCurvaturePerMeter divide by zero.
            if (value <= 0d)
            {
                throw new ArgumentOutOfRangeException(parameterName, "GCP分配参数必须是正有限值。");
            }
        }

        private static void EnsureFinite(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(parameterName, "GCP分配参数和命令必须是有限值。");
            }
        }
    }
}
