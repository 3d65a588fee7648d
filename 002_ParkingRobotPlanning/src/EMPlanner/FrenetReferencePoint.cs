using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Describes the frozen reference path and kinematics at one real-arc coordinate.
/// </summary>
/// <remarks>
/// This immutable value pins the travel direction, vehicle pose, and curvature data used
/// by the forward Frenet transform and its inverse.
/// </remarks>
public sealed class FrenetReferencePoint
{
    /// <summary>
    /// Creates an immutable finite reference point.
    /// </summary>
    /// <param name="referenceS">Reference-path arc length in meters.</param>
    /// <param name="x">World reference x position.</param>
    /// <param name="y">World reference y position.</param>
    /// <param name="vehicleYaw">Actual vehicle yaw in radians.</param>
    /// <param name="unwrappedVehicleYaw">Continuous actual-yaw representative used by reconstruction.</param>
    /// <param name="direction">Travel direction of this reference point and its segment.</param>
    /// <param name="geometricCurvature">Signed curvature of the reference path.</param>
    /// <param name="vehicleCurvature">Signed curvature required by the vehicle reference.</param>
    /// <param name="vehicleCurvatureDerivative">Signed derivative of vehicle curvature with respect to reference arc length.</param>
    /// <param name="bodyClearance">Nonnegative body clearance before soft inflation, or null when chassis geometry is absent.</param>
    public FrenetReferencePoint(
        double referenceS,
        double x,
        double y,
        double vehicleYaw,
        double unwrappedVehicleYaw,
        TravelDirection direction,
        double geometricCurvature,
        double vehicleCurvature,
        double vehicleCurvatureDerivative,
        double? bodyClearance)
    {
        // Every scalar must be finite. Clearance is checked only when present, because null means
        // no chassis geometry.
        RequireFinite(referenceS, nameof(referenceS));
        RequireFinite(x, nameof(x));
        RequireFinite(y, nameof(y));
        RequireFinite(vehicleYaw, nameof(vehicleYaw));
        RequireFinite(unwrappedVehicleYaw, nameof(unwrappedVehicleYaw));
        RequireFinite(geometricCurvature, nameof(geometricCurvature));
        RequireFinite(vehicleCurvature, nameof(vehicleCurvature));
        RequireFinite(vehicleCurvatureDerivative, nameof(vehicleCurvatureDerivative));
        if (bodyClearance is not null)
        {
            RequireFinite(bodyClearance.Value, nameof(bodyClearance));
        }

        ReferenceS = referenceS;
        X = x;
        Y = y;
        // Only the stored yaw is wrapped, so VehicleYaw and UnwrappedVehicleYaw can differ by
        // multiples of 2π. An unwrapped value of 7.0 stores VehicleYaw ≈ 0.717.
        VehicleYaw = AngleMath.NormalizeRadians(vehicleYaw);
        // The raw unwrapped yaw feeds TravelYaw. Neighbouring points therefore keep continuous
        // travel yaws, and interpolation between them never jumps across ±π.
        UnwrappedVehicleYaw = unwrappedVehicleYaw;
        Direction = direction;
        GeometricCurvature = geometricCurvature;
        VehicleCurvature = vehicleCurvature;
        VehicleCurvatureDerivative = vehicleCurvatureDerivative;
        BodyClearance = bodyClearance;
    }

    /// <summary>
    /// Gets the exact reference-path arc length at this coordinate.
    /// </summary>
    public double ReferenceS { get; }
    /// <summary>Gets the world x position of this reference point.</summary>
    public double X { get; }
    /// <summary>Gets the world y position of this reference point.</summary>
    public double Y { get; }
    /// <summary>Gets the normalized actual vehicle yaw from the reference path.</summary>
    public double VehicleYaw { get; }
    /// <summary>Gets the continuous unwrapped vehicle yaw used by reconstruction arithmetic.</summary>
    public double UnwrappedVehicleYaw { get; }
    /// <summary>Gets the travel direction inherited from this reference segment.</summary>
    public TravelDirection Direction { get; }
    /// <summary>Gets the signed reference-path curvature at this position.</summary>
    public double GeometricCurvature { get; }
    /// <summary>Gets the signed vehicle curvature required at this position.</summary>
    public double VehicleCurvature { get; }
    /// <summary>Gets the derivative of vehicle curvature with respect to reference arc length.</summary>
    public double VehicleCurvatureDerivative { get; }
    /// <summary>
    /// Gets the body clearance before the separate soft chassis obstacle inflation.
    /// </summary>
    public double? BodyClearance { get; }
    /// <summary>
    /// Returns the travel-aligned reference yaw using the same oriented-yaw rule as forward construction.
    /// Reverse pi correction is applied after continuous unwrapping, so branch jumps cannot occur.
    /// </summary>
    public double TravelYaw => Direction == TravelDirection.Forward
        ? UnwrappedVehicleYaw
        : UnwrappedVehicleYaw + Math.PI;

    /// <summary>
    /// Non-finite values throw ArgumentOutOfRangeException carrying the offending parameter name.
    /// </summary>
    private static void RequireFinite(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }
}
