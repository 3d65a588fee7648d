/*
 * Builds and checks the binding between a four-module chassis and the motion adapter, fixing
 * module order to LF, LR, RF, RR. Create first reorders the layout and checks each module's
 * position. It then builds the adapter and the host wheel bindings from that same ordered layout,
 * so index i names the same module everywhere, and records the lowest per-wheel speed limit.
 * ValidateAndConvertTargets later checks each adapter setpoint against that order, the status
 * rules, the float IO range and the wheel limits before producing host wheel targets.
 */
using System.Collections.ObjectModel;
using CommonUsage.Chassis;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Chassis.Wheels;
using DiffSteerWheel = VehicleMotionControl.Chassis.Wheels.DiffSteerWheel;
using HostDiffSteerWheel = CommonUsage.Chassis.DiffSteerWheel;

namespace MedullaAdapter;

/// <summary>
/// 由本车C#层显式创建一套完整的VCL几何状态、适配器和传感器单位边界绑定。
/// </summary>
internal sealed partial class NewMotionBinding
{
    internal const double RadiansPerDegree = Math.PI / 180.0;
    private const double TargetComparisonTolerance = 1e-9; // 浮点比较容差，不是机械速度限制

    /// <summary>
    /// Holds the ordered layout from OrderLayout; ValidateAndConvertTargets reads per-wheel limits
    /// from it by index.
    /// </summary>
    private readonly MultiSteerLayout _layout;

    private NewMotionBinding(
        MultiSteerLayout layout,
        MultiWheelChassisAdapter adapter,
        MultiWheelChassis chassis,
        HostDiffSteerWheel[] hostWheels,
        double accelerationMetersPerSecondSquared,
        double decelerationMetersPerSecondSquared,
        double wheelSpeedLimitMetersPerSecond)
    {
        _layout = layout;
        Adapter = adapter;
        Chassis = chassis;
        HostWheels = Array.AsReadOnly(hostWheels);
        AccelerationMetersPerSecondSquared = accelerationMetersPerSecondSquared;
        DecelerationMetersPerSecondSquared = decelerationMetersPerSecondSquared;
        WheelSpeedLimitMetersPerSecond = wheelSpeedLimitMetersPerSecond;
    }

    internal MultiWheelChassisAdapter Adapter { get; }
    internal MultiWheelChassis Chassis { get; }
    internal IReadOnlyList<HostDiffSteerWheel> HostWheels { get; }
    internal double AccelerationMetersPerSecondSquared { get; }
    internal double DecelerationMetersPerSecondSquared { get; }
    internal double WheelSpeedLimitMetersPerSecond { get; }

    internal static NewMotionBinding Create(
        MultiWheelChassis chassis,
        MultiSteerLayout layout,
        double accelerationMetersPerSecondSquared,
        double decelerationMetersPerSecondSquared,
        double? steeringToleranceRadians,
        double? stoppedSpeedToleranceMetersPerSecond,
        double? steeringFeedbackOverrunToleranceRadians)
    {
        // Ordering must happen before the adapter is built, otherwise the adapter's module order
        // would not match ModuleIds.
        MultiSteerLayout orderedLayout = OrderLayout(layout);
        var adapter = new MultiWheelChassisAdapter(
            orderedLayout,
            accelerationMetersPerSecondSquared,
            decelerationMetersPerSecondSquared,
            steeringToleranceRadians,
            stoppedSpeedToleranceMetersPerSecond,
            steeringFeedbackOverrunToleranceRadians);
        HostDiffSteerWheel[] hostWheels = BindHostWheels(chassis, orderedLayout);
        // Starts at infinity so the first wheel's limit always replaces it. Example: limits of
        // 1.2, 1.0, 1.2 and 1.1 give 1.0.
        double wheelSpeedLimit = double.PositiveInfinity;
        foreach (DiffSteerWheel wheel in orderedLayout.Wheels)
        {
            wheelSpeedLimit = Math.Min(wheelSpeedLimit, wheel.MaximumWheelSpeedMetersPerSecond);
        }
        return new NewMotionBinding(
            orderedLayout,
            adapter,
            chassis,
            hostWheels,
            accelerationMetersPerSecondSquared,
            decelerationMetersPerSecondSquared,
            wheelSpeedLimit);
    }

    private static MultiSteerLayout OrderLayout(MultiSteerLayout layout)
    {
        if (layout is null) throw new ArgumentNullException(nameof(layout));
        // This count check, combined with the duplicate check below, means each of the four IDs
        // appears exactly once.
        if (layout.Wheels.Count != ModuleIds.Count)
        {
            throw new ArgumentException("本车需要LF、LR、RF、RR四个差速转向轮组。", nameof(layout));
        }
        var ordered = new DiffSteerWheel[ModuleIds.Count];
        foreach (VehicleMotionControl.Chassis.Wheels.SteerWheel wheel in layout.Wheels)
        {
            if (wheel is not DiffSteerWheel differential)
            {
                throw new ArgumentException("本车IO仅支持差速转向轮组。", nameof(layout));
            }
            // The position of the ID in ModuleIds is the slot, so LF goes to 0, LR to 1, RF to 2
            // and RR to 3.
            int index = ModuleIds.IndexOf(differential.Id);
            if (index < 0 || ordered[index] is not null)
            {
                throw new ArgumentException("模块ID必须完整且唯一地对应LF/LR/RF/RR。", nameof(layout));
            }
            // Front slots (0 and 2) need X > 0 and rear slots need X < 0; left slots (0 and 1)
            // need Y > 0 and right slots need Y < 0. For RR both signs are -1, so X = -0.4 with Y
            // = -0.3 passes. A module lying exactly on an axis, with a zero coordinate, always
            // fails.
            int forwardSign = index is 0 or 2 ? 1 : -1;
            int leftSign = index < 2 ? 1 : -1;
            if (differential.PositionInBodyFrame.XMeters * forwardSign <= 0.0
                || differential.PositionInBodyFrame.YMeters * leftSign <= 0.0)
            {
                throw new ArgumentException(
                    $"模块{differential.Id}的位置与前后/左右IO身份不符。",
                    nameof(layout));
            }
            ordered[index] = differential;
        }
        // The returned layout lists the wheels in slot order.
        return new MultiSteerLayout(ordered);
    }

    internal WheelTarget[] ValidateAndConvertTargets(MultiWheelChassisAdapter.Setpoint setpoint)
    {
        if (setpoint is null) throw new ArgumentNullException(nameof(setpoint));
        // Exactly four modules are required, matching the number of entries in ModuleIds.
        if (setpoint.Modules.Count != ModuleIds.Count)
        {
            throw new ArgumentException("目标必须包含完整的四个轮组。", nameof(setpoint));
        }
        bool zeroSpeedHold;
        // Hold statuses require all motion to be exactly zero, while Running and SpeedLimited may
        // move. Any other status, including Unreachable, is refused.
        switch (setpoint.Status)
        {
            case MultiSteerSetpointStatus.Idle:
            case MultiSteerSetpointStatus.AligningAndSpinning:
            case MultiSteerSetpointStatus.ReversalPaused:
            case MultiSteerSetpointStatus.Prepared:
                zeroSpeedHold = true;
                break;
            case MultiSteerSetpointStatus.Running:
            case MultiSteerSetpointStatus.SpeedLimited:
                zeroSpeedHold = false;
                break;
            default:
                throw new ArgumentException("目标状态无效或机械不可达。", nameof(setpoint));
        }
        EnsureMotionFinite(setpoint.BodyAngularVelocityRadiansPerSecond, nameof(setpoint));
        // The angular velocity is compared exactly with zero, with no tolerance.
        if (zeroSpeedHold && setpoint.BodyAngularVelocityRadiansPerSecond != 0.0)
        {
            throw new ArgumentException("停车或准备帧不能含有车体旋转速度。", nameof(setpoint));
        }
        var targets = new WheelTarget[ModuleIds.Count];
        for (int i = 0; i < targets.Length; i++)
        {
            MultiWheelChassisAdapter.ModuleCommand command = setpoint.Modules[i];
            // The cast holds because OrderLayout only admits differential-steer wheels.
            var wheel = (DiffSteerWheel)_layout.Wheels[i];
            if (command.ModuleId != ModuleIds[i])
            {
                throw new ArgumentException("目标模块身份或顺序与本车IO绑定不一致。", nameof(setpoint));
            }
            // The results are discarded. These calls only prove that each value is finite and fits
            // a float, with the angle checked after conversion to degrees.
            ToMotionIoSingle(command.SteeringAngleRadians / RadiansPerDegree);
            ToMotionIoSingle(command.RollingSpeedMetersPerSecond);
            ToMotionIoSingle(command.LeftSpeedMetersPerSecond);
            ToMotionIoSingle(command.RightSpeedMetersPerSecond);
            // Limits are widened by 1e-9 only to absorb rounding. For example, a wheel limit of
            // 1.0 m/s accepts 1.0000000005 and rejects 1.00001.
            if (command.SteeringAngleRadians < wheel.MinimumSteeringAngleRadians - TargetComparisonTolerance
                || command.SteeringAngleRadians > wheel.MaximumSteeringAngleRadians + TargetComparisonTolerance
                || Math.Abs(command.RollingSpeedMetersPerSecond) > wheel.MaximumSpeedMetersPerSecond + TargetComparisonTolerance
                || Math.Max(
                    Math.Abs(command.LeftSpeedMetersPerSecond),
                    Math.Abs(command.RightSpeedMetersPerSecond))
                    > wheel.MaximumWheelSpeedMetersPerSecond + TargetComparisonTolerance)
            {
                throw new ArgumentException("基础目标超出本车机械角度或速度限制。", nameof(setpoint));
            }
            // Hold frames need exact zeros on all three speeds.
            if (zeroSpeedHold && (command.RollingSpeedMetersPerSecond != 0.0
                || command.LeftSpeedMetersPerSecond != 0.0
                || command.RightSpeedMetersPerSecond != 0.0))
            {
                throw new ArgumentException("停车或准备帧不能含有基础驱动速度。", nameof(setpoint));
            }
            var target = new WheelTarget(
                HostWheels[i],
                command.SteeringAngleRadians,
                command.LeftSpeedMetersPerSecond,
                command.RightSpeedMetersPerSecond);
            // The speed WheelTarget reports from the left and right speeds must agree with the
            // adapter's rolling speed within 1e-9, otherwise the frame is refused.
            if (Math.Abs(target.SpeedMetersPerSecond - command.RollingSpeedMetersPerSecond) > TargetComparisonTolerance)
            {
                throw new ArgumentException("轮组中心速度与左右小轮平均速度不一致。", nameof(setpoint));
            }
            targets[i] = target;
        }
        return targets;
    }

    internal static void EnsureMotionFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(parameterName, "运动数据必须是有限值。");
    }

    /// <summary>
    /// Finiteness is checked before the range test, so NaN and infinities get the finite-value
    /// message. For example, 1e39 is finite but beyond float.MaxValue and throws, while in-range
    /// values are rounded to float precision.
    /// </summary>
    internal static float ToMotionIoSingle(double value)
    {
        EnsureMotionFinite(value, nameof(value));
        if (value < float.MinValue || value > float.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(value), "目标超出M层float IO范围。");
        return (float)value;
    }

    /// <summary>
    /// The order here defines the slot indices used by OrderLayout, HostWheels and target
    /// validation.
    /// </summary>
    internal static readonly ReadOnlyCollection<string> ModuleIds = Array.AsReadOnly(new[] { "LF", "LR", "RF", "RR" });
}
