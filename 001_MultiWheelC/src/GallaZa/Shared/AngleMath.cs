/*
 * Folds angles into the half-open range [-π, π) or [-180°, 180°), takes signed shortest
 * differences between headings, interpolates headings along that shortest arc, and converts
 * between radians and degrees. Every public method first rejects NaN and infinity with
 * ArgumentOutOfRangeException. The difference and interpolation methods build on the normalizers,
 * so their results share the same range.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>角度归一化、角度插值，以及弧度与角度的转换。</summary>
    public static class AngleMath
    {
        public const double TwoPi = 2.0 * Math.PI;

        public static double NormalizeRadians(double angleRadians)
        {
            EnsureFinite(angleRadians, nameof(angleRadians));
            // C# % keeps the sign of the dividend, so this lies in (-2π, 2π) and one correction
            // below is enough: 3π/2 becomes -π/2, -3π/2 becomes π/2, and exactly π becomes -π.
            double normalized = angleRadians % TwoPi;
            if (normalized >= Math.PI)
                normalized -= TwoPi;
            else if (normalized < -Math.PI)
                normalized += TwoPi;
            // -0.0 compares equal to 0.0, so this returns positive zero instead of negative zero.
            return normalized == 0.0 ? 0.0 : normalized;
        }

        public static double NormalizeDegrees(double angleDegrees)
        {
            EnsureFinite(angleDegrees, nameof(angleDegrees));
            double normalized = angleDegrees % 360.0;
            if (normalized >= 180.0)
                normalized -= 360.0;
            else if (normalized < -180.0)
                normalized += 360.0;
            return normalized == 0.0 ? 0.0 : normalized;
        }

        /// <summary>返回从当前角度到目标角度的最短有向差，范围[-pi, pi)。</summary>
        public static double ShortestDifferenceRadians(double targetRadians, double currentRadians)
        {
            EnsureFinite(targetRadians, nameof(targetRadians));
            EnsureFinite(currentRadians, nameof(currentRadians));
            return NormalizeRadians(targetRadians - currentRadians);
        }

        public static double ShortestDifferenceDegrees(double targetDegrees, double currentDegrees)
        {
            EnsureFinite(targetDegrees, nameof(targetDegrees));
            EnsureFinite(currentDegrees, nameof(currentDegrees));
            // Example: target 170° and current -170° give 340, which folds to -20, so the short
            // way is 20° clockwise.
            return NormalizeDegrees(targetDegrees - currentDegrees);
        }

        public static double LerpRadians(double startRadians, double endRadians, double ratio)
        {
            EnsureFinite(startRadians, nameof(startRadians));
            EnsureFinite(endRadians, nameof(endRadians));
            EnsureFinite(ratio, nameof(ratio));
            // ratio is not clamped, so values outside [0, 1] extrapolate; start 170° and end -170°
            // with ratio 0.5 give 180°, which is returned as -180° in radians.
            double shortestDifference = ShortestDifferenceRadians(endRadians, startRadians);
            return NormalizeRadians(startRadians + ratio * shortestDifference);
        }

        public static double DegreesToRadians(double angleDegrees)
        {
            EnsureFinite(angleDegrees, nameof(angleDegrees));
            return angleDegrees * Math.PI / 180.0;
        }

        public static double RadiansToDegrees(double angleRadians)
        {
            EnsureFinite(angleRadians, nameof(angleRadians));
            return angleRadians * 180.0 / Math.PI;
        }

        private static void EnsureFinite(double angle, string parameterName)
        {
            if (double.IsNaN(angle) || double.IsInfinity(angle))
                throw new ArgumentOutOfRangeException(parameterName, "角度必须是有限数值。");
        }
    }
}
