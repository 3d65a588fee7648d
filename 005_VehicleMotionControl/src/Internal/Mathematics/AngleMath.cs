/*
 * Normalizes angles into the half-open ranges [-π, π) and [-180, 180). On top of that it builds
 * shortest signed differences, wrap-aware interpolation and unit conversion. Every entry point
 * reaches NumericGuard before any arithmetic, so NaN or infinity raises
 * ArgumentOutOfRangeException instead of propagating. The difference and interpolation methods are
 * checked only through the normalizers, so it is their subtracted or blended value that is
 * validated.
 */
using System;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Internal.Mathematics;

/// <summary>
/// 角度规范化和差值计算的集中工具。
/// 所有角度差值均通过规范化到半开区间实现。
/// </summary>
internal static class AngleMath
{
    private const double TwoPi = 2.0 * Math.PI;

    /// <summary>
    /// 将任意弧度角度规范化到半开区间[-π, π)。
    /// </summary>
    /// <param name="angleRadians">待规范化的弧度角度，可以是任意有限浮点数。</param>
    /// <returns>位于[-π, π)范围内的弧度角度。</returns>
    internal static double NormalizeRadians(double angleRadians)
    {
        NumericGuard.EnsureFinite(angleRadians, nameof(angleRadians));

        // The C# remainder keeps the sign of the dividend, so this lies in (-2π, 2π), and the
        // branches below fold it into [-π, π). For example, 4 rad stays 4 here, which is at least
        // π, so 4 - 2π ≈ -2.283 is returned.
        var normalized = angleRadians % TwoPi;

        if (normalized >= Math.PI)
        {
            normalized -= TwoPi;
        }
        else if (normalized < -Math.PI)
        {
            normalized += TwoPi;
        }

        // 返回非负零，确保预期为零的计算结果是规范的正零。
        return normalized == 0.0 ? 0.0 : normalized;
    }

    /// <summary>
    /// 将任意度角度规范化到半开区间[-180, 180)。
    /// </summary>
    /// <param name="angleDegrees">待规范化的度角度。</param>
    /// <returns>位于[-180, 180)范围内的度角度。</returns>
    internal static double NormalizeDegrees(double angleDegrees)
    {
        NumericGuard.EnsureFinite(angleDegrees, nameof(angleDegrees));

        var normalized = angleDegrees % 360.0;

        if (normalized >= 180.0)
        {
            normalized -= 360.0;
        }
        else if (normalized < -180.0)
        {
            normalized += 360.0;
        }

        return normalized == 0.0 ? 0.0 : normalized;
    }

    /// <summary>
    /// 计算从当前角度到目标角度的最短路径差值，结果位于[-π, π)。
    /// </summary>
    /// <param name="targetRadians">目标角度，可以是任意有限浮点数。</param>
    /// <param name="currentRadians">当前角度，可以是任意有限浮点数。</param>
    /// <returns>旋转方向上的最短角度差值，位于[-π, π)。</returns>
    internal static double ShortestDifferenceRadians(double targetRadians, double currentRadians)
    {
        // Subtracting first and normalizing once makes whole extra turns cancel. For example,
        // target 0.1 and current 6.2 give -6.1, which normalizes to about 0.183.
        return NormalizeRadians(targetRadians - currentRadians);
    }

    /// <summary>
    /// 计算从当前度角度到目标度角度的最短路径差值，结果位于[-180, 180)。
    /// </summary>
    /// <param name="targetDegrees">目标度角度。</param>
    /// <param name="currentDegrees">当前度角度。</param>
    /// <returns>旋转方向上的最短角度差值，位于[-180, 180)。</returns>
    internal static double ShortestDifferenceDegrees(double targetDegrees, double currentDegrees)
    {
        return NormalizeDegrees(targetDegrees - currentDegrees);
    }

    /// <summary>
    /// 以最短旋转路径插值两个角度，并将结果规范化到[-π, π)。
    /// 比例为0表示返回规范化的起始角度，比例为1表示规范化的终止角度。
    /// </summary>
    /// <param name="startRadians">起始角度，单位为弧度。</param>
    /// <param name="endRadians">终止角度，单位为弧度。</param>
    /// <param name="ratio">插值比例，通常位于[0, 1]。</param>
    /// <returns>插值后规范化到[-π, π)的弧度角度。</returns>
    internal static double LerpRadians(double startRadians, double endRadians, double ratio)
    {
        // The step follows the shortest difference. Start 3.0 and end -3.0 at ratio 0.25 move by
        // 0.25 × (2π - 6) ≈ 0.071 to about 3.071, heading toward ±π rather than back through zero.
        var difference = ShortestDifferenceRadians(endRadians, startRadians);
        // The sum can leave [-π, π) when the path crosses ±π or when the start is unnormalized, so
        // it is normalized again. Ratios outside [0, 1] are not rejected and extrapolate.
        return NormalizeRadians(startRadians + ratio * difference);
    }

    /// <summary>
    /// 将度角度转换为弧度角度。
    /// </summary>
    /// <param name="angleDegrees">度角度。</param>
    /// <returns>对应的弧度角度。</returns>
    internal static double DegreesToRadians(double angleDegrees)
    {
        NumericGuard.EnsureFinite(angleDegrees, nameof(angleDegrees));
        return angleDegrees * Math.PI / 180.0;
    }

    /// <summary>
    /// 将弧度角度转换为度角度。
    /// </summary>
    /// <param name="angleRadians">弧度角度。</param>
    /// <returns>对应的度角度。</returns>
    internal static double RadiansToDegrees(double angleRadians)
    {
        NumericGuard.EnsureFinite(angleRadians, nameof(angleRadians));
        return angleRadians * 180.0 / Math.PI;
    }
}
