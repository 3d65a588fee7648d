/*
 * Feeds the shared straight-line tracking test poses taken from DetourPoseReader.Read rather than
 * from wheel encoder odometry.
 */
using ClumsyCore.Pilot;
using VehicleMotionControl.Primitives;

namespace MultiWheelC;

/// <summary>使用 Detour 视觉位姿的轨迹跟踪测试。</summary>
public sealed class TestTrajectoryTrackingMovement : TrajectoryTrackingTestBase
{
    protected override Func<Pose2D> CreatePoseReader()
    {
        return DetourPoseReader.Read;
    }
}
