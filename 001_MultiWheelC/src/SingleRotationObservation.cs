/*
 * Immutable record of one sample from a single in-place rotation: phase, timing, start and actual
 * yaw, commanded angle, body velocity, stop flags, requested omega and setpoint output status.
 */
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;

namespace MultiWheelC
{
    internal sealed record SingleRotationObservation(
        string Phase,
        double ElapsedSeconds,
        double DeltaTimeSeconds,
        double StartYawRadians,
        double ActualYawRadians,
        double TargetAngleRadians,
        double RotatedAngleRadians,
        Twist2D ActualBodyVelocity,
        bool BodyStopped,
        bool? WheelsStopped,
        bool Prepared,
        double RequestedOmega,
        MultiSteerSetpointStatus OutputStatus)
    {
        /// <summary>
        /// Worked example: a target of 1.57 and a rotation of 1.2 leave 0.37; the value goes
        /// negative after an overshoot.
        /// </summary>
        public double RemainingAngleRadians => TargetAngleRadians - RotatedAngleRadians;

        /// <summary>
        /// The sum is not wrapped, so a start of 3.0 plus 0.5 gives 3.5, which is beyond π.
        /// </summary>
        public double TargetYawRadians => StartYawRadians + TargetAngleRadians;

        /// <summary>
        /// Any unlisted phase, including null, falls to the default label.
        /// </summary>
        public static string DescribePhase(string phase) => phase switch
        {
            "waiting-for-rest" => "等待停稳",
            "preparing-wheels" => "等待摆轮",
            "rotating" => "正在旋转",
            "settling" => "等待最终停稳",
            _ => "等待首次旋转周期"
        };
    }
}
