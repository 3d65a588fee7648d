/*
 * Splits a differential steering module's command into left and right drive-wheel speeds. The
 * module spins at the body's angular velocity plus its own steering rate, and that spin becomes an
 * equal and opposite speed offset around the rolling speed. One shared scale factor then brings
 * both wheels within the wheel's limits.
 */
using System;
using VehicleMotionControl.Chassis.Wheels;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Chassis.MultiSteer
{
    public sealed class DiffSteerWheelAllocator
    {
        private readonly DiffSteerWheel wheel;

        public DiffSteerWheelAllocator(DiffSteerWheel wheel)
        {
            this.wheel = wheel ?? throw new ArgumentNullException(nameof(wheel));
        }

        public (double Left, double Right, double ScaleFactor) Compute(
            double rollingSpeedMetersPerSecond,
            double steeringRateRadiansPerSecond,
            double bodyAngularVelocityRadiansPerSecond)
        {
            NumericGuard.EnsureFinite(rollingSpeedMetersPerSecond, nameof(rollingSpeedMetersPerSecond));
            NumericGuard.EnsureFinite(steeringRateRadiansPerSecond, nameof(steeringRateRadiansPerSecond));
            NumericGuard.EnsureFinite(bodyAngularVelocityRadiansPerSecond, nameof(bodyAngularVelocityRadiansPerSecond));

            // Module yaw rate over ground: the body's rotation plus the module's steering rotation
            // relative to the body.
            double spinSpeed = bodyAngularVelocityRadiansPerSecond + steeringRateRadiansPerSecond;
            if (!NumericGuard.IsFinite(spinSpeed))
            {
                throw new ArithmeticException("模块对地角速度计算溢出。");
            }

            // Each drive wheel sits half the spacing from the module center, so it gains or loses
            // spacing/2 × spin. Example: spacing 0.4 m, spin 1 rad/s and rolling 1 m/s give left
            // 0.8 and right 1.2.
            double halfOffset = wheel.WheelSpacingMeters * 0.5D * spinSpeed;
            double rawLeftSpeed = rollingSpeedMetersPerSecond - halfOffset;
            double rawRightSpeed = rollingSpeedMetersPerSecond + halfOffset;
            if (!NumericGuard.IsFinite(rawLeftSpeed) || !NumericGuard.IsFinite(rawRightSpeed))
            {
                throw new ArithmeticException("差速驱动轮速度计算溢出。");
            }

            double scale = 1.0D;
            double absoluteRollingSpeed = Math.Abs(rollingSpeedMetersPerSecond);
            if (absoluteRollingSpeed > wheel.MaximumSpeedMetersPerSecond)
            {
                scale = wheel.MaximumSpeedMetersPerSecond / absoluteRollingSpeed;
            }

            // Both wheels get one factor, so their ratio, and with it the turn, is kept, and the
            // smaller of the two limit factors wins. In the example, a 1.0 m/s wheel limit gives a
            // scale of 1/1.2 ≈ 0.833, so the wheels run at about 0.667 and 1.0.
            double maxAbsWheelSpeed = Math.Max(Math.Abs(rawLeftSpeed), Math.Abs(rawRightSpeed));
            if (maxAbsWheelSpeed > wheel.MaximumWheelSpeedMetersPerSecond)
            {
                scale = Math.Min(scale, wheel.MaximumWheelSpeedMetersPerSecond / maxAbsWheelSpeed);
            }

            return (rawLeftSpeed * scale, rawRightSpeed * scale, scale);
        }
    }
}
