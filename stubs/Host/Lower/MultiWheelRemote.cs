// Stand-in for the lower "cart" host's MDCSToolBox.Medulla.Chassis.MultiWheel.MultiWheelRemote<T> (see README.md,
// "Stand-ins"): the multi-wheel on-screen remote; its mode switches, speed pad and speed threshold.
using CartActivator;

namespace MDCSToolBox.Medulla.Chassis.MultiWheel;

public abstract class MultiWheelRemote<T> : ManualController<T> where T : MultiWheelCartDefinition
{
    [AsControlItem(Name = "多车模式")] public Toggle MultiVehicleMode = new();
    [AsControlItem(Name = "阿克曼")] public Toggle AckermannMode = new();
    [AsControlItem(Name = "斜行")] public Toggle SwayMode = new();
    [AsControlItem(Name = "全向")] public Toggle XYThMode = new();
    [AsControlItem(Name = "横移")] public Toggle CrabMode = new();
    [AsControlItem(Name = "旋转")] public Toggle SpinMode = new();
    [AsControlItem(Name = "速度")] public SpeedPad SpeedPad = new();
    [AsControlItem(Name = "限速")] public Throttle SpeedThreshold = new();

    /// <summary>The host calls Operation every scan while the remote is open; it runs the chassis logic.</summary>
    public override void Operation() => ChassisOperation();

    public virtual void ChassisOperation() { }

    public virtual void MultiVehicleModeChassisLogic() { }
}
