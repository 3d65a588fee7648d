using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Geometry
{
    /// <summary>
    /// 基于平面刚体变换表达的坐标变换工具。
    /// 所有 Pose2D 表示：source 原点在 target 坐标系中的坐标，以及 source 相对 target 的 yaw。
    /// </summary>
    public static class FrameTransform2D
    {
        /// <summary>
        /// 将 source 坐标系中的点变换到 target 坐标系。
        /// </summary>
        /// <param name="sourcePoseInTarget">source 相对 target 的位姿。</param>
        /// <param name="pointInSource">source 坐标系中的点坐标。</param>
        /// <returns>target 坐标系中的点坐标（单位：米）。</returns>
        public static Point2D TransformPoint(Pose2D sourcePoseInTarget, Point2D pointInSource)
        {
            double xInTarget;
            double yInTarget;

            // The qualified name is required. Inside this class an unqualified FrameTransform2D
            // resolves to this public class itself, not to the internal helper.
            Internal.Mathematics.FrameTransform2D.TransformPoint(
                sourcePoseInTarget.XMeters,
                sourcePoseInTarget.YMeters,
                sourcePoseInTarget.YawRadians,
                pointInSource.XMeters,
                pointInSource.YMeters,
                out xInTarget,
                out yInTarget);

            // All finiteness checks happen in the internal call, so a non-finite pose or point
            // throws before a Point2D is built.
            return new Point2D(xInTarget, yInTarget);
        }

        /// <summary>
        /// 将 target 坐标系中的点变换到 source 坐标系。
        /// </summary>
        /// <param name="sourcePoseInTarget">source 相对 target 的位姿。</param>
        /// <param name="pointInTarget">target 坐标系中的点坐标。</param>
        /// <returns>source 坐标系中的点坐标（单位：米）。</returns>
        public static Point2D InverseTransformPoint(Pose2D sourcePoseInTarget, Point2D pointInTarget)
        {
            double xInSource;
            double yInSource;

            Internal.Mathematics.FrameTransform2D.InverseTransformPoint(
                sourcePoseInTarget.XMeters,
                sourcePoseInTarget.YMeters,
                sourcePoseInTarget.YawRadians,
                pointInTarget.XMeters,
                pointInTarget.YMeters,
                out xInSource,
                out yInSource);

            return new Point2D(xInSource, yInSource);
        }

        /// <summary>
        /// 将 source 坐标系中的方向向量变换到 target 坐标系。
        /// 方向向量不包含坐标系原点平移。
        /// </summary>
        /// <param name="sourceYawRadiansInTarget">source 坐标系相对 target 坐标系的 yaw（单位：弧度）。</param>
        /// <param name="vectorInSource">source 坐标系中的方向向量。</param>
        /// <returns>target 坐标系中的方向向量。</returns>
        public static Point2D TransformVector(double sourceYawRadiansInTarget, Point2D vectorInSource)
        {
            double xInTarget;
            double yInTarget;

            // Point2D is reused as a vector here. XMeters and YMeters carry the components in
            // whatever unit the caller uses.
            Internal.Mathematics.FrameTransform2D.TransformVector(
                sourceYawRadiansInTarget,
                vectorInSource.XMeters,
                vectorInSource.YMeters,
                out xInTarget,
                out yInTarget);

            return new Point2D(xInTarget, yInTarget);
        }

        /// <summary>
        /// 将 child 相对 middle 的位姿变换为 child 相对 parent 的位姿。
        /// 等价于：a_T_c = a_T_b ∘ b_T_c。
        /// </summary>
        public static Pose2D ComposePose(Pose2D middlePoseInParent, Pose2D childPoseInMiddle)
        {
            double childXInParent;
            double childYInParent;
            double childYawInParent;

            // Argument order matters because composition is not commutative. The middle pose in
            // the parent comes first, then the child pose in the middle.
            Internal.Mathematics.FrameTransform2D.ComposePose(
                middlePoseInParent.XMeters,
                middlePoseInParent.YMeters,
                middlePoseInParent.YawRadians,
                childPoseInMiddle.XMeters,
                childPoseInMiddle.YMeters,
                childPoseInMiddle.YawRadians,
                out childXInParent,
                out childYInParent,
                out childYawInParent);

            return new Pose2D(childXInParent, childYInParent, childYawInParent);
        }

        /// <summary>
        /// 计算 sourcePoseInTarget 的逆：target 相对 source 的位姿。
        /// </summary>
        public static Pose2D InversePose(Pose2D sourcePoseInTarget)
        {
            double xInSource;
            double yInSource;
            double yawInSource;

            // Composing the result with the original pose yields the identity pose, up to rounding
            // and yaw normalization.
            Internal.Mathematics.FrameTransform2D.InversePose(
                sourcePoseInTarget.XMeters,
                sourcePoseInTarget.YMeters,
                sourcePoseInTarget.YawRadians,
                out xInSource,
                out yInSource,
                out yawInSource);

            return new Pose2D(xInSource, yInSource, yawInSource);
        }

        /// <summary>
        /// 将同一参考点上的刚体速度变换到另一个坐标系。
        /// 线速度按 yaw 旋转，角速度保持不变。
        /// </summary>
        public static Twist2D TransformTwistAtSamePoint(
            double sourceYawRadiansInTarget,
            Twist2D twistInSource)
        {
            double vxInTarget;
            double vyInTarget;
            double omegaInTarget;

            // No ω × r term is added. The twist must already describe the same physical point in
            // both frames, otherwise the linear part is wrong.
            Internal.Mathematics.FrameTransform2D.TransformTwistAtSamePoint(
                sourceYawRadiansInTarget,
                twistInSource.VxMetersPerSecond,
                twistInSource.VyMetersPerSecond,
                twistInSource.OmegaRadiansPerSecond,
                out vxInTarget,
                out vyInTarget,
                out omegaInTarget);

            return new Twist2D(vxInTarget, vyInTarget, omegaInTarget);
        }
    }
}
