/*
 * Plans a coarse Hybrid A* path on the shared scenario and feeds it to the path smoother. One test
 * checks that the smoother lowers curvature-rate peaks without breaking the deviation, curvature
 * and clearance limits or moving the endpoints. The other checks that an impossible clearance
 * reserve gives a failed result with no path.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.PathSmoothing.Facade;

namespace Robotics.Tests.ParkingRobotPlanning;

public class PathSmoothingTests
{
    /// <summary>
    /// The Hybrid A* path to (5, 2.2) on the scenario map with a box far below it (body clearance
    /// about 1 m): a 0.5 m left arc, a 0.25 m straight and a right arc to the goal, so its
    /// curvature steps 0 → 0.5 → 0 → −0.5.
    /// </summary>
    private static PathSmoothingRequest CoarsePathWithSteps(PathSmoothingConfiguration configuration)
    {
        // The box covers 4.5–5 m in x and 0–0.5 m in y, far below the goal at y = 2.2.
        CoarsePathPlanningJob job = PlanningScenario.Job(new AxisAlignedRectangleObstacle(4500f, 5000f, 0f, 500f));
        job.Goal = new Pose2D(5.0, 2.2, 0.0);
        CoarsePathPlanningJobResult coarse = new CoarsePathPlanningService().Plan(job);
        return new PathSmoothingRequest(
            coarse.PlanningResult.Path, coarse.PlanningResult.Segments, coarse.MapResult.Map, job.Vehicle, configuration);
    }

    [Fact]
    public void Smooth_LowersThePeakCurvatureRateOfACoarsePathWithinTheGates()
    {
        PathSmoothingRequest request = CoarsePathWithSteps(new PathSmoothingConfiguration());
        // The raw analysis gives the baseline metrics that the smoothed result is compared
        // against; reason becomes the assertion message if analysis fails.
        Assert.True(RawPathAnalysisService.TryAnalyzeRawPath(request, out RawPathAnalysis raw, out string reason), reason);

        PathSmoothingResult result = new PathSmoothingService().Smooth(request);

        Assert.Equal(PathSmoothingStatus.Complete, result.Status);
        PathSmoothingRegionReport region = Assert.Single(result.RegionReports);
        Assert.Equal(PathSmoothingRegionStatus.Improved, region.Status);
        // The smoothed region's peak curvature rate must fall by more than 20 % against the raw
        // path.
        Assert.True(region.ResultPeakCurvatureDerivativePerSquareMeter < 0.8 * region.RawPeakCurvatureDerivativePerSquareMeter);
        Assert.True(region.MaximumDeviationMeters <= request.Configuration.LocalG2Quintic.MaximumDeviationMeters);
        PathQualityMetrics metrics = result.Diagnostics.Metrics;
        Assert.True(metrics.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter <
            raw.Metrics.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter);
        Assert.True(metrics.CurvatureVariationEnergy < raw.Metrics.CurvatureVariationEnergy);
        // The scenario vehicle's minimum turning radius is 1 m, so curvature may not exceed 1 1/m.
        Assert.True(metrics.MaximumAbsoluteVehicleCurvaturePerMeter <= 1.0 + 1e-6);
        Assert.True(metrics.MinimumBodyClearanceMeters > 1.0);
        // The start X and goal Y must be kept exactly, to 9 digits, so smoothing does not move the
        // path's ends.
        Assert.Equal(raw.Path[0].X, result.Path[0].X, 9);
        Assert.Equal(raw.Path[raw.Path.Count - 1].Y, result.Path[result.Path.Count - 1].Y, 9);
    }

    [Fact]
    public void Smooth_PublishesNoPathBelowTheClearanceReserve()
    {
        // A 2 m reserve is more than the roughly 1 m body clearance this path has, so no smoothed
        // path can meet it.
        var configuration = new PathSmoothingConfiguration { MinimumClearanceReserveMeters = 2.0 };

        PathSmoothingResult result = new PathSmoothingService().Smooth(CoarsePathWithSteps(configuration));

        Assert.Equal(PathSmoothingStatus.Failed, result.Status);
        // On failure the result publishes an empty path, not the rejected one.
        Assert.Empty(result.Path);
    }
}
