/*
 * Turns sampled curvature along a path into a gradient for each interval, meaning the change in
 * curvature per metre of station, and summarises the steepest one. TryBuild validates the paired
 * station and curvature lists and builds one interval per adjacent pair. It records the largest
 * absolute gradient, its interval index and the shortest interval length in an immutable profile.
 * Failure is reported through a false return and a reason string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.Utils;

internal readonly struct SpatialCurvatureGradientInterval
{
    /// <summary>
    /// Covers samples lowerIndex and lowerIndex + 1. The length is not checked here, so a
    /// zero-length interval produces a non-finite gradient, which TryBuild rejects.
    /// </summary>
    internal SpatialCurvatureGradientInterval(
        int lowerIndex,
        double startStation,
        double endStation,
        double startCurvature,
        double endCurvature)
    {
        LowerIndex = lowerIndex;
        UpperIndex = lowerIndex + 1;
        StartStation = startStation;
        EndStation = endStation;
        DeltaS = endStation - startStation;
        StartCurvature = startCurvature;
        EndCurvature = endCurvature;
        GradientPerSquareMeter = (endCurvature - startCurvature) / DeltaS;
    }

    internal int LowerIndex { get; }
    internal int UpperIndex { get; }
    internal double StartStation { get; }
    internal double EndStation { get; }
    internal double DeltaS { get; }
    internal double StartCurvature { get; }
    internal double EndCurvature { get; }
    internal double GradientPerSquareMeter { get; }
}

internal sealed class SpatialCurvatureGradientProfile
{
    /// <summary>
    /// Stores the builder's summary as given; the builder supplies the intervals as a read-only
    /// collection.
    /// </summary>
    internal SpatialCurvatureGradientProfile(
        IReadOnlyList<SpatialCurvatureGradientInterval> intervals,
        double maximumAbsoluteGradient,
        int peakIntervalIndex,
        double minimumInterval)
    {
        Intervals = intervals;
        MaximumAbsoluteGradientPerSquareMeter = maximumAbsoluteGradient;
        PeakIntervalIndex = peakIntervalIndex;
        MinimumIntervalMeters = minimumInterval;
    }

    public IReadOnlyList<SpatialCurvatureGradientInterval> Intervals { get; }
    public double MaximumAbsoluteGradientPerSquareMeter { get; }
    public int PeakIntervalIndex { get; }
    public double MinimumIntervalMeters { get; }
}

internal static class SpatialCurvatureGradientProfileBuilder
{
    /// <summary>
    /// Needs at least two samples, lists of equal length and a positive finite minimum interval.
    /// Example: stations [0, 1, 3] and curvatures [0, 0.2, 0] with minimum 0.5 give gradients 0.2
    /// and −0.1, a peak of 0.2 at index 0 and a shortest interval of 1.
    /// </summary>
    internal static bool TryBuild(
        IReadOnlyList<double>? stations,
        IReadOnlyList<double>? curvatures,
        double minimumIntervalMeters,
        out SpatialCurvatureGradientProfile? profile,
        out string failureReason)
    {
        profile = null;
        failureReason = string.Empty;
        if (stations == null
            || curvatures == null
            || stations.Count != curvatures.Count
            || stations.Count < 2
            || !IsFinite(minimumIntervalMeters)
            || minimumIntervalMeters <= 0.0)
        {
            failureReason = "Spatial curvature-gradient inputs are invalid.";
            return false;
        }
        var intervals = new List<SpatialCurvatureGradientInterval>(stations.Count - 1);
        // Starting at zero means a flat profile reports a maximum of 0 at index 0.
        var maximum = 0.0;
        var minimumLength = double.PositiveInfinity;
        var maximumIndex = 0;
        for (var i = 0; i < stations.Count - 1; i++)
        {
            if (!IsFinite(stations[i])
                || !IsFinite(stations[i + 1])
                || !IsFinite(curvatures[i])
                || !IsFinite(curvatures[i + 1])
                || stations[i + 1] <= stations[i])
            {
                failureReason = "Spatial curvature-gradient stations must be finite and strictly increasing.";
                return false;
            }
            var length = stations[i + 1] - stations[i];
            // An interval exactly equal to the minimum also fails, because lengths must be
            // strictly greater.
            if (length <= minimumIntervalMeters)
            {
                failureReason = "Spatial curvature-gradient interval is below the configured minimum.";
                return false;
            }
            var interval = new SpatialCurvatureGradientInterval(
                i, stations[i], stations[i + 1], curvatures[i], curvatures[i + 1]);
            // Catches overflow when a large curvature step is divided by a short interval.
            if (!IsFinite(interval.GradientPerSquareMeter))
            {
                failureReason = "Spatial curvature-gradient interval is non-finite.";
                return false;
            }
            intervals.Add(interval);
            minimumLength = Math.Min(minimumLength, length);
            var absolute = Math.Abs(interval.GradientPerSquareMeter);
            // The strict comparison keeps the earliest interval when gradients tie.
            if (absolute > maximum)
            {
                maximum = absolute;
                maximumIndex = i;
            }
        }
        profile = new SpatialCurvatureGradientProfile(
            new ReadOnlyCollection<SpatialCurvatureGradientInterval>(intervals),
            maximum,
            maximumIndex,
            minimumLength);
        return true;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
