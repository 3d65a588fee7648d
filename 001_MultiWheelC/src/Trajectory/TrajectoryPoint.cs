/*
 * Immutable reference sample of a trajectory: cumulative arc length, map pose, curvature and
 * reference speed. The constructor checks each value through NumericGuard and stores the pose with
 * its yaw passed through AngleMath.NormalizeRadians. Points built by callers and points built by
 * Trajectory2D's interpolation therefore hold yaw in the same form. Ordering and spacing between
 * points are enforced by Trajectory2D; a single point only checks its own values.
 */
using GallaZa.Shared;

namespace MultiWheelC.Trajectory
{
    /// <summary>
    /// 表示二维轨迹上的一个离散参考点。
    /// </summary>
    /// <remarks>
    /// 车体规划点的每个参考状态统一使用米、弧度和米每秒，不含可变状态。
    /// 曲率为平面轨迹相对于轨迹弧长的曲率，单位为每米；参考速度单位为米每秒。
    /// </remarks>
    public readonly struct TrajectoryPoint
    {
        /// <summary>
        /// 使用从起点到当前点累计的轨迹弧长、二维位姿、曲率和参考速度构造轨迹点。
        /// </summary>
        /// <param name="arcLengthMeters">
        /// 从轨迹起点到该点的累计弧长，单位为米。
        /// </param>
        /// <param name="poseInWorld">
        /// 车体规划点在二维地图上的坐标和横摆角。
        /// </param>
        /// <param name="curvaturePerMeter">
        /// 该点的局部曲率，单位为每米。
        /// </param>
        /// <param name="referenceSpeedMetersPerSecond">
        /// 该点的参考速度，单位为米每秒。
        /// </param>
        /// <remarks>
        /// <c>NumericGuard.EnsureFiniteNonNegative</c>限制累计弧长为有限非负值，
        /// <c>NumericGuard.EnsureFinite</c>检查位姿、曲率和参考速度为有限值，
        /// <c>AngleMath.NormalizeRadians</c>返回规范化横摆角后写入<see cref="PoseInWorld"/>。
        /// </remarks>
        public TrajectoryPoint(
            double arcLengthMeters,
            Pose2D poseInWorld,
            double curvaturePerMeter,
            double referenceSpeedMetersPerSecond)
        {
            // All checks run before any property is assigned, so the constructor either throws or
            // stores a complete set of values.
            NumericGuard.EnsureFiniteNonNegative(arcLengthMeters, nameof(arcLengthMeters));
            NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
            NumericGuard.EnsureFinite(curvaturePerMeter, nameof(curvaturePerMeter));
            NumericGuard.EnsureFinite(referenceSpeedMetersPerSecond, nameof(referenceSpeedMetersPerSecond));
            ArcLengthMeters = arcLengthMeters;
            // The pose is rebuilt rather than stored as given so that only the yaw is replaced by
            // its normalized value; X and Y are kept exactly.
            PoseInWorld = new Pose2D(
                poseInWorld.XMeters,
                poseInWorld.YMeters,
                AngleMath.NormalizeRadians(poseInWorld.YawRadians));
            CurvaturePerMeter = curvaturePerMeter;
            ReferenceSpeedMetersPerSecond = referenceSpeedMetersPerSecond;
        }

        /// <summary>
        /// 获取从轨迹起点到该点累计的弧长，单位为米。
        /// </summary>
        public double ArcLengthMeters { get; }

        /// <summary>
        /// 获取车体规划点在二维地图上的坐标和横摆角。
        /// </summary>
        public Pose2D PoseInWorld { get; }

        /// <summary>
        /// 获取该点的局部曲率，单位为每米。
        /// </summary>
        public double CurvaturePerMeter { get; }

        /// <summary>
        /// 获取该点的参考速度，单位为米每秒。
        /// </summary>
        public double ReferenceSpeedMetersPerSecond { get; }
    }
}
