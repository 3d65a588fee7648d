using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.PathSmoothing;

namespace MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Comparison;

/// <summary>
/// Immutable comparison request. Its method list is fixed to local G2.
/// </summary>
public sealed class PathSmoothingComparisonRequest
{
    /// <summary>
    /// A single shared read-only instance. Every request exposes this same one-element list,
    /// whatever the caller passes.
    /// </summary>
    private static readonly IReadOnlyList<SmoothingMethod> LocalG2OnlyMethods =
        new ReadOnlyCollection<SmoothingMethod>(new[] { SmoothingMethod.LocalG2 });

    /// <summary>
    /// A null smoothing request is accepted and kept as null.
    /// </summary>
    public PathSmoothingComparisonRequest(PathSmoothingRequest? smoothingRequest)
    {
        SmoothingRequest = CopyRequest(smoothingRequest);
        Methods = LocalG2OnlyMethods;
    }

    /// <summary>
    /// Gets a defensive copy of the request. Callers retain ownership of the original object.
    /// </summary>
    public PathSmoothingRequest? SmoothingRequest { get; }

    /// <summary>
    /// Gets the fixed local-G2-only method collection.
    /// </summary>
    public IReadOnlyList<SmoothingMethod> Methods { get; }

    /// <summary>
    /// Builds a new request from the source's five members. Null stays null.
    /// </summary>
    private static PathSmoothingRequest? CopyRequest(PathSmoothingRequest? source) =>
        source is null
            ? null
            : new PathSmoothingRequest(
                source.CoarsePath,
                source.Segments,
                source.Map,
                source.Vehicle,
                source.Configuration);
}
