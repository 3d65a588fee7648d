/*
 * Runs the bootstrapper end to end, from coarse planning through smoothing. It checks that a
 * solvable job succeeds and hands on the smoothed segments and the coarse map instance. It also
 * checks the two ways a run can stop: a deadline that has already expired fails before the coarse
 * phase, while a cancelled caller token lets the coarse planner run and report Cancelled.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.Preparation;

namespace Robotics.Tests.ParkingRobotPlanning;

public class PlanningBootstrapperTests
{
    [Fact]
    public void Bootstrap_PlansAndSmoothsWithinTheDeadline()
    {
        // Around the block to (5, 2.4) the coarse path steps its curvature by 0.5 1/m between arcs.
        CoarsePathPlanningJob job = PlanningScenario.Job(PlanningScenario.CentralBlock());
        // Raising the goal to y = 2.4 gives the path that curvature step of 0.5 1/m.
        job.Goal = new Pose2D(5.0, 2.4, 0.0);

        PlanningBootstrapResult result = new PlanningBootstrapper().Bootstrap(job);

        Assert.True(result.Succeeded, result.FailureReason);
        Assert.Equal(PlanningStatus.Success, result.CoarseResult.PlanningResult.Status);
        Assert.Equal(PathSmoothingStatus.Complete, result.SmoothedPath.Status);
        // The result's segments are the smoothed ones, so the counts must match.
        Assert.Equal(result.SmoothedPath.Segments.Count, result.Segments.Count);
        // The map is passed through as the same object, not rebuilt.
        Assert.Same(result.CoarseResult.MapResult.Map, result.Map);
    }

    [Fact]
    public void Bootstrap_FailsOnAnExpiredDeadlineAndOnCallerCancellation()
    {
        using (var expired = new PlanningDeadline(TimeSpan.Zero, CancellationToken.None))
        {
            // A zero timeout has already expired when Bootstrap starts, so it stops before the
            // coarse phase and names that phase in the failure reason.
            PlanningBootstrapResult result = new PlanningBootstrapper().Bootstrap(PlanningScenario.Job(), expired);

            Assert.False(result.Succeeded);
            Assert.StartsWith("cycleDeadlineExpired=true;phase=coarse", result.FailureReason);
            // The coarse phase never ran, so there is no coarse result at all.
            Assert.Null(result.CoarseResult);
        }

        using var caller = new CancellationTokenSource();
        caller.Cancel();
        PlanningBootstrapResult cancelled = new PlanningBootstrapper().Bootstrap(PlanningScenario.Job(), caller.Token);

        Assert.False(cancelled.Succeeded);
        // Unlike the expired deadline, a cancelled caller token still gives a coarse result, with
        // status Cancelled.
        Assert.Equal(PlanningStatus.Cancelled, cancelled.CoarseResult.PlanningResult.Status);
        Assert.Empty(cancelled.Segments);
    }
}
