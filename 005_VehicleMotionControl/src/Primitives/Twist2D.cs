/*
 * Immutable planar velocity with two linear components and one angular rate. It refuses NaN or
 * infinite components at construction, so instances hold only finite values.
 */
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Primitives;

/// <summary>
/// 二维平面中的速度矢量，包含线速度和角速度。
/// 线速度单位为m/s，角速度单位为弧度/s。
/// </summary>
public readonly struct Twist2D
{
    public Twist2D(
        double vxMetersPerSecond,
        double vyMetersPerSecond,
        double omegaRadiansPerSecond)
    {
        // Whichever component is non-finite, the exception names vxMetersPerSecond.
        NumericGuard.EnsureFinite(
            vxMetersPerSecond,
            vyMetersPerSecond,
            omegaRadiansPerSecond,
            nameof(vxMetersPerSecond));

        VxMetersPerSecond = vxMetersPerSecond;
        VyMetersPerSecond = vyMetersPerSecond;
        OmegaRadiansPerSecond = omegaRadiansPerSecond;
    }

    // VxMetersPerSecond 和 VyMetersPerSecond 的单位为m/s。
    // OmegaRadiansPerSecond 是以弧度/s表示的角速度。
    public double VxMetersPerSecond { get; }
    public double VyMetersPerSecond { get; }
    public double OmegaRadiansPerSecond { get; }

    /// <summary>
    /// Zero is built once through the validating constructor and then shared.
    /// </summary>
    public static Twist2D Zero { get; } = new Twist2D(0.0, 0.0, 0.0);
}
