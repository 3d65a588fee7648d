/*
 * Carries one source's projection outcome as a status, the obstacles and a diagnostic. The private
 * constructor leaves only the four factories, and only Applied keeps obstacles; the rest report an
 * empty list.
 */
using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.Mapping;

public sealed class ObstacleProjectionResult
{
    private ObstacleProjectionResult(ObstacleSourceStatus status,
        IReadOnlyList<IMapObstacle> obstacles, string diagnostic)
    {
        Status = status;
        // Null obstacles and diagnostics become an empty array and an empty string, so consumers
        // never see null here. Applied with a null list yields an Applied result with no
        // obstacles.
        Obstacles = obstacles ?? Array.Empty<IMapObstacle>();
        Diagnostic = diagnostic ?? string.Empty;
    }

    public ObstacleSourceStatus Status { get; }
    public IReadOnlyList<IMapObstacle> Obstacles { get; }
    public string Diagnostic { get; }

    public static ObstacleProjectionResult Applied(IReadOnlyList<IMapObstacle> obstacles,
        string diagnostic = null)
    {
        return new ObstacleProjectionResult(ObstacleSourceStatus.Applied, obstacles, diagnostic);
    }

    public static ObstacleProjectionResult Empty(string diagnostic = null)
    {
        return new ObstacleProjectionResult(ObstacleSourceStatus.Empty, null, diagnostic);
    }

    public static ObstacleProjectionResult Unavailable(string diagnostic)
    {
        return new ObstacleProjectionResult(ObstacleSourceStatus.Unavailable, null, diagnostic);
    }

    public static ObstacleProjectionResult Invalid(string diagnostic)
    {
        return new ObstacleProjectionResult(ObstacleSourceStatus.Invalid, null, diagnostic);
    }
}
