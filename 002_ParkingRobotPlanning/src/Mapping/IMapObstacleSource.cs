/*
 * A versioned, identified obstacle provider that may be required and projects its obstacles into
 * world coordinates, plus status enums for one source, a whole planning-map build and cache reuse.
 */
namespace ParkingRobot.Planning.Mapping;

public interface IMapObstacleSource
{
    string SourceId { get; }

    long SourceVersion { get; }

    bool IsRequired { get; }

    ObstacleProjectionResult ProjectToWorld();
}

public enum ObstacleSourceStatus
{
    Applied,
    Empty,
    Unavailable,
    Invalid
}

public enum PlanningMapBuildStatus
{
    Success,
    Failed,
    Cancelled,
    TimedOut
}

public enum PlanningMapCacheHit
{
    None,
    Input,
    Occupancy
}
