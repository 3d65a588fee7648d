/*
 * Computes a front-wheel steering angle for a bicycle model with a Stanley law. A reference point
 * and path tangent come either from projecting the front axle onto trajectory points or directly
 * from the caller. The travel direction picks the axis along which errors are measured. A
 * cross-track term, a heading term and a feedforward angle are then summed and clamped. Each step
 * is checked for non-finite results, and the parts of the last successful command stay readable
 * until Reset.
 */
using System;
using System.Collections.Generic;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace VehicleMotionControl.Control.Bicycle.Lateral
{
    public sealed class StanleyLateralController : ILateralController
    {
        /// <summary>
        /// Speeds within this distance of zero give no direction.
        /// </summary>
        private const double DirectionSpeedToleranceMetersPerSecond = 1.0E-6;
        private const double DefaultMinimumSpeedMetersPerSecond = 0.15D;

        /// <summary>
        /// Cross-track gain may be zero, which makes the cross-track term atan(0) = 0. The minimum
        /// speed must be positive because it bounds the gain speed from below.
        /// </summary>
        public StanleyLateralController(
            double wheelbaseMeters,
            double crossTrackGainPerSecond,
            double maximumSteeringAngleRadians,
            double minimumSpeedMetersPerSecond = DefaultMinimumSpeedMetersPerSecond,
            bool useActualSpeedForGain = true)
        {
            NumericGuard.EnsureFinitePositive(wheelbaseMeters, nameof(wheelbaseMeters));
            NumericGuard.EnsureFiniteNonNegative(crossTrackGainPerSecond, nameof(crossTrackGainPerSecond));
            NumericGuard.EnsureFinitePositive(maximumSteeringAngleRadians, nameof(maximumSteeringAngleRadians));
            NumericGuard.EnsureFinitePositive(minimumSpeedMetersPerSecond, nameof(minimumSpeedMetersPerSecond));
            // Keeping the limit below π/2 keeps the clamped command inside the open range the
            // bicycle model accepts.
            if (maximumSteeringAngleRadians >= Math.PI / 2.0D)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumSteeringAngleRadians),
                    "自行车模型的最大转角必须小于π/2。");
            }

            WheelbaseMeters = wheelbaseMeters;
            CrossTrackGainPerSecond = crossTrackGainPerSecond;
            MaximumSteeringAngleRadians = maximumSteeringAngleRadians;
            MinimumSpeedMetersPerSecond = minimumSpeedMetersPerSecond;
            UseActualSpeedForGain = useActualSpeedForGain;
        }

        public double WheelbaseMeters { get; }

        public double CrossTrackGainPerSecond { get; }

        public double MaximumSteeringAngleRadians { get; }

        public double MinimumSpeedMetersPerSecond { get; }

        public bool UseActualSpeedForGain { get; }

        public double LastCrossTrackCorrectionRadians { get; private set; }

        public double LastHeadingCorrectionRadians { get; private set; }

        public double LastFeedbackCorrectionRadians { get; private set; }

        public double LastFeedforwardSteeringAngleRadians { get; private set; }

        public double LastCommandSteeringAngleRadians { get; private set; }

        /// <summary>
        /// Interface entry: checks the speeds and that the time step is finite and positive, then
        /// forwards to the projecting overload without the time step.
        /// </summary>
        double ILateralController.ComputeSteeringAngleRadians(
            Pose2D frontAxlePoseInWorld,
            double referenceFrontAxleSpeedMetersPerSecond,
            double actualFrontAxleSpeedMetersPerSecond,
            bool hasValidVelocityEstimate,
            double deltaTimeSeconds,
            IReadOnlyList<TrajectoryPoint> referencePoints,
            double? previewFeedforwardSteeringAngleRadians)
        {
            ValidateSpeeds(referenceFrontAxleSpeedMetersPerSecond, actualFrontAxleSpeedMetersPerSecond);
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
            return ComputeSteeringAngleRadians(
                frontAxlePoseInWorld,
                referenceFrontAxleSpeedMetersPerSecond,
                actualFrontAxleSpeedMetersPerSecond,
                hasValidVelocityEstimate,
                referencePoints,
                previewFeedforwardSteeringAngleRadians);
        }

        public double ComputeSteeringAngleRadians(
            Pose2D frontAxlePoseInWorld,
            double referenceFrontAxleSpeedMetersPerSecond,
            double actualFrontAxleSpeedMetersPerSecond,
            bool hasValidVelocityEstimate,
            IReadOnlyList<TrajectoryPoint> referencePoints,
            double? previewFeedforwardSteeringAngleRadians = null)
        {
            ValidateSpeeds(referenceFrontAxleSpeedMetersPerSecond, actualFrontAxleSpeedMetersPerSecond);
            // The front axle position is projected onto the reference points. The returned point
            // supplies position and yaw, and the tangent comes from a segment of the list.
            TrajectoryPoint reference = TrajectoryProjector.Project(
                referencePoints,
                new Point2D(frontAxlePoseInWorld.XMeters, frontAxlePoseInWorld.YMeters),
                out _,
                out double? tangentYawRadians);
            // A null tangent means no segment of nonzero length was found, so there is no path
            // direction to steer against.
            if (!tangentYawRadians.HasValue)
            {
                throw new ArgumentException(
                    "Stanley局部参考至少需要一条非退化线段以确定路径切向。",
                    nameof(referencePoints));
            }

            return ComputeSteeringAngleRadians(
                frontAxlePoseInWorld,
                referenceFrontAxleSpeedMetersPerSecond,
                actualFrontAxleSpeedMetersPerSecond,
                hasValidVelocityEstimate,
                reference,
                tangentYawRadians.Value,
                previewFeedforwardSteeringAngleRadians);
        }

        public double ComputeSteeringAngleRadians(
            Pose2D frontAxlePoseInWorld,
            double referenceFrontAxleSpeedMetersPerSecond,
            double actualFrontAxleSpeedMetersPerSecond,
            bool hasValidVelocityEstimate,
            TrajectoryPoint reference,
            double pathTangentYawRadians,
            double? previewFeedforwardSteeringAngleRadians = null)
        {
            ValidateSpeeds(referenceFrontAxleSpeedMetersPerSecond, actualFrontAxleSpeedMetersPerSecond);
            NumericGuard.EnsureFinite(pathTangentYawRadians, nameof(pathTangentYawRadians));
            if (previewFeedforwardSteeringAngleRadians.HasValue)
            {
                double previewFeedforward = previewFeedforwardSteeringAngleRadians.Value;
                NumericGuard.EnsureFinite(previewFeedforward, nameof(previewFeedforwardSteeringAngleRadians));
                if (Math.Abs(previewFeedforward) >= Math.PI / 2.0D)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(previewFeedforwardSteeringAngleRadians),
                        "预瞄前馈转角必须在(-π/2, π/2)内。");
                }
            }

            double referenceYaw = AngleMath.NormalizeRadians(reference.PoseInWorld.YawRadians);
            double normalizedTangent = AngleMath.NormalizeRadians(pathTangentYawRadians);
            // Yields +1 or −1; GetDirection describes the order in which this is decided.
            int direction = GetDirection(
                referenceFrontAxleSpeedMetersPerSecond,
                actualFrontAxleSpeedMetersPerSecond,
                hasValidVelocityEstimate,
                normalizedTangent,
                referenceYaw);
            // Errors are measured along the path tangent when driving forward and along the
            // reversed tangent when backing up.
            double longitudinalAxis = AngleMath.NormalizeRadians(
                normalizedTangent + (direction < 0 ? Math.PI : 0.0D));
            // This is the angle between that axis and the reference yaw. It serves as the default
            // feedforward, and in reverse its cosine divides the heading gain, so values at or
            // beyond π/2 are refused.
            double effectiveHeadingError = AngleMath.ShortestDifferenceRadians(longitudinalAxis, referenceYaw);
            if (Math.Abs(effectiveHeadingError) >= Math.PI / 2.0D)
            {
                throw new ArgumentException(
                    "路径切向、车头航向和行驶方向不符合前轮转角小于π/2的约束。",
                    nameof(reference));
            }

            // Actual speed is used only when configured and a valid estimate exists, and the
            // result never drops below the minimum, so k/v stays bounded near standstill. Example:
            // k = 1, speed 0.1 and minimum 0.15 give k/v ≈ 6.67.
            double gainSpeed = Math.Max(
                Math.Abs(UseActualSpeedForGain && hasValidVelocityEstimate
                    ? actualFrontAxleSpeedMetersPerSecond
                    : referenceFrontAxleSpeedMetersPerSecond),
                MinimumSpeedMetersPerSecond);
            double normalizedCrossTrackGain = EnsureFiniteCalculation(CrossTrackGainPerSecond / gainSpeed);
            double deltaX = EnsureFiniteCalculation(reference.PoseInWorld.XMeters - frontAxlePoseInWorld.XMeters);
            double deltaY = EnsureFiniteCalculation(reference.PoseInWorld.YMeters - frontAxlePoseInWorld.YMeters);
            // Lateral offset of the reference point from the front axle in the axis frame,
            // positive when the reference lies to the left of the axis. Example: axis 0 and a
            // reference 0.2 m in +y give +0.2, and with k/v = 2 the correction is atan(0.4) ≈ 0.38
            // rad.
            double signedError = EnsureFiniteCalculation(
                -Math.Sin(longitudinalAxis) * deltaX + Math.Cos(longitudinalAxis) * deltaY);
            double crossTrackCorrection = Math.Atan(EnsureFiniteCalculation(normalizedCrossTrackGain * signedError));
            double estimatedYawError = AngleMath.ShortestDifferenceRadians(
                referenceYaw,
                AngleMath.NormalizeRadians(frontAxlePoseInWorld.YawRadians));
            // Driving forward, the yaw error passes with gain 1; reversing, it is multiplied by
            // −(1 + k·L/v)/cos(effective heading error). Example: k/v = 2, L = 2 m and an
            // effective error of 0 give a factor of −5.
            double headingCorrection = EnsureFiniteCalculation(
                (direction > 0 ? 1.0D : -EnsureFiniteCalculation((1.0D + EnsureFiniteCalculation(
                        normalizedCrossTrackGain * WheelbaseMeters))
                    / Math.Cos(effectiveHeadingError))) * estimatedYawError);
            double feedbackCorrection = EnsureFiniteCalculation(headingCorrection + crossTrackCorrection);
            // Without a preview angle, the effective heading error itself is the feedforward.
            double feedforward = previewFeedforwardSteeringAngleRadians ?? effectiveHeadingError;
            // The limit applies only after feedforward and feedback have been summed.
            double commandSteering = InterpolationMath.Clamp(
                EnsureFiniteCalculation(feedforward + feedbackCorrection),
                -MaximumSteeringAngleRadians,
                MaximumSteeringAngleRadians);

            // Diagnostics are written only after every check has passed, so a call that throws
            // leaves the previous values in place.
            LastCrossTrackCorrectionRadians = crossTrackCorrection;
            LastHeadingCorrectionRadians = headingCorrection;
            LastFeedbackCorrectionRadians = feedbackCorrection;
            LastFeedforwardSteeringAngleRadians = feedforward;
            LastCommandSteeringAngleRadians = commandSteering;
            return commandSteering;
        }

        /// <summary>
        /// Clears only the diagnostic values, since the controller keeps no other state between
        /// calls.
        /// </summary>
        public void Reset()
        {
            LastCrossTrackCorrectionRadians = 0.0D;
            LastHeadingCorrectionRadians = 0.0D;
            LastFeedbackCorrectionRadians = 0.0D;
            LastFeedforwardSteeringAngleRadians = 0.0D;
            LastCommandSteeringAngleRadians = 0.0D;
        }

        /// <summary>
        /// Reference speed decides first, then a valid measured speed. Only when both are within
        /// tolerance of zero does the geometry decide: forward if the path tangent is within π/2 of
        /// the reference yaw. Example: reference 0 and a measured −0.3 with a valid estimate give
        /// −1.
        /// </summary>
        private static int GetDirection(
            double referenceSpeed,
            double actualSpeed,
            bool hasValidVelocityEstimate,
            double pathTangent,
            double referenceYaw)
        {
            if (Math.Abs(referenceSpeed) > DirectionSpeedToleranceMetersPerSecond)
            {
                return referenceSpeed >= 0.0D ? 1 : -1;
            }

            if (hasValidVelocityEstimate && Math.Abs(actualSpeed) > DirectionSpeedToleranceMetersPerSecond)
            {
                return actualSpeed >= 0.0D ? 1 : -1;
            }

            return Math.Cos(pathTangent - referenceYaw) >= 0.0D ? 1 : -1;
        }

        private static void ValidateSpeeds(
            double referenceFrontAxleSpeedMetersPerSecond,
            double actualFrontAxleSpeedMetersPerSecond)
        {
            NumericGuard.EnsureFinite(referenceFrontAxleSpeedMetersPerSecond, nameof(referenceFrontAxleSpeedMetersPerSecond));
            NumericGuard.EnsureFinite(actualFrontAxleSpeedMetersPerSecond, nameof(actualFrontAxleSpeedMetersPerSecond));
        }

        /// <summary>
        /// Stops the computation with an ArithmeticException as soon as an intermediate overflows
        /// or becomes NaN, before it can reach the command.
        /// </summary>
        private static double EnsureFiniteCalculation(double value)
        {
            if (!NumericGuard.IsFinite(value))
            {
                throw new ArithmeticException("Stanley计算产生了非有限值。");
            }

            return value;
        }
    }
}
