// Stand-in for the host's CommonUsage.Chassis.WheelTarget (one module's setpoint: steering angle rad, left/right wheel speeds m/s).
namespace CommonUsage.Chassis
{
    public class WheelTarget
    {
        public WheelTarget(DiffSteerWheel wheel, double angleRadians, double leftMetersPerSecond, double rightMetersPerSecond)
        {
            Wheel = wheel;
            AngleRadians = angleRadians;
            LeftMetersPerSecond = leftMetersPerSecond;
            RightMetersPerSecond = rightMetersPerSecond;
            SpeedMetersPerSecond = (leftMetersPerSecond + rightMetersPerSecond) / 2;
        }

        public DiffSteerWheel Wheel;
        public double AngleRadians, LeftMetersPerSecond, RightMetersPerSecond;
        public double SpeedMetersPerSecond;
    }
}
