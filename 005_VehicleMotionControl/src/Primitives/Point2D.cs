using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Primitives;

/// <summary>
/// 二维平面中的笛卡尔点。坐标单位为米，采用右手坐标系。
/// </summary>
public readonly struct Point2D
{
    /// <summary>
    /// 创建一个二维坐标点。
    /// </summary>
    /// <param name="xMeters">X轴坐标，单位为米。</param>
    /// <param name="yMeters">Y轴坐标，单位为米。</param>
    public Point2D(double xMeters, double yMeters)
    {
        // Both coordinates must be finite. A failure names xMeters even when only y is bad.
        NumericGuard.EnsureFinite(
            xMeters,
            yMeters,
            nameof(xMeters));

        XMeters = xMeters;
        YMeters = yMeters;
    }

    // XMeters 与 YMeters 的单位为米。
    public double XMeters { get; }
    public double YMeters { get; }

    public static Point2D Zero { get; } = new Point2D(0.0, 0.0);
}
