using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Interpolates complete frozen reference geometry and all scalar attributes at one reference-S.
/// The selected segment view defines direction-homogeneous travel.
/// Interpolation only creates candidate points. It does not clamp a projection, validate
/// a chassis, or invent material.
/// </summary>
public static class ReferencePathInterpolator
{
    private const double Epsilon = 1.0e-12;

    /// <summary>
    /// Generates local candidate reference geometry; the projector chooses the physical projection.
    /// </summary>
    /// <param name="segment">Direction-homogeneous reference segment.</param>
    /// <param name="referenceS">Reference-path abscissa in [0, segment.LengthMeters]; tiny boundary error is clamped.</param>
    /// <returns>
    /// Immutable interpolated world pose, clearance, forward/reverse yaw convention,
    /// geometric curvature, vehicle curvature, and curvature derivative.
    /// </returns>
    public static FrenetReferencePoint Interpolate(DirectionSegmentView segment, double referenceS)
    {
        if (segment is null)
        {
            throw new ArgumentNullException(nameof(segment));
        }

        // Values up to Epsilon outside [0, LengthMeters] are accepted and clamped. Anything
        // further out throws.
        if (!IsFinite(referenceS) || referenceS < -Epsilon || referenceS > segment.LengthMeters + Epsilon)
        {
            throw new ArgumentOutOfRangeException(nameof(referenceS));
        }

        double bounded = Math.Max(0.0, Math.Min(segment.LengthMeters, referenceS));
        // The linear scan assumes reference points are sorted by increasing S. A point within
        // Epsilon of the target is returned as the same instance, not copied.
        for (int index = 0; index < segment.ReferencePoints.Count; index++)
        {
            FrenetReferencePoint current = segment.ReferencePoints[index];
            if (Math.Abs(current.ReferenceS - bounded) <= Epsilon)
            {
                return current;
            }

            // The first point past the target closes the interpolation interval with its
            // predecessor.
            if (current.ReferenceS > bounded)
            {
                FrenetReferencePoint previous = segment.ReferencePoints[index - 1];
                double span = current.ReferenceS - previous.ReferenceS;
                // Coincident stations throw here instead of producing an infinite fraction.
                if (span <= Epsilon)
                {
                    throw new ArgumentException(
                        "Reference points must have positive interpolation spans.",
                        nameof(segment));
                }

                double fraction = (bounded - previous.ReferenceS) / span;
                double targetReferenceS = bounded;
                double x = Lerp(previous.X, current.X, fraction);
                double y = Lerp(previous.Y, current.Y, fraction);
                // Yaw is interpolated on unwrapped values and only then wrapped. For example, 3.1
                // and 3.3 give 3.2, stored as about -3.083, with no jump through zero.
                double vehicleYaw = AngleMath.NormalizeRadians(Lerp(
                    previous.UnwrappedVehicleYaw,
                    current.UnwrappedVehicleYaw,
                    fraction));
                double unwrappedVehicleYaw = Lerp(
                    previous.UnwrappedVehicleYaw,
                    current.UnwrappedVehicleYaw,
                    fraction);
                // Direction comes from the segment, not the neighbours, so every interpolated
                // point shares the segment's travel direction.
                TravelDirection direction = segment.Direction;
                double geometricCurvature = Lerp(
                    previous.GeometricCurvature,
                    current.GeometricCurvature,
                    fraction);
                double vehicleCurvature = Lerp(
                    previous.VehicleCurvature,
                    current.VehicleCurvature,
                    fraction);
                double vehicleCurvatureDerivative = Lerp(
                    previous.VehicleCurvatureDerivative,
                    current.VehicleCurvatureDerivative,
                    fraction);
                // Clearance is interpolated only when both neighbours have one. Otherwise the
                // result is null.
                double? bodyClearance = previous.BodyClearance is null || current.BodyClearance is null
                    ? null
                    : Lerp(previous.BodyClearance.Value, current.BodyClearance.Value, fraction);
                return new FrenetReferencePoint(
                    targetReferenceS,
                    x,
                    y,
                    vehicleYaw,
                    unwrappedVehicleYaw,
                    direction,
                    geometricCurvature,
                    vehicleCurvature,
                    vehicleCurvatureDerivative,
                    bodyClearance);
            }
        }

        // This is reached when no stored point lies at or beyond the bounded S, so the last point
        // is returned unchanged.
        return segment.ReferencePoints[segment.ReferencePoints.Count - 1];
    }

    /// <summary>
    /// Static convex-interpolation helper with no parking-state dependency.
    /// </summary>
    /// <param name="lower">Value at the lower interpolation endpoint.</param>
    /// <param name="upper">Value at the upper interpolation endpoint.</param>
    /// <param name="fraction">Convex coordinate in [0, 1] inclusive.</param>
    private static double Lerp(double lower, double upper, double fraction)
    {
        return lower + (upper - lower) * fraction;
    }

    /// <summary>
    /// Static isolated non-finite check.
    /// </summary>
    /// <param name="value">Candidate input, reference coordinate, or projected value to test.</param>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
