/*
 * Holds the immutable outcome of evaluating one local G2 candidate: whether it was accepted, a
 * structured failure reason, which candidate it was, the spliced path, and raw-versus-result
 * metrics for the region. The pipeline collects one evaluation per candidate, lets the evaluator
 * pick one per region, and copies the chosen evaluation's values into that region's report.
 */
using ParkingRobot.Planning.PathSmoothing.Processing;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// 阶段 5 内部候选评估结果。
/// 该对象不是公开诊断契约，只持有候选拼接路径、局部指标和结构化拒绝原因。
/// </summary>
internal sealed class LocalG2CandidateEvaluation
{
    /// <summary>
    /// The constructor checks none of its arguments and stores every value as given; only the
    /// reason text is normalised.
    /// </summary>
    internal LocalG2CandidateEvaluation(
        bool accepted,
        PathSmoothingRegionFailureReason failureReason,
        int candidateIndex,
        PreparedPath splicedPreparedPath,
        double rawPeakCurvatureDerivativePerSquareMeter,
        double resultPeakCurvatureDerivativePerSquareMeter,
        double rawCurvatureVariationCost,
        double resultCurvatureVariationCost,
        double maximumDeviationMeters,
        double minimumBodyClearanceMeters,
        double maximumAbsoluteVehicleCurvaturePerMeter,
        double absolutePathLengthChangeMeters,
        bool supportsConfiguredMinimumSpeed,
        string reason)
    {
        Accepted = accepted;
        FailureReason = failureReason;
        CandidateIndex = candidateIndex;
        SplicedPreparedPath = splicedPreparedPath;
        RawPeakCurvatureDerivativePerSquareMeter = rawPeakCurvatureDerivativePerSquareMeter;
        ResultPeakCurvatureDerivativePerSquareMeter = resultPeakCurvatureDerivativePerSquareMeter;
        RawCurvatureVariationCost = rawCurvatureVariationCost;
        ResultCurvatureVariationCost = resultCurvatureVariationCost;
        MaximumDeviationMeters = maximumDeviationMeters;
        MinimumBodyClearanceMeters = minimumBodyClearanceMeters;
        MaximumAbsoluteVehicleCurvaturePerMeter = maximumAbsoluteVehicleCurvaturePerMeter;
        AbsolutePathLengthChangeMeters = absolutePathLengthChangeMeters;
        SupportsConfiguredMinimumSpeed = supportsConfiguredMinimumSpeed;
        // A null reason becomes an empty string, so readers of Reason never have to handle null.
        Reason = reason ?? string.Empty;
    }

    internal bool Accepted { get; }

    internal PathSmoothingRegionFailureReason FailureReason { get; }

    internal int CandidateIndex { get; }

    /// <summary>
    /// The pipeline dereferences this with the null-forgiving operator only when Accepted is true,
    /// so an accepted evaluation must carry a non-null spliced path; rejected ones may leave it
    /// null.
    /// </summary>
    internal PreparedPath? SplicedPreparedPath { get; }

    /// <summary>
    /// The raw and result values come in pairs and are passed side by side into the region report,
    /// so both sides of each pair should be measured over the same region.
    /// </summary>
    internal double RawPeakCurvatureDerivativePerSquareMeter { get; }

    internal double ResultPeakCurvatureDerivativePerSquareMeter { get; }

    internal double RawCurvatureVariationCost { get; }

    internal double ResultCurvatureVariationCost { get; }

    internal double MaximumDeviationMeters { get; }

    internal double MinimumBodyClearanceMeters { get; }

    internal double MaximumAbsoluteVehicleCurvaturePerMeter { get; }

    internal double AbsolutePathLengthChangeMeters { get; }

    internal bool SupportsConfiguredMinimumSpeed { get; }

    internal string Reason { get; }
}
