// Stand-in for the upper host's MDCSToolBox.Commons.Controllers.PIDParams (PID parameter set).
namespace MDCSToolBox.Commons.Controllers
{
    public class PIDParams
    {
        public float Kp, Ki, Kd, MaxI, DeadZone, OutputUpperThreshold, SpeedAccPerSec;
    }
}
