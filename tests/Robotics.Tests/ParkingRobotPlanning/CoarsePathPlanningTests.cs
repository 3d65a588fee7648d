/*
 * Runs CoarsePathPlanningService.Plan end to end on jobs built from PlanningScenario or from the
 * under-car scenario, then checks the map result, the status, and the path with its direction
 * segments. Each test makes its own service and job, so no state is shared between tests. The
 * cases cover a detour around a central block, the map's occupancy hash, a goal that needs reverse
 * gear, under-car goals with tight tolerances, a walled-off goal and the search node limit.
 */
using MultiWheelC;
using MultiWheelC.Experiments.TrajectoryPlanning.UnderCar;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.Mapping;

namespace Robotics.Tests.ParkingRobotPlanning;

public class CoarsePathPlanningTests
{
    [Fact]
    public void Plan_DrivesAroundTheObstacleToTheGoal()
    {
        CoarsePathPlanningJobResult result = new CoarsePathPlanningService().Plan(PlanningScenario.Job(PlanningScenario.CentralBlock()));

        Assert.True(result.MapResult.Succeeded);
        Assert.Equal(PlanningStatus.Success, result.PlanningResult.Status);
        IReadOnlyList<CoarsePathPoint> path = result.PlanningResult.Path;
        CoarsePathPoint last = path[path.Count - 1];
        // The end must lie within 0.15 m of (5, 2) on each axis separately, which is a box check
        // rather than a distance check.
        Assert.True(Math.Abs(last.X - 5.0) <= 0.15 && Math.Abs(last.Y - 2.0) <= 0.15);
        // The block spans y 1.5..2.5 at x 2.8..3.2, so the path must pass beside it.
        Assert.Contains(path, p => p.X > 2.8 && p.X < 3.2 && (p.Y < 1.5 || p.Y > 2.5));
    }

    [Fact]
    public void Plan_HashesTheWholeOccupancyOfTheMap()
    {
        // The two maps differ only in the block at y 1.5..2.5 m, not in the grid's last rows.
        PlanningGridMap empty = new CoarsePathPlanningService().Plan(PlanningScenario.Job()).MapResult.Map;
        // Each map comes from a separate planning run, so the two hashes are computed
        // independently.
        PlanningGridMap blocked = new CoarsePathPlanningService().Plan(PlanningScenario.Job(PlanningScenario.CentralBlock())).MapResult.Map;

        // The hash must be exactly 64 uppercase hexadecimal characters.
        Assert.Matches("^[0-9A-F]{64}$", empty.OccupancyHash);
        Assert.NotEqual(empty.OccupancyHash, blocked.OccupancyHash);
    }

    [Fact]
    public void Plan_SwitchesGearToReachAGoalBehindTheStart()
    {
        CoarsePathPlanningJob job = PlanningScenario.Job();
        // With start (2, 3.3) and goal (1, 2), both at heading 0, the goal lies 1 m behind the
        // start and 1.3 m to the side.
        job.Start = new Pose2D(2.0, 3.3, 0.0);
        job.Goal = new Pose2D(1.0, 2.0, 0.0);

        PlanningResult result = new CoarsePathPlanningService().Plan(job).PlanningResult;

        Assert.Equal(PlanningStatus.Success, result.Status);
        Assert.True(result.Segments.Count >= 2);
        Assert.Contains(result.Segments, segment => segment.Direction == TravelDirection.Reverse);
        // Every segment after the first must begin on a path point flagged as a gear switch; the
        // first is skipped because it begins at the start pose.
        Assert.All(result.Segments.Skip(1), segment => Assert.True(result.Path[segment.StartIndex].IsGearSwitchPoint));
    }

    /// <summary>
    /// 001's 钻车测试 job from (0, 0, 0): goal 4 m ahead, offset sideways and turned by the
    /// steering, tyres beside it, 20 mm / 1° goal tolerance on the 100 mm grid. A goal and its
    /// mirror image about the start heading both plan, in one forward segment (the job refuses a
    /// reversal).
    /// </summary>
    [Theory]
    [InlineData(0.15, 10.0)]
    [InlineData(-0.15, -10.0)]
    [InlineData(-0.2, 0.0)]
    public void Plan_ReachesTheUnderCarGoalAndItsMirrorImage(double offsetMeters, double steeringDegrees)
    {
        var request = new UnderCarMovementTest().CreateRequest(new UnderCarScenarioInput(offsetMeters, steeringDegrees));
        UnderCarScenario scene = request.UnderCarInput.CreateScene(new Pose2D(0.0, 0.0, 0.0));

        PlanningResult result = new CoarsePathPlanningService().Plan(
            scene.CreateBootstrapJob(request.Settings, request.ObstacleSnapshotVersion)).PlanningResult;

        Assert.Equal(PlanningStatus.Success, result.Status);
        // Assert.Single fails unless there is exactly one segment.
        Assert.Equal(TravelDirection.Forward, Assert.Single(result.Segments).Direction);
        CoarsePathPoint end = result.Path[result.Path.Count - 1];
        Assert.True(Math.Sqrt(Math.Pow(end.X - scene.Goal.X, 2) + Math.Pow(end.Y - scene.Goal.Y, 2)) <= 0.020);
        // IEEERemainder wraps the heading error into [-π, π], so an error of 2π − 0.01 counts as
        // −0.01 and passes the 1° bound.
        Assert.True(Math.Abs(Math.IEEERemainder(end.Heading - scene.Goal.Heading, 2.0 * Math.PI)) <= Math.PI / 180.0);
    }

    [Fact]
    public void Plan_ReportsNoPathWhenTheGoalIsWalledOff()
    {
        CoarsePathPlanningJobResult result = new CoarsePathPlanningService().Plan(
            PlanningScenario.Job(new AxisAlignedRectangleObstacle(3800f, 4000f, 0f, 4000f)));

        Assert.Equal(PlanningStatus.NoFeasiblePath, result.PlanningResult.Status);
        // A failed search yields an empty path rather than a partial one.
        Assert.Empty(result.PlanningResult.Path);
    }

    [Fact]
    public void Plan_StopsAtTheNodeLimit()
    {
        CoarsePathPlanningJob limited = PlanningScenario.Job(PlanningScenario.CentralBlock());
        // Five expansions are too few to find the detour, so the search reports the limit instead
        // of NoFeasiblePath.
        limited.Configuration.MaximumExpandedNodes = 5;

        Assert.Equal(PlanningStatus.SearchNodeLimitExceeded, new CoarsePathPlanningService().Plan(limited).PlanningResult.Status);
    }
}
