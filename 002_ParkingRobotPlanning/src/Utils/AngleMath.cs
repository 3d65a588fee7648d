/*
 * Angle helpers that wrap radians into [-π, π) and map headings to discrete bins; a non-finite
 * angle becomes NaN instead of causing a throw.
 */
using System;

namespace ParkingRobot.Planning.Utils;

public static class AngleMath
{
    public static double NormalizeRadians(double radians)
    {
        if (!NumericGuard.IsFinite(radians))
        {
            return double.NaN;
        }

        // Example: 4 rad is still 4 after the remainder and then becomes 4 − 2π ≈ −2.283; exactly
        // π maps to −π.
        double normalized = radians % (Math.PI * 2.0);
        if (normalized >= Math.PI)
        {
            normalized -= Math.PI * 2.0;
        }
        if (normalized < -Math.PI)
        {
            normalized += Math.PI * 2.0;
        }
        return normalized;
    }

    public static double ShortestSignedDifference(double from, double to)
    {
        return NormalizeRadians(to - from);
    }

    public static int ToHeadingIndex(double heading, double resolution, int binCount)
    {
        if (!NumericGuard.IsFinite(heading) || !NumericGuard.IsPositiveFinite(resolution) || binCount <= 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        // Shifts the heading into [0, 2π) before dividing. Example: π/2 with resolution π/4 gives
        // floor(1.5π / 0.25π) = 6. The modulo then folds the index into binCount bins.
        int index = (int)Math.Floor((NormalizeRadians(heading) + Math.PI) / resolution);
        index %= binCount;
        return index < 0 ? index + binCount : index;
    }
}
