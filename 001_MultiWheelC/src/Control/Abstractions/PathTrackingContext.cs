/*
 * Freezes one controller cycle's inputs: body-frame velocity feedback, a trajectory projection,
 * reference speed, feedforward curvature, cycle time and motion direction. The constructor
 * validates every number before storing anything and normalizes the direction. The derived
 * properties either read lateral error, heading error, remaining distance and reference curvature
 * straight from the projection, or project the measured velocity onto the motion direction.
 */
using System;
using GallaZa.Shared;
using MultiWheelC.Trajectory;

namespace MultiWheelC.Control.Abstractions;

/// <summary>单个控制器周期的冻结输入：实际速度反馈、轨迹投影与前馈曲率。</summary>
public readonly struct PathTrackingContext
{
    /// <summary>创建一次有限且合法的控制输入；非有限参数会被拒绝。</summary>
    public PathTrackingContext(
        Twist2D actualTwistInBody,
        bool hasValidVelocityEstimate,
        TrajectoryProjection projection,
        double controlReferenceSpeedMetersPerSecond,
        double feedforwardCurvaturePerMeter,
        double deltaTimeSeconds,
        double motionDirectionInBodyRadians = 0d)
    {
        // Speed, curvature and direction only need to be finite, but the cycle time must also be
        // strictly positive, so a zero period throws.
        EnsureFinite(controlReferenceSpeedMetersPerSecond, nameof(controlReferenceSpeedMetersPerSecond));
        EnsureFinite(feedforwardCurvaturePerMeter, nameof(feedforwardCurvaturePerMeter));
        EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
        EnsureFinite(motionDirectionInBodyRadians, nameof(motionDirectionInBodyRadians));
        NumericGuard.EnsureFinite(actualTwistInBody, nameof(actualTwistInBody));

        ActualTwistInBody = actualTwistInBody;
        HasValidVelocityEstimate = hasValidVelocityEstimate;
        Projection = projection;
        ControlReferenceSpeedMetersPerSecond = controlReferenceSpeedMetersPerSecond;
        FeedforwardCurvaturePerMeter = feedforwardCurvaturePerMeter;
        DeltaTimeSeconds = deltaTimeSeconds;
        MotionDirectionInBodyRadians = AngleMath.NormalizeRadians(motionDirectionInBodyRadians);
    }

    /// <summary>车体系下的实际速度。</summary>
    public Twist2D ActualTwistInBody { get; }

    public TrajectoryProjection Projection { get; }

    public double DeltaTimeSeconds { get; }

    public double ControlReferenceSpeedMetersPerSecond { get; }

    /// <summary>实际速度在车体系运动方向上的分量，用于纵向速度闭环。</summary>
    public double ActualLongitudinalSpeedMetersPerSecond =>
        Math.Cos(MotionDirectionInBodyRadians) * ActualTwistInBody.VxMetersPerSecond
            + Math.Sin(MotionDirectionInBodyRadians) * ActualTwistInBody.VyMetersPerSecond;

    /// <summary>
    /// Direction 0 makes the longitudinal speed equal Vx and π/2 makes it Vy; for example,
    /// direction π/4 with Vx = Vy = 1 gives about 1.414.
    /// </summary>
    public double MotionDirectionInBodyRadians { get; }

    /// <summary>投影得到的参考路径当前曲率，不继续预瞄。</summary>
    public double ReferenceCurvaturePerMeter => Projection.ReferencePoint.CurvaturePerMeter;

    public double FeedforwardCurvaturePerMeter { get; }

    public double LateralErrorMeters => Projection.LateralErrorMeters;

    public double HeadingErrorRadians => Projection.HeadingErrorRadians;

    public double RemainingDistanceMeters => Projection.RemainingDistanceMeters;

    /// <summary>
    /// Stored exactly as passed; the constructor does not check it against the twist.
    /// </summary>
    public bool HasValidVelocityEstimate { get; }

    private static void EnsureFinitePositive(double value, string parameterName)
    {
        // Rejects zero and negative periods as well as NaN and infinities.
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
        {
            throw new ArgumentOutOfRangeException(parameterName, "轨迹跟踪控制周期必须是正有限值。");
        }
    }

    private static void EnsureFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "轨迹跟踪参考速度必须是有限值。");
        }
    }
}
