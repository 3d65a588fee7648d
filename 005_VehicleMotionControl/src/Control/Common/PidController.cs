/*
 * A parallel PID controller that turns a set point and a measurement into a command bounded by
 * caller limits and optional per-second rate limits. Each Update call checks its inputs, narrows
 * the output range around the previous output, computes the three terms, and adjusts the integral
 * so it does not wind up against the range. Only then does it commit the integral, previous-sample
 * state and Last* diagnostics. LastOutput and LastDerivativeOutput also serve as state: the rate
 * limits and the derivative filter both read them on the next call, and Reset clears them together
 * with the private accumulators.
 */
using System;
using VehicleMotionControl.Internal.Mathematics;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Control.Common
{
    /// <summary>
    /// 可直接复用的并行式PID控制器。
    /// </summary>
    /// <remarks>
    /// 如果上层模块传入非法增益或者非法输出限幅，控制器会直接抛出异常，
    /// 避免错误参数在运行过程中被悄悄吞掉。
    /// </remarks>
    public sealed class PidController
    {
        /// <summary>
        /// Integral term as an output value, already multiplied by the integral gain and held
        /// within plus or minus MaximumIntegralOutput; it is written only at the end of a
        /// successful Update.
        /// </summary>
        private double _integralOutput;
        private double _previousError;
        private double _previousMeasurement;
        /// <summary>
        /// While false, which holds after construction and after Reset, the derivative term is
        /// zero, because there is no previous error or measurement to difference against.
        /// </summary>
        private bool _hasPreviousSample;

        /// <summary>
        /// 初始化PID控制器。
        /// </summary>
        /// <param name="proportionalGain">比例增益。</param>
        /// <param name="integralGainPerSecond">积分增益，单位为每秒。</param>
        /// <param name="derivativeGainSeconds">微分增益，单位为秒。</param>
        /// <param name="maximumIntegralOutput">积分项允许输出的最大绝对值。</param>
        /// <param name="derivativeOnMeasurement">
        /// 为 <c>true</c> 时对测量值做微分；为 <c>false</c> 时对误差做微分。
        /// 运动控制中默认采用测量值微分，可以避免设定值突变造成微分冲击。
        /// </param>
        public PidController(
            double proportionalGain,
            double integralGainPerSecond,
            double derivativeGainSeconds,
            double maximumIntegralOutput,
            bool derivativeOnMeasurement = true)
            : this(
                proportionalGain,
                integralGainPerSecond,
                derivativeGainSeconds,
                maximumIntegralOutput,
                maximumOutputRiseRatePerSecond: null,
                maximumOutputFallRatePerSecond: null,
                derivativeOnMeasurement: derivativeOnMeasurement,
                derivativeFilterTimeConstantSeconds: 0.0)
        {
        }

        /// <summary>
        /// 使用显式输出速率限制和微商滤波初始化PID控制器。
        /// </summary>
        /// <param name="proportionalGain">比例增益，必须是有限数。</param>
        /// <param name="integralGainPerSecond">积分增益，单位为每秒，必须是有限数。</param>
        /// <param name="derivativeGainSeconds">微分增益，单位为秒，必须是有限数。</param>
        /// <param name="maximumIntegralOutput">积分项最大绝对值，必须大于等于0。</param>
        /// <param name="maximumOutputRiseRatePerSecond">
        /// 正向输出变化速率上限，使用<c>null</c>表示禁用该限制。
        /// </param>
        /// <param name="maximumOutputFallRatePerSecond">
        /// 反向输出变化速率上限，使用<c>null</c>表示禁用该限制。
        /// </param>
        /// <param name="derivativeOnMeasurement">
        /// 为<c>true</c>时对测量值微分；为<c>false</c>时对误差微分。
        /// </param>
        /// <param name="derivativeFilterTimeConstantSeconds">
        /// 微商一阶滤波时间常数，单位为秒，必须大于等于0。
        /// </param>
        public PidController(
            double proportionalGain,
            double integralGainPerSecond,
            double derivativeGainSeconds,
            double maximumIntegralOutput,
            double? maximumOutputRiseRatePerSecond,
            double? maximumOutputFallRatePerSecond,
            bool derivativeOnMeasurement = true,
            double derivativeFilterTimeConstantSeconds = 0.0)
        {
            // All checks run before any property is set, so a rejected argument leaves no partly
            // built controller.
            NumericGuard.EnsureFinite(proportionalGain, nameof(proportionalGain));
            NumericGuard.EnsureFinite(integralGainPerSecond, nameof(integralGainPerSecond));
            NumericGuard.EnsureFinite(derivativeGainSeconds, nameof(derivativeGainSeconds));
            NumericGuard.EnsureFiniteNonNegative(maximumIntegralOutput, nameof(maximumIntegralOutput));

            // A null rate leaves that direction unlimited; a present rate must pass the positive
            // check, so zero cannot be used to freeze the output.
            if (maximumOutputRiseRatePerSecond.HasValue)
            {
                NumericGuard.EnsureFinitePositive(
                    maximumOutputRiseRatePerSecond.Value,
                    nameof(maximumOutputRiseRatePerSecond));
            }

            if (maximumOutputFallRatePerSecond.HasValue)
            {
                NumericGuard.EnsureFinitePositive(
                    maximumOutputFallRatePerSecond.Value,
                    nameof(maximumOutputFallRatePerSecond));
            }

            NumericGuard.EnsureFiniteNonNegative(
                derivativeFilterTimeConstantSeconds,
                nameof(derivativeFilterTimeConstantSeconds));

            ProportionalGain = proportionalGain;
            IntegralGainPerSecond = integralGainPerSecond;
            DerivativeGainSeconds = derivativeGainSeconds;
            MaximumIntegralOutput = maximumIntegralOutput;
            DerivativeOnMeasurement = derivativeOnMeasurement;
            MaximumOutputRiseRatePerSecond = maximumOutputRiseRatePerSecond;
            MaximumOutputFallRatePerSecond = maximumOutputFallRatePerSecond;
            DerivativeFilterTimeConstantSeconds = derivativeFilterTimeConstantSeconds;
        }

        /// <summary>
        /// 获取比例增益。
        /// </summary>
        public double ProportionalGain { get; }

        /// <summary>
        /// 获取积分增益，单位为每秒。
        /// </summary>
        public double IntegralGainPerSecond { get; }

        /// <summary>
        /// 获取微分增益，单位为秒。
        /// </summary>
        public double DerivativeGainSeconds { get; }

        /// <summary>
        /// 获取积分项最大绝对值。
        /// </summary>
        public double MaximumIntegralOutput { get; }

        /// <summary>
        /// 指示微分项是否作用于测量值。
        /// </summary>
        public bool DerivativeOnMeasurement { get; }

        /// <summary>
        /// 获取正向输出变化速率上限，使用 <c>null</c> 表示禁用该限制。
        /// </summary>
        public double? MaximumOutputRiseRatePerSecond { get; }

        /// <summary>
        /// 获取反向输出变化速率上限，使用 <c>null</c> 表示禁用该限制。
        /// </summary>
        public double? MaximumOutputFallRatePerSecond { get; }

        /// <summary>
        /// 获取微商一阶滤波时间常数，单位为秒。
        /// </summary>
        public double DerivativeFilterTimeConstantSeconds { get; }

        /// <summary>
        /// 最近一次计算所使用的误差。
        /// </summary>
        public double LastError { get; private set; }

        /// <summary>
        /// 最近一次计算得到的比例项输出。
        /// </summary>
        public double LastProportionalOutput { get; private set; }

        /// <summary>
        /// 最近一次计算得到的积分项输出。
        /// </summary>
        public double LastIntegralOutput { get; private set; }

        /// <summary>
        /// 最近一次计算得到的微分项输出。
        /// </summary>
        public double LastDerivativeOutput { get; private set; }

        /// <summary>
        /// 最近一次计算得到的最终输出。
        /// </summary>
        public double LastOutput { get; private set; }

        /// <summary>
        /// 根据当前设定值、测量值和控制周期计算输出。
        /// </summary>
        /// <returns>受限于调用方提供的输出范围的控制量。</returns>
        public double Update(
            double setPoint,
            double measurement,
            double deltaTimeSeconds,
            double minimumOutput,
            double maximumOutput)
        {
            // Every check that can throw comes before the state writes at the end, so a failed
            // call leaves the integral, samples and Last* values as they were.
            NumericGuard.EnsureFinite(setPoint, nameof(setPoint));
            NumericGuard.EnsureFinite(measurement, nameof(measurement));
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
            NumericGuard.EnsureFinite(minimumOutput, nameof(minimumOutput));
            NumericGuard.EnsureFinite(maximumOutput, nameof(maximumOutput));

            if (minimumOutput > maximumOutput)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(minimumOutput),
                    "PID最小输出不能大于最大输出。");
            }

            // The output may fall by at most rate times dt below LastOutput; for example,
            // LastOutput 10, fall rate 5 per second and dt 0.1 give a floor of max(minimumOutput,
            // 9.5). On the first call, or after Reset, LastOutput is 0, so the ramp starts from
            // zero.
            double effectiveMinimumOutput = MaximumOutputFallRatePerSecond.HasValue
                ? Math.Max(
                    minimumOutput,
                    LastOutput - (MaximumOutputFallRatePerSecond.Value * deltaTimeSeconds))
                : minimumOutput;

            // Mirrors the floor: with LastOutput 10, rise rate 2 per second and dt 0.1 the ceiling
            // becomes min(maximumOutput, 10.2).
            double effectiveMaximumOutput = MaximumOutputRiseRatePerSecond.HasValue
                ? Math.Min(
                    maximumOutput,
                    LastOutput + (MaximumOutputRiseRatePerSecond.Value * deltaTimeSeconds))
                : maximumOutput;

            // The two windows can fail to overlap when the caller's range moved away from
            // LastOutput faster than the rate allows. For example, range [0, 5], LastOutput 10,
            // fall rate 5 and dt 0.1 give floor 9.5 above ceiling 5. The output is then pinned to
            // a single value, LastOutput passed through Clamp with the caller range.
            if (effectiveMinimumOutput > effectiveMaximumOutput)
            {
                effectiveMinimumOutput = InterpolationMath.Clamp(
                    LastOutput,
                    minimumOutput,
                    maximumOutput);
                effectiveMaximumOutput = effectiveMinimumOutput;
            }

            double error = setPoint - measurement;
            double proportionalOutput = ProportionalGain * error;
            // Computed before the integral because the anti-windup step below needs the derivative
            // term to work out how much room is left for the integral.
            double derivativeOutput = CalculateDerivativeOutput(
                error,
                measurement,
                deltaTimeSeconds);

            double integralIncrement = IntegralGainPerSecond * error * deltaTimeSeconds;
            double candidateIntegralOutput = CalculateCandidateIntegralOutput(integralIncrement);
            double unlimitedOutput = proportionalOutput + candidateIntegralOutput + derivativeOutput;

            EnsureFiniteCalculation(
                error,
                proportionalOutput,
                derivativeOutput,
                integralIncrement,
                unlimitedOutput);

            // Anti-windup: when the sum overshoots the ceiling and the integral is still growing,
            // the integral is lowered to the headroom left after P and D. It is never pushed below
            // its stored value. Example: ceiling 10, P 8, D 0, stored integral 1, increment 3 give
            // candidate 4, which becomes min(4, 2) = 2. With P 12 the headroom is -2, so the
            // integral stays at 1 instead of being driven down.
            if (unlimitedOutput > effectiveMaximumOutput && integralIncrement > 0.0)
            {
                candidateIntegralOutput = Math.Max(
                    _integralOutput,
                    Math.Min(
                        candidateIntegralOutput,
                        effectiveMaximumOutput - proportionalOutput - derivativeOutput));
            }
            else if (unlimitedOutput < effectiveMinimumOutput && integralIncrement < 0.0)
            {
                candidateIntegralOutput = Math.Min(
                    _integralOutput,
                    Math.Max(
                        candidateIntegralOutput,
                        effectiveMinimumOutput - proportionalOutput - derivativeOutput));
            }

            double finalUnlimitedOutput =
                proportionalOutput + candidateIntegralOutput + derivativeOutput;

            if (!NumericGuard.IsFinite(finalUnlimitedOutput))
            {
                throw new ArithmeticException("PID输出计算产生了NaN或无穷大。");
            }

            // The result may still lie outside the window, for example because P alone exceeds it,
            // so the final Clamp is needed even after anti-windup.
            double finalOutput = InterpolationMath.Clamp(
                finalUnlimitedOutput,
                effectiveMinimumOutput,
                effectiveMaximumOutput);

            _integralOutput = candidateIntegralOutput;
            _previousError = error;
            _previousMeasurement = measurement;
            _hasPreviousSample = true;

            LastError = error;
            LastProportionalOutput = proportionalOutput;
            // LastIntegralOutput reports the integral after anti-windup, while the returned output
            // is the clamped sum, so the three Last* terms need not add up to LastOutput.
            LastIntegralOutput = _integralOutput;
            LastDerivativeOutput = derivativeOutput;
            LastOutput = finalOutput;

            return finalOutput;
        }

        /// <summary>
        /// 清除积分、采样状态和最近一次输出。
        /// </summary>
        public void Reset()
        {
            // LastOutput and LastDerivativeOutput are zeroed too, so the rate limits ramp again
            // from 0 and the derivative filter restarts from 0.
            _integralOutput = 0.0;
            _previousError = 0.0;
            _previousMeasurement = 0.0;
            _hasPreviousSample = false;

            LastError = 0.0;
            LastProportionalOutput = 0.0;
            LastIntegralOutput = 0.0;
            LastDerivativeOutput = 0.0;
            LastOutput = 0.0;
        }

        private double CalculateDerivativeOutput(
            double error,
            double measurement,
            double deltaTimeSeconds)
        {
            // The first call after construction or Reset has no previous sample; a zero gain skips
            // the work, and the filter then has no history to carry.
            if (!_hasPreviousSample || DerivativeGainSeconds == 0.0)
            {
                return 0.0;
            }

            // On measurement the slope is negated because error is set point minus measurement, so
            // with a constant set point both forms agree. A set-point step then adds nothing to
            // this term.
            double rawDerivativeOutput = DerivativeOnMeasurement
                ? -DerivativeGainSeconds * (measurement - _previousMeasurement) / deltaTimeSeconds
                : DerivativeGainSeconds * (error - _previousError) / deltaTimeSeconds;

            if (DerivativeFilterTimeConstantSeconds == 0.0)
            {
                return rawDerivativeOutput;
            }

            // Discrete first-order low-pass whose smoothing grows with the time constant. For
            // example, time constant 0.02 and dt 0.01 give coefficient 1 / (1 + 2) = 1/3, so the
            // result is one third of the new raw value plus two thirds of the last one.
            // LastDerivativeOutput serves as the filter memory.
            double filterCoefficient =
                1.0 / (1.0 + (DerivativeFilterTimeConstantSeconds / deltaTimeSeconds));

            return (filterCoefficient * rawDerivativeOutput)
                + ((1.0 - filterCoefficient) * LastDerivativeOutput);
        }

        private double CalculateCandidateIntegralOutput(double integralIncrement)
        {
            // With either value zero the integral term is 0 on every call, and any stored integral
            // is replaced by 0 when Update commits.
            if (IntegralGainPerSecond == 0.0 || MaximumIntegralOutput == 0.0)
            {
                return 0.0;
            }

            // The sum is checked before Clamp, so an overflow surfaces as an exception instead of
            // being silently limited to the bound.
            double candidateIntegralOutput = _integralOutput + integralIncrement;

            if (!NumericGuard.IsFinite(candidateIntegralOutput))
            {
                throw new ArithmeticException("PID积分计算产生了NaN或无穷大。");
            }

            return InterpolationMath.Clamp(
                candidateIntegralOutput,
                -MaximumIntegralOutput,
                MaximumIntegralOutput);
        }

        /// <summary>
        /// Validates the intermediate terms before anti-windup uses them, so an overflowing product
        /// such as a large gain times a large error is reported before any state changes.
        /// </summary>
        private static void EnsureFiniteCalculation(
            double error,
            double proportionalOutput,
            double derivativeOutput,
            double integralIncrement,
            double unlimitedOutput)
        {
            if (!NumericGuard.IsFinite(error) ||
                !NumericGuard.IsFinite(proportionalOutput) ||
                !NumericGuard.IsFinite(derivativeOutput) ||
                !NumericGuard.IsFinite(integralIncrement) ||
                !NumericGuard.IsFinite(unlimitedOutput))
            {
                throw new ArithmeticException("PID计算产生了NaN或无穷大。");
            }
        }
    }
}
