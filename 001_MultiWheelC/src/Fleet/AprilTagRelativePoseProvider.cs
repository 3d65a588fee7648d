/*
 * Reads the current AprilTag perception through the supplied delegate, checks the target vehicle's
 * two-tag midpoint pose, and returns it as a Pose2D with its capture UTC. A pose is rejected on a
 * perception error, a missing pose, a non-UTC, future or over-age timestamp, non-finite values or
 * an unknown heading source. Every failed call goes through Fail, which records the reason and
 * whether the miss is temporary, so callers should read IsTemporaryMiss and LastFailureReason
 * after a false return.
 */
using MultiWheelC.Perception.AprilTag;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

/// <summary>
/// 将 AprilTag 目标车体两轴中点位姿转换成统一控制层使用的相对位姿。
/// </summary>
public sealed class AprilTagRelativePoseProvider
{
    private readonly Func<AprilTagPerception?> _readPerception;
    private readonly TimeSpan _maximumFrameAge;

    /// <summary>
    /// True only after a failure that may clear by itself: perception not started, no qualifying
    /// pose yet, or a stale frame.
    /// </summary>
    public bool IsTemporaryMiss { get; private set; }
    public AprilTagHeadingSource? Source { get; private set; }
    public bool IsHeld => Source == AprilTagHeadingSource.SingleHeld;
    public string LastFailureReason { get; private set; } = string.Empty;

    public AprilTagRelativePoseProvider(
        Func<AprilTagPerception?> readPerception,
        TimeSpan maximumFrameAge)
    {
        _readPerception = readPerception ?? throw new ArgumentNullException(nameof(readPerception));
        // A zero or negative limit would make every frame count as expired, so it is refused here.
        if (maximumFrameAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(maximumFrameAge));

        _maximumFrameAge = maximumFrameAge;
    }

    public bool TryGetPose(out Pose2D twoLegPoseInObserver, out DateTime capturedAtUtc)
    {
        twoLegPoseInObserver = default;
        capturedAtUtc = default;
        // These are reset before any check, so a failure never leaves a previous success's Source
        // or miss flag visible.
        Source = null;
        IsTemporaryMiss = false;

        try
        {
            var perception = _readPerception();
            if (perception == null)
                return Fail("相机感知尚未启动。", temporaryMiss: true);

            string error = perception.LastError;
            if (!string.IsNullOrEmpty(error))
                return Fail("相机感知故障：" + error);

            if (!perception.TryGetTargetVehiclePose(out AprilTagRelativePose m1Pose))
                return Fail("相机尚无通过质量和时效检查的两码中点位姿。", temporaryMiss: true);

            DateTime capturedAt = m1Pose.CapturedAtUtc;
            if (capturedAt.Kind != DateTimeKind.Utc)
                return Fail("检测位姿缺少有效的采集UTC。");

            TimeSpan age = DateTime.UtcNow - capturedAt;
            if (age < TimeSpan.Zero)
                return Fail("检测位姿的采集时间晚于当前UTC。");

            // Example: with a 200 ms limit, a pose captured 250 ms ago fails here as a temporary
            // miss, while a negative age above is a hard failure.
            if (age > _maximumFrameAge)
                return Fail("检测位姿的采集时间已过期。", temporaryMiss: true);

            if (!float.IsFinite(m1Pose.CenterMeters.X) ||
                !float.IsFinite(m1Pose.CenterMeters.Y) ||
                !double.IsFinite(m1Pose.YawRadians))
            {
                return Fail("检测位姿包含无效数值。");
            }

            if (m1Pose.Source is not AprilTagHeadingSource.DualRgbd and not AprilTagHeadingSource.DualRgbFallback and not AprilTagHeadingSource.SingleHeld)
                return Fail("检测位姿来源无法识别。");

            twoLegPoseInObserver = new Pose2D(
                m1Pose.CenterMeters.X,
                m1Pose.CenterMeters.Y,
                m1Pose.YawRadians);
            capturedAtUtc = capturedAt;
            Source = m1Pose.Source;
            // This is the only place the reason is cleared, so it keeps the last failure text
            // until a call succeeds.
            LastFailureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from the delegate or the perception calls become a non-temporary failure
            // instead of propagating.
            return Fail("AprilTag相对位姿读取失败：" + ex.Message);
        }
    }

    private bool Fail(string reason, bool temporaryMiss = false)
    {
        LastFailureReason = reason;
        IsTemporaryMiss = temporaryMiss;
        return false;
    }
}
