/*
 * Immutable trajectory sample whose constructor requires a finite, non-negative arc length and
 * finite curvature and speed. The pose is validated by Pose2D's own constructor.
 */
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;

namespace VehicleMotionControl.Trajectory;

/// <summary>
/// 参考轨迹中的一个带弧长、航向、曲率和速度信息的位姿点。
/// </summary>
public readonly struct TrajectoryPoint
{
    /// <summary>
    /// 创建一个轨迹点。
    /// </summary>
    /// <param name="arcLengthMeters">从轨迹起点开始沿折线累计的弧长。</param>
    /// <param name="poseInWorld">该轨迹点在世界坐标系中的二维位姿。</param>
    /// <param name="curvaturePerMeter">该轨迹点处的带符号曲率，正值表示逆时针弯曲。</param>
    /// <param name="referenceSpeedMetersPerSecond">该轨迹点处的参考速度。</param>
    public TrajectoryPoint(
        double arcLengthMeters,
        Pose2D poseInWorld,
        double curvaturePerMeter,
        double referenceSpeedMetersPerSecond)
    {
        // Only arc length has a lower bound. Curvature and reference speed may be negative as long
        // as they are finite.
        NumericGuard.EnsureFiniteNonNegative(
            arcLengthMeters,
            nameof(arcLengthMeters));
        NumericGuard.EnsureFinite(curvaturePerMeter, nameof(curvaturePerMeter));
        NumericGuard.EnsureFinite(
            referenceSpeedMetersPerSecond,
            nameof(referenceSpeedMetersPerSecond));

        ArcLengthMeters = arcLengthMeters;
        // Arc-length ordering across a sequence is not checked here; Trajectory2D and the
        // projector's reference validation enforce it.
        PoseInWorld = poseInWorld;
        CurvaturePerMeter = curvaturePerMeter;
        ReferenceSpeedMetersPerSecond = referenceSpeedMetersPerSecond;
    }

    // ArcLengthMeters 是此轨迹点从轨迹起点开始沿折线累计经过的路径长度。
    public double ArcLengthMeters { get; }

    // PoseInWorld 是此处参考位姿，YawRadians 是此处轨迹切线方向。
    public Pose2D PoseInWorld { get; }

    // CurvaturePerMeter 是此处的带符号轨迹曲率，正值表示逆时针。
    public double CurvaturePerMeter { get; }

    // ReferenceSpeedMetersPerSecond 是提供给控制器的参考速度量。
    public double ReferenceSpeedMetersPerSecond { get; }
}
