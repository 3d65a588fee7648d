// Stand-in for the host's CommonUsage.Chassis.AbstractChassis (chassis base; MaxSpeed m/s, accelerations m/s²).
namespace CommonUsage.Chassis
{
    public abstract class AbstractChassis
    {
        /// <summary>Body velocity: Vx, Vy in m/s, Vw in deg/s.</summary>
        public class CarSpeed
        {
            public float Vx, Vy, Vw;
        }

        public float MaxSpeed = 1.0f;
        public float AccPerSecond = 0.5f, DeAccPerSecond = 0.8f;

        /// <summary>measured = true: from wheel feedback; false: from the commands sent.</summary>
        public virtual CarSpeed GetCarSpeed(bool measured) => new CarSpeed();
    }
}
