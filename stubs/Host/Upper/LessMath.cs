// Stand-in for the upper host's ClumsyCore.Utilities.LessMath (2D geometry; poses as (x mm, y mm, th deg)).
using System.Drawing;

namespace ClumsyCore.Utilities
{
    public static class LessMath
    {
        public static bool IsPointInPolygon4(PointF[] polygon, PointF p)
        {
            if (polygon == null || polygon.Length < 3) return false;
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Where the perpendicular from (x1,y1) meets the line (px,py)→(x2,y2), as the distance left to (x2,y2).</summary>
        public static float PerpendicularPosition(float x1, float y1, float x2, float y2, float px, float py)
        {
            float dx = x2 - px, dy = y2 - py;
            float len = MathF.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6f) return MathF.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            return ((x2 - x1) * dx + (y2 - y1) * dy) / len;
        }

        /// <summary>Takes a pose given in frame into the frame's parent.</summary>
        public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> frame, Tuple<float, float, float> local)
        {
            float rad = frame.Item3 * MathF.PI / 180f;
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Tuple.Create(
                frame.Item1 + local.Item1 * c - local.Item2 * s,
                frame.Item2 + local.Item1 * s + local.Item2 * c,
                frame.Item3 + local.Item3);
        }

        /// <summary>The inverse of Transform2D: a parent pose expressed in frame.</summary>
        public static Tuple<float, float, float> SolveTransform2D(Tuple<float, float, float> frame, Tuple<float, float, float> world)
        {
            float rad = frame.Item3 * MathF.PI / 180f;
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            float dx = world.Item1 - frame.Item1, dy = world.Item2 - frame.Item2;
            return Tuple.Create(dx * c + dy * s, -dx * s + dy * c, world.Item3 - frame.Item3);
        }
    }
}
