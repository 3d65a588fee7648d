/*
 * Extends a steering wheel with the two values the differential allocator reads: the distance
 * between its left and right drive wheels and a speed cap for each drive wheel, both required to
 * be finite and positive.
 */
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Chassis.Wheels
{
    public class DiffSteerWheel : SteerWheel
    {
        public DiffSteerWheel(string id, Point2D positionInBodyFrame, double maximumSpeedMetersPerSecond, double minimumSteeringAngleRadians, double maximumSteeringAngleRadians, double wheelSpacingMeters, double maximumWheelSpeedMetersPerSecond) : base(id, positionInBodyFrame, maximumSpeedMetersPerSecond, minimumSteeringAngleRadians, maximumSteeringAngleRadians)
        {
            // The base constructors run first, so an invalid id, speed or steering range throws
            // before these checks.
            NumericGuard.EnsureFinitePositive(wheelSpacingMeters, nameof(wheelSpacingMeters));
            NumericGuard.EnsureFinitePositive(maximumWheelSpeedMetersPerSecond, nameof(maximumWheelSpeedMetersPerSecond));

            WheelSpacingMeters = wheelSpacingMeters;
            MaximumWheelSpeedMetersPerSecond = maximumWheelSpeedMetersPerSecond;
          }

        public double WheelSpacingMeters {get; }

        public double MaximumWheelSpeedMetersPerSecond { get; }
    }
}
