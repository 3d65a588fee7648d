/*
 * Holds the mutable tuning values that the BicycleTrackingController constructor reads once;
 * changing them afterwards does not affect an existing controller.
 */
namespace VehicleMotionControl.Control.Bicycle
{
    /// <summary>
    /// 自行车模型轨迹跟踪控制的可选参数。
    /// </summary>
    public sealed class BicycleTrackingOptions
    {
        /// <summary>
        /// Passed to the Stanley lateral controller along with the wheelbase and steering limit.
        /// </summary>
        public double CrossTrackGainPerSecond { get; set; } = 1.0;
        public double MinimumSpeedMetersPerSecond { get; set; } = 0.15;
        public bool UseActualSpeedForGain { get; set; } = true;
        /// <summary>
        /// The integral and derivative gains default to zero; these gains, the integral cap and the
        /// enable and disable errors are forwarded to the PID longitudinal controller.
        /// </summary>
        public double LongitudinalProportionalGain { get; set; } = 0.5;
        public double LongitudinalIntegralGainPerSecond { get; set; }
        public double LongitudinalDerivativeGainSeconds { get; set; }
        public double MaximumIntegralCorrectionMetersPerSecond { get; set; } = 0.2;
        public double FeedbackEnableErrorMetersPerSecond { get; set; } = 0.025;
        public double FeedbackDisableErrorMetersPerSecond { get; set; } = 0.015;
        /// <summary>
        /// Goal checker tolerances for position and yaw, plus the linear and angular speeds below
        /// which the vehicle counts as stopped.
        /// </summary>
        public double PositionToleranceMeters { get; set; } = 0.02;
        public double YawToleranceRadians { get; set; } = 0.02;
        public double StoppedLinearSpeedMetersPerSecond { get; set; } = 0.01;
        public double StoppedAngularSpeedRadiansPerSecond { get; set; } = 0.01;
        /// <summary>
        /// Search limits for the path handler, separate from BackwardWindowMeters and
        /// ForwardWindowMeters, which are passed on every Compute call.
        /// </summary>
        public double MaximumBackwardSearchDistanceMeters { get; set; } = 0.1;
        public double MaximumForwardSearchDistanceMeters { get; set; } = 1.0;
        /// <summary>
        /// The controller validates the values from here on: zero is allowed except for the two
        /// windows, the approach gain and the approach speed cap, which must be positive.
        /// </summary>
        public double StopDistanceMeters { get; set; } = 0.01;
        public double StartupRegionMeters { get; set; } = 0.02;
        public double StartupPreviewDistanceMeters { get; set; } = 0.05;
        public double IntermediateZeroSpeedPreviewDistanceMeters { get; set; } = 0.05;
        public double IntermediateZeroSpeedRecoveryThresholdMetersPerSecond
        { get; set; } = 0.01;
        public double BackwardWindowMeters { get; set; } = 0.1;
        public double ForwardWindowMeters { get; set; } = 1.0;
        public double SteeringPreviewSeconds { get; set; } = 0.2;
        public double MaximumSteeringPreviewMeters { get; set; } = 0.12;
        public double StopEquivalentDelaySeconds { get; set; } = 0.33;
        public double TerminalBrakingPreviewMeters { get; set; } = 0.02;
        public double TerminalApproachDistanceMeters { get; set; } = 0.05;
        public double TerminalApproachGainPerSecond { get; set; } = 0.8;
        public double MaximumTerminalApproachSpeedMetersPerSecond { get; set; } = 0.05;
    }
}
