// Stand-in for the host's CommonUsage.Chassis.Wheel (a driven wheel). Hook: SendSpeed holds the last speed written (m/s).
namespace CommonUsage.Chassis
{
    public class Wheel
    {
        protected float sendSpeed;

        public virtual void SpeedWriter(float metersPerSecond) => sendSpeed = metersPerSecond;
    }
}
