/*
 * An immutable sample of a coarse path: its position, its wrapped and unwrapped heading,
 * cumulative arc length, travel direction, curvature, body clearance, a gear-switch flag and the
 * source that produced it.
 */
namespace ParkingRobot.Planning.CoarsePath;

public sealed class CoarsePathPoint
{
    /// <summary>
    /// Stores each argument unchanged, with no validation; only the parameter names carry the units
    /// (meters, radians, per meter), which the properties drop.
    /// </summary>
    public CoarsePathPoint(double xMeters, double yMeters, double headingRadians, double unwrappedHeadingRadians,
        double arcLengthMeters, TravelDirection direction, double vehicleCurvaturePerMeter,
        double bodyClearanceMeters, bool isGearSwitchPoint, CoarsePathPointSource source)
    {
        X = xMeters;
        Y = yMeters;
        Heading = headingRadians;
        UnwrappedHeading = unwrappedHeadingRadians;
        ArcLength = arcLengthMeters;
        Direction = direction;
        VehicleCurvature = vehicleCurvaturePerMeter;
        BodyClearance = bodyClearanceMeters;
        IsGearSwitchPoint = isGearSwitchPoint;
        Source = source;
    }

    public double X { get; }
    public double Y { get; }
    public double Heading { get; }
    public double UnwrappedHeading { get; }
    public double ArcLength { get; }
    public TravelDirection Direction { get; }
    public double VehicleCurvature { get; }
    public double BodyClearance { get; }
    public bool IsGearSwitchPoint { get; }
    public CoarsePathPointSource Source { get; }
}
