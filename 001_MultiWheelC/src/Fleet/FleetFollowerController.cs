/*
 * Turns the gap between a target and a current pose, both relative to the leader, into a bounded
 * body-frame twist for the follower. ComputeCorrection composes the current pose with the inverse
 * of the target to form an error pose, shrinks each component by its deadband and hands the result
 * to the shared proportional controller. LimitCorrection then scales the linear part to the speed
 * limit and clamps the angular part. The controller keeps no state between calls beyond its fixed
 * configuration.
 */
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Geometry;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

/// <summary>
/// Converts a time-varying pose in the leader frame into a bounded velocity correction
/// in the follower body frame. The existing <see cref="PoseFeedbackController"/> owns
/// only the proportional law; this class owns position/heading deadbands, finite
/// saturation and the frame relation required by the fleet geometry.
/// </summary>
public sealed class FleetFollowerController
{
    private readonly PoseFeedbackController _feedback;
    private readonly double _maximumLinearCorrectionMetersPerSecond;
    private readonly double _maximumAngularCorrectionRadiansPerSecond;
    private readonly double _positionDeadbandMeters;
    private readonly double _headingDeadbandRadians;

    /// <summary>
    /// Limits must be finite and positive, and deadbands finite and non-negative. A heading
    /// deadband is capped at π because no wrapped heading error is larger. Invalid values throw
    /// ArgumentOutOfRangeException before any field is set.
    /// </summary>
    public FleetFollowerController(
        double positionGainPerSecond,
        double headingGainPerSecond,
        double maximumLinearCorrectionMetersPerSecond,
        double maximumAngularCorrectionRadiansPerSecond,
        double positionDeadbandMeters = 0,
        double headingDeadbandRadians = 0)
    {
        _feedback = new PoseFeedbackController(positionGainPerSecond,
            headingGainPerSecond);
        if (!double.IsFinite(maximumLinearCorrectionMetersPerSecond)
            || maximumLinearCorrectionMetersPerSecond <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(maximumLinearCorrectionMetersPerSecond));
        if (!double.IsFinite(maximumAngularCorrectionRadiansPerSecond)
            || maximumAngularCorrectionRadiansPerSecond <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(maximumAngularCorrectionRadiansPerSecond));
        if (!double.IsFinite(positionDeadbandMeters) || positionDeadbandMeters < 0)
            throw new ArgumentOutOfRangeException(nameof(positionDeadbandMeters));
        if (!double.IsFinite(headingDeadbandRadians)
            || headingDeadbandRadians < 0
            || headingDeadbandRadians > Math.PI)
            throw new ArgumentOutOfRangeException(nameof(headingDeadbandRadians));
        _maximumLinearCorrectionMetersPerSecond = maximumLinearCorrectionMetersPerSecond;
        _maximumAngularCorrectionRadiansPerSecond = maximumAngularCorrectionRadiansPerSecond;
        _positionDeadbandMeters = positionDeadbandMeters;
        _headingDeadbandRadians = headingDeadbandRadians;
    }

    /// <summary>
    /// Computes the follower body velocity needed to move from the current relative
    /// pose to the target relative pose.
    /// </summary>
    public Twist2D ComputeCorrection(
        Pose2D targetRelativePose,
        Pose2D currentRelativePose)
    {
        // Composing a pose with its own inverse gives the identity, so the error is the identity
        // exactly when the current pose equals the target.
        Pose2D error = FrameTransform2D.ComposePose(
            currentRelativePose,
            FrameTransform2D.InversePose(targetRelativePose));
        // x and y are each shrunk by the same position deadband on their own, so the dead zone is
        // a square rather than a circle.
        Pose2D deadbanded = new(
            ApplyDeadband(error.XMeters, _positionDeadbandMeters),
            ApplyDeadband(error.YMeters, _positionDeadbandMeters),
            ApplyDeadband(error.YawRadians, _headingDeadbandRadians));
        // The error is compared against Identity, the zero-error pose, with Zero as the twist
        // argument, so only the deadbanded error drives the result.
        Twist2D unlimited = _feedback.Compute(
            Pose2D.Identity,
            deadbanded,
            Twist2D.Zero);
        return LimitCorrection(unlimited);
    }

    private Twist2D LimitCorrection(Twist2D correction)
    {
        double vx = correction.VxMetersPerSecond;
        double vy = correction.VyMetersPerSecond;
        // Hypot gives the planar speed, so the limit applies to the combined speed rather than to
        // each axis.
        double linear = double.Hypot(vx, vy);
        // Also catches NaN, which would otherwise slip past the comparison below and reach the
        // wheels.
        if (!double.IsFinite(linear))
            throw new ArithmeticException(
                "从车纠偏合速度超出可计算范围。");
        // Scaling both components by one factor keeps the direction. For example, (0.3, 0.4) has
        // speed 0.5, and a 0.25 limit gives a scale of 0.5 and a result of (0.15, 0.2).
        if (linear > _maximumLinearCorrectionMetersPerSecond)
        {
            double scale = _maximumLinearCorrectionMetersPerSecond / linear;
            vx *= scale;
            vy *= scale;
        }

        // Rotation is clamped on its own, so a large heading error never reduces the linear
        // correction.
        double omega = Math.Clamp(
            correction.OmegaRadiansPerSecond,
            -_maximumAngularCorrectionRadiansPerSecond,
            _maximumAngularCorrectionRadiansPerSecond);
        return new Twist2D(vx, vy, omega);
    }

    /// <summary>
    /// Subtracting the deadband keeps the output continuous at its edge. For example, with a 0.02
    /// deadband an error of 0.05 gives 0.03 and an error of -0.01 gives 0. Math.Sign throws
    /// ArithmeticException on a NaN error.
    /// </summary>
    private static double ApplyDeadband(double error, double deadband) =>
        Math.Sign(error) * Math.Max(0, Math.Abs(error) - deadband);
}
