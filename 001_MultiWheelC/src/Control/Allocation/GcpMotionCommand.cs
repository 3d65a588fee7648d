/*
 * Carries one GCP command: linear speed in metres per second plus front and rear angles in
 * radians, each checked finite.
 */
using GallaZa.Shared;

namespace MultiWheelC.Control.Allocation;

/// <summary>统一 GCP 线速度与前后转角指令。</summary>
public readonly struct GcpMotionCommand
{
    public GcpMotionCommand(
        double speedMetersPerSecond,
        double frontAngleRadians,
        double rearAngleRadians)
    {
        // All three checks run before any assignment, so one bad value rejects the whole command.
        NumericGuard.EnsureFinite(speedMetersPerSecond, nameof(speedMetersPerSecond));
        NumericGuard.EnsureFinite(frontAngleRadians, nameof(frontAngleRadians));
        NumericGuard.EnsureFinite(rearAngleRadians, nameof(rearAngleRadians));

        SpeedMetersPerSecond = speedMetersPerSecond;
        FrontAngleRadians = frontAngleRadians;
        RearAngleRadians = rearAngleRadians;
    }

    public double SpeedMetersPerSecond { get; }

    public double FrontAngleRadians { get; }

    public double RearAngleRadians { get; }
}
