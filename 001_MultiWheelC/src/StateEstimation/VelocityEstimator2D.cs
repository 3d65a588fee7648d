/*
 * Estimates planar velocity by finite differences between consecutive world poses and smooths each
 * component with its own FirstOrderLowPassFilter. Update keeps the previous normalized pose and
 * timestamp as its baseline. The first call after construction or Reset() only records the sample
 * and returns zero velocity marked invalid. Reset(pose, time) starts a new baseline at that
 * sample, while Reset() clears everything so the next Update does that itself.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation;

/// <summary>
/// 平面车辆速度估计器。
///
/// 使用世界系位置和连续航向角差分得到速度，并对速度进行一阶低通滤波。
/// </summary>
public sealed class VelocityEstimator2D
{
    /// <summary>
    /// 默认线速度滤波时间常数，作用于世界系速度分量。
    /// 实际运行值可通过构造参数覆盖。
    /// </summary>
    public const double DefaultLinearFilterTimeConstantSeconds = 0.15;

    /// <summary>
    /// 默认角速度滤波时间常数，适用于航向角差分结果。
    /// </summary>
    public const double DefaultAngularFilterTimeConstantSeconds = 0.2;

    /// <summary>
    /// X and Y are filtered along world axes with the linear time constant, and yaw rate with the
    /// angular one.
    /// </summary>
    private readonly FirstOrderLowPassFilter _worldVelocityXFilter;
    private readonly FirstOrderLowPassFilter _worldVelocityYFilter;
    private readonly FirstOrderLowPassFilter _angularVelocityFilter;

    private bool _hasPreviousSample;
    private Pose2D _previousPoseInWorld;
    private double _previousTimestampSeconds;

    public VelocityEstimator2D()
        : this(
            DefaultLinearFilterTimeConstantSeconds,
            DefaultAngularFilterTimeConstantSeconds)
    {
    }

    public VelocityEstimator2D(
        double linearFilterTimeConstantSeconds,
        double angularFilterTimeConstantSeconds)
    {
        _worldVelocityXFilter = new FirstOrderLowPassFilter(linearFilterTimeConstantSeconds);
        _worldVelocityYFilter = new FirstOrderLowPassFilter(linearFilterTimeConstantSeconds);
        _angularVelocityFilter = new FirstOrderLowPassFilter(angularFilterTimeConstantSeconds);
    }

    public VehicleState Update(
        Pose2D poseInWorld,
        double sampleTimestampSeconds)
    {
        NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
        NumericGuard.EnsureFiniteNonNegative(sampleTimestampSeconds, nameof(sampleTimestampSeconds));

        Pose2D normalizedPose = new(
            poseInWorld.XMeters,
            poseInWorld.YMeters,
            AngleMath.NormalizeRadians(poseInWorld.YawRadians));

        if (!_hasPreviousSample)
        {
            return Reset(normalizedPose, sampleTimestampSeconds);
        }

        // A timestamp that does not advance throws before any field changes, so the previous
        // sample stays as the baseline for the next call.
        double dtSeconds = sampleTimestampSeconds - _previousTimestampSeconds;
        if (dtSeconds <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sampleTimestampSeconds),
                "新定位样本的单调时间戳必须严格大于上一帧。");
        }

        // Example: x moving from 1.00 m to 1.05 m over 0.05 s gives a raw 1.0 m/s.
        double rawWorldVx = (normalizedPose.XMeters - _previousPoseInWorld.XMeters) / dtSeconds;
        double rawWorldVy = (normalizedPose.YMeters - _previousPoseInWorld.YMeters) / dtSeconds;
        double rawOmega = AngleMath.ShortestDifferenceRadians(
            normalizedPose.YawRadians,
            _previousPoseInWorld.YawRadians) / dtSeconds;

        // The filters were reset without a seed, so the first difference after a new baseline
        // passes through unchanged and later ones are smoothed.
        Twist2D filteredTwistInWorld = new(
            _worldVelocityXFilter.Update(rawWorldVx, dtSeconds),
            _worldVelocityYFilter.Update(rawWorldVy, dtSeconds),
            _angularVelocityFilter.Update(rawOmega, dtSeconds));

        _previousPoseInWorld = normalizedPose;
        _previousTimestampSeconds = sampleTimestampSeconds;

        // Velocity is reported as valid from the second sample after a baseline onward.
        return new VehicleState(
            sampleTimestampSeconds,
            normalizedPose,
            filteredTwistInWorld,
            hasValidVelocityEstimate: true);
    }

    /// <summary>
    /// Makes this sample the new baseline and clears the filters, returning its pose with zero
    /// velocity flagged invalid.
    /// </summary>
    public VehicleState Reset(Pose2D poseInWorld, double sampleTimestampSeconds)
    {
        NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
        NumericGuard.EnsureFiniteNonNegative(sampleTimestampSeconds, nameof(sampleTimestampSeconds));

        _previousPoseInWorld = new Pose2D(
            poseInWorld.XMeters,
            poseInWorld.YMeters,
            AngleMath.NormalizeRadians(poseInWorld.YawRadians));
        _previousTimestampSeconds = sampleTimestampSeconds;
        _hasPreviousSample = true;

        _worldVelocityXFilter.Reset();
        _worldVelocityYFilter.Reset();
        _angularVelocityFilter.Reset();

        return new VehicleState(
            sampleTimestampSeconds,
            _previousPoseInWorld,
            Twist2D.Zero,
            hasValidVelocityEstimate: false);
    }

    /// <summary>
    /// Sets the baseline to the identity pose and zero time. The cleared flag, not these values, is
    /// what makes the next Update start over.
    /// </summary>
    public void Reset()
    {
        _hasPreviousSample = false;
        _previousPoseInWorld = Pose2D.Identity;
        _previousTimestampSeconds = 0.0;

        _worldVelocityXFilter.Reset();
        _worldVelocityYFilter.Reset();
        _angularVelocityFilter.Reset();
    }
}
