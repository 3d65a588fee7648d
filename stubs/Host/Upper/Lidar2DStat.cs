// Stand-in for the upper host's ClumsyCore.Sensors.Lidar.Lidar2DStat (status the host's capture loop publishes).
using System.Threading;

namespace ClumsyCore.Sensors.Lidar
{
    public class Lidar2DStat
    {
        public string status;
        public Thread th;
        public object notify = new();
        public LidarCapture lastCapture;
        public LidarPoint2D[] lastFrame;
        public long lidar_tick;
    }
}
