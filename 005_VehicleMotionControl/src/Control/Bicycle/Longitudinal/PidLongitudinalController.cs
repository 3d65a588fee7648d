/*
 * Produces a longitudinal speed command as the reference speed plus an optional PID correction.
 * Feedback is switched on and off with hysteresis on the speed error. The PID state is cleared
 * whenever feedback turns off, the reference direction flips, the velocity estimate is missing or
 * the reference is near zero. Without feedback the command is the reference clamped to the limit;
 * with feedback the correction limits keep the command between zero and the limit on the
 * reference's side.
 */
using System;
using VehicleMotionControl.Control.Common;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Control.Bicycle.Longitudinal
{
    public sealed class PidLongitudinalController : ILongitudinalController
    {
        /// <summary>
        /// References within this distance of zero count as a stop request.
        /// </summary>
        private const double StopSpeedToleranceMetersPerSecond = 1.0E-6;
        private readonly PidController _feedbackPid;
        /// <summary>
        /// Hysteresis state: whether the PID correction is currently applied.
        /// </summary>
        private bool _feedbackActive;
        /// <summary>
        /// Sign of the last nonzero reference, or 0 after Reset, so the first call never counts as
        /// a flip.
        /// </summary>
        private int _referenceDirection;

        public PidLongitudinalController(
            double proportionalGain,
            double integralGainPerSecond,
            double derivativeGainSeconds,
            double maximumIntegralCorrectionMetersPerSecond,
            double maximumCommandSpeedMetersPerSecond,
            double feedbackEnableErrorMetersPerSecond = 0.025D,
            double feedbackDisableErrorMetersPerSecond = 0.015D)
        {
            NumericGuard.EnsureFinitePositive(maximumCommandSpeedMetersPerSecond, nameof(maximumCommandSpeedMetersPerSecond));
            NumericGuard.EnsureFiniteNonNegative(feedbackEnableErrorMetersPerSecond, nameof(feedbackEnableErrorMetersPerSecond));
            NumericGuard.EnsureFiniteNonNegative(feedbackDisableErrorMetersPerSecond, nameof(feedbackDisableErrorMetersPerSecond));
            // Requiring disable ≤ enable leaves a band of errors in which the current on/off state
            // is kept.
            if (feedbackDisableErrorMetersPerSecond > feedbackEnableErrorMetersPerSecond)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(feedbackDisableErrorMetersPerSecond),
                    "纵向反馈关闭阈值不能大于开启阈值。");
            }

            _feedbackPid = new PidController(
                proportionalGain,
                integralGainPerSecond,
                derivativeGainSeconds,
                maximumIntegralCorrectionMetersPerSecond,
                true);
            MaximumCommandSpeedMetersPerSecond = maximumCommandSpeedMetersPerSecond;
            FeedbackEnableErrorMetersPerSecond = feedbackEnableErrorMetersPerSecond;
            FeedbackDisableErrorMetersPerSecond = feedbackDisableErrorMetersPerSecond;
        }

        public double MaximumCommandSpeedMetersPerSecond { get; }

        public double FeedbackEnableErrorMetersPerSecond { get; }

        public double FeedbackDisableErrorMetersPerSecond { get; }

        public bool FeedbackActive => _feedbackActive;

        public double LastRawSpeedErrorMetersPerSecond { get; private set; }

        public double LastEffectiveSpeedErrorMetersPerSecond { get; private set; }

        public double LastCorrectionMetersPerSecond { get; private set; }

        public double LastCommandSpeedMetersPerSecond { get; private set; }

        public double ComputeSpeedMetersPerSecond(
            double referenceSpeedMetersPerSecond,
            double actualLongitudinalSpeedMetersPerSecond,
            bool hasValidVelocityEstimate,
            double deltaTimeSeconds)
        {
            NumericGuard.EnsureFinite(referenceSpeedMetersPerSecond, nameof(referenceSpeedMetersPerSecond));
            NumericGuard.EnsureFinite(actualLongitudinalSpeedMetersPerSecond, nameof(actualLongitudinalSpeedMetersPerSecond));
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));

            double referenceSpeed = referenceSpeedMetersPerSecond;
            // A stop request resets everything, including the remembered direction, and returns
            // exactly 0.
            if (Math.Abs(referenceSpeed) <= StopSpeedToleranceMetersPerSecond)
            {
                Reset();
                return 0.0D;
            }

            int currentDirection = Math.Sign(referenceSpeed);
            // A switch between forward and reverse clears the PID and turns feedback off, so
            // correction built up in the old direction is not carried over.
            if (_referenceDirection != 0 && currentDirection != _referenceDirection)
            {
                ResetFeedbackState();
            }

            _referenceDirection = currentDirection;
            // Without a usable measurement there is no error to feed back, so the PID is cleared
            // and the feedforward command is used.
            if (!hasValidVelocityEstimate)
            {
                ResetFeedbackState();
                LastRawSpeedErrorMetersPerSecond = 0.0D;
                return SetFeedforwardCommand(referenceSpeed);
            }

            double rawError = referenceSpeed - actualLongitudinalSpeedMetersPerSecond;
            LastRawSpeedErrorMetersPerSecond = rawError;
            UpdateFeedbackState(Math.Abs(rawError));
            if (!_feedbackActive)
            {
                return SetFeedforwardCommand(referenceSpeed);
            }

            LastEffectiveSpeedErrorMetersPerSecond = rawError;
            // These limits keep reference plus correction within [0, max] when driving forward and
            // within [−max, 0] in reverse. Example: reference 0.8 and limit 1.0 give a correction
            // range of [−0.8, 0.2].
            GetCorrectionLimits(referenceSpeed, out double minimumCorrection, out double maximumCorrection);
            LastCorrectionMetersPerSecond = _feedbackPid.Update(
                referenceSpeed,
                actualLongitudinalSpeedMetersPerSecond,
                deltaTimeSeconds,
                minimumCorrection,
                maximumCorrection);
            // No clamp is applied here; the command range is set only through the limits handed to
            // the PID.
            LastCommandSpeedMetersPerSecond = referenceSpeed + LastCorrectionMetersPerSecond;
            return LastCommandSpeedMetersPerSecond;
        }

        public void Reset()
        {
            ResetFeedbackState();
            _referenceDirection = 0;
            LastRawSpeedErrorMetersPerSecond = 0.0D;
            LastEffectiveSpeedErrorMetersPerSecond = 0.0D;
            LastCorrectionMetersPerSecond = 0.0D;
            LastCommandSpeedMetersPerSecond = 0.0D;
        }

        /// <summary>
        /// Feedforward path: records zero correction and zero effective error, and clamps the
        /// reference to ±MaximumCommandSpeedMetersPerSecond.
        /// </summary>
        private double SetFeedforwardCommand(double referenceSpeed)
        {
            LastEffectiveSpeedErrorMetersPerSecond = 0.0D;
            LastCorrectionMetersPerSecond = 0.0D;
            LastCommandSpeedMetersPerSecond = InterpolationMath.Clamp(
                referenceSpeed,
                -MaximumCommandSpeedMetersPerSecond,
                MaximumCommandSpeedMetersPerSecond);
            return LastCommandSpeedMetersPerSecond;
        }

        /// <summary>
        /// Feedback turns on when the error exceeds the enable threshold. It turns off, clearing
        /// the PID, when the error falls to the disable threshold or below, and errors in between
        /// keep the current state. Example with defaults: 0.02 while off stays off, 0.03 turns it
        /// on, a later 0.02 keeps it on and 0.01 turns it off.
        /// </summary>
        private void UpdateFeedbackState(double absoluteError)
        {
            if (_feedbackActive)
            {
                if (absoluteError <= FeedbackDisableErrorMetersPerSecond)
                {
                    ResetFeedbackState();
                }

                return;
            }

            if (absoluteError > FeedbackEnableErrorMetersPerSecond)
            {
                _feedbackActive = true;
            }
        }

        /// <summary>
        /// Clears the PID and disables feedback, but leaves the direction and diagnostics
        /// untouched.
        /// </summary>
        private void ResetFeedbackState()
        {
            _feedbackPid.Reset();
            _feedbackActive = false;
        }

        /// <summary>
        /// For a negative reference, the limits mirror the positive case.
        /// </summary>
        private void GetCorrectionLimits(double referenceSpeed, out double minimumCorrection, out double maximumCorrection)
        {
            if (referenceSpeed > 0.0D)
            {
                minimumCorrection = -referenceSpeed;
                maximumCorrection = MaximumCommandSpeedMetersPerSecond - referenceSpeed;
                return;
            }

            minimumCorrection = -MaximumCommandSpeedMetersPerSecond - referenceSpeed;
            maximumCorrection = -referenceSpeed;
        }
    }
}
