/*
 * Immutable sample of a smoothed path: pose, heading wrapped and unwrapped, cumulative arc length,
 * travel direction, geometric and vehicle curvature, curvature derivative, body clearance,
 * gear-switch flag and where the point came from. The validator copies these points field by
 * field, replacing only BodyClearance.
 */
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.PathSmoothing
{
    public sealed class SmoothedPathPoint
    {
        /// <summary>
        /// Convenience overload for callers that do not track the curvature derivative; it passes
        /// 0.0 to the full constructor.
        /// </summary>
        public SmoothedPathPoint(
            double xMeters,
            double yMeters,
            double headingRadians,
            double unwrappedHeadingRadians,
            double arcLengthMeters,
            TravelDirection direction,
            double geometricCurvaturePerMeter,
            double vehicleCurvaturePerMeter,
            double bodyClearanceMeters,
            bool isGearSwitchPoint,
            SmoothedPathPointSource source)
            : this(xMeters, yMeters, headingRadians, unwrappedHeadingRadians, arcLengthMeters, direction, geometricCurvaturePerMeter, vehicleCurvaturePerMeter, 0.0, bodyClearanceMeters, isGearSwitchPoint, source)
        {
        }

        public SmoothedPathPoint(
            double xMeters,
            double yMeters,
            double headingRadians,
            double unwrappedHeadingRadians,
            double arcLengthMeters,
            TravelDirection direction,
            double geometricCurvaturePerMeter,
            double vehicleCurvaturePerMeter,
            double vehicleCurvatureDerivativePerSquareMeter,
            double bodyClearanceMeters,
            bool isGearSwitchPoint,
            SmoothedPathPointSource source)
        {
            X = xMeters;
            Y = yMeters;
            Heading = headingRadians;
            // The validator requires consecutive UnwrappedHeading values to differ by the same
            // amount as the wrapped headings, so this value does not jump by 2π.
            UnwrappedHeading = unwrappedHeadingRadians;
            // Measured from the path start: the validator needs the first point at zero and growth
            // after each non-duplicate point.
            ArcLength = arcLengthMeters;
            Direction = direction;
            GeometricCurvature = geometricCurvaturePerMeter;
            VehicleCurvature = vehicleCurvaturePerMeter;
            VehicleCurvatureDerivative = vehicleCurvatureDerivativePerSquareMeter;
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

        public double GeometricCurvature { get; }

        public double VehicleCurvature { get; }

        public double VehicleCurvatureDerivative { get; }

        /// <summary>
        /// SmoothedPathValidator fills this with the smallest of the point's own pose clearance and
        /// the swept clearances of the moves into and out of the point.
        /// </summary>
        public double BodyClearance { get; }

        public bool IsGearSwitchPoint { get; }

        public SmoothedPathPointSource Source { get; }
    }
}
