/*
 * Computes a longitudinal speed command as the path-tracking reference speed plus a PID feedback
 * correction. The correction applies only when the reference is nonzero, the velocity estimate is
 * valid and the speed error lies outside a deadband. In every other case the PID state is reset,
 * and the method returns zero or the reference clamped to the speed limit. Before each PID update,
 * a correction range is chosen so that reference plus correction stays between zero and the limit
 * on the reference's side. For example, a reference of 1.0 with a 2.0 limit allows corrections
 * from -1.0 to 1.0.
 */
using System;
using MultiWheelC.Control.Abstractions;
using MultiWheelC.Control.Common;

namespace MultiWheelC.Control.Longitudinal
{
    /// <summary>
    /// PID 纵向控制器。
    /// 将纵向速度控制表示为“参考速度 + 速度误差反馈修正”。
    /// 估计速度不可用时复位误差状态并输出参考速度，
    /// 不能因为估计值失效而主动制动。
    /// </summary>
    public sealed class PidLongitudinalController : ILongitudinalController
    {
        /// <summary>
        /// A reference speed with a magnitude at or below this value is treated as a stop request,
        /// not as motion to be tracked.
        /// </summary>
        private const double ReferenceStopDeadbandMetersPerSecond = 1e-6;

        private readonly PidController _feedbackPid;

        public PidLongitudinalController(
            double proportionalGain,
            double integralGainPerSecond,
            double derivativeGainSeconds,
            double maximumIntegralCorrectionMetersPerSecond,
            double maximumCommandSpeedMetersPerSecond,
            double speedErrorDeadbandMetersPerSecond = 0.025)
        {
            // Only the speed limit and the error deadband are checked here; the gains and the
            // integral limit go straight to PidController.
            EnsureFinitePositive(
                maximumCommandSpeedMetersPerSecond,
                nameof(maximumCommandSpeedMetersPerSecond));
            EnsureFiniteNonNegative(
                speedErrorDeadbandMetersPerSecond,
                nameof(speedErrorDeadbandMetersPerSecond));

            // The PID is built once and kept for the controller's lifetime, so its internal state
            // carries across calls until Reset.
            _feedbackPid = new PidController(
                proportionalGain,
                integralGainPerSecond,
                derivativeGainSeconds,
                maximumIntegralCorrectionMetersPerSecond,
                derivativeOnMeasurement: true);

            MaximumCommandSpeedMetersPerSecond = maximumCommandSpeedMetersPerSecond;
            SpeedErrorDeadbandMetersPerSecond = speedErrorDeadbandMetersPerSecond;
        }

        public PidController FeedbackPid => _feedbackPid;

        public double MaximumCommandSpeedMetersPerSecond { get; }

        public double SpeedErrorDeadbandMetersPerSecond { get; }

        /// <summary>
        /// These diagnostics read the PID's last values and are not updated by the early-return
        /// branches of ComputeSpeedMetersPerSecond.
        /// </summary>
        public double LastSpeedErrorMetersPerSecond => _feedbackPid.LastError;

        public double LastProportionalCorrectionMetersPerSecond =>
            _feedbackPid.LastProportionalOutput;

        public double LastIntegralCorrectionMetersPerSecond =>
            _feedbackPid.LastIntegralOutput;

        public double LastDerivativeCorrectionMetersPerSecond =>
            _feedbackPid.LastDerivativeOutput;

        public double ComputeSpeedMetersPerSecond(PathTrackingContext context)
        {
            var referenceSpeed = context.ControlReferenceSpeedMetersPerSecond;

            // Resetting on stop keeps accumulated correction from a previous motion out of the
            // next start.
            if (Math.Abs(referenceSpeed) <= ReferenceStopDeadbandMetersPerSecond)
            {
                Reset();
                return 0.0;
            }

            // 估计失效时复位误差状态、保持参考速度，不能因为估计无效而减速。
            if (!context.HasValidVelocityEstimate)
            {
                Reset();
                return LimitReferenceSpeed(referenceSpeed);
            }

            var speedError = referenceSpeed
                - context.ActualLongitudinalSpeedMetersPerSecond;

            // Inside the deadband the PID is reset, not held. For example, with a 0.025 deadband,
            // a reference of 1.0 and an actual speed of 0.98, the 0.02 error returns 1.0 and
            // clears the PID state.
            if (Math.Abs(speedError) <= SpeedErrorDeadbandMetersPerSecond)
            {
                Reset();
                return LimitReferenceSpeed(referenceSpeed);
            }

            GetCorrectionOutputRange(
                referenceSpeed,
                out var minimumCorrection,
                out var maximumCorrection);

            // The PID receives the reference and the measured speed rather than the precomputed
            // error, along with the per-call bounds.
            var correction = _feedbackPid.Update(
                referenceSpeed,
                context.ActualLongitudinalSpeedMetersPerSecond,
                context.DeltaTimeSeconds,
                minimumCorrection,
                maximumCorrection);

            // This sum is not clamped again; the bounds from GetCorrectionOutputRange set its
            // range.
            return referenceSpeed + correction;
        }

        public void Reset()
        {
            _feedbackPid.Reset();
        }

        private void GetCorrectionOutputRange(
            double referenceSpeedMetersPerSecond,
            out double minimumCorrectionMetersPerSecond,
            out double maximumCorrectionMetersPerSecond)
        {
            // Zero never reaches here because of the stop check, so the else branch only handles
            // reverse motion. With a reference of 3.0 and a limit of 2.0, the range is -3.0 to
            // -1.0, so the command stays within 0.0 to 2.0.
            if (referenceSpeedMetersPerSecond > 0.0)
            {
                // 前进时不允许修正项把命令变成倒车。
                minimumCorrectionMetersPerSecond = -referenceSpeedMetersPerSecond;
                maximumCorrectionMetersPerSecond =
                    MaximumCommandSpeedMetersPerSecond - referenceSpeedMetersPerSecond;
            }
            else
            {
                // 倒车时不允许修正项把命令变成前进。
                minimumCorrectionMetersPerSecond =
                    -MaximumCommandSpeedMetersPerSecond - referenceSpeedMetersPerSecond;
                maximumCorrectionMetersPerSecond =
                    -referenceSpeedMetersPerSecond;
            }
        }

        /// <summary>
        /// Clamps to the symmetric limit; for example, 2.5 becomes 2.0 with a limit of 2.0.
        /// </summary>
        private double LimitReferenceSpeed(double referenceSpeedMetersPerSecond)
        {
            return Math.Max(
                -MaximumCommandSpeedMetersPerSecond,
                Math.Min(
                    MaximumCommandSpeedMetersPerSecond,
                    referenceSpeedMetersPerSecond));
        }

        private static void EnsureFinitePositive(double value, string parameterName)
        {
            // NaN is tested explicitly because any comparison with NaN is false, so value <= 0.0
            // alone would let it through.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "纵向控制器最大命令速度必须是正有限值。");
            }
        }

        private static void EnsureFiniteNonNegative(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "纵向控制器速度误差死区必须是非负有限值。");
            }
        }
    }
}
