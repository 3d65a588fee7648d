/*
 * Smooths one scalar signal with a discrete first-order low-pass step. The gain is recomputed from
 * each call's time step, so irregular periods are handled. The first Update after construction or
 * Reset() passes its input straight through, while Reset(value) seeds the output and filters from
 * there.
 */
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation;

/// <summary>
/// 一阶低通滤波器。
/// 该滤波器面向当前项目中的离散控制周期实现，可对轮组解算速度和导航速度估计进行低通滤波，抑制高频噪声同时保留稳定的低频趋势信息。
/// </summary>
public sealed class FirstOrderLowPassFilter
{
    private readonly double _timeConstantSeconds;

    private bool _isInitialized;
    private double _value;

    public FirstOrderLowPassFilter(double timeConstantSeconds)
    {
        // 根据离散一阶低通滤波公式 y[k] = y[k-1] + alpha * (x[k] - y[k-1])
        // 其中 alpha = dt / (tau + dt)，tau 为时间常数，dt 为离散控制周期。
        NumericGuard.EnsureFinitePositive(timeConstantSeconds, nameof(timeConstantSeconds));
        _timeConstantSeconds = timeConstantSeconds;
    }

    /// <summary>
    /// 使用当前输入与时间步长更新滤波输出。
    /// 首个样本直接作为初始输出，以避免系统启动后由零初值引入额外的人工瞬态。
    /// </summary>
    public double Update(double input, double deltaTimeSeconds)
    {
        NumericGuard.EnsureFinite(input, nameof(input));
        NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));

        if (!_isInitialized)
        {
            _value = input;
            _isInitialized = true;
            return _value;
        }

        // Example: tau 0.1 s and dt 0.02 s give alpha 0.02 / 0.12 ≈ 0.167, so moving from 0.5
        // toward an input of 0.8 yields 0.55. Alpha stays between 0 and 1 because both terms are
        // positive.
        double alpha = deltaTimeSeconds / (_timeConstantSeconds + deltaTimeSeconds);
        _value += alpha * (input - _value);
        return _value;
    }

    /// <summary>
    /// 将滤波器重置到未初始化状态，下一次更新会以当前输入作为初始输出。
    /// </summary>
    public void Reset()
    {
        _value = 0.0;
        _isInitialized = false;
    }

    /// <summary>
    /// 将滤波器重置到显式给定的初值，便于在回退或状态切换后保持稳定连续性。
    /// </summary>
    public void Reset(double initialValue)
    {
        NumericGuard.EnsureFinite(initialValue, nameof(initialValue));

        _value = initialValue;
        _isInitialized = true;
    }
}
