/*
 * Holds one position fix as raw millimeters, degrees and a positive tick, and derives meters and
 * radians from it on every read. The constructor rejects NaN or infinite coordinates. Describe
 * formats the fix for logs.
 */
using ClumsyCore.Interfaces;
using CommonUsage.Enum;
using CommonUsage.Model;
using ParkingRobot.Planning.EMPlanner;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.TaskExecution;


public sealed class AckermannDetourPose
{
    public AckermannDetourPose(double xMillimeters,double yMillimeters,double headingDegrees,long tick)
    {
        // Zero and negative ticks throw along with NaN or infinite values. No range is enforced on
        // heading, so 370 degrees is stored unchanged and converts to about 6.458 radians.
        if(!(Finite(xMillimeters)&&Finite(yMillimeters)&&Finite(headingDegrees))||tick<=0)
            throw new ArgumentException("Detour 原始位姿必须为有限值，tick 必须为正数。");
        XMillimeters=xMillimeters;
        YMillimeters=yMillimeters;
        HeadingDegrees=headingDegrees;
        Tick=tick;
    }
    /// <summary>Detour 原始横坐标，单位为毫米。</summary>
    public double XMillimeters { get; }
    /// <summary>Detour 原始纵坐标，单位为毫米。</summary>
    public double YMillimeters { get; }
    /// <summary>Detour 原始航向，单位为角度。</summary>
    public double HeadingDegrees { get; }
    /// <summary>Detour 定位 tick。</summary>
    public long Tick { get; }
    /// <summary>横坐标，单位为米。</summary>
    public double XMeters => XMillimeters / 1000.0;
    /// <summary>纵坐标，单位为米。</summary>
    public double YMeters => YMillimeters / 1000.0;
    /// <summary>航向，单位为弧度。</summary>
    public double HeadingRadians => HeadingDegrees * (Math.PI / 180.0);

    /// <summary>
    /// Invariant formatting keeps a period as the decimal separator whatever the thread culture. X
    /// and Y print with six decimals and heading with three.
    /// </summary>
    internal string Describe(string label) => FormattableString.Invariant($"[{label}] X={XMillimeters:F6} mm，Y={YMillimeters:F6} mm，航向={HeadingDegrees:F3} deg，tick={Tick}");
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
