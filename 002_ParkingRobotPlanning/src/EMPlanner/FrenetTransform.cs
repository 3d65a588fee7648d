using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Reconstructs a world pose from a frozen reference point and signed Frenet coordinates.
/// Derivatives are taken with respect to the fixed real reference-path arc length.
/// The transform makes no chassis, map, trajectory, or SQP decisions and changes no reference geometry.
/// </summary>
public static class FrenetTransform
{
    /// <summary>
    /// Reconstructs the exact real world pose for signed Frenet coordinates without mutating the reference point.
    /// Its inverse is <see cref="FrenetProjector.TryProject(Pose2D,DirectionSegmentView,double,double,double,out FrenetProjection)"/>.
    /// </summary>
    /// <param name="referencePoint">Immutable frozen reference geometry and travel direction.</param>
    /// <param name="lateralOffset">Signed Frenet lateral offset l in meters.</param>
    /// <param name="lateralDerivative">Signed derivative of l with respect to reference arc length.</param>
    /// <param name="minimumFrenetDenominator">Strictly positive safety floor for the curved-lane Jacobian.</param>
    /// <param name="pose">The reconstructed world pose when the method returns true; otherwise null.</param>
    /// <returns>True when all finite constraints are satisfied and a finite pose was reconstructed.</returns>
    public static bool TryReconstruct(
        FrenetReferencePoint referencePoint,
        double lateralOffset,
        double lateralDerivative,
        double minimumFrenetDenominator,
        out Pose2D? pose)
    {
        pose = null;
        if (referencePoint is null
            || !IsFinite(lateralOffset)
            || !IsFinite(lateralDerivative)
            || !IsFinite(minimumFrenetDenominator)
            || minimumFrenetDenominator <= 0.0)
        {
            return false;
        }

        // The factor 1 - κl reaches zero at the curvature centre, where the mapping degenerates.
        // For κ = 0.2 and l = 4 it is 0.2, which a floor of 0.25 rejects.
        double denominator = 1.0 - referencePoint.GeometricCurvature * lateralOffset;
        if (!IsFinite(denominator) || denominator < minimumFrenetDenominator)
        {
            return false;
        }

        double travelYaw = referencePoint.TravelYaw;
        // The point is offset along the left normal (-sin, cos) of the travel yaw, the same sign
        // convention the projector uses.
        double x = referencePoint.X - lateralOffset * Math.Sin(travelYaw);
        double y = referencePoint.Y + lateralOffset * Math.Cos(travelYaw);
        // Atan2 inverts tan(Δθ) = l' / (1 - κl). The denominator is positive past the check above,
        // so the heading error lies in (-π/2, π/2).
        double headingError = Math.Atan2(lateralDerivative, denominator);
        double travelHeading = travelYaw + headingError;
        // On reverse segments π is added back to turn the travel heading into the vehicle heading.
        double worldHeading = referencePoint.Direction == TravelDirection.Forward
            ? AngleMath.NormalizeRadians(travelHeading)
            : AngleMath.NormalizeRadians(travelHeading + Math.PI);

        // The final check catches overflow from large offsets or coordinates before a pose is
        // built.
        if (!IsFinite(x) || !IsFinite(y) || !IsFinite(worldHeading))
        {
            return false;
        }

        pose = new Pose2D(x, y, worldHeading);
        return true;
    }

    /// <summary>
    /// Converts stored actual yaw to the travel-aligned yaw before Frenet EQ18-EQ19.
    /// Reverse correction is deliberately performed outside inverse trigonometry,
    /// so exact plus/minus pi actual-yaw representatives retain the same Frenet result.
    /// </summary>
    /// <param name="vehicleYaw">Actual vehicle yaw in radians after plus/minus pi ambiguity is allowed.</param>
    /// <param name="direction">Actual travel direction of the interval.</param>
    /// <returns>Travel-aligned reference yaw for the requested direction.</returns>
    internal static double GetTravelYaw(double vehicleYaw, TravelDirection direction)
    {
        // No wrapping happens here. Callers normalize after taking differences, so ±π inputs give
        // the same result.
        return direction == TravelDirection.Forward
            ? vehicleYaw
            : vehicleYaw + Math.PI;
    }

    /// <summary>
    /// Static isolated non-finite check used by both transform areas.
    /// </summary>
    /// <param name="value">Candidate input, reference coordinate, or projected value to test.</param>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
