/*
 * Links a curvature rate limit to a limit on curvature change per metre of path through speed, one
 * direction solved for gradient and the other for speed.
 */
using System;

namespace ParkingRobot.Planning.Utils;

internal static class ExecutablePathGeometryPolicy
{
    /// <summary>
    /// Gives the largest gradient that can still be executed at the lowest speed; for example, rate
    /// 0.5 and speed 0.25 give 2. Returns false with a zero output for non-positive or non-finite
    /// inputs or an overflowing quotient.
    /// </summary>
    internal static bool TryGetMaximumSpatialGradient(
        double maximumCurvatureRate,
        double minimumExecutableSpeed,
        out double maximumSpatialGradient)
    {
        maximumSpatialGradient = 0.0;
        if (!IsPositiveFinite(maximumCurvatureRate) || !IsPositiveFinite(minimumExecutableSpeed))
        {
            return false;
        }
        maximumSpatialGradient = maximumCurvatureRate / minimumExecutableSpeed;
        return IsPositiveFinite(maximumSpatialGradient);
    }

    /// <summary>
    /// Limits speed so that gradient times speed stays within the rate, capped by the direction
    /// limit; a zero gradient allows the full direction limit. Any invalid argument throws.
    /// </summary>
    internal static double MaximumExecutableSpeed(
        double maximumCurvatureRate,
        double maximumAbsoluteSpatialGradient,
        double directionMaximumSpeed)
    {
        if (!IsPositiveFinite(maximumCurvatureRate)
            || !IsPositiveFinite(directionMaximumSpeed)
            || double.IsNaN(maximumAbsoluteSpatialGradient)
            || double.IsInfinity(maximumAbsoluteSpatialGradient)
            || maximumAbsoluteSpatialGradient < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumAbsoluteSpatialGradient));
        }
        return maximumAbsoluteSpatialGradient == 0.0
            ? directionMaximumSpeed
            : Math.Min(
                directionMaximumSpeed,
                maximumCurvatureRate / maximumAbsoluteSpatialGradient);
    }

    private static bool IsPositiveFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
    }
}
