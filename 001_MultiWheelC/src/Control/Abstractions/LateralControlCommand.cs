/*
 * Holds validated front and rear GCP angles in radians and splits them into common and
 * differential halves; Straight is the all-zero command.
 */
using System;

namespace MultiWheelC.Control.Abstractions;

/// <summary>横向控制器输出的统一 GCP 转角。</summary>
public readonly struct LateralControlCommand
{
    /// <summary>使用前后 GCP 转角创建横向控制指令。</summary>
    public LateralControlCommand(
        double frontGcpAngleRadians,
        double rearGcpAngleRadians)
    {
        // Both checks run before assignment, so a NaN or infinite angle throws
        // ArgumentOutOfRangeException naming that parameter.
        EnsureFinite(frontGcpAngleRadians, nameof(frontGcpAngleRadians));
        EnsureFinite(rearGcpAngleRadians, nameof(rearGcpAngleRadians));

        FrontGcpAngleRadians = frontGcpAngleRadians;
        RearGcpAngleRadians = rearGcpAngleRadians;
    }

    public double FrontGcpAngleRadians { get; }

    /// <summary>
    /// Example: front 0.3 and rear 0.1 give common 0.2 and differential 0.1; front = common +
    /// differential and rear = common − differential.
    /// </summary>
    public double RearGcpAngleRadians { get; }

    /// <summary>前后 GCP 转角的公共分量。</summary>
    public double CommonAngleRadians => (FrontGcpAngleRadians + RearGcpAngleRadians) / 2d;

    /// <summary>前后 GCP 转角的差动分量。</summary>
    public double DifferentialAngleRadians => (FrontGcpAngleRadians - RearGcpAngleRadians) / 2d;

    /// <summary>零转角控制。</summary>
    public static LateralControlCommand Straight => new(0, 0);

    private static void EnsureFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "GCP目标转角必须是有限值。");
        }
    }
}
