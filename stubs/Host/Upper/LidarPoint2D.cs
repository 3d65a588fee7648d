// Stand-in for the upper host's ClumsyCore.Sensors.Lidar.LidarPoint2D (point in the lidar frame: mm, deg).
namespace ClumsyCore.Sensors.Lidar
{
    public class LidarPoint2D
    {
        public float x, y, d, th;
    }
}
