/*
 * Immutable position plus heading whose constructor rejects any non-finite component. The yaw is
 * stored exactly as given and is not normalized.
 */
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Primitives;

/// <summary>
/// 二维平面中的位姿，包含位置和朝向。
/// 位置单位为米，朝向单位为弧度。
/// </summary>
public readonly struct Pose2D
{
    public Pose2D(
        double xMeters,
        double yMeters,
        double yawRadians)
    {
        // A failure in any of the three components is reported under the xMeters name.
        NumericGuard.EnsureFinite(
            xMeters,
            yMeters,
            yawRadians,
            nameof(xMeters));

        XMeters = xMeters;
        YMeters = yMeters;
        YawRadians = yawRadians;
    }

    // XMeters、YMeters 的单位为米；YawRadians以弧度表示朝向。
    public double XMeters { get; }
    public double YMeters { get; }
    public double YawRadians { get; }

    // 零位姿表示原点位置和零朝向。
    public static Pose2D Identity { get; } = new Pose2D(0.0, 0.0, 0.0);
}
