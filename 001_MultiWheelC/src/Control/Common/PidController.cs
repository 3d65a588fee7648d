using System;
using GallaZa.Shared;

namespace MultiWheelC.Control.Common;

/// <summary>
/// 通用位置型PID控制器。比例、积分和微分输出分别记录。
/// </summary>
public sealed class PidController
{
    /// <summary>
    /// Holds the accumulated error-time. Update always rewrites it so that the gain times this
    /// state stays within ±MaximumIntegralOutput. It is forced to 0 when either the integral gain
    /// or the integral limit is zero.
    /// </summary>
    private double _integralState;
    private double _previousError;
    private double _previousMeasurement;
    /// <summary>
    /// Stays false until the first Update, so the derivative has no previous sample to difference
    /// against on that call.
    /// </summary>
    private bool _hasPreviousSample;

    public PidController(double proportionalGain, double integralGainPerSecond, double derivativeGainSeconds, double maximumIntegralOutput, bool derivativeOnMeasurement = true)
    {
        EnsureFiniteNonNegative(proportionalGain, nameof(proportionalGain));
        EnsureFiniteNonNegative(integralGainPerSecond, nameof(integralGainPerSecond));
        EnsureFiniteNonNegative(derivativeGainSeconds, nameof(derivativeGainSeconds));
        EnsureFiniteNonNegative(maximumIntegralOutput, nameof(maximumIntegralOutput));
        ProportionalGain = proportionalGain;
        IntegralGainPerSecond = integralGainPerSecond;
        DerivativeGainSeconds = derivativeGainSeconds;
        MaximumIntegralOutput = maximumIntegralOutput;
        DerivativeOnMeasurement = derivativeOnMeasurement;
    }

    public double ProportionalGain { get; }
    public double IntegralGainPerSecond { get; }
    public double DerivativeGainSeconds { get; }
    public double MaximumIntegralOutput { get; }
    public bool DerivativeOnMeasurement { get; }
    public double LastError { get; private set; }
    public double LastProportionalOutput { get; private set; }
    public double LastIntegralOutput { get; private set; }
    public double LastDerivativeOutput { get; private set; }
    public double LastOutput { get; private set; }

    /// <summary>
    /// Every input must be finite and deltaTimeSeconds must be positive. The output bounds are
    /// supplied on every call, and equal bounds are allowed.
    /// </summary>
    public double Update(double setPoint, double measurement, double deltaTimeSeconds, double minimumOutput, double maximumOutput)
    {
        EnsureFinite(setPoint, nameof(setPoint));
        EnsureFinite(measurement, nameof(measurement));
        EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
        EnsureFinite(minimumOutput, nameof(minimumOutput));
        EnsureFinite(maximumOutput, nameof(maximumOutput));
        if (minimumOutput > maximumOutput)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumOutput), "PID最小输出不能大于最大输出。");
        }

        double error = setPoint - measurement;
        double proportionalOutput = ProportionalGain * error;
        // Computed before the integral and before the previous-sample fields change, so it
        // differences against the last Update.
        double derivativeOutput = CalculateDerivativeOutput(error, measurement, deltaTimeSeconds);

        double candidateIntegralState = _integralState + error * deltaTimeSeconds;
        double candidateIntegralOutput = CalculateIntegralOutput(candidateIntegralState);
        // Converting the clamped integral output back into state keeps the state from winding up
        // past the integral limit while the error persists.
        candidateIntegralState = IntegralGainPerSecond <= 0.0 || MaximumIntegralOutput <= 0.0
            ? 0.0
            : candidateIntegralOutput / IntegralGainPerSecond;

        double unclampedOutput = proportionalOutput + candidateIntegralOutput + derivativeOutput;
        double clampedOutput = Clamp(unclampedOutput, minimumOutput, maximumOutput);
        if (IntegralGainPerSecond > 0.0 && clampedOutput != unclampedOutput)
        {
            // 外部输出限幅发生时，将下一拍积分钳制到刚好产生当前实际输出的积分值。
            candidateIntegralOutput = Clamp(clampedOutput - proportionalOutput - derivativeOutput, -MaximumIntegralOutput, MaximumIntegralOutput);
            candidateIntegralState = candidateIntegralOutput / IntegralGainPerSecond;
        }

        // Repeats the zero-gain and zero-limit rule, so the stored state is 0 even when the
        // clamping branch above ran with a zero integral limit.
        _integralState = IntegralGainPerSecond > 0.0 && MaximumIntegralOutput > 0.0
            ? candidateIntegralState
            : 0.0;
        _previousError = error;
        _previousMeasurement = measurement;
        _hasPreviousSample = true;
        LastError = error;
        LastProportionalOutput = proportionalOutput;
        // Reports the integral term after any recalculation, so P + I + D equals LastOutput
        // whenever that recalculation happened.
        LastIntegralOutput = candidateIntegralOutput;
        LastDerivativeOutput = derivativeOutput;
        LastOutput = clampedOutput;
        return clampedOutput;
    }

    /// <summary>
    /// Clears all state, so the next Update starts with zero integral and no derivative term.
    /// </summary>
    public void Reset()
    {
        _integralState = 0.0;
        _previousError = 0.0;
        _previousMeasurement = 0.0;
        _hasPreviousSample = false;
        LastError = 0.0;
        LastProportionalOutput = 0.0;
        LastIntegralOutput = 0.0;
        LastDerivativeOutput = 0.0;
        LastOutput = 0.0;
    }

    private double CalculateDerivativeOutput(double error, double measurement, double deltaTimeSeconds)
    {
        if (!_hasPreviousSample || DerivativeGainSeconds <= 0.0)
        {
            return 0.0;
        }
        // Differentiating the measurement (with a negated gain) keeps a step in setPoint from
        // producing a derivative spike. The error form responds to such steps.
        if (DerivativeOnMeasurement)
        {
            return -DerivativeGainSeconds * (measurement - _previousMeasurement) / deltaTimeSeconds;
        }
        return DerivativeGainSeconds * (error - _previousError) / deltaTimeSeconds;
    }

    private double CalculateIntegralOutput(double integralState)
    {
        if (IntegralGainPerSecond <= 0.0 || MaximumIntegralOutput <= 0.0)
        {
            return 0.0;
        }
        // Clamping here caps the integral contribution. For example, with Ki = 0.5 and a state of
        // 10, the raw 5 is cut to the limit.
        return Clamp(IntegralGainPerSecond * integralState, -MaximumIntegralOutput, MaximumIntegralOutput);
    }

    private static double Clamp(double value, double minimum, double maximum)
        => Math.Max(minimum, Math.Min(maximum, value));

    private static void EnsureFinitePositive(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "PID时间间隔必须是正有限值。");
        }
    }

    private static void EnsureFiniteNonNegative(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);
        if (value < 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "PID增益和积分输出限幅必须是非负有限值。");
        }
    }

    private static void EnsureFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "PID参数和输入必须是有限值。");
        }
    }
}
