/*
 * Turns a world-frame reference pose and reference twist into a vehicle-frame velocity command for
 * an omnidirectional base. Compute forms position and heading errors against the measured pose and
 * adds proportional corrections to the reference velocities in the world frame. It then rotates
 * only the linear part into the vehicle frame using the measured yaw. No state is kept beyond the
 * two gains fixed at construction, so calls are independent of each other.
 */
using System;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Control.Omnidirectional
{
    /// <summary>
    /// 全向底盘的无模型前馈加位姿误差反馈控制器。
    /// 输入位姿和参考位姿必须属于同一世界坐标系。
    /// 误差反馈先在世界系中计算期望车体速度，再映射到车体系输出。
    /// </summary>
    public sealed class PoseFeedbackController
    {
        /// <summary>
        /// 初始化位姿反馈控制器
        /// </summary>
        /// <param name="positionGainPerSecond">位置误差反馈增益，单位 1/s</param>
        /// <param name="headingGainPerSecond">航向误差反馈增益，单位 1/s</param>
        public PoseFeedbackController(
            double positionGainPerSecond,
            double headingGainPerSecond)
        {
            // Gains must be finite and non-negative; zero is allowed and makes that channel pure
            // feedforward from the reference twist.
            NumericGuard.EnsureFiniteNonNegative(
                positionGainPerSecond,
                nameof(positionGainPerSecond));
            NumericGuard.EnsureFiniteNonNegative(
                headingGainPerSecond,
                nameof(headingGainPerSecond));

            PositionGainPerSecond = positionGainPerSecond;
            HeadingGainPerSecond = headingGainPerSecond;
        }

        /// <summary>
        /// 位置误差反馈增益，单位：1/s。
        /// </summary>
        public double PositionGainPerSecond
        {
            get;
        }

        /// <summary>
        /// 航向误差反馈增益，单位：1/s。
        /// </summary>
        public double HeadingGainPerSecond
        {
            get;
        }

        /// <summary>
        /// 计算经过速度饱和之前的车体系速度。
        /// </summary>
        public Twist2D Compute(
            Pose2D actualPoseInWorld,
            Pose2D referencePoseInWorld,
            Twist2D referenceTwistInWorld)
        {
            double positionErrorX =
                referencePoseInWorld.XMeters - actualPoseInWorld.XMeters;
            double positionErrorY =
                referencePoseInWorld.YMeters - actualPoseInWorld.YMeters;
            double yawErrorRadians =
                AngleMath.ShortestDifferenceRadians(
                    referencePoseInWorld.YawRadians,
                    actualPoseInWorld.YawRadians);

            // Feedforward plus proportional correction: gain 2, reference x 1.0, actual x 0.5 and
            // reference vx 0.3 give 0.3 + 2 × 0.5 = 1.3 m/s along world X.
            double desiredVelocityXInWorld =
                referenceTwistInWorld.VxMetersPerSecond +
                PositionGainPerSecond * positionErrorX;
            double desiredVelocityYInWorld =
                referenceTwistInWorld.VyMetersPerSecond +
                PositionGainPerSecond * positionErrorY;
            // Angular rate needs no frame change, so it is returned exactly as computed here.
            double desiredOmegaRadiansPerSecond =
                referenceTwistInWorld.OmegaRadiansPerSecond +
                HeadingGainPerSecond * yawErrorRadians;

            // Large gains or errors can overflow to infinity; the check throws before such values
            // reach the rotation or the caller.
            if (!NumericGuard.IsFinite(desiredVelocityXInWorld) ||
                !NumericGuard.IsFinite(desiredVelocityYInWorld) ||
                !NumericGuard.IsFinite(desiredOmegaRadiansPerSecond))
            {
                throw new ArithmeticException("位姿反馈计算产生非有限速度。");
            }

            double desiredVelocityXInVehicle;
            double desiredVelocityYInVehicle;
            // Rotating by the negative measured yaw maps world axes onto vehicle axes: at yaw π/2
            // a world velocity (1, 0) becomes (0, −1).
            FrameTransform2D.TransformVector(
                -actualPoseInWorld.YawRadians,
                desiredVelocityXInWorld,
                desiredVelocityYInWorld,
                out desiredVelocityXInVehicle,
                out desiredVelocityYInVehicle);

            if (!NumericGuard.IsFinite(desiredVelocityXInVehicle) ||
                !NumericGuard.IsFinite(desiredVelocityYInVehicle))
            {
                throw new ArithmeticException("车体系速度转换产生非有限速度。");
            }

            return new Twist2D(
                desiredVelocityXInVehicle,
                desiredVelocityYInVehicle,
                desiredOmegaRadiansPerSecond);
        }
    }
}
