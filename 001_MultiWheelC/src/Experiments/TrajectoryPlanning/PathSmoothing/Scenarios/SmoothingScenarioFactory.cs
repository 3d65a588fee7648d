/*
 * Turns coarse paths into smoothing comparison requests, either from verified fixture records or
 * from a live coarse planning result, each with a default smoothing configuration. The live route
 * passes its path through CopyWithFiniteClearance, the same copy the fixture generator applies
 * before storing paths.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;
using MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Comparison;
using System;
using System.Collections.Generic;

namespace MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Scenarios;

public static class SmoothingScenarioFactory
{
    /// <summary>
    /// Loads and verifies the fixture file, then builds one request per fixture in file order,
    /// rebuilding map and vehicle from each record.
    /// </summary>
    public static IReadOnlyList<PathSmoothingComparisonRequest> CreateFixtureRequests(string fixturePath)
    {
        var fixtures = SmoothingScenarioFixtureLoader.LoadAndVerify(fixturePath);
        var requests = new List<PathSmoothingComparisonRequest>(fixtures.Count);
        for (var index = 0; index < fixtures.Count; ++index)
        {
            var fixture = fixtures[index];
            requests.Add(new PathSmoothingComparisonRequest(new PathSmoothingRequest(
                fixture.Path,
                fixture.Segments,
                SmoothingScenarioFixtureLoader.BuildMap(fixture),
                SmoothingScenarioFixtureLoader.BuildVehicle(fixture),
                new PathSmoothingConfiguration())));
        }

        return requests.AsReadOnly();
    }

    public static PathSmoothingComparisonRequest CreateEndToEndRequest(
        CoarsePathPlanningJob job,
        CoarsePathPlanningJobResult result)
    {
        // Needs a job and a successful planning result with a map; otherwise throws
        // ArgumentException naming result.
        if (job == null || result == null || result.MapResult == null || result.MapResult.Map == null
            || result.PlanningResult == null || result.PlanningResult.Status != CoarsePathPlanningStatus.Succeeded)
        {
            throw new ArgumentException("只能从包含成功地图和粗路径的业务结果创建平滑比较请求。", nameof(result));
        }

        return new PathSmoothingComparisonRequest(new PathSmoothingRequest(
            CopyWithFiniteClearance(result.PlanningResult.Path, result.MapResult.Map),
            result.PlanningResult.Segments,
            result.MapResult.Map,
            job.Vehicle,
            new PathSmoothingConfiguration()));
    }

    /// <summary>
    /// Infinite clearance becomes the map diagonal in meters. Bounds are in millimeters, so a 6000
    /// mm by 4000 mm map gives sqrt(6² + 4²) ≈ 7.21 m. Finite clearances and all other fields are
    /// copied unchanged into a new list.
    /// </summary>
    internal static IReadOnlyList<CoarsePathPoint> CopyWithFiniteClearance(IReadOnlyList<CoarsePathPoint> source, PlanningGridMap map)
    {
        var mapWidthMeters = (map.Bounds.XMax - map.Bounds.XMin) / 1000.0;
        var mapHeightMeters = (map.Bounds.YMax - map.Bounds.YMin) / 1000.0;
        var maximumClearance = Math.Sqrt(mapWidthMeters * mapWidthMeters + mapHeightMeters * mapHeightMeters);
        var result = new List<CoarsePathPoint>(source.Count);
        for (var index = 0; index < source.Count; ++index)
        {
            var point = source[index];
            var clearance = double.IsPositiveInfinity(point.BodyClearance) ? maximumClearance : point.BodyClearance;
            result.Add(new CoarsePathPoint(
                point.X,
                point.Y,
                point.Heading,
                point.UnwrappedHeading,
                point.ArcLength,
                point.Direction,
                point.VehicleCurvature,
                clearance,
                point.IsGearSwitchPoint,
                point.Source));
        }

        return result.AsReadOnly();
    }
}
