using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.PathConnection;

namespace Robotics.Tests.ParkingRobotPlanning;

public class PathConnectionPlannerTests
{
    /// <summary>
    /// A continuous connection runs on to the task end (5, 1); a task that needs a stop at the
    /// connection (not continuous-compatible) ends at rest on the task start (2, 1).
    /// </summary>
    [Theory]
    [InlineData(true, PathConnectionMode.Continuous, 5.0)]
    [InlineData(false, PathConnectionMode.StopAtConnection, 2.0)]
    public void Plan_ConnectsAnOffsetStartToTheTaskPath(bool continuousCompatible, PathConnectionMode mode, double endX)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var points = Enumerable.Range(0, 31).Select(i => new FrenetReferencePoint(
            0.1 * i, 2.0 + 0.1 * i, 1.0, 0.0, 0.0, TravelDirection.Forward, 0.0, 0.0, 0.0, null)).ToArray();
        var path = new TrustedReferencePath("frame", points, new[] { new TrustedRouteSection(0.0, 3.0, 0.5, true, -0.1, 0.1) });
        // The task starts at the reference origin; the vehicle stands 2 m behind it and 0.2 m aside.
        var origin = new VehicleMotionState(new Pose2D(2.0, 1.0, 0.0), 0.0, 0.0, now, 1);
        var start = new VehicleMotionState(new Pose2D(0.0, 1.2, 0.0), 0.0, 0.0, now, 1);
        EmPlanningRequest task = EmPlanningRequest.ForTrustedPath(path, PlanningScenario.Vehicle(), origin,
            EmPlannerConfiguration.CreateDefault(), null, now, now, "trajectory-1", "task-1", null, EmPlanningScope.FullDirectionSegment);

        PathConnectionResult result = new PathConnectionPlanner(new OsqpNativeSolver()).Plan(
            new PathConnectionRequest(task, start, continuousCompatible, null));

        Assert.True(result.PlanningResult.Status is EmPlanningStatus.Success or EmPlanningStatus.SuccessWithFallback,
            result.PlanningResult.FailureReason + ";" + result.ContinuousFailureReason);
        EmTrajectoryPoint first = result.PlanningResult.Trajectory.Points[0], last = result.PlanningResult.Trajectory.Points[^1];
        Assert.Equal(mode, result.Mode);
        Assert.True(Math.Abs(first.X) < 1e-3 && Math.Abs(first.Y - 1.2) < 1e-3);
        Assert.True(Math.Abs(last.X - endX) < 1e-3 && Math.Abs(last.Y - 1.0) < 1e-3 && last.Speed < 1e-6);
    }
}
