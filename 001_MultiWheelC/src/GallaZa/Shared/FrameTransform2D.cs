/*
 * Maps points, free vectors, poses and twists between 2D frames using the sourcePoseInTarget
 * convention: rotate by the pose's yaw, then add its position. TransformPoint underlies Compose
 * and TransformPose. TransformVector drops the translation and backs TransformTwistAtSamePoint.
 * Inverse and InverseTransformPoint undo the forward maps.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>
    /// 二维坐标变换。约定：源坐标系的位姿“sourcePoseInTarget”
    /// 表示源坐标系原点和姿态在目标坐标系中的表示。
    /// </summary>
    public static class FrameTransform2D
    {
        public static Point2D TransformPoint(Pose2D sourcePoseInTarget, Point2D pointInSource)
        {
            double cos = Math.Cos(sourcePoseInTarget.YawRadians);
            double sin = Math.Sin(sourcePoseInTarget.YawRadians);
            // Example: pose (1, 0, π/2) sends source point (1, 0) to target (1, 1).
            return new Point2D(
                sourcePoseInTarget.XMeters + cos * pointInSource.XMeters - sin * pointInSource.YMeters,
                sourcePoseInTarget.YMeters + sin * pointInSource.XMeters + cos * pointInSource.YMeters);
        }

        public static Point2D InverseTransformPoint(Pose2D sourcePoseInTarget, Point2D pointInTarget)
        {
            double dx = pointInTarget.XMeters - sourcePoseInTarget.XMeters;
            double dy = pointInTarget.YMeters - sourcePoseInTarget.YMeters;
            double cos = Math.Cos(sourcePoseInTarget.YawRadians);
            double sin = Math.Sin(sourcePoseInTarget.YawRadians);
            // Subtracts the position, then rotates by -yaw with the transposed matrix; target (1,
            // 1) under the same pose returns (1, 0).
            return new Point2D(
                cos * dx + sin * dy,
                -sin * dx + cos * dy);
        }

        public static Point2D TransformVector(Pose2D sourcePoseInTarget, Point2D vectorInSource)
        {
            double cos = Math.Cos(sourcePoseInTarget.YawRadians);
            double sin = Math.Sin(sourcePoseInTarget.YawRadians);
            // Rotation only: used for directions and velocities, which do not shift with the
            // frame's origin.
            return new Point2D(
                cos * vectorInSource.XMeters - sin * vectorInSource.YMeters,
                sin * vectorInSource.XMeters + cos * vectorInSource.YMeters);
        }

        /// <summary>组合parent_T_child = parent_T_middle × middle_T_child。</summary>
        public static Pose2D Compose(Pose2D parentFromMiddle, Pose2D middleFromChild)
        {
            Point2D childOriginInParent = TransformPoint(parentFromMiddle, middleFromChild.Position);
            // Yaw is summed and folded into [-π, π); NormalizeRadians throws on a non-finite yaw,
            // while positions are not checked.
            return new Pose2D(
                childOriginInParent.XMeters,
                childOriginInParent.YMeters,
                AngleMath.NormalizeRadians(parentFromMiddle.YawRadians + middleFromChild.YawRadians));
        }

        /// <summary>若输入为parent_T_child，则输出child_T_parent。</summary>
        public static Pose2D Inverse(Pose2D childPoseInParent)
        {
            double cos = Math.Cos(childPoseInParent.YawRadians);
            double sin = Math.Sin(childPoseInParent.YawRadians);
            // Position is -Rᵀ·t: pose (1, 0, π/2) inverts to (0, 1, -π/2), and Compose of a pose
            // with its inverse gives the identity.
            return new Pose2D(
                -cos * childPoseInParent.XMeters - sin * childPoseInParent.YMeters,
                sin * childPoseInParent.XMeters - cos * childPoseInParent.YMeters,
                AngleMath.NormalizeRadians(-childPoseInParent.YawRadians));
        }

        public static Pose2D TransformPose(Pose2D sourcePoseInTarget, Pose2D poseInSource)
        {
            return Compose(sourcePoseInTarget, poseInSource);
        }

        /// <summary>
        /// 将同一刚体、同一参考点在源坐标系中的速度转换到目标坐标系。
        /// 若要转换一个新的参考点，应先转换刚体位姿，再用新点的几何位置重新构造twist。
        /// </summary>
        public static Twist2D TransformTwistAtSamePoint(Pose2D sourcePoseInTarget, Twist2D twistInSource)
        {
            Point2D linearVelocityInTarget = TransformVector(
                sourcePoseInTarget,
                new Point2D(twistInSource.VxMetersPerSecond, twistInSource.VyMetersPerSecond));
            // A planar rotation leaves omega unchanged; the pose is treated as a fixed rotation,
            // so no term for relative frame motion is added.
            return new Twist2D(
                linearVelocityInTarget.XMeters,
                linearVelocityInTarget.YMeters,
                twistInSource.OmegaRadiansPerSecond);
        }
    }
}
