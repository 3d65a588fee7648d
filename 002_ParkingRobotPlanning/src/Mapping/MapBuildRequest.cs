using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.Mapping;

/// <summary>
/// Standalone map construction request.
/// </summary>
public sealed class MapBuildRequest
{
    /// <summary>
    /// Occupancy map bounds.
    /// </summary>
    public MapBoundsMm Bounds { get; set; }

    /// <summary>
    /// Grid cell resolution in millimeters.
    /// </summary>
    public float ResolutionMm { get; set; }

    /// <summary>
    /// Obstacle source snapshot collection. Null is invalid at build time.
    /// </summary>
    public IReadOnlyList<IMapObstacleSource> ObstacleSources { get; set; } = Array.Empty<IMapObstacleSource>();
}
