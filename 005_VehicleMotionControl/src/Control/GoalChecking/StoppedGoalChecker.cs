/*
 * Decides whether a pose counts as arrived and stopped at a goal, and keeps no state between
 * calls. IsPositionReached compares the planar Euclidean distance to the goal with the position
 * tolerance. IsGoalReached first requires a valid velocity estimate and that position check. It
 * then compares the absolute yaw difference and the body-frame speeds with their thresholds. All
 * four limits are checked once in the constructor and are read-only afterward, and every
 * comparison is inclusive.
 */
using System;
using VehicleMotionControl.Control.Core;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Control.GoalChecking
{
    /// <summary>
    /// 由受控轨迹参考位姿到目标位姿的平面距离、航向偏差及机器人坐标系速度判定到达；路径长度剩余和控制命令均不参与判定。
    /// </summary>
    public sealed class StoppedGoalChecker : IGoalChecker
    {
        /// <summary>
        /// 创建目标到达判定。
        /// </summary>
        /// <param name="positionToleranceMeters">位置容差，单位为米，必须有限且非负。</param>
        /// <param name="yawToleranceRadians">航向容差，单位为弧度，必须有限且非负。</param>
        /// <param name="stoppedLinearSpeedMetersPerSecond">停止检测线速度阈值，单位为米每秒，必须有限且非负。</param>
        /// <param name="stoppedAngularSpeedRadiansPerSecond">停止检测角速度阈值，单位为弧度每秒，必须有限且非负。</param>
        /// <exception cref="System.ArgumentException">任一配置不合法。</exception>
        public StoppedGoalChecker(double positionToleranceMeters, double yawToleranceRadians, double stoppedLinearSpeedMetersPerSecond, double stoppedAngularSpeedRadiansPerSecond)
        {
            // Negative, NaN or infinite limits throw ArgumentException here. Zero is accepted and
            // then demands an exact match or a complete stop.
            NumericGuard.EnsureFiniteNonNegative(positionToleranceMeters, nameof(positionToleranceMeters));
            NumericGuard.EnsureFiniteNonNegative(yawToleranceRadians, nameof(yawToleranceRadians));
            NumericGuard.EnsureFiniteNonNegative(stoppedLinearSpeedMetersPerSecond, nameof(stoppedLinearSpeedMetersPerSecond));
            NumericGuard.EnsureFiniteNonNegative(stoppedAngularSpeedRadiansPerSecond, nameof(stoppedAngularSpeedRadiansPerSecond));
            PositionToleranceMeters = positionToleranceMeters;
            YawToleranceRadians = yawToleranceRadians;
            StoppedLinearSpeedMetersPerSecond = stoppedLinearSpeedMetersPerSecond;
            StoppedAngularSpeedRadiansPerSecond = stoppedAngularSpeedRadiansPerSecond;
        }

        /// <summary>到达目标的位置容差，单位为米。</summary>
        public double PositionToleranceMeters { get; }

        /// <summary>到达目标的航向容差，单位为弧度。</summary>
        public double YawToleranceRadians { get; }

        /// <summary>判定停止所允许的最大合成线速度，单位为米每秒。</summary>
        public double StoppedLinearSpeedMetersPerSecond { get; }

        /// <summary>判定停止所允许的最大偏航角速度，单位为弧度每秒。</summary>
        public double StoppedAngularSpeedRadiansPerSecond { get; }

        /// <summary>
        /// 判定受控轨迹参考位姿是否位于目标位置容差内。
        /// </summary>
        /// <param name="controlledReferencePoseInWorld">世界坐标系中的受控轨迹参考位姿。</param>
        /// <param name="goalPoseInWorld">世界坐标系中的目标位姿。</param>
        /// <returns>平面距离不超过位置容差时为true。</returns>
        public bool IsPositionReached(Pose2D controlledReferencePoseInWorld, Pose2D goalPoseInWorld)
        {
            double dx = goalPoseInWorld.XMeters - controlledReferencePoseInWorld.XMeters;
            double dy = goalPoseInWorld.YMeters - controlledReferencePoseInWorld.YMeters;
            // The test is inclusive. For example, dx = 0.012 and dy = 0.016 give a distance of
            // 0.02, which passes a 0.02 tolerance.
            return Math.Sqrt(dx * dx + dy * dy) <= PositionToleranceMeters;
        }

        /// <summary>
        /// 判定受控轨迹参考位姿是否已到达目标位姿并停止。
        /// </summary>
        /// <param name="controlledReferencePoseInWorld">世界坐标系中的受控轨迹参考位姿。</param>
        /// <param name="goalPoseInWorld">世界坐标系中的目标位姿。</param>
        /// <param name="actualTwistInBodyFrame">机器人坐标系中的当前真实速度估计。</param>
        /// <param name="hasValidVelocityEstimate">速度估计可用时为true。</param>
        /// <returns>速度估计可用，位置位于目标位置容差内，航向偏差位于航向容差内，且线速度和偏航角速度均位于停止阈值内时为true。</returns>
        public bool IsGoalReached(Pose2D controlledReferencePoseInWorld, Pose2D goalPoseInWorld, Twist2D actualTwistInBodyFrame, bool hasValidVelocityEstimate)
        {
            // An unusable velocity estimate fails the check even when the pose matches, because
            // stopping cannot be confirmed. Position is tested first, and the yaw and speed tests
            // are skipped when it fails.
            if (!hasValidVelocityEstimate || !IsPositionReached(controlledReferencePoseInWorld, goalPoseInWorld))
            {
                return false;
            }

            // Only the magnitude of the yaw error is compared below, so the tolerance applies
            // equally on both sides of the goal heading.
            double yawError = AngleMath.ShortestDifferenceRadians(goalPoseInWorld.YawRadians, controlledReferencePoseInWorld.YawRadians);
            double vx = actualTwistInBodyFrame.VxMetersPerSecond;
            double vy = actualTwistInBodyFrame.VyMetersPerSecond;
            // Vx and Vy are combined into one speed, so sideways drift counts as motion. For
            // example, 0.006 and 0.008 m/s give 0.01, which is just within a 0.01 threshold.
            double linearSpeed = Math.Sqrt(vx * vx + vy * vy);
            return Math.Abs(yawError) <= YawToleranceRadians
                && linearSpeed <= StoppedLinearSpeedMetersPerSecond
                && Math.Abs(actualTwistInBodyFrame.OmegaRadiansPerSecond) <= StoppedAngularSpeedRadiansPerSecond;
        }

        /// <summary>重置目标判定。</summary>
        public void Reset() { }
    }
}
