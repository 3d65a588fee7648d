using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.PathSmoothing;

namespace MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Comparison;

/// <summary>
/// Immutable result of one local-G2 comparison run.
/// </summary>
public sealed class PathSmoothingComparisonResult
{
    /// <summary>
    /// Only the baseline is required. Null entries become an empty list, and a null diagnostic
    /// becomes an empty string.
    /// </summary>
    internal PathSmoothingComparisonResult(
        PathSmoothingComparisonEntry rawPathBaseline,
        IReadOnlyList<PathSmoothingComparisonEntry> entries,
        SmoothingMethod? recommendedMethod,
        bool isCancelled,
        string diagnostic)
    {
        // A null baseline throws, unlike the other arguments, which fall back to defaults.
        RawPathBaseline = rawPathBaseline ?? throw new ArgumentNullException(nameof(rawPathBaseline));
        Entries = CopyReadOnly(entries);
        // Stored as given. Nothing here checks it against the entries.
        RecommendedMethod = recommendedMethod;
        IsCancelled = isCancelled;
        Diagnostic = diagnostic ?? string.Empty;
    }

    /// <summary>Gets the raw input path entry, kept separately from the candidates.</summary>
    public PathSmoothingComparisonEntry RawPathBaseline { get; }

    /// <summary>Gets the candidate rows.</summary>
    public IReadOnlyList<PathSmoothingComparisonEntry> Entries { get; }

    /// <summary>Gets the recommended method, or null when there is none.</summary>
    public SmoothingMethod? RecommendedMethod { get; }

    public bool IsCancelled { get; }

    public string Diagnostic { get; }

    /// <summary>
    /// Snapshot copy, so later changes to the caller's list do not reach Entries. Null gives an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<PathSmoothingComparisonEntry> CopyReadOnly(
        IReadOnlyList<PathSmoothingComparisonEntry>? source)
    {
        var values = new List<PathSmoothingComparisonEntry>(source?.Count ?? 0);
        if (source is not null)
        {
            for (var index = 0; index < source.Count; index++)
                values.Add(source[index]);
        }
        return new ReadOnlyCollection<PathSmoothingComparisonEntry>(values);
    }
}
