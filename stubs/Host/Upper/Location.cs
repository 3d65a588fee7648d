// Stand-in for the upper host's ClumsyCore.Interfaces.Location (localization sample: x, y mm; th deg; tick = DateTime.Now.Ticks).
namespace ClumsyCore.Interfaces
{
    public class Location
    {
        public double x, y, th;
        public long tick;
        public string error;
        public double l_step;
    }
}
