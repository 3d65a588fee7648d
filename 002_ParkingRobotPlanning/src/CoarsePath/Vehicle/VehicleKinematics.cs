/*
 * Works out the vehicle's tightest allowed path curvature from a maximum curvature, a minimum
 * turning radius, or both. It returns false when neither is set or when a given value fails the
 * positive-finite check.
 */
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Vehicle;

public static class VehicleKinematics
{
    public static bool TryGetMaximumCurvaturePerMeter(
        VehicleParameters vehicle,
        out double maximumCurvaturePerMeter)
    {
        maximumCurvaturePerMeter = 0;
        if (vehicle == null)
        {
            return false;
        }

        var hasMaximumCurvature = vehicle.MaximumCurvaturePerMeter.HasValue;
        var hasMinimumTurningRadius = vehicle.MinimumTurningRadiusMeters.HasValue;
        if (hasMaximumCurvature &&
            !NumericGuard.IsPositiveFinite(vehicle.MaximumCurvaturePerMeter.Value))
        {
            return false;
        }

        if (hasMinimumTurningRadius &&
            !NumericGuard.IsPositiveFinite(vehicle.MinimumTurningRadiusMeters.Value))
        {
            return false;
        }

        if (!hasMaximumCurvature && !hasMinimumTurningRadius)
        {
            return false;
        }

        if (hasMaximumCurvature && hasMinimumTurningRadius)
        {
            // When both are set, the stricter limit wins: a curvature of 0.25 with a 5 m radius
            // (0.2) yields 0.2.
            maximumCurvaturePerMeter = Math.Min(
                vehicle.MaximumCurvaturePerMeter!.Value,
                1.0 / vehicle.MinimumTurningRadiusMeters!.Value);
            return true;
        }

        maximumCurvaturePerMeter = hasMaximumCurvature
            ? vehicle.MaximumCurvaturePerMeter!.Value
            : 1.0 / vehicle.MinimumTurningRadiusMeters!.Value;
        // Only this branch rechecks the result, because the reciprocal of a tiny radius can
        // overflow to infinity.
        return NumericGuard.IsPositiveFinite(maximumCurvaturePerMeter);
    }
}
