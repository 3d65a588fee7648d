using ParkingRobot.Planning.PathSmoothing.Validation;

namespace ParkingRobot.Planning.PathSmoothing.Processing;

/// <summary>
/// The raw path as published samples, with its quality metrics: the reference every Local G2
/// result is compared with, and what RawPathAnalysisService returns.
/// </summary>
internal sealed class RawPathBaseline
{
    internal RawPathBaseline(
        IReadOnlyList<SmoothedPathPoint> path,
        IReadOnlyList<SmoothedPathSegment> segments,
        PathQualityMetrics metrics)
    {
        Path = path;
        Segments = segments;
        Metrics = metrics;
    }

    internal IReadOnlyList<SmoothedPathPoint> Path { get; }

    internal IReadOnlyList<SmoothedPathSegment> Segments { get; }

    internal PathQualityMetrics Metrics { get; }
}

/// <summary>
/// Analyzes the prepared raw path at the output spacing and validates it against the map and the
/// vehicle, the same way the Local G2 pipeline checks its final path.
/// </summary>
internal static class RawPathBaselineBuilder
{
    internal static bool TryCreate(
        PathSmoothingRequest request,
        PreparedPath prepared,
        PathGeometryAnalyzer analyzer,
        double outputSpacingMeters,
        SmoothedPathValidator validator,
        double maximumCollisionCheckStepMeters,
        out RawPathBaseline baseline,
        out string reason)
    {
        baseline = null!;
        reason = string.Empty;
        if (request == null || prepared == null || analyzer == null || validator == null || request.Configuration == null)
        {
            reason = "原始路径基线输入无效。";
            return false;
        }

        if (!analyzer.TryAnalyze(prepared.Segments, outputSpacingMeters, out PathGeometryAnalysis analysis, out reason) ||
            !validator.TryValidate(
                analysis.Path,
                analysis.Segments,
                prepared,
                request.Map,
                request.Vehicle,
                maximumCollisionCheckStepMeters,
                request.Configuration.CurvatureLimitRadiusToleranceMeters,
                out IReadOnlyList<SmoothedPathPoint> validatedPath,
                out double clearance,
                out reason))
        {
            if (string.IsNullOrEmpty(reason))
            {
                reason = "原始路径基线分析或复核失败。";
            }

            return false;
        }

        baseline = new RawPathBaseline(
            validatedPath,
            analysis.Segments,
            new PathQualityMetrics(
                true,
                analysis.PathLengthMeters,
                analysis.MaximumAbsoluteVehicleCurvaturePerMeter,
                analysis.MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
                analysis.RootMeanSquareVehicleCurvaturePerMeter,
                analysis.TotalAbsoluteCurvatureVariationPerMeter,
                analysis.CurvatureVariationEnergy,
                clearance,
                0d,
                0d,
                0d,
                0d));
        return true;
    }
}
