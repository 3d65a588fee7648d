/*
 * Builds the shared parking scenario: a vehicle with a 1 m minimum turning radius and a fresh
 * planning job per call. Callers add obstacle boxes in millimetres and may overwrite the goal
 * without affecting other tests.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.Mapping;

namespace Robotics.Tests.ParkingRobotPlanning;

/// <summary>A 6 m × 4 m map at 50 mm, start (1, 2) and goal (5, 2) facing +x, with the given boxes (mm).</summary>
internal static class PlanningScenario
{
    /// <summary>
    /// The 1 m minimum turning radius caps path curvature at 1 1/m, which the smoothing tests
    /// check.
    /// </summary>
    internal static VehicleParameters Vehicle() => new()
    {
        LengthMeters = 0.6,
        WidthMeters = 0.4,
        SafetyMarginMeters = 0.05,
        MinimumTurningRadiusMeters = 1.0,
    };

    /// <summary>
    /// Returns a new job on every call, so a test can change Goal without affecting other tests;
    /// bounds and boxes are in millimetres, while poses are in metres.
    /// </summary>
    internal static CoarsePathPlanningJob Job(params AxisAlignedRectangleObstacle[] boxes) => new()
    {
        MapRequest = new PlanningMapRequest
        {
            Bounds = new MapBoundsMm(0f, 6000f, 0f, 4000f),
            ResolutionMm = 50f,
            ObstacleSources = new IMapObstacleSource[] { new ManualObstacleSource("test", 1L, true, boxes) },
            AllowExplicitEmptyMap = boxes.Length == 0,
        },
        Start = new Pose2D(1.0, 2.0, 0.0),
        Goal = new Pose2D(5.0, 2.0, 0.0),
        Vehicle = Vehicle(),
        Configuration = new HybridAStarConfiguration(),
    };

    /// <summary>
    /// The block spans 2.8–3.2 m in x and 1.5–2.5 m in y, across the straight line y = 2 from start
    /// to goal, so paths must go around it.
    /// </summary>
    internal static AxisAlignedRectangleObstacle CentralBlock() => new(2800f, 3200f, 1500f, 2500f);
}
