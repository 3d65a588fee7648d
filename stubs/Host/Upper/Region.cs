// Stand-in for the upper host's ClumsyCore.Sensors.Region (polygon layout region; contour = flat x,y pairs in mm).
using System.Drawing;

namespace ClumsyCore.Sensors
{
    public class Region : LayoutDefinition.Component
    {
        public float[] contour = Array.Empty<float>();

        public PointF[] getContour()
        {
            var c = contour ?? Array.Empty<float>();
            var points = new PointF[c.Length / 2];
            for (int i = 0; i < points.Length; i++) points[i] = new PointF(c[2 * i], c[2 * i + 1]);
            return points;
        }
    }
}
