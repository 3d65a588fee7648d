// Stand-in for the upper host's ClumsyCore.Utilities.LineSegment (mutable segment, mm).
using System.Numerics;

namespace ClumsyCore.Utilities
{
    public class LineSegment
    {
        public LineSegment(Vector2 src, Vector2 dst)
        {
            Src = src;
            Dst = dst;
        }

        public Vector2 Src, Dst;
    }
}
