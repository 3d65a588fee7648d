using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.PathSmoothing.Facade;

namespace Robotics.Tests.ParkingRobotPlanning;

public class PathSmoothingTests
{
    /// <summary>
    /// A 2 m forward path along y = 1 with a 4 mm, 0.4 m wave, whose coarse curvature steps from 0
    /// to 0.3 half way: one curvature jump for Local G2 to smooth.
    /// </summary>
    private static PathSmoothingRequest WavyPathWithJump(PathSmoothingConfiguration configuration)
    {
        var points = new List<CoarsePathPoint>();
        for (int index = 0; index <= 40; index++)
        {
            double phase = 2.0 * Math.PI * index * 0.05 / 0.4;
            double heading = Math.Atan(0.004 * 2.0 * Math.PI / 0.4 * Math.Cos(phase));
            points.Add(new CoarsePathPoint(
                1.0 + index * 0.05, 1.0 + 0.004 * Math.Sin(phase), heading, heading, index * 0.05, TravelDirection.Forward,
                index <= 20 ? 0.0 : 0.3, 1.0, false,
                index == 0 ? CoarsePathPointSource.Start : index == 40 ? CoarsePathPointSource.GoalTruncation : CoarsePathPointSource.MotionPrimitive));
        }

        PlanningMapBuildResult map = new PlanningMapFactory().Create(
            PlanningScenario.Job(new AxisAlignedRectangleObstacle(4500f, 5000f, 0f, 500f)).MapRequest);
        return new PathSmoothingRequest(
            points,
            new[] { new PathSegment(0, TravelDirection.Forward, 0, 40, false, false) },
            map.Map,
            PlanningScenario.Vehicle(),
            configuration);
    }

    [Fact]
    public void Smooth_LowersTheCurvatureRateAcrossTheJumpAndKeepsClearance()
    {
        PathSmoothingRequest request = WavyPathWithJump(new PathSmoothingConfiguration());
        Assert.True(RawPathAnalysisService.TryAnalyzeRawPath(request, out RawPathAnalysis raw, out string reason), reason);

        PathSmoothingResult result = new PathSmoothingService().Smooth(request);

        Assert.Equal(PathSmoothingStatus.Complete, result.Status);
        PathSmoothingRegionReport region = Assert.Single(result.RegionReports);
        Assert.Equal(PathSmoothingRegionStatus.Improved, region.Status);
        Assert.True(region.ResultPeakCurvatureDerivativePerSquareMeter < 0.8 * region.RawPeakCurvatureDerivativePerSquareMeter);
        Assert.True(result.Diagnostics.Metrics.CurvatureVariationEnergy < raw.Metrics.CurvatureVariationEnergy);
        Assert.True(result.Diagnostics.Metrics.MinimumBodyClearanceMeters > 1.0);
        Assert.Equal(raw.Path[0].X, result.Path[0].X, 9);
        Assert.Equal(raw.Path[raw.Path.Count - 1].X, result.Path[result.Path.Count - 1].X, 9);
    }

    [Fact]
    public void Smooth_PublishesNoPathBelowTheClearanceReserve()
    {
        var configuration = new PathSmoothingConfiguration { MinimumClearanceReserveMeters = 2.0 };

        PathSmoothingResult result = new PathSmoothingService().Smooth(WavyPathWithJump(configuration));

        Assert.Equal(PathSmoothingStatus.Failed, result.Status);
        Assert.Empty(result.Path);
    }
}
