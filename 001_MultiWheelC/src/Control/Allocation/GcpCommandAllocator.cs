/*
 * Turns a requested speed and the front and rear GCP angles from a LateralControlCommand into a
 * GcpMotionCommand. Each angle is clipped on its own to a symmetric limit fixed at construction,
 * and the speed passes through unchanged.
 */
using System;
using GallaZa.Shared;
using MultiWheelC.Control.Abstractions;

namespace MultiWheelC.Control.Allocation;

/// <summary>
/// 将横向控制器输出的前后GCP角分别按对称上限限幅，生成GCP运动命令。
/// </summary>
public sealed class GcpCommandAllocator
{
    public GcpCommandAllocator(double maximumGcpAngleRadians)
    {
        NumericGuard.EnsureFinitePositive(maximumGcpAngleRadians, nameof(maximumGcpAngleRadians));
        // The limit must be positive, finite and strictly below π/2, so π/2 itself is rejected.
        if (maximumGcpAngleRadians >= Math.PI / 2.0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumGcpAngleRadians), "最大GCP转角必须小于π/2。");
        }
        MaximumGcpAngleRadians = maximumGcpAngleRadians;
    }

    public double MaximumGcpAngleRadians { get; }

    public GcpMotionCommand Allocate(double speedMetersPerSecond, LateralControlCommand lateralCommand)
    {
        NumericGuard.EnsureFinite(speedMetersPerSecond, nameof(speedMetersPerSecond));
        // Front and rear are clipped separately, so their ratio is not kept. With a limit of 0.5
        // rad, a command of (0.7, -0.2) becomes (0.5, -0.2).
        double frontAngle = ClampSymmetric(lateralCommand.FrontGcpAngleRadians, MaximumGcpAngleRadians);
        double rearAngle = ClampSymmetric(lateralCommand.RearGcpAngleRadians, MaximumGcpAngleRadians);
        return new GcpMotionCommand(speedMetersPerSecond, frontAngle, rearAngle);
    }

    private static double ClampSymmetric(double value, double maximumAbsoluteValue)
        => Math.Max(-maximumAbsoluteValue, Math.Min(maximumAbsoluteValue, value));
}
