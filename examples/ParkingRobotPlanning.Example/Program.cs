// Example for 002: on a 6 m x 4 m map with one box, plan the coarse path (Hybrid A*), smooth its
// curvature steps (Local G2) and plan the EM trajectory of its first direction segment to a stop at
// the goal (lateral and longitudinal QPs solved by OSQP). Prints a summary of each stage.
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.PathSmoothing.Facade;

// Vehicle sizes and the start and goal poses are in metres, while the map request below is in
// millimetres.
var vehicle = new VehicleParameters
{
    LengthMeters = 0.6,
    WidthMeters = 0.4,
    SafetyMarginMeters = 0.05,
    MinimumTurningRadiusMeters = 1.0,
};
// At 50 mm resolution the 6000 × 4000 mm bounds give a grid of 120 × 80 cells. The box spans x
// 2.8–3.2 m and y 0–1.7 m, between the start (1, 2) and the goal (5, 2).
var job = new CoarsePathPlanningJob
{
    MapRequest = new PlanningMapRequest
    {
        Bounds = new MapBoundsMm(0f, 6000f, 0f, 4000f),
        ResolutionMm = 50f,
        ObstacleSources = new IMapObstacleSource[]
        {
            new ManualObstacleSource("example", 1L, true, new[] { new AxisAlignedRectangleObstacle(2800f, 3200f, 0f, 1700f) }),
        },
    },
    Start = new Pose2D(1.0, 2.0, 0.0),
    Goal = new Pose2D(5.0, 2.0, 0.0),
    Vehicle = vehicle,
    Configuration = new HybridAStarConfiguration(),
};

CoarsePathPlanningJobResult coarse = new CoarsePathPlanningService().Plan(job);
Console.WriteLine($"coarse path: {coarse.PlanningResult.Status}, {coarse.PlanningResult.Path.Count} points, {coarse.PlanningResult.Segments.Count} segment(s)");
// Without a successful coarse path the later stages have no input, so the program exits with code
// 1.
if (coarse.PlanningResult.Status != PlanningStatus.Success)
{
    return 1;
}

// The grid map built by the coarse-path job is reused, so smoothing and EM planning work on the
// same grid.
PlanningGridMap map = coarse.MapResult.Map;
PathSmoothingResult smoothed = new PathSmoothingService().Smooth(new PathSmoothingRequest(
    coarse.PlanningResult.Path, coarse.PlanningResult.Segments, map, vehicle, new PathSmoothingConfiguration()));
// Path[^1].ArcLength is the cumulative arc length at the last point, that is, the smoothed path's
// total length.
Console.WriteLine($"smoothing: {smoothed.Status}, length {smoothed.Path[^1].ArcLength:F2} m, " +
    $"{smoothed.RegionReports.Count(r => r.Status == PathSmoothingRegionStatus.Improved)} of {smoothed.RegionReports.Count} regions smoothed");
foreach (PathSmoothingRegionReport region in smoothed.RegionReports)
{
    // Regions that are not Improved are printed as kept, with their FailureReason in place of the
    // curvature figures.
    Console.WriteLine($"  {region.StartArcLengthMeters:F2}-{region.EndArcLengthMeters:F2} m: " + (region.Status == PathSmoothingRegionStatus.Improved
        ? $"peak curvature rate {region.RawPeakCurvatureDerivativePerSquareMeter:F2} -> {region.ResultPeakCurvatureDerivativePerSquareMeter:F2} 1/m², deviation {region.MaximumDeviationMeters:F3} m"
        : $"kept ({region.FailureReason})"));
}

// One timestamp is taken so that the motion state and both time arguments of the request carry the
// same instant.
DateTimeOffset now = DateTimeOffset.UtcNow;
// The vehicle starts at job.Start with zero for both numeric state values.
var request = new EmPlanningRequest(
    smoothed, map, vehicle, new VehicleMotionState(job.Start, 0.0, 0.0, now, 1), EmPlannerConfiguration.CreateDefault(),
    0, null, now, now, "example-trajectory", "example-path", null,
    EmMotionModel.NonholonomicForwardReverse, EmPlanningScope.FullDirectionSegment);
EmPlanningResult result = new EmPlanningService(new OsqpNativeSolver()).Plan(request, CancellationToken.None);
// A null trajectory marks failure: its status and reason are printed, and the program exits with
// code 1.
if (result.Trajectory is null)
{
    Console.WriteLine($"EM trajectory: {result.Status} ({result.FailureReason})");
    return 1;
}

// The last point's PathS and TimeFromStart give the trajectory's total length and duration.
IReadOnlyList<EmTrajectoryPoint> points = result.Trajectory.Points;
EmTrajectoryPoint end = points[^1];
Console.WriteLine($"EM trajectory: {result.Status}, {points.Count} samples");
Console.WriteLine($"  length {end.PathS:F2} m, duration {end.TimeFromStart:F2} s, peak speed {points.Max(p => p.Speed):F2} m/s");
Console.WriteLine($"  ends at ({end.X:F2}, {end.Y:F2}) with speed {end.Speed:F2} m/s");
return 0;
