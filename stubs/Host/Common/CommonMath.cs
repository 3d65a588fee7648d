// Stand-in for the host's CommonUsage.Mathematics.CommonMath (2D helpers; angles in degrees, poses as (x, y, th deg)).
using System.Numerics;

namespace CommonUsage.Mathematics
{
    public static class CommonMath
    {
        /// <summary>Wraps an angle in degrees into (-180, 180].</summary>
        public static double RoundTh(double degrees)
        {
            double d = degrees % 360;
            if (d > 180) d -= 360;
            if (d <= -180) d += 360;
            return d;
        }

        /// <summary>Wraps an angle in degrees into (-180, 180].</summary>
        public static float RoundTh(float degrees) => (float)RoundTh((double)degrees);

        /// <summary>A point given in the frame (origin, angle) expressed in the parent frame.</summary>
        public static Vector2 Transform2D(Vector2 origin, float angleDeg, Vector2 local, float z)
        {
            float rad = angleDeg * MathF.PI / 180f;
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return new Vector2(origin.X + local.X * c - local.Y * s, origin.Y + local.X * s + local.Y * c);
        }

        public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> frame, Tuple<float, float, float> local)
        {
            var p = Transform2D(new Vector2(frame.Item1, frame.Item2), frame.Item3, new Vector2(local.Item1, local.Item2), 0);
            return Tuple.Create(p.X, p.Y, frame.Item3 + local.Item3);
        }
    }
}
