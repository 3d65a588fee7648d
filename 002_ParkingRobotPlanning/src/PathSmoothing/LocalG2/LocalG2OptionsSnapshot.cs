/*
 * Reads the local G2 quintic options, plus the configuration's top-level spatial
 * curvature-gradient limit, into one read-only object and validates them once. The pipeline builds
 * a snapshot per run and passes it to the detector, window planner, candidate builder, evaluator
 * and final validation, so all stages see the same checked values. A null configuration throws
 * ArgumentNullException; missing quintic options or any out-of-range value throws
 * ArgumentOutOfRangeException. Every value is copied before any check runs, so each exception
 * names the property that failed.
 */
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.LocalG2;

/// <summary>
/// 单次局部 G2 平滑运行使用的请求配置快照。
/// 后续规划只读取这些值，不在求解过程中重新依赖外部可变对象。
/// </summary>
internal sealed class LocalG2OptionsSnapshot
{
    internal LocalG2OptionsSnapshot(PathSmoothingConfiguration configuration)
    {
        if (configuration == null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        // A missing nested options object is reported as an out-of-range configuration, not as a
        // null argument.
        LocalG2QuinticOptions options = configuration.LocalG2Quintic ?? throw new ArgumentOutOfRangeException(nameof(configuration));
        MinimumWindowLengthMeters = options.MinimumWindowLengthMeters;
        PreferredWindowLengthMeters = options.PreferredWindowLengthMeters;
        MaximumWindowLengthMeters = options.MaximumWindowLengthMeters;
        MaximumDeviationMeters = options.MaximumDeviationMeters;
        AbsoluteCurvatureJumpFloorPerMeter = options.AbsoluteCurvatureJumpFloorPerMeter;
        CurvatureJumpRatioOfMaximum = options.CurvatureJumpRatioOfMaximum;
        MinimumPeakGradientImprovementRatio = options.MinimumPeakGradientImprovementRatio;
        MaximumVariationCostRegressionRatio = options.MaximumVariationCostRegressionRatio;
        MaximumCandidatesPerRegion = options.MaximumCandidatesPerRegion;
        MaximumSpatialCurvatureGradientPerSquareMeter =
            configuration.MaximumSpatialCurvatureGradientPerSquareMeter;

        // Together with the next two checks, this enforces 0 < Minimum <= Preferred <= Maximum;
        // for example 1, 2, 2 passes, while 1, 0.5, 3 fails at Preferred.
        if (!NumericGuard.IsPositiveFinite(MinimumWindowLengthMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(MinimumWindowLengthMeters));
        }

        // The finite check is needed because NaN compares false with <, so a NaN preferred length
        // would otherwise pass the ordering test.
        if (!NumericGuard.IsFinite(PreferredWindowLengthMeters) ||
            PreferredWindowLengthMeters < MinimumWindowLengthMeters)
        {
            throw new ArgumentOutOfRangeException(nameof(PreferredWindowLengthMeters));
        }

        if (!NumericGuard.IsFinite(MaximumWindowLengthMeters) ||
            MaximumWindowLengthMeters < PreferredWindowLengthMeters)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumWindowLengthMeters));
        }

        if (!NumericGuard.IsPositiveFinite(MaximumDeviationMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumDeviationMeters));
        }

        if (!NumericGuard.IsPositiveFinite(AbsoluteCurvatureJumpFloorPerMeter))
        {
            throw new ArgumentOutOfRangeException(nameof(AbsoluteCurvatureJumpFloorPerMeter));
        }

        // The allowed range is (0, 1], so exactly 1 is accepted.
        if (!NumericGuard.IsFinite(CurvatureJumpRatioOfMaximum) ||
            CurvatureJumpRatioOfMaximum <= 0d ||
            CurvatureJumpRatioOfMaximum > 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(CurvatureJumpRatioOfMaximum));
        }

        // The allowed range is the open interval (0, 1), so both 0 and 1 are rejected.
        if (!NumericGuard.IsFinite(MinimumPeakGradientImprovementRatio) ||
            MinimumPeakGradientImprovementRatio <= 0d ||
            MinimumPeakGradientImprovementRatio >= 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(MinimumPeakGradientImprovementRatio));
        }

        // Zero is allowed. The pipeline's final check permits curvature variation cost up to raw
        // cost × (1 + ratio): 0 permits no increase, and 0.1 permits a cost of 2.2 against a raw
        // cost of 2.0.
        if (!NumericGuard.IsFinite(MaximumVariationCostRegressionRatio) ||
            MaximumVariationCostRegressionRatio < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumVariationCostRegressionRatio));
        }

        // At least one candidate per region is required, and no upper bound is enforced here.
        if (MaximumCandidatesPerRegion < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumCandidatesPerRegion));
        }

        if (!NumericGuard.IsPositiveFinite(MaximumSpatialCurvatureGradientPerSquareMeter))
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumSpatialCurvatureGradientPerSquareMeter));
        }
    }

    internal double MinimumWindowLengthMeters { get; }

    internal double PreferredWindowLengthMeters { get; }

    internal double MaximumWindowLengthMeters { get; }

    internal double MaximumDeviationMeters { get; }

    internal double AbsoluteCurvatureJumpFloorPerMeter { get; }

    internal double CurvatureJumpRatioOfMaximum { get; }

    internal double MinimumPeakGradientImprovementRatio { get; }

    internal double MaximumVariationCostRegressionRatio { get; }

    internal int MaximumCandidatesPerRegion { get; }

    internal double MaximumSpatialCurvatureGradientPerSquareMeter { get; }
}
