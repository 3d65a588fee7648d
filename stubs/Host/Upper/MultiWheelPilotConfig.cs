// Stand-in for the upper host's MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotConfig (config base; speeds m/s, distances mm).
namespace MDCSToolBox.Clumsy.Pilot.MultiWheel
{
    public class MultiWheelPilotConfig
    {
        public float TargetSpeed = 0.5f;
        public float ObstacleSlowDistance = 1500, ObstacleStopDistance = 500;
        public float CoefficientOfExpansion = 1;
        public float RotateSlowFac = 1, RotateStopFac = 1, SlowPow = 1;
    }
}
