/*
 * Builds the parking state-provider chain from configuration. A VelocityEstimator2D with linear
 * and angular filter time constants is wrapped by a DetourVehicleStateProvider. That is wrapped in
 * turn by a WheelFeedbackVehicleStateProvider that reads the given chassis. The one-argument
 * overload takes the shared static configuration and delegates to the two-argument one, which
 * rejects null arguments before constructing anything.
 */
using System;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation;

public static class ParkingVehicleStateProviderFactory
{
    /// <summary>
    /// 根据车辆底盘对象与共享停车配置构造轮组反馈状态提供器。
    /// </summary>
    public static WheelFeedbackVehicleStateProvider Create(MultiWheelChassis chassis)
    {
        return Create(
            chassis,
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf);
    }

    /// <summary>
    /// 根据车辆底盘对象与显式的停车配置实例构造轮组反馈状态提供器。
    /// </summary>
    public static WheelFeedbackVehicleStateProvider Create(
        MultiWheelChassis chassis,
        PilotConfig config)
    {
        if (chassis is null)
        {
            throw new ArgumentNullException(nameof(chassis));
        }

        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        VelocityEstimator2D velocityEstimator = new(
            config.ParkingDetourLinearVelocityFilterSeconds,
            config.ParkingDetourAngularVelocityFilterSeconds);
        // Arguments are positional, so their order must match the DetourVehicleStateProvider
        // constructor. Every setting named in degrees is converted to radians here, while
        // distances, seconds and frame counts pass through unchanged.
        DetourVehicleStateProvider poseProvider = new(
            velocityEstimator,
            config.ParkingDetourMaximumLinearSpeed,
            AngleMath.DegreesToRadians(config.ParkingDetourMaximumAngularSpeedDegrees),
            config.ParkingDetourPositionJumpMargin,
            AngleMath.DegreesToRadians(config.ParkingDetourHeadingJumpMarginDegrees),
            config.ParkingDetourVelocityPositionResidual,
            AngleMath.DegreesToRadians(config.ParkingDetourVelocityHeadingResidualDegrees),
            config.ParkingDetourStationaryConfirmationSeconds,
            config.ParkingDetourHeadingOutlierConfirmationFrames,
            config.ParkingDetourHeadingOutlierPredictionTimeoutSeconds,
            config.ParkingDetourJumpConfirmationFrames,
            config.ParkingDetourJumpConfirmationTimeoutSeconds,
            config.ParkingDetourMaximumAutomaticFrameShift,
            AngleMath.DegreesToRadians(config.ParkingDetourMaximumAutomaticHeadingShiftDegrees),
            config.ParkingDetourMaximumCachedFrameAgeSeconds,
            config.ParkingDetourLocalizationQualityConfirmationFrames);

        // The wheel velocity filter time constant comes from its own setting, separate from the
        // two estimator constants above.
        return new WheelFeedbackVehicleStateProvider(
            poseProvider,
            chassis,
            config.ParkingWheelVelocityFilterSeconds);
    }
}
