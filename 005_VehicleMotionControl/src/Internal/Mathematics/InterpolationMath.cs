/*
 * Provides finite-checked clamping and linear interpolation helpers; Clamp01 is Clamp with the
 * bounds 0 and 1.
 */
using System;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Internal.Mathematics
{
    internal static class InterpolationMath
    {
        internal static double Clamp01(double value)
        {
            return Clamp(value, 0.0d, 1.0d);
        }

        internal static double Clamp(double value, double minimum, double maximum)
        {
            NumericGuard.EnsureFinite(value, minimum, maximum, nameof(value));

            // Equal bounds are allowed and return that bound; only reversed bounds throw.
            if (minimum > maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(minimum), "最小值不能大于最大值。");
            }

            if (value <= minimum)
            {
                return minimum;
            }

            if (value >= maximum)
            {
                return maximum;
            }

            return value;
        }

        internal static double Lerp(double start, double end, double ratio)
        {
            NumericGuard.EnsureFinite(start, end, ratio, nameof(start));
            // The ratio is not clamped, so start 0, end 10 and ratio 1.5 extrapolate to 15.
            return start + ratio * (end - start);
        }
    }
}
