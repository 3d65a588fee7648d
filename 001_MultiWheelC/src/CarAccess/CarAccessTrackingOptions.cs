/*
 * Builds the pose-tracking parameter set used for free line tracking when driving under or out
 * from under a car, from a single goal-reach plane tolerance in millimetres. The tolerance is
 * checked, converted to metres and used for the position tolerance, the position hysteresis and
 * the terminal approach distance. Every other gain, window, speed and acceleration limit is fixed.
 * For example, 10 mm gives a tolerance of 0.01 m, a hysteresis of 0.004 m and a terminal approach
 * distance of 0.2 m.
 */
using System;
using VehicleMotionControl.Control.Omnidirectional;

namespace MultiWheelC.CarAccess
{
    /// <summary>
    ///钻入/钻离「自由跟线」共用的命令位姿跟线参数。
    /// </summary>
    internal static class CarAccessTrackingOptions
    {
        /// <summary>
        /// Speed thresholds below which the robot counts as stopped. They are public constants so
        /// callers can compare against the same values the controller uses.
        /// </summary>
        public const double StoppedLinearSpeedMetersPerSecond = 0.01;
        public const double StoppedAngularSpeedRadiansPerSecond = 0.01;

        public static PoseTrackingOptions Create(float goalReachPositionMm)
        {
            // The tolerance must be positive and finite; NaN, infinity, zero and negative values
            // are rejected before any conversion.
            if (!float.IsFinite(goalReachPositionMm) || goalReachPositionMm <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(goalReachPositionMm),
                    "钻离车到位平面容差须为正有限值(mm)。");
            }

            // goalReachPositionMm 为到位平面容差(毫米)，换算为米后作为到位平面容差(PositionToleranceMeters)。
            double p = goalReachPositionMm / 1000d;
            // The hysteresis is 40% of the tolerance, capped at 2 cm. For example, 200 mm gives p
            // = 0.2 and a hysteresis of min(0.02, 0.08) = 0.02.
            double hysteresis = Math.Min(0.02, p * 0.4);
            if (hysteresis >= p) hysteresis = p * 0.2;

            // A new options object is built on every call, so callers never share one instance.
            return new PoseTrackingOptions
            {
                PositionGainPerSecond = 0.5,
                HeadingGainPerSecond = 1.0,
                PositionToleranceMeters = p,
                PositionHysteresisMeters = hysteresis,
                YawToleranceRadians = Math.PI * 3.0 / 180.0,
                YawHysteresisRadians = Math.PI / 180.0,
                StoppedLinearSpeedMetersPerSecond = StoppedLinearSpeedMetersPerSecond,
                StoppedAngularSpeedRadiansPerSecond = StoppedAngularSpeedRadiansPerSecond,
                MaximumBackwardSearchDistanceMeters = 0.10,
                MaximumForwardSearchDistanceMeters = 1.00,
                BackwardWindowMeters = 0.10,
                ForwardWindowMeters = 1.00,
                StartupRegionMeters = 0.020,
                StartupPreviewDistanceMeters = 0.050,
                IntermediateZeroSpeedPreviewDistanceMeters = 0.050,
                IntermediateZeroSpeedRecoveryThresholdMetersPerSecond = 0.010,
                StopEquivalentDelaySeconds = 0.0,
                TerminalBrakingPreviewMeters = 0.020,
                EnableTerminalCorrection = true,
                TerminalApproachDistanceMeters = Math.Max(0.2, p + 0.05),
                MaximumTerminalApproachSpeedMetersPerSecond = 0.05,
                MaximumLinearAccelerationMetersPerSecondSquared = 0.25,
                MaximumAngularAccelerationRadiansPerSecondSquared = 1.0,
            };
        }
    }
}
