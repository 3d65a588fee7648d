/*
 * Builds and describes the task-planning configuration from PilotConfig. Create starts from
 * EmPlannerConfiguration.CreateDefault and overwrites eight Frenet-style lateral weights and four
 * position-anchored weights, each checked to be finite and non-negative. CreateForAckermann runs
 * Create, then sets acceleration, deceleration and speed limits, clamping speeds to the parking
 * command limit. Describe renders the result as one invariant-culture text block.
 */
using System;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;
namespace MultiWheelC.TaskExecution;

public static class TaskPlanningConfiguration
{
    public static EmPlannerConfiguration Create(PilotConfig config)
    {
        // CreateForAckermann relies on this null check before it reads config itself.
        if (config is null) throw new ArgumentNullException(nameof(config));
        // A weight of zero switches that soft cost off; a negative or non-finite weight throws
        // ArgumentOutOfRangeException naming the config property.
        var weights = new LateralWeights { ReferenceOffset = Read(config.TaskPlanningLateralReferenceOffsetWeight, nameof(config.TaskPlanningLateralReferenceOffsetWeight)),
            HeadingDeviation = Read(config.TaskPlanningLateralHeadingDeviationWeight,
                nameof(config.TaskPlanningLateralHeadingDeviationWeight)),
            SecondDerivative = Read(config.TaskPlanningLateralSecondDerivativeWeight,
                nameof(config.TaskPlanningLateralSecondDerivativeWeight)),
            ThirdDerivative = Read(config.TaskPlanningLateralThirdDerivativeWeight,
                nameof(config.TaskPlanningLateralThirdDerivativeWeight)),
            Curvature = Read(config.TaskPlanningLateralCurvatureWeight,
                nameof(config.TaskPlanningLateralCurvatureWeight)),
            CurvatureVariation = Read(config.TaskPlanningLateralCurvatureVariationWeight,
                nameof(config.TaskPlanningLateralCurvatureVariationWeight)),
            PreviousTrajectory = Read(config.TaskPlanningLateralPreviousTrajectoryWeight, nameof(config.TaskPlanningLateralPreviousTrajectoryWeight)),
            RollingTerminal = Read(config.TaskPlanningLateralRollingTerminalWeight,
                nameof(config.TaskPlanningLateralRollingTerminalWeight))
        };
        var result = EmPlannerConfiguration.CreateDefault();
        result.Lateral.Weights = weights;
        result.Lateral.PositionAnchoredWeights = new PositionAnchoredWeights {
            Reference = Read(config.TaskPlanningPositionReferenceWeight, nameof(config.TaskPlanningPositionReferenceWeight)),
            Length = Read(config.TaskPlanningPositionLengthWeight, nameof(config.TaskPlanningPositionLengthWeight)),
            Bending = Read(config.TaskPlanningPositionBendingWeight, nameof(config.TaskPlanningPositionBendingWeight)),
            Variation = Read(config.TaskPlanningPositionVariationWeight, nameof(config.TaskPlanningPositionVariationWeight))
        };
        var analytic = result.Lateral.PositionAnchoredWeights;
        // Every weight is already non-negative, so a sum of zero means all three are zero;
        // Reference is not counted in this check.
        if (analytic.Length + analytic.Bending + analytic.Variation <= 0)
            throw new ArgumentException("位置锚定模式的长度、弯曲、变化权重不能全部为零。", nameof(config));
        return result;
    }

    internal static EmPlannerConfiguration CreateForAckermann(PilotConfig config)
    {
        var result = Create(config);
        // The parking limit is a hard cap, and forward and reverse limits above it are reduced to
        // it.
        var parkingLimit = config.ParkingMaximumCommandSpeed;
        if (!double.IsFinite(parkingLimit) || parkingLimit <= 0) throw new InvalidOperationException("Invalid parking speed.");
        var forward = ReadSpeedLimit(config.AckermannPlanningMaximumForwardSpeedMetersPerSecond,
            nameof(config.AckermannPlanningMaximumForwardSpeedMetersPerSecond));
        var reverse = ReadSpeedLimit(config.AckermannPlanningMaximumReverseSpeedMetersPerSecond,
            nameof(config.AckermannPlanningMaximumReverseSpeedMetersPerSecond));
        // Acceleration and deceleration are validated and written before the speeds; deceleration
        // is a positive magnitude, not a signed value.
        SetLongitudinalLimits(result,
            config.AckermannPlanningMaximumAccelerationMetersPerSecondSquared,
            config.AckermannPlanningMaximumDecelerationMetersPerSecondSquared);
        var longitudinal = result.Longitudinal;
        // Example: parking 0.5, forward 0.8 and reverse 0.3 give a maximum of 0.5 forward and 0.3
        // in reverse.
        longitudinal.MaximumForwardSpeedMetersPerSecond = Math.Min(forward, parkingLimit);
        longitudinal.MaximumReverseSpeedMetersPerSecond = Math.Min(reverse, parkingLimit);
        // Desired speeds are pinned to the capped maxima in each direction.
        longitudinal.DesiredForwardSpeedMetersPerSecond = longitudinal.MaximumForwardSpeedMetersPerSecond;
        longitudinal.DesiredReverseSpeedMetersPerSecond = longitudinal.MaximumReverseSpeedMetersPerSecond;
        // The default minimum executable speed is lowered when needed so it never exceeds the
        // slower of the two limits, 0.3 in that example.
        longitudinal.MinimumExecutableSpeedMetersPerSecond = Math.Min(
            longitudinal.MinimumExecutableSpeedMetersPerSecond,
            Math.Min(longitudinal.MaximumForwardSpeedMetersPerSecond, longitudinal.MaximumReverseSpeedMetersPerSecond));
        return result;
    }

    /// <summary>
    /// Both checks run before either assignment, so a bad value leaves the configuration unchanged.
    /// </summary>
    internal static void SetLongitudinalLimits(EmPlannerConfiguration configuration,
        double acceleration, double deceleration)
    {
        if (!double.IsFinite(acceleration) || acceleration <= 0)
            throw new ArgumentOutOfRangeException(nameof(acceleration), acceleration,
                "纵向规划加速度上限必须为有限正值。");
        if (!double.IsFinite(deceleration) || deceleration <= 0)
            throw new ArgumentOutOfRangeException(nameof(deceleration), deceleration,
                "纵向规划减速度幅值上限必须为有限正值。");
        configuration.Longitudinal.MaximumAccelerationMetersPerSecondSquared = acceleration;
        configuration.Longitudinal.MaximumDecelerationMetersPerSecondSquared = deceleration;
    }

    public static string Describe(EmPlannerConfiguration configuration)
    {
        if (configuration is null) throw new ArgumentNullException(nameof(configuration));
        var weights = configuration.Lateral.Weights;
        var analytic = configuration.Lateral.PositionAnchoredWeights;
        // Invariant culture and the R format keep the numbers independent of locale and
        // round-trippable; lines are separated by CRLF.
        return FormattableString.Invariant($"来源=PilotConfig.TaskPlanning.Lateral；生效范围=本任务首次规划及H接续；\r\n开放廊道使用位置锚定C2世界曲线，以下四项生效：PositionReference={analytic.Reference:R}；PositionLength={analytic.Length:R}；PositionBending={analytic.Bending:R}；PositionVariation={analytic.Variation:R}；\r\n以下八项为旧Frenet模式权重：\r\nReferenceOffset={weights.ReferenceOffset:R}；HeadingDeviation={weights.HeadingDeviation:R}；\r\nSecondDerivative={weights.SecondDerivative:R}；ThirdDerivative={weights.ThirdDerivative:R}；\r\nCurvature={weights.Curvature:R}；CurvatureVariation={weights.CurvatureVariation:R}；\r\nPreviousTrajectory={weights.PreviousTrajectory:R}；RollingTerminal={weights.RollingTerminal:R}；\r\n廊道模板MaximumLateralOffsetMeters={configuration.Corridor.MaximumLateralOffsetMeters:R}（实际由每次规划的S脚本范围覆盖，见PlanningCorridor）；\r\nMaximumLateralSlope={configuration.Lateral.MaximumLateralSlope:R}；\r\nMaximumLateralSecondDerivativePerMeter={configuration.Lateral.MaximumLateralSecondDerivativePerMeter:R}；\r\nMaximumLateralThirdDerivativePerSquareMeter={configuration.Lateral.MaximumLateralThirdDerivativePerSquareMeter:R}");
    }

    /// <summary>
    /// Speed limits must be strictly positive, whereas Read below also accepts zero.
    /// </summary>
    private static double ReadSpeedLimit(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(name, value,
            "任务规划速度上限必须为有限正值。");
        return value;
    }

    private static double Read(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0) throw new ArgumentOutOfRangeException(name, value,
            "任务横向优化权重必须为有限非负数；0仅关闭该项软代价。");
        return value;
    }
}
