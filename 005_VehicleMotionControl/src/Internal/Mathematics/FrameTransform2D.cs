/*
 * Performs planar rigid-body transforms on raw doubles and returns results through out parameters.
 * Inputs are checked for finiteness through NumericGuard before the arithmetic. ComposePose reuses
 * TransformPoint for the position, and TransformTwistAtSamePoint reuses TransformVector for the
 * linear velocity, relying on their checks for those inputs. Yaw results pass through
 * AngleMath.NormalizeRadians, and no method holds state.
 */
using System;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Internal.Mathematics
{
    /// <summary>
    /// 数值坐标变换。
    /// source 帧相对 target 帧的位姿由 source 原点坐标和 source 相对 target 的 yaw 表示。
    /// </summary>
    internal static class FrameTransform2D
    {
        /// <summary>
        /// 将 source 帧中的点变换到 target 帧。
        /// </summary>
        internal static void TransformPoint(
            double sourceXMetersInTarget,
            double sourceYMetersInTarget,
            double sourceYawRadiansInTarget,
            double pointXMetersInSource,
            double pointYMetersInSource,
            out double pointXMetersInTarget,
            out double pointYMetersInTarget)
        {
            // The first call validates the source pose and the second the point, each reporting
            // only the first parameter name of its group.
            NumericGuard.EnsureFinite(
                sourceXMetersInTarget,
                sourceYMetersInTarget,
                sourceYawRadiansInTarget,
                nameof(sourceXMetersInTarget));
            NumericGuard.EnsureFinite(
                pointXMetersInSource,
                pointYMetersInSource,
                nameof(pointXMetersInSource));

            // Rotates the point by the source yaw, then adds the source origin: origin (1, 2), yaw
            // π/2 and point (1, 0) give (1 + 0, 2 + 1) = (1, 3).
            double cosine = Math.Cos(sourceYawRadiansInTarget);
            double sine = Math.Sin(sourceYawRadiansInTarget);

            pointXMetersInTarget =
                sourceXMetersInTarget + cosine * pointXMetersInSource - sine * pointYMetersInSource;
            pointYMetersInTarget =
                sourceYMetersInTarget + sine * pointXMetersInSource + cosine * pointYMetersInSource;
        }

        /// <summary>
        /// 将 target 帧中的点变换到 source 帧。
        /// </summary>
        internal static void InverseTransformPoint(
            double sourceXMetersInTarget,
            double sourceYMetersInTarget,
            double sourceYawRadiansInTarget,
            double pointXMetersInTarget,
            double pointYMetersInTarget,
            out double pointXMetersInSource,
            out double pointYMetersInSource)
        {
            NumericGuard.EnsureFinite(
                sourceXMetersInTarget,
                sourceYMetersInTarget,
                sourceYawRadiansInTarget,
                nameof(sourceXMetersInTarget));
            NumericGuard.EnsureFinite(
                pointXMetersInTarget,
                pointYMetersInTarget,
                nameof(pointXMetersInTarget));

            // Undoes TransformPoint by subtracting the origin first and then rotating by the
            // transposed matrix; the point (1, 3) from that example returns to (1, 0).
            double translationX = pointXMetersInTarget - sourceXMetersInTarget;
            double translationY = pointYMetersInTarget - sourceYMetersInTarget;

            double cosine = Math.Cos(sourceYawRadiansInTarget);
            double sine = Math.Sin(sourceYawRadiansInTarget);

            pointXMetersInSource = cosine * translationX + sine * translationY;
            pointYMetersInSource = -sine * translationX + cosine * translationY;
        }

        /// <summary>
        /// 将 source 帧中的平面向量变换到 target 帧，不包含原点平移。
        /// </summary>
        internal static void TransformVector(
            double sourceYawRadiansInTarget,
            double vectorXInSource,
            double vectorYInSource,
            out double vectorXInTarget,
            out double vectorYInTarget)
        {
            NumericGuard.EnsureFinite(
                sourceYawRadiansInTarget,
                vectorXInSource,
                vectorYInSource,
                nameof(sourceYawRadiansInTarget));

            // Same rotation as TransformPoint without the translation; passing a negated yaw gives
            // the inverse rotation, as PoseFeedbackController does for world-to-vehicle
            // velocities.
            double cosine = Math.Cos(sourceYawRadiansInTarget);
            double sine = Math.Sin(sourceYawRadiansInTarget);

            vectorXInTarget = cosine * vectorXInSource - sine * vectorYInSource;
            vectorYInTarget = sine * vectorXInSource + cosine * vectorYInSource;
        }

        /// <summary>
        /// a_T_c = a_T_b ∘ b_T_c。
        /// </summary>
        internal static void ComposePose(
            double middleXMetersInParent,
            double middleYMetersInParent,
            double middleYawRadiansInParent,
            double childXMetersInMiddle,
            double childYMetersInMiddle,
            double childYawRadiansInMiddle,
            out double childXMetersInParent,
            out double childYMetersInParent,
            out double childYawRadiansInParent)
        {
            // The child origin is expressed in the parent frame, and the finiteness checks for the
            // middle pose and the child position happen inside TransformPoint.
            TransformPoint(
                middleXMetersInParent,
                middleYMetersInParent,
                middleYawRadiansInParent,
                childXMetersInMiddle,
                childYMetersInMiddle,
                out childXMetersInParent,
                out childYMetersInParent);

            // Planar rotations compose by adding yaws; a sum such as 3.0 + 1.0 = 4.0 rad is passed
            // through NormalizeRadians instead of being kept raw.
            childYawRadiansInParent = AngleMath.NormalizeRadians(
                middleYawRadiansInParent + childYawRadiansInMiddle);
        }

        /// <summary>
        /// 计算 child 在 parent 中的位姿的逆，即求 parent 在 child 中的位姿。
        /// </summary>
        internal static void InversePose(
            double childXMetersInParent,
            double childYMetersInParent,
            double childYawRadiansInParent,
            out double parentXMetersInChild,
            out double parentYMetersInChild,
            out double parentYawRadiansInChild)
        {
            NumericGuard.EnsureFinite(
                childXMetersInParent,
                childYMetersInParent,
                childYawRadiansInParent,
                nameof(childXMetersInParent));

            double cosine = Math.Cos(childYawRadiansInParent);
            double sine = Math.Sin(childYawRadiansInParent);

            // Negates the translation rotated back by the yaw: a child at (1, 0) with yaw π/2
            // yields the parent at (0, 1), with −π/2 passed to normalization.
            parentXMetersInChild = -cosine * childXMetersInParent - sine * childYMetersInParent;
            parentYMetersInChild = sine * childXMetersInParent - cosine * childYMetersInParent;
            parentYawRadiansInChild = AngleMath.NormalizeRadians(-childYawRadiansInParent);
        }

        /// <summary>
        /// 同一参考点上的速度只改变描述它的坐标系：线速度按向量旋转，角速度保持不变。
        /// </summary>
        internal static void TransformTwistAtSamePoint(
            double sourceYawRadiansInTarget,
            double vxMetersPerSecondInSource,
            double vyMetersPerSecondInSource,
            double omegaRadiansPerSecond,
            out double vxMetersPerSecondInTarget,
            out double vyMetersPerSecondInTarget,
            out double omegaRadiansPerSecondInTarget)
        {
            // Only omega is checked here because TransformVector validates the yaw and the linear
            // components.
            NumericGuard.EnsureFinite(omegaRadiansPerSecond, nameof(omegaRadiansPerSecond));

            TransformVector(
                sourceYawRadiansInTarget,
                vxMetersPerSecondInSource,
                vyMetersPerSecondInSource,
                out vxMetersPerSecondInTarget,
                out vyMetersPerSecondInTarget);

            // Turning the axes about the vertical leaves a planar angular rate unchanged, so omega
            // is copied as is.
            omegaRadiansPerSecondInTarget = omegaRadiansPerSecond;
        }
    }
}
