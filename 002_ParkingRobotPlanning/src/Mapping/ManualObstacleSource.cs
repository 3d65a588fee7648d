/*
 * Serves a fixed, caller-supplied obstacle list as an obstacle source. It reports the list as
 * applied only when it is non-null, non-empty and every element is valid.
 */
using System.Collections.Generic;

namespace ParkingRobot.Planning.Mapping;

public sealed class ManualObstacleSource : IMapObstacleSource
{
    private readonly IReadOnlyList<IMapObstacle> _obstacles;

    public ManualObstacleSource(string sourceId, long sourceVersion, bool isRequired,
        IReadOnlyList<IMapObstacle> obstacles)
    {
        SourceId = sourceId;
        SourceVersion = sourceVersion;
        IsRequired = isRequired;
        _obstacles = obstacles;
    }

    public string SourceId { get; }
    public long SourceVersion { get; }
    public bool IsRequired { get; }

    public ObstacleProjectionResult ProjectToWorld()
    {
        // A null list is Invalid while an empty one is Empty, so callers can tell missing input
        // from no obstacles.
        if (_obstacles == null)
        {
            return ObstacleProjectionResult.Invalid("Manual obstacle collection is null.");
        }
        if (_obstacles.Count == 0)
        {
            return ObstacleProjectionResult.Empty("Manual obstacle collection is empty.");
        }
        // One null or invalid obstacle rejects the whole list rather than dropping that entry.
        for (int i = 0; i < _obstacles.Count; i++)
        {
            if (_obstacles[i] == null || !_obstacles[i].IsValid)
            {
                return ObstacleProjectionResult.Invalid("Manual obstacle geometry is invalid.");
            }
        }
        // The stored list is passed on without copying, so edits the caller makes to it show up in
        // later results.
        return ObstacleProjectionResult.Applied(_obstacles, "Manual obstacle snapshot applied.");
    }
}
