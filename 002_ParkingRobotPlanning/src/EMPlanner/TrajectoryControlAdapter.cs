/*
 * Turns one trajectory point and the current execution state into a control command. When the
 * state holds zero, is complete or forbids motion, it commands zero velocity and yaw rate with the
 * brake held and passes through the direction-change request. Otherwise it copies the point's
 * signed velocity, yaw rate and direction. TrajectoryControlCommand rejects non-finite numbers and
 * undefined directions.
 */
using System;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class TrajectoryControlAdapter
    {
        public TrajectoryControlCommand CreateCommand(
            EmTrajectoryPoint trajectoryPoint,
            TrajectoryExecutionState executionState)
        {
            if (trajectoryPoint == null)
            {
                throw new ArgumentNullException(nameof(trajectoryPoint));
            }
            if (executionState == null)
            {
                throw new ArgumentNullException(nameof(executionState));
            }

            if (executionState.HoldZero ||
                executionState.IsTrajectoryComplete ||
                !executionState.AllowsTrajectoryMotion)
            {
                // The direction is still taken from the point during a hold.
                return new TrajectoryControlCommand(
                    0d,
                    0d,
                    trajectoryPoint.Direction,
                    executionState.RequestDirectionChange,
                    true,
                    executionState.IsTrajectoryComplete);
            }

            // A moving command never requests a direction change, a brake hold or completion.
            return new TrajectoryControlCommand(
                trajectoryPoint.SignedLongitudinalVelocity,
                trajectoryPoint.YawRate,
                trajectoryPoint.Direction,
                false,
                false,
                false);
        }
    }

    public sealed class TrajectoryControlCommand
    {
        public TrajectoryControlCommand(
            double signedLongitudinalVelocity,
            double yawRate,
            TravelDirection direction,
            bool requestDirectionChange,
            bool holdBrake,
            bool isTrajectoryComplete)
        {
            // A NaN or infinite value in a trajectory point surfaces here as
            // ArgumentOutOfRangeException, since the adapter copies the point's values unchecked.
            if (double.IsNaN(signedLongitudinalVelocity) ||
                double.IsInfinity(signedLongitudinalVelocity))
            {
                throw new ArgumentOutOfRangeException(nameof(signedLongitudinalVelocity));
            }
            if (double.IsNaN(yawRate) || double.IsInfinity(yawRate))
            {
                throw new ArgumentOutOfRangeException(nameof(yawRate));
            }
            if (!Enum.IsDefined(typeof(TravelDirection), direction))
            {
                throw new ArgumentOutOfRangeException(nameof(direction));
            }

            SignedLongitudinalVelocity = signedLongitudinalVelocity;
            YawRate = yawRate;
            Direction = direction;
            RequestDirectionChange = requestDirectionChange;
            HoldBrake = holdBrake;
            IsTrajectoryComplete = isTrajectoryComplete;
        }

        public double SignedLongitudinalVelocity { get; }
        public double YawRate { get; }
        public TravelDirection Direction { get; }
        public bool RequestDirectionChange { get; }
        public bool HoldBrake { get; }
        public bool IsTrajectoryComplete { get; }
    }
}
