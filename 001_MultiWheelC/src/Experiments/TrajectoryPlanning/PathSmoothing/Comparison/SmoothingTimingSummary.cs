/*
 * Summarizes exactly five elapsed-time samples for one smoothing method: the constructor validates
 * and copies them and stores their median. FromMeasurements sets the determinism flag by comparing
 * each of the five smoothing results against the first. A summary flagged non-deterministic still
 * keeps its samples, its median and a diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.PathSmoothing;

namespace MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Comparison;

/// <summary>
/// Median wall-clock summary over five measured smoothing invocations for one method.
/// </summary>
public sealed class SmoothingTimingSummary
{
    public SmoothingTimingSummary(
        IReadOnlyList<double> measuredElapsedMilliseconds,
        bool isDeterministic,
        string diagnostic)
    {
        // Exactly five samples are required, and null or any other count throws, so Median below
        // always sees an odd count here.
        if (measuredElapsedMilliseconds is null || measuredElapsedMilliseconds.Count != 5)
            throw new ArgumentException("计时汇总必须包含五个已测量样本。", nameof(measuredElapsedMilliseconds));

        var samples = new List<double>(measuredElapsedMilliseconds.Count);
        for (var index = 0; index < measuredElapsedMilliseconds.Count; index++)
        {
            var sample = measuredElapsedMilliseconds[index];
            // Each sample must be finite and non-negative; zero is accepted.
            if (double.IsNaN(sample) || double.IsInfinity(sample) || sample < 0.0)
                throw new ArgumentOutOfRangeException(nameof(measuredElapsedMilliseconds), "计时样本必须为有限非负数。");
            samples.Add(sample);
        }

        MeasuredElapsedMilliseconds = new ReadOnlyCollection<double>(samples);
        MedianElapsedMilliseconds = Median(samples);
        IsDeterministic = isDeterministic;
        Diagnostic = diagnostic ?? string.Empty;
    }

    public IReadOnlyList<double> MeasuredElapsedMilliseconds { get; }

    public double MedianElapsedMilliseconds { get; }

    public bool IsDeterministic { get; }

    public string Diagnostic { get; }

    /// <summary>
    /// Builds a summary from five measurements and records whether their status, counts and stable geometry digest agree.
    /// </summary>
    public static SmoothingTimingSummary FromMeasurements(
        IReadOnlyList<double> measuredElapsedMilliseconds,
        IReadOnlyList<PathSmoothingResult> measuredResults)
    {
        // Only the results are checked up front. The elapsed list is validated by the constructor
        // call at the end, so a bad sample list is reported only after the determinism comparison
        // has run.
        if (measuredResults is null || measuredResults.Count != 5)
            throw new ArgumentException("确定性检查必须包含五个测量结果。", nameof(measuredResults));
        foreach (var result in measuredResults)
        {
            if (result is null)
                throw new ArgumentException("确定性检查不能包含空测量结果。", nameof(measuredResults));
        }

        var first = measuredResults[0];
        var production = StableGeometryDigest.Compute(first);
        for (var index = 1; index < measuredResults.Count; index++)
        {
            var candidate = measuredResults[index];
            var candidateDigest = StableGeometryDigest.Compute(candidate);
            // Returns at the first result whose status, point count, segment count or digest
            // differs from the first result. Digests are compared ordinally as lowercase hex
            // strings.
            if (candidate.Status != first.Status ||
                candidate.Path.Count != first.Path.Count ||
                candidate.Segments.Count != first.Segments.Count ||
                !string.Equals(candidateDigest, production, StringComparison.Ordinal))
            {
                return new SmoothingTimingSummary(
                    measuredElapsedMilliseconds,
                    isDeterministic: false,
                    diagnostic: "五次测量的状态、点数、分段数或稳定几何摘要不一致。");
            }
        }

        return new SmoothingTimingSummary(measuredElapsedMilliseconds, isDeterministic: true, diagnostic: string.Empty);
    }

    internal static double Median(IReadOnlyList<double> values)
    {
        var sorted = new double[values.Count];
        for (var index = 0; index < values.Count; index++)
            sorted[index] = values[index];
        Array.Sort(sorted);
        // For five samples, 3, 1, 5, 2, 4 sorts to 1, 2, 3, 4, 5, and middle index 2 selects 3. An
        // even count would average the two central values. Sorting a copy leaves the stored sample
        // order untouched.
        var middle = sorted.Length / 2;
        return sorted.Length % 2 == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) / 2.0;
    }
}
