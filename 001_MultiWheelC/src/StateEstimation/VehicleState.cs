/*
 * Immutable snapshot of one vehicle sample: a timestamp, a world pose, and the same velocity
 * expressed in world and body frames. The constructor checks its inputs through NumericGuard,
 * normalizes yaw, and replaces the twist with zero whenever the velocity flag is false. It derives
 * the body twist by applying the inverse of the pose to the world twist, so a nonzero twist is
 * never stored with the flag false.
 */
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation;

/// <summary>
/// 车辆状态快照。
/// 该结构统一描述车辆在当前控制周期内的定位态与速度态，
/// 为后续纯跟踪、滤波和日志记录提供稳定输入。
/// </summary>
public readonly struct VehicleState
{
    /// <summary>
    /// 使用世界系位姿与世界系速度构造车辆状态。
    /// 速度属性会同时派生出世界系速度和车体系速度，
    /// 以便控制算法直接复用不同坐标系下的物理量。
    /// </summary>
    public VehicleState(
        double sampleTimestampSeconds,
        Pose2D poseInWorld,
        Twist2D twistInWorld,
        bool hasValidVelocityEstimate)
    {
        NumericGuard.EnsureFiniteNonNegative(sampleTimestampSeconds, nameof(sampleTimestampSeconds));
        NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
        NumericGuard.EnsureFinite(twistInWorld, nameof(twistInWorld));

        SampleTimestampSeconds = sampleTimestampSeconds;
        PoseInWorld = new Pose2D(
            poseInWorld.XMeters,
            poseInWorld.YMeters,
            AngleMath.NormalizeRadians(poseInWorld.YawRadians));
        HasValidVelocityEstimate = hasValidVelocityEstimate;
        TwistInWorld = hasValidVelocityEstimate
            ? twistInWorld
            : Twist2D.Zero;

        // The body twist is built from the stored world twist after zeroing, so with an invalid
        // velocity both frames hold zero.
        Pose2D worldToBodyPose = FrameTransform2D.Inverse(PoseInWorld);
        TwistInBody = FrameTransform2D.TransformTwistAtSamePoint(worldToBodyPose, TwistInWorld);
    }

    /// <summary>
    /// 当前车辆状态样本的单调时间戳，单位为秒。
    /// </summary>
    public double SampleTimestampSeconds { get; }

    /// <summary>
    /// 车辆位姿，位于世界坐标系 W 下。
    /// </summary>
    public Pose2D PoseInWorld { get; }

    /// <summary>
    /// 车辆速度旋量，表达于世界坐标系 W 下。
    /// </summary>
    public Twist2D TwistInWorld { get; }

    /// <summary>
    /// 车辆速度旋量，表达于车体坐标系 B 下。
    /// </summary>
    public Twist2D TwistInBody { get; }

    /// <summary>
    /// 指示当前项目状态源是否已经建立有效的速度基准。
    /// </summary>
    public bool HasValidVelocityEstimate { get; }
}
