/*
 * Holds one row of a smoothing comparison: either a local-G2 candidate or the raw-path baseline,
 * with its status, quality metrics, timing, geometry digest and optional path and segments. Every
 * constructor goes through one private constructor, which replaces null inputs with defaults and
 * copies the lists. As a result, an entry never exposes a null member and never shares its list
 * objects with callers. Recommendation eligibility is worked out on demand from the baseline flag,
 * the status, metric feasibility and timing determinism.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.PathSmoothing;

namespace MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Comparison;

/// <summary>
/// Compact immutable public view of one smoothing candidate or the raw-path baseline.
/// </summary>
public sealed class PathSmoothingComparisonEntry
{
    /// <summary>
    /// This public route builds a candidate with no geometry: Path and Segments are empty and
    /// IsRawPathBaseline is false. The internal CreateCandidate is the route that carries path
    /// data.
    /// </summary>
    public PathSmoothingComparisonEntry(
        SmoothingMethod method,
        PathSmoothingStatus status,
        PathQualityMetrics metrics,
        SmoothingTimingSummary timing,
        string stableGeometryDigest,
        string diagnostic)
        : this(
            method,
            isRawPathBaseline: false,
            status,
            metrics,
            timing,
            stableGeometryDigest,
            diagnostic,
            Empty<SmoothedPathPoint>(),
            Empty<SmoothedPathSegment>())
    {
    }

    private PathSmoothingComparisonEntry(
        SmoothingMethod? method,
        bool isRawPathBaseline,
        PathSmoothingStatus status,
        PathQualityMetrics metrics,
        SmoothingTimingSummary timing,
        string stableGeometryDigest,
        string diagnostic,
        IReadOnlyList<SmoothedPathPoint> path,
        IReadOnlyList<SmoothedPathSegment> segments)
    {
        Method = method;
        IsRawPathBaseline = isRawPathBaseline;
        Status = status;
        Metrics = metrics ?? new PathQualityMetrics();
        // A missing timing becomes five zero samples marked non-deterministic, so such an entry
        // can never be eligible for recommendation.
        Timing = timing ?? new SmoothingTimingSummary(new double[5], false, "No timing result was supplied.");
        StableGeometryDigest = stableGeometryDigest ?? string.Empty;
        Diagnostic = diagnostic ?? string.Empty;
        // The elements are copied into new lists, so later changes to the caller's lists do not
        // reach this entry, though the element objects themselves are shared.
        Path = CopyReadOnly(path);
        Segments = CopyReadOnly(segments);
    }

    /// <summary>Gets the local G2 method, or <see langword="null"/> for the raw-path baseline.</summary>
    public SmoothingMethod? Method { get; }

    public bool IsRawPathBaseline { get; }

    public PathSmoothingStatus Status { get; }

    public PathQualityMetrics Metrics { get; }

    public SmoothingTimingSummary Timing { get; }

    public string StableGeometryDigest { get; }

    public string Diagnostic { get; }

    public IReadOnlyList<SmoothedPathPoint> Path { get; }

    public IReadOnlyList<SmoothedPathSegment> Segments { get; }

    /// <summary>
    /// Gets whether this entry belongs to the local-G2 recommendation/export set and has complete
    /// feasible metrics plus deterministic timing.
    /// </summary>
    public bool IsEligibleForRecommendation =>
        !IsRawPathBaseline &&
        IsPublishedLocalG2Status(Status) &&
        Metrics.IsFeasible &&
        Timing.IsDeterministic;

    /// <summary>
    /// Four statuses count as published, including FallbackToCoarsePath. Any other status keeps an
    /// entry out of the recommendation set even when its metrics are feasible.
    /// </summary>
    internal static bool IsPublishedLocalG2Status(PathSmoothingStatus status) =>
        status is PathSmoothingStatus.Smoothed or
            PathSmoothingStatus.SmoothedWithDiagnostic or
            PathSmoothingStatus.ReversalImprovement or
            PathSmoothingStatus.FallbackToCoarsePath;

    internal static PathSmoothingComparisonEntry CreateCandidate(
        SmoothingMethod method,
        PathSmoothingStatus status,
        PathQualityMetrics metrics,
        SmoothingTimingSummary timing,
        string stableGeometryDigest,
        string diagnostic,
        IReadOnlyList<SmoothedPathPoint> path,
        IReadOnlyList<SmoothedPathSegment> segments) =>
        new(
            method,
            isRawPathBaseline: false,
            status,
            metrics,
            timing,
            stableGeometryDigest,
            diagnostic,
            path,
            segments);

    /// <summary>
    /// The baseline has no method and gets zero timings marked deterministic, so its median is 0
    /// ms. IsRawPathBaseline alone still keeps it out of recommendation.
    /// </summary>
    internal static PathSmoothingComparisonEntry CreateRawPathBaseline(
        PathSmoothingStatus status,
        PathQualityMetrics metrics,
        string stableGeometryDigest,
        string diagnostic,
        IReadOnlyList<SmoothedPathPoint> path,
        IReadOnlyList<SmoothedPathSegment> segments) =>
        new(
            method: null,
            isRawPathBaseline: true,
            status,
            metrics,
            new SmoothingTimingSummary(new double[] { 0, 0, 0, 0, 0 }, true, string.Empty),
            stableGeometryDigest,
            diagnostic,
            path,
            segments);

    private static IReadOnlyList<T> Empty<T>() => new ReadOnlyCollection<T>(new List<T>());

    /// <summary>
    /// A null source yields an empty read-only list, and the new list's capacity is pre-sized from
    /// the source count.
    /// </summary>
    private static IReadOnlyList<T> CopyReadOnly<T>(IReadOnlyList<T>? source)
    {
        var values = new List<T>(source?.Count ?? 0);
        if (source is not null)
        {
            for (var index = 0; index < source.Count; index++)
                values.Add(source[index]);
        }
        return new ReadOnlyCollection<T>(values);
    }
}
