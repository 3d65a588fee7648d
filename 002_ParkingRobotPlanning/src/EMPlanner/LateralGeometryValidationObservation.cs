/*
 * Judges whether a path's spatial curvature-gradient profile lets the vehicle drive at or above a
 * minimum speed under a curvature-rate limit. Create checks its inputs and asks
 * ExecutablePathGeometryPolicy for the gradient limit at the minimum speed. It also gets an
 * executable speed from the rate limit, the profile's largest absolute gradient and the
 * direction's speed cap, then records the peak interval's path-S bounds. Code is empty when that
 * speed reaches the minimum and "GeometrySpeedInfeasible" otherwise.
 */
using ParkingRobot.Planning.Utils;
using System;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class LateralGeometryValidationObservation
{
    private LateralGeometryValidationObservation(
        string code,
        bool supportsConfiguredMinimumSpeed,
        double maximumAbsoluteSpatialGradientPerSquareMeter,
        int peakIntervalIndex,
        double peakStartPathS,
        double peakEndPathS,
        double maximumExecutableSpeedMetersPerSecond,
        double minimumExecutableSpeedMetersPerSecond,
        double configuredMaximumSpatialGradientPerSquareMeter)
    {
        Code = code;
        SupportsConfiguredMinimumSpeed =
            supportsConfiguredMinimumSpeed;
        MaximumAbsoluteSpatialGradientPerSquareMeter =
            maximumAbsoluteSpatialGradientPerSquareMeter;
        PeakIntervalIndex = peakIntervalIndex;
        PeakStartPathS = peakStartPathS;
        PeakEndPathS = peakEndPathS;
        MaximumExecutableSpeedMetersPerSecond =
            maximumExecutableSpeedMetersPerSecond;
        MinimumExecutableSpeedMetersPerSecond =
            minimumExecutableSpeedMetersPerSecond;
        ConfiguredMaximumSpatialGradientPerSquareMeter =
            configuredMaximumSpatialGradientPerSquareMeter;
    }

    /// <summary>
    /// Empty exactly when SupportsConfiguredMinimumSpeed is true.
    /// </summary>
    internal string Code { get; }

    internal bool SupportsConfiguredMinimumSpeed { get; }

    internal double MaximumAbsoluteSpatialGradientPerSquareMeter { get; }

    internal int PeakIntervalIndex { get; }

    internal double PeakStartPathS { get; }

    internal double PeakEndPathS { get; }

    internal double MaximumExecutableSpeedMetersPerSecond { get; }

    internal double MinimumExecutableSpeedMetersPerSecond { get; }

    /// <summary>
    /// Recorded for reporting only; the supports decision compares speeds, not gradients.
    /// </summary>
    internal double ConfiguredMaximumSpatialGradientPerSquareMeter { get; }

    internal static LateralGeometryValidationObservation Create(
        SpatialCurvatureGradientProfile profile,
        double maximumCurvatureRate,
        double minimumExecutableSpeed,
        double directionMaximumSpeed)
    {
        if (profile == null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        // directionMaximumSpeed is passed on without being checked here.
        if (!IsPositiveFinite(minimumExecutableSpeed))
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumExecutableSpeed));
        }

        // The peak index must address an existing interval, because its bounds are read below.
        if (profile.PeakIntervalIndex < 0 ||
            profile.PeakIntervalIndex >= profile.Intervals.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(profile));
        }

        // A false result here is reported against maximumCurvatureRate.
        if (!ExecutablePathGeometryPolicy.TryGetMaximumSpatialGradient(
                maximumCurvatureRate,
                minimumExecutableSpeed,
                out double configuredMaximumGradient))
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumCurvatureRate));
        }

        double executableSpeed =
            ExecutablePathGeometryPolicy.MaximumExecutableSpeed(
                maximumCurvatureRate,
                profile.MaximumAbsoluteGradientPerSquareMeter,
                directionMaximumSpeed);
        // The comparison is inclusive, so an executable speed exactly equal to the minimum counts
        // as supported.
        bool supports =
            executableSpeed >= minimumExecutableSpeed;
        ParkingRobot.Planning.Utils.SpatialCurvatureGradientInterval peak =
            profile.Intervals[profile.PeakIntervalIndex];

        return new LateralGeometryValidationObservation(
            supports ? string.Empty : "GeometrySpeedInfeasible",
            supports,
            profile.MaximumAbsoluteGradientPerSquareMeter,
            profile.PeakIntervalIndex,
            peak.StartStation,
            peak.EndStation,
            executableSpeed,
            minimumExecutableSpeed,
            configuredMaximumGradient);
    }

    private static bool IsPositiveFinite(double value)
    {
        return !double.IsNaN(value) &&
            !double.IsInfinity(value) && value > 0.0;
    }
}
