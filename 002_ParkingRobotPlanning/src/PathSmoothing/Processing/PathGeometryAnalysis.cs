/*
 * Holds an immutable result of the geometry analysis: the combined output path, the per-segment
 * index ranges into that path, and the aggregate curvature and clearance statistics. The
 * constructor copies both lists into new read-only collections and turns a null list into an empty
 * one, so Path and Segments are never null.
 */
namespace ParkingRobot.Planning.PathSmoothing.Processing;

/// <summary>步骤4的路径集合、段边界及严格数值分析结果。</summary>
public sealed class PathGeometryAnalysis
{
    /// <summary>
    /// Takes the analyzer's values as computed and performs no range or consistency checks of its
    /// own.
    /// </summary>
    internal PathGeometryAnalysis(
        IReadOnlyList<SmoothedPathPoint> path,
        IReadOnlyList<SmoothedPathSegment> segments,
        double pathLengthMeters,
        double maximumAbsoluteVehicleCurvaturePerMeter,
        double maximumAbsoluteVehicleCurvatureDerivativePerSquareMeter,
        double rootMeanSquareVehicleCurvaturePerMeter,
        double totalAbsoluteCurvatureVariationPerMeter,
        double curvatureVariationEnergy,
        double minimumBodyClearanceMeters)
    {
        Path = CopyReadOnly(path);
        Segments = CopyReadOnly(segments);
        PathLengthMeters = pathLengthMeters;
        MaximumAbsoluteVehicleCurvaturePerMeter = maximumAbsoluteVehicleCurvaturePerMeter;
        MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter = maximumAbsoluteVehicleCurvatureDerivativePerSquareMeter;
        RootMeanSquareVehicleCurvaturePerMeter = rootMeanSquareVehicleCurvaturePerMeter;
        TotalAbsoluteCurvatureVariationPerMeter = totalAbsoluteCurvatureVariationPerMeter;
        CurvatureVariationEnergy = curvatureVariationEnergy;
        MinimumBodyClearanceMeters = minimumBodyClearanceMeters;
    }

    public IReadOnlyList<SmoothedPathPoint> Path { get; }
    public IReadOnlyList<SmoothedPathSegment> Segments { get; }
    public double PathLengthMeters { get; }
    public double MaximumAbsoluteVehicleCurvaturePerMeter { get; }
    public double MaximumAbsoluteVehicleCurvatureDerivativePerSquareMeter { get; }
    public double RootMeanSquareVehicleCurvaturePerMeter { get; }
    public double TotalAbsoluteCurvatureVariationPerMeter { get; }
    public double CurvatureVariationEnergy { get; }
    /// <summary>
    /// CurvatureVariationCost is an alias that returns the same number as CurvatureVariationEnergy.
    /// </summary>
    public double CurvatureVariationCost => CurvatureVariationEnergy;
    /// <summary>
    /// This is positive infinity only if no sample contributed a clearance.
    /// </summary>
    public double MinimumBodyClearanceMeters { get; }

    /// <summary>
    /// Copies element references, so the analysis does not change when the caller later modifies
    /// its working lists.
    /// </summary>
    private static IReadOnlyList<T> CopyReadOnly<T>(IReadOnlyList<T>? source)
    {
        var items = new List<T>(source == null ? 0 : source.Count);
        if (source != null)
        {
            for (var i = 0; i < source.Count; i++)
            {
                items.Add(source[i]);
            }
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<T>(items);
    }
}
