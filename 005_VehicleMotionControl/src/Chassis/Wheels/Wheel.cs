/*
 * Base wheel record: a non-blank identifier, a mounting position in the body frame and a finite,
 * positive maximum speed, all fixed at construction.
 */
using System;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Internal.Validation;

namespace VehicleMotionControl.Chassis.Wheels
{
    public class Wheel
    {
        public Wheel(string id, Point2D positionInBodyFrame, double maximumSpeedMetersPerSecond)
        {
            // Null, empty and whitespace-only ids are rejected, which the layout relies on when it
            // adds ids to a set.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("轮子标识不能为空或空白。", nameof(id));
            }
            NumericGuard.EnsureFinitePositive(maximumSpeedMetersPerSecond, nameof(maximumSpeedMetersPerSecond));

            Id = id;
            // The position is stored without checks here.
            PositionInBodyFrame = positionInBodyFrame;
            MaximumSpeedMetersPerSecond = maximumSpeedMetersPerSecond;
        }

        public string Id { get;  }

        public Point2D PositionInBodyFrame { get; }
        
        public double MaximumSpeedMetersPerSecond { get; }
            
    }
}
