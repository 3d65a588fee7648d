/*
 * Adds an allowed steering-angle range to a wheel; both bounds must be finite and the minimum
 * strictly below the maximum.
 */
using System;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Chassis.Wheels
{
    public class SteerWheel : Wheel
    {
        public SteerWheel(string id, Point2D positionInBodyFrame, double maximumSpeedMetersPerSecond, double minimumSteeringAngleRadians, double maximumSteeringAngleRadians) : base(id, positionInBodyFrame, maximumSpeedMetersPerSecond)
        {
            NumericGuard.EnsureFinite(minimumSteeringAngleRadians, nameof(minimumSteeringAngleRadians));
            NumericGuard.EnsureFinite(maximumSteeringAngleRadians, nameof(maximumSteeringAngleRadians));
            // Equal bounds are rejected too, so the range always has width, and the error names
            // the maximum parameter. Example: −0.5 and 0.5 pass, while 0.5 and 0.5 throw.
            if (minimumSteeringAngleRadians >= maximumSteeringAngleRadians)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumSteeringAngleRadians),
                    "最大舵角必须大于最小舵角。");
            }

            MinimumSteeringAngleRadians = minimumSteeringAngleRadians;
            MaximumSteeringAngleRadians = maximumSteeringAngleRadians;
        }


        public double MinimumSteeringAngleRadians { get; }

        public double MaximumSteeringAngleRadians { get; }
    }
 }
