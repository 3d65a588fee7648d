/*
 * Supplies two leader-pose sources for the fleet straight-line test. One reads the full pose from
 * localisation; the other turns the average of two wheel positions into a distance along x only,
 * measured from where it started.
 */
using System;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Geometry;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC;

/// <summary>车队轨迹跟踪，主车位姿取自定位。</summary>
public sealed class TestFleetTrajectoryTrackingMovement : FleetTrajectoryTrackingTestBase
{
    protected override Func<Pose2D> CreateLeaderPoseReader() =>
        () =>
        {
            Location location = DetourInterface.getCartLocation();
            // x and y are divided by 1000 into the metre fields, and th is converted from degrees
            // to radians.
            return new Pose2D(location.x / 1000.0, location.y / 1000.0, location.th * Math.PI / 180.0);
        };
}

/// <summary>车队轨迹跟踪，主车位姿取自左右轮实际位置平均的里程计，只含x方向。</summary>
public sealed class TestOdometryFleetTrajectoryTrackingMovement : FleetTrajectoryTrackingTestBase
{
    protected override Func<Pose2D> CreateLeaderPoseReader()
    {
        PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self!;
        // Averaging two positions and dividing by 1000 is done in one step as sum/2000. The
        // starting value is captured when the reader is created, so the first pose it returns is x
        // = 0.
        double startDistanceMeters = ((double)pilot.LFLActualPos + pilot.LFRActualPos) / 2000.0;
        return () => new Pose2D(
            ((double)pilot.LFLActualPos + pilot.LFRActualPos) / 2000.0 - startDistanceMeters, 0.0, 0.0);
    }
}
