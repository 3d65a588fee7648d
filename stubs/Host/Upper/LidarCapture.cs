// Stand-in for the upper host's last lidar capture record (counter = the scan's tick).
namespace ClumsyCore.Sensors.Lidar
{
    public class LidarCapture
    {
        public long counter;
    }
}
