/*
 * Feeds the two-tag relative pose tracker synthetic frames. It checks the pair centre and yaw, the
 * RGB-only fallback and the spacing gate. It also checks that a single RGB tag reuses a recent
 * pair heading, while a lone depth tag, or one seen after the hold window, is refused with a
 * stated reason.
 */
using System.Numerics;
using MultiWheelC.Perception.AprilTag;

namespace Robotics.Tests.Perception;

public class AprilTagRelativePoseTrackerTests
{
    /// <summary>
    /// Captured once; every frame time and query time is an offset from T0, so only the differences
    /// matter.
    /// </summary>
    private static readonly DateTime T0 = DateTime.UtcNow;

    /// <summary>
    /// Tag ids 1 and 2, expected spacing 0.345 m with a 0.010 m tolerance, and two time windows;
    /// the tests show the 250 ms one limits how long a pair heading is held.
    /// </summary>
    private static AprilTagRelativePoseTracker Tracker() => new(1, 2, 0.345, 0.010,
        TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Tags sit at z = 0 with identity rotation, so only their x and y positions vary between
    /// cases.
    /// </summary>
    private static ApriltagFrameResult Frame(DateTime at, params (int Id, float X, float Y, AprilTagPoseSource Source)[] tags)
        => new(at, tags.Select(t => new AprilTagObservation(t.Id, new Vector3(t.X, t.Y, 0), Quaternion.Identity, t.Source)));

    [Fact]
    public void PairWithinSpacingGivesCentreAndYaw()
    {
        var tracker = Tracker();

        // The tags are 1.2 − 0.855 = 0.345 m apart, exactly the expected spacing, and their
        // midpoint is (1.0275, 0.1).
        Assert.True(tracker.TryGetPose(Frame(T0, (1, 1.2f, 0.1f, AprilTagPoseSource.Rgbd), (2, 0.855f, 0.1f, AprilTagPoseSource.Rgbd)), T0, out var pose));
        Assert.Equal(AprilTagHeadingSource.DualRgbd, pose.Source);
        Assert.Equal(1.0275, pose.CenterMeters.X, 3);
        Assert.Equal(0.1, pose.CenterMeters.Y, 3);
        Assert.Equal(Math.PI / 2, pose.YawRadians, 3);
        // Two RGB-only tags (no depth) are the fallback pair.
        Assert.True(tracker.TryGetPose(Frame(T0, (1, 1.2f, 0.1f, AprilTagPoseSource.Rgb), (2, 0.855f, 0.1f, AprilTagPoseSource.Rgb)), T0, out pose));
        Assert.Equal(AprilTagHeadingSource.DualRgbFallback, pose.Source);

        // 0.36 m apart is outside 0.345 ± 0.010.
        Assert.False(tracker.TryGetPose(Frame(T0, (1, 1.2f, 0f, AprilTagPoseSource.Rgbd), (2, 0.84f, 0f, AprilTagPoseSource.Rgbd)), T0, out _));
        // The failure reason is kept on the tracker, with this exact text, after a false return.
        Assert.Equal("Tag pair width outside configured range.", tracker.LastFailureReason);
    }

    [Fact]
    public void SingleRgbTagHoldsThePairHeadingBriefly()
    {
        var tracker = Tracker();
        Assert.True(tracker.TryGetPose(Frame(T0, (1, 1.2f, 0.1f, AprilTagPoseSource.Rgbd), (2, 0.855f, 0.1f, AprilTagPoseSource.Rgbd)), T0, out _));

        var t1 = T0.AddMilliseconds(100);
        // Tag 2 sat 0.1725 m, half the spacing, below the centre in x, so the held centre is 0.9 +
        // 0.1725 = 1.0725, still at the pair's yaw of π/2.
        Assert.True(tracker.TryGetPose(Frame(t1, (2, 0.9f, 0.2f, AprilTagPoseSource.Rgb)), t1, out var held));
        Assert.Equal(AprilTagHeadingSource.SingleHeld, held.Source);
        Assert.Equal(1.0725, held.CenterMeters.X, 3);
        Assert.Equal(Math.PI / 2, held.YawRadians, 3);

        // A lone depth tag never holds; an RGB one only within 250 ms of the pair.
        Assert.False(tracker.TryGetPose(Frame(t1, (2, 0.9f, 0.2f, AprilTagPoseSource.Rgbd)), t1, out _));
        var t2 = T0.AddMilliseconds(300);
        // 300 ms after the pair is past the 250 ms hold, so even an RGB tag is refused.
        Assert.False(tracker.TryGetPose(Frame(t2, (1, 1.2f, 0.1f, AprilTagPoseSource.Rgb)), t2, out _));
        Assert.Equal("No recent trusted pair heading.", tracker.LastFailureReason);
    }
}
