/*
 * Turns the vehicle's maximum curvature into the curvature limit allowed on a smoothed path. It
 * lowers the minimum turning radius by a non-negative tolerance, which raises the allowed
 * curvature slightly.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.PathSmoothing.Validation
{
    internal static class CurvatureLimitPolicy
    {
        /// <summary>
        /// Returns false with 0.0 when the tolerance is non-finite or negative, when the vehicle
        /// gives no maximum curvature, or when the reduced radius is not positive and finite. The
        /// result can then be used as an upper bound without further checks.
        /// </summary>
        internal static bool TryGetAllowedMaximumVehicleCurvaturePerMeter(
            VehicleParameters vehicle,
            double radiusToleranceMeters,
            out double allowedMaximumCurvaturePerMeter)
        {
            allowedMaximumCurvaturePerMeter = 0.0;
            double vehicleMaximumCurvaturePerMeter;
            if (!NumericGuard.IsFinite(radiusToleranceMeters) ||
                radiusToleranceMeters < 0.0 ||
                !VehicleKinematics.TryGetMaximumCurvaturePerMeter(
                    vehicle,
                    out vehicleMaximumCurvaturePerMeter))
            {
                return false;
            }

            // For example, a maximum curvature of 0.2 per metre means a 5 m radius. A 0.1 m
            // tolerance gives 4.9 m, so the limit becomes about 0.20408. A tolerance of 5 m or
            // more makes the radius zero or negative, and the method fails.
            double reciprocal = (1.0 / vehicleMaximumCurvaturePerMeter) -
                                radiusToleranceMeters;
            if (!NumericGuard.IsPositiveFinite(reciprocal))
            {
                return false;
            }

            allowedMaximumCurvaturePerMeter = 1.0 / reciprocal;
            return NumericGuard.IsPositiveFinite(allowedMaximumCurvaturePerMeter);
        }
    }
}
