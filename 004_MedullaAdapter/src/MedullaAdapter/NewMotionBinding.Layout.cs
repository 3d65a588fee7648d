/*
 * Checks that a host chassis with four differential-steer wheels is described in its real body
 * frame, and builds a motion-control layout from it. It then maps each layout module back to its
 * host wheel object. CreateLayout and BindHostWheels both read wheels through ReadHostWheels, and
 * both name modules by ModuleId from the wheel's physical quadrant. As a result, a layout built
 * from a chassis binds back to that same chassis's wheels, one to one. Host values are in
 * millimetres and degrees, while the layout holds metres and scaled angles.
 */
using System.Numerics;
using CommonUsage.Chassis;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;
using DiffSteerWheel = VehicleMotionControl.Chassis.Wheels.DiffSteerWheel;
using HostDiffSteerWheel = CommonUsage.Chassis.DiffSteerWheel;

namespace MedullaAdapter;

/// <summary>
/// 由宿主底盘解析本车运控构型，并把宿主轮组按LF/LR/RF/RR绑定到布局顺序。
/// </summary>
internal sealed partial class NewMotionBinding
{
    /// <summary>
    /// 按宿主四个差速转向轮组的实际安装位置建立VCL布局；位置mm转m，舵角范围两端各收窄安全余量。
    /// </summary>
    internal static MultiSteerLayout CreateLayout(MultiWheelChassis chassis)
    {
        if (chassis is null) throw new ArgumentNullException(nameof(chassis));
        // Any nonzero component is refused, including a bias that only sets the yaw in Z, because
        // the layout is built straight from PhysicalPosition.
        if (chassis.GetOriginBias() != Vector3.Zero)
            throw new ArgumentException("请使用真实车体坐标系，不要给宿主底盘设置虚拟原点。", nameof(chassis));
        var wheels = new List<DiffSteerWheel>();
        foreach (HostDiffSteerWheel wheel in ReadHostWheels(chassis))
        {
            // Position must equal PhysicalPosition and ZeroDirection must be 0. Otherwise the
            // host's working frame would differ from the mechanical one the layout is built in.
            if (wheel.Position != wheel.PhysicalPosition || wheel.ZeroDirection != 0f)
                throw new ArgumentException("轮位须为真实安装位置，舵角须采用车体机械零位。", nameof(chassis));
            // NaN and infinity fail IsFinite. A negative margin would widen the steering range
            // instead of narrowing it.
            if (!float.IsFinite(wheel.AngleLimitMarginDeg) || wheel.AngleLimitMarginDeg < 0f)
                throw new ArgumentException("轮组角度安全余量必须是有限非负数。", nameof(chassis));
            // Worked example: a wheel at (500, -300) mm with limits -100..100° and margin 5
            // becomes module "RF" at (0.5, -0.3) m with range -95..95° scaled by RadiansPerDegree.
            // A WheelDistance of 200 gives 0.4 m. chassis.MaxSpeed fills both the third and the
            // last argument.
            wheels.Add(new DiffSteerWheel(
                ModuleId(wheel),
                new Point2D(wheel.PhysicalPosition.X / 1000.0, wheel.PhysicalPosition.Y / 1000.0),
                chassis.MaxSpeed,
                (wheel.AngleLowerLimit + wheel.AngleLimitMarginDeg) * RadiansPerDegree,
                (wheel.AngleUpperLimit - wheel.AngleLimitMarginDeg) * RadiansPerDegree,
                wheel.WheelDistance * 2.0 / 1000.0,
                chassis.MaxSpeed));
        }
        // Layout order is the order of the host's wheel list.
        return new MultiSteerLayout(wheels);
    }

    /// <summary>
    /// 按布局顺序取出宿主轮组；每个布局轮组须有且仅有一个同身份、同安装位置的宿主轮组。
    /// </summary>
    internal static HostDiffSteerWheel[] BindHostWheels(MultiWheelChassis chassis, MultiSteerLayout layout)
    {
        var hostWheels = ReadHostWheels(chassis);
        var bound = new HostDiffSteerWheel[layout.Wheels.Count];
        for (int i = 0; i < bound.Length; i++)
        {
            var wheel = layout.Wheels[i];
            // A match needs the same quadrant id and a position within 1e-6 m on each axis, so
            // float round-off from the mm-to-m division still matches.
            var matches = hostWheels.Where(host => ModuleId(host) == wheel.Id
                && Math.Abs(host.PhysicalPosition.X / 1000.0 - wheel.PositionInBodyFrame.XMeters) < 1e-6
                && Math.Abs(host.PhysicalPosition.Y / 1000.0 - wheel.PositionInBodyFrame.YMeters) < 1e-6).ToList();
            // This throws on zero matches, for example a layout from different geometry, and on
            // two or more, such as duplicate positions.
            if (matches.Count != 1)
                throw new ArgumentException($"宿主底盘没有唯一对应模块{wheel.Id}的轮组。", nameof(chassis));
            bound[i] = matches[0];
        }
        return bound;
    }

    private static List<HostDiffSteerWheel> ReadHostWheels(MultiWheelChassis chassis)
    {
        var wheels = chassis.GetSteerWheels();
        // A null list and a wrong count are both rejected before any wheel's type is checked.
        if (wheels is null || wheels.Count != ModuleIds.Count)
            throw new ArgumentException("本车需要四个已初始化的差速转向轮组。", nameof(chassis));
        var result = new List<HostDiffSteerWheel>();
        foreach (var wheel in wheels)
        {
            if (wheel is not HostDiffSteerWheel differential)
                throw new ArgumentException("本车IO仅支持差速转向轮组。", nameof(chassis));
            result.Add(differential);
        }
        return result;
    }

    /// <summary>
    /// X正为前、Y正为左，例如(500, -300)为RF；坐标为零的轮组不属于任何象限。
    /// </summary>
    private static string ModuleId(SteerWheel wheel)
    {
        Vector2 position = wheel.PhysicalPosition;
        // A zero coordinate leaves the quadrant undecided, so it throws. The exception carries no
        // parameter name.
        if (position.X == 0f || position.Y == 0f)
            throw new ArgumentException("轮组不能位于车体坐标轴上。");
        // For example, (-500, 300) gives Y > 0 → "L" and X < 0 → "R", so "LR".
        return (position.Y > 0f ? "L" : "R") + (position.X > 0f ? "F" : "R");
    }
}
