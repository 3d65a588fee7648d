/*
 * Turns virtual remote inputs into one manual command for a single cart on each control cycle.
 * ChassisOperation first rejects modes this single-cart remote does not handle, sending a stop
 * through SubmitStop. Otherwise it picks Normal, Spin or Crab, derives the arm velocity from the
 * buttons and throttle, and forwards the speed pad and speed limit to the cart. A status line goes
 * to the operator either way.
 */
using CartActivator;
using CommonUsage.Mathematics;
using MDCSToolBox.Medulla.Chassis;
using MDCSToolBox.Medulla.Chassis.MultiWheel;

namespace MedullaAdapter
{
    public class Remote : MultiWheelRemote<ParkingCartDefinition>
    {
        [AsControlItem(Name = "夹抱速度")] public Throttle ArmSpeed;
        [AsControlItem(Name = "夹抱打开")] public Button Open;
        [AsControlItem(Name = "夹抱关闭")] public Button Close;

        public override void ChassisOperation()
        {
            // Checked first, so multi-vehicle mode wins over every other mode flag.
            if (MultiVehicleMode.on)
            {
                MultiVehicleModeChassisLogic();
                return;
            }
            if (AckermannMode.on || SwayMode.on || XYThMode.on)
            {
                SubmitStop("当前单车虚拟遥控暂不支持阿克曼、斜行或全向模式");
                return;
            }
            // Crab and spin together would be ambiguous, so the cart is stopped instead.
            if (CrabMode.on && SpinMode.on)
            {
                SubmitStop("横移和旋转模式不能同时打开");
                return;
            }
            // Normal is the default when neither spin nor crab is on; the branches below are
            // exclusive because both together were already rejected.
            var manualMode = ParkingCartDefinition.ManualControlMode.Normal;
            string mode = "正常";
            string translateMode = "前后移动";
            if (SpinMode.on)
            {
                manualMode = ParkingCartDefinition.ManualControlMode.Spin;
                mode = "旋转";
                translateMode = "不控制平移";
            }
            else if (CrabMode.on)
            {
                manualMode = ParkingCartDefinition.ManualControlMode.Crab;
                mode = "横移";
                translateMode = "横向移动";
            }
            float armVelocity = 0f;
            // Open wins if both buttons are held; with throttle 0.5 and a factor of 2, Open gives
            // 1.0 and Close gives -1.0.
            if (Open.pressed) armVelocity = ArmSpeed.val * cart.ManualArmSpeedFac;
            else if (Close.pressed) armVelocity = -ArmSpeed.val * cart.ManualArmSpeedFac;
            float vx = SpeedPad.x, vy = SpeedPad.y, speedLimit = SpeedThreshold.val;
            // A null reason marks a live command, unlike SubmitStop, which passes its reason
            // string.
            cart.SubmitVirtualManualCommand(manualMode, vx, vy, speedLimit, armVelocity, null);
            statusText = $"{mode}，x={vx:0.00}，y={vy:0.00}，限速={speedLimit:0.00} m/s；" +
                $"左右转向，上下{translateMode}；{cart.CarStatu}";
        }

        public override void MultiVehicleModeChassisLogic()
        {
            SubmitStop("单车版本不支持多车联动遥控");
        }

        private void SubmitStop(string reason)
        {
            // Zero velocities, zero speed limit and zero arm velocity, with the reason passed to
            // the cart.
            cart.SubmitVirtualManualCommand(ParkingCartDefinition.ManualControlMode.Normal, 0f, 0f, 0f, 0f, reason);
            statusText = reason;
        }
    }
}
