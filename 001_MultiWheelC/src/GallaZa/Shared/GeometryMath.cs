/*
 * Defines the planar value types shared by the other helpers, in meters and radians. Also defines
 * NumericGuard, the finiteness and sign checks that throw ArgumentOutOfRangeException. None of the
 * struct constructors validate; FleetLayout and MultiWheelChassisAdapter run NumericGuard on these
 * values before use.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>桌面平面上的点，单位为米。</summary>
    public readonly struct Point2D
    {
        public Point2D(double xMeters, double yMeters)
        {
            XMeters = xMeters;
            YMeters = yMeters;
        }

        /// <summary>
        /// Point2D also serves as a free vector: FrameTransform2D.TransformVector passes velocities
        /// through XMeters and YMeters.
        /// </summary>
        public double XMeters { get; }
        public double YMeters { get; }
        public static Point2D Zero => new Point2D(0.0, 0.0);
    }

    /// <summary>桌面平面上的刚体位姿。偏航角使用弧度，沿逆时针方向为正。</summary>
    public readonly struct Pose2D
    {
        public Pose2D(double xMeters, double yMeters, double yawRadians)
        {
            XMeters = xMeters;
            YMeters = yMeters;
            // Yaw is stored as given and not normalized; FrameTransform2D.Compose and Inverse
            // normalize the yaw they output.
            YawRadians = yawRadians;
        }

        public double XMeters { get; }
        public double YMeters { get; }
        public double YawRadians { get; }
        public Point2D Position => new Point2D(XMeters, YMeters);
        public static Pose2D Identity => new Pose2D(0.0, 0.0, 0.0);
    }

    /// <summary>
    /// 平面刚体速度。(Vx, Vy)是同一个刚体上某个参考点的速度，
    /// omega是刚体绕该参考点的角速度。仅靠(Vx, Vy, omega)不能确定
    /// 刚体上其他点的速度；任务层必须持有并传递参考点。
    /// </summary>
    public readonly struct Twist2D
    {
        public Twist2D(double vxMetersPerSecond, double vyMetersPerSecond, double omegaRadiansPerSecond)
        {
            VxMetersPerSecond = vxMetersPerSecond;
            VyMetersPerSecond = vyMetersPerSecond;
            OmegaRadiansPerSecond = omegaRadiansPerSecond;
        }

        public double VxMetersPerSecond { get; }
        public double VyMetersPerSecond { get; }
        public double OmegaRadiansPerSecond { get; }
        public static Twist2D Zero => new Twist2D(0.0, 0.0, 0.0);
    }

    public static class NumericGuard
    {
        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static void EnsureFinite(double value, string parameterName)
        {
            if (!IsFinite(value))
                throw new ArgumentOutOfRangeException(parameterName, "参数必须是有限值。");
        }

        public static void EnsureFiniteNonNegative(double value, string parameterName)
        {
            EnsureFinite(value, parameterName);
            // -0.0 < 0.0 is false, so negative zero passes as non-negative.
            if (value < 0.0)
                throw new ArgumentOutOfRangeException(parameterName, "参数必须是非负有限值。");
        }

        public static void EnsureFinitePositive(double value, string parameterName)
        {
            EnsureFinite(value, parameterName);
            // Zero is rejected here, unlike in EnsureFiniteNonNegative; -0.0 is rejected too
            // because it compares equal to zero.
            if (value <= 0.0)
                throw new ArgumentOutOfRangeException(parameterName, "参数必须是正有限值。");
        }

        public static void EnsureFinite(Pose2D pose, string parameterName)
        {
            // All three components are checked against one parameter name, so the message does not
            // say which component failed.
            if (!IsFinite(pose.XMeters) || !IsFinite(pose.YMeters) || !IsFinite(pose.YawRadians))
                throw new ArgumentOutOfRangeException(parameterName, "二维位姿必须由有限值组成。");
        }

        public static void EnsureFinite(Twist2D twist, string parameterName)
        {
            if (!IsFinite(twist.VxMetersPerSecond) ||
                !IsFinite(twist.VyMetersPerSecond) ||
                !IsFinite(twist.OmegaRadiansPerSecond))
            {
                throw new ArgumentOutOfRangeException(parameterName, "二维刚体速度必须由有限值组成。");
            }
        }
    }
}
