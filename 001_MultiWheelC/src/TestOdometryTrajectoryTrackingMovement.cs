/*
 * Gives the shared straight-line tracking test a pose from wheel encoder positions: distance moved
 * along x since the reader was made, with y and yaw fixed at zero.
 */
using ClumsyCore.Pilot;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Primitives;

namespace MultiWheelC;

/// <summary>
/// 编码器前向里程轨迹跟踪。
/// </summary>
public sealed class TestOdometryTrajectoryTrackingMovement : TrajectoryTrackingTestBase
{
    protected override Func<Pose2D> CreatePoseReader()
    {
        PilotDefinition pilot =
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        double startDistance = ReadMeters(pilot);
        return () => new Pose2D(ReadMeters(pilot) - startDistance, 0.0, 0.0);
    }

    private static double ReadMeters(PilotDefinition pilot)
    {
        // Example: positions of 1000 and 3000 give 2.0.
        return ((double)pilot.LFLActualPos + (double)pilot.LFRActualPos) / 2000.0;
    }
}
