/*
 * Maps on-screen remote controls to the cart: ChassisOperation turns the speed pad, heading dial
 * and speed threshold into a manual drive command, and CustomOperation turns the arm speed slider
 * and the open and close buttons into clamp-arm speeds.
 */
using CartActivator;
using CommonUsage.Chassis;
using MDCSToolBox.Medulla.Chassis.MultiWheel;

namespace MedullaAdapter;

public class Remote : MultiWheelRemote<DiverCartDefinition>
{
    [AsControlItem(name = "夹抱速度", LayoutRow = 0, LayoutCol = 4)]
    public Throttle ArmSpeed;

    [AsControlItem(name = "夹抱打开", LayoutRow = 1, LayoutCol = 0)]
    public Button Open;

    [AsControlItem(name = "夹抱关闭", LayoutRow = 1, LayoutCol = 2)]
    public Button Close;

    public override void ChassisOperation()
    {
        // Multi-vehicle mode and the Ackermann, sway and XYTh modes only stop the chassis and set
        // a status text; no drive command is sent.
        if (MultiVehicleMode.on)
        {
            MultiVehicleModeChassisLogic();
            statusText = "单车版本不支持多车联动遥控";
            return;
        }

        if (AckermannMode.on || SwayMode.on || XYThMode.on)
        {
            cart.Chassis?.PredefinedDriveStop();
            statusText = "当前单车版本暂不支持阿克曼、斜行或全向模式";
            return;
        }

        // Spin takes precedence over Crab, and Normal is used when neither is on.
        var controlMode = SpinMode.on
            ? DiverCartDefinition.ManualControlMode.Spin
            : (CrabMode.on
                ? DiverCartDefinition.ManualControlMode.Crab
                : DiverCartDefinition.ManualControlMode.Normal);

        cart.ManualControl(controlMode,
                          SpeedPad.x,
                          SpeedPad.y,
                          FrontDirection.dval * 180f,
                          SpeedThreshold.val);
        statusText = $"{controlMode}, x={SpeedPad.x:0.00}, " +
                     $"y={SpeedPad.y:0.00}, " +
                     $"speed={SpeedThreshold.val:0.00}";
    }

    public override void CustomOperation()
    {
        // Open is checked first, so it wins when both buttons are pressed; Open negates the slider
        // value, Close uses it as is, and with neither pressed both arms stop.
        if (Open.pressed)
        {
            cart.SpeedLeftArm = -ArmSpeed.val * cart.ManualArmSpeedFac;
            cart.SpeedRightArm = -ArmSpeed.val * cart.ManualArmSpeedFac;
        }
        else if (Close.pressed)
        {
            cart.SpeedLeftArm = ArmSpeed.val * cart.ManualArmSpeedFac;
            cart.SpeedRightArm = ArmSpeed.val * cart.ManualArmSpeedFac;
        }
        else
        {
            cart.SpeedLeftArm = 0.0f;
            cart.SpeedRightArm = 0.0f;
        }
    }

    public override void MultiVehicleModeChassisLogic()
    {
        cart.Chassis?.PredefinedDriveStop();
    }
}
