/*
 * Clamps a value into [0, 1] and blends linearly between two numbers, rejecting NaN and infinity
 * first.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>线性插值辅助类。所有输入必须为有限数值。</summary>
    public static class InterpolationMath
    {
        public static double Clamp01(double value)
        {
            EnsureFinite(value, nameof(value));
            if (value <= 0.0) return 0.0;
            if (value >= 1.0) return 1.0;
            return value;
        }

        public static double Lerp(double start, double end, double ratio)
        {
            EnsureFinite(start, nameof(start));
            EnsureFinite(end, nameof(end));
            EnsureFinite(ratio, nameof(ratio));
            // ratio is not clamped here: start 0, end 10 and ratio 1.5 give 15, and Clamp01 is a
            // separate step.
            return start + ratio * (end - start);
        }

        private static void EnsureFinite(double value, string parameterName)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(parameterName, "插值参数必须是有限数值。");
        }
    }
}
