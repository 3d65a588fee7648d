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
        Assert.True(Math.Abs(last.X - 5.0) <= 0.15 && Math.Abs(last.Y - 2.0) <= 0.15);
        // The block spans y 1.5..2.5 at x 2.8..3.2, so the path must pass beside it.
        Assert.Contains(path, p => p.X > 2.8 && p.X < 3.2 && (p.Y < 1.5 || p.Y > 2.5));
    }

    [Fact]
    public void Plan_SwitchesGearToReachAGoalBehindTheStart()
    {
        CoarsePathPlanningJob job = PlanningScenario.Job();
        job.Start = new Pose2D(2.0, 3.3, 0.0);
        job.Goal = new Pose2D(1.0, 2.0, 0.0);

        PlanningResult result = new CoarsePathPlanningService().Plan(job).PlanningResult;

        Assert.Equal(PlanningStatus.Success, result.Status);
        Assert.True(result.Segments.Count >= 2);
        Assert.Contains(result.Segments, segment => segment.Direction == TravelDirection.Reverse);
        Assert.All(result.Segments.Skip(1), segment => Assert.True(result.Path[segment.StartIndex].IsGearSwitchPoint));
    }

    [Fact]
    public void Plan_ReportsNoPathWhenTheGoalIsWalledOff()
    {
        CoarsePathPlanningJobResult result = new CoarsePathPlanningService().Plan(
            PlanningScenario.Job(new AxisAlignedRectangleObstacle(3800f, 4000f, 0f, 4000f)));

        Assert.Equal(PlanningStatus.NoFeasiblePath, result.PlanningResult.Status);
        Assert.Empty(result.PlanningResult.Path);
    }

    [Fact]
    public void Plan_StopsAtTheNodeLimit()
    {
        CoarsePathPlanningJob limited = PlanningScenario.Job(PlanningScenario.CentralBlock());
        limited.Configuration.MaximumExpandedNodes = 5;

        Assert.Equal(PlanningStatus.SearchNodeLimitExceeded, new CoarsePathPlanningService().Plan(limited).PlanningResult.Status);
    }
}
