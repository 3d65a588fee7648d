// Stand-in for the host's CommonUsage.Chassis.DiffSteerWheel (module steered by two drive wheels; WheelDistance = half their spacing, mm).
// Hook: SendLeftSpeed/SendRightSpeed hold the last wheel-target speeds (m/s).
namespace CommonUsage.Chassis
{
    public class DiffSteerWheel : SteerWheel
    {
        public float WheelDistance = 100;
        public float SendLeftSpeed, SendRightSpeed;

        public override void SpeedWriter(float metersPerSecond)
        {
            base.SpeedWriter(metersPerSecond);
            SendLeftSpeed = SendRightSpeed = metersPerSecond;
        }
    }
}
