#nullable disable
namespace MultiWheelC.TaskExecution{
/// <summary>Fleet yaw with its angular speed and angular acceleration.</summary>
internal readonly record struct FleetAngularSample(
    double YawRadians,
    double AngularSpeedRadiansPerSecond,
    double AngularAccelerationRadiansPerSecondSquared);
}
