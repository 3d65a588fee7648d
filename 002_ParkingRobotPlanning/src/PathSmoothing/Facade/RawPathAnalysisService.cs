using System.Collections.Generic;
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.PathSmoothing.Validation;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.Facade;

// Layer: Facade. Explicit Raw-only analysis that does not call the Local G2 optimizer.

/// <summary>
/// Public boundary for deterministic Raw-only path metric analysis.
/// </summary>
public static class RawPathAnalysisService
{
    /// <summary>
    /// Produces immutable dense Raw samples and quality metrics from the same original vertices used by PathSmoothingService.
    /// This method never invokes Local G2.
    /// </summary>
    public static bool TryAnalyzeRawPath(
        PathSmoothingRequest request,
        out RawPathAnalysis analysis,
        out string reason)
    {
        // On any false return, analysis stays null and reason holds the cause.
        analysis = null!;
        reason = string.Empty;
        if (request is null)
        {
            reason = "Path smoothing request is required.";
            return false;
        }
        PathSmoothingConfiguration configuration = request.Configuration;
        // Only presence is checked here; the numeric range checks done in
        // PathSmoothingService.Smooth are not repeated.
        if (configuration is null || request.Map is null || request.Vehicle is null)
        {
            reason = "A planning-ready map, vehicle, and configuration are required.";
            return false;
        }
        var preprocessor = new PathSmoothingPreprocessor();
        if (!preprocessor.TryPrepare(request, out PreparedPath prepared, out reason))
        {
            return false;
        }
        // This uses the same preprocessor, output spacing and collision step as Smooth, so the
        // metrics describe the same Raw baseline. A fresh analyzer and validator per call keep
        // this class stateless.
        if (!RawPathBaselineBuilder.TryCreate(
                request,
                prepared,
                new PathGeometryAnalyzer(),
                configuration.OutputSpacingMeters,
                new SmoothedPathValidator(),
                configuration.MaximumCollisionCheckStepMeters,
                out RawPathBaseline rawBaseline,
                out reason))
        {
            return false;
        }
        analysis = new RawPathAnalysis(rawBaseline);
        return true;
    }
}

/// <summary>
/// Immutable Raw path analysis returned only when the Raw baseline could be built.
/// </summary>
public sealed class RawPathAnalysis
{
    internal RawPathAnalysis(RawPathBaseline baseline)
    {
        // The lists are copied and wrapped read-only so callers cannot alter the baseline's
        // samples. Metrics is the baseline's own instance, not a copy.
        Path = new List<SmoothedPathPoint>(baseline.Path).AsReadOnly();
        Segments = new List<SmoothedPathSegment>(baseline.Segments).AsReadOnly();
        Metrics = baseline.Metrics;
    }

    /// <summary>Fresh copy of the dense Raw samples.</summary>
    public System.Collections.Generic.IReadOnlyList<SmoothedPathPoint> Path { get; }

    /// <summary>Fresh copy of the Raw segment metadata for the same dense material.</summary>
    public System.Collections.Generic.IReadOnlyList<SmoothedPathSegment> Segments { get; }

    /// <summary>Quality metrics of the Raw baseline.</summary>
    public PathQualityMetrics Metrics { get; }
}
