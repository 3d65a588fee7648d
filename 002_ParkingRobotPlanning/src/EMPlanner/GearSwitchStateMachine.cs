/*
 * Steps a vehicle through a direction change: follow, approach the gear-switch boundary, dwell at
 * zero speed, request the change, wait for confirmation, then follow again. Each Update call makes
 * at most one state transition. It returns a GearSwitchStateUpdate telling the caller whether to
 * hold zero, whether to request the change, whether the trajectory may drive the vehicle and
 * whether it is complete. The dwell start time is kept in zeroSpeedSince between calls, and a
 * terminal flag overrides every state and latches Completed.
 */
using System;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner
{
    public sealed class GearSwitchStateMachine
    {
        private readonly double stopSpeedToleranceMetersPerSecond;
        private readonly TimeSpan zeroSpeedHoldDuration;
        /// <summary>
        /// Time the measured speed was first seen under tolerance during the current dwell; it is
        /// null while the vehicle is moving or no dwell is under way.
        /// </summary>
        private DateTimeOffset? zeroSpeedSince;

        /// <summary>
        /// Both values must be finite and non-negative. Because IsStopped uses a strict comparison,
        /// a tolerance of 0 can never count as stopped, so the dwell would never start.
        /// </summary>
        public GearSwitchStateMachine(
            double stopSpeedToleranceMetersPerSecond,
            double zeroSpeedHoldSeconds)
        {
            if (!IsNonNegativeFinite(stopSpeedToleranceMetersPerSecond))
            {
                throw new ArgumentOutOfRangeException(nameof(stopSpeedToleranceMetersPerSecond));
            }
            if (!IsNonNegativeFinite(zeroSpeedHoldSeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(zeroSpeedHoldSeconds));
            }

            this.stopSpeedToleranceMetersPerSecond = stopSpeedToleranceMetersPerSecond;
            this.zeroSpeedHoldDuration = TimeSpan.FromSeconds(zeroSpeedHoldSeconds);
        }

        /// <summary>
        /// Persists across Update calls; only Update changes it.
        /// </summary>
        public GearSwitchState State { get; private set; }

        /// <summary>
        /// Dwell time is measured as the difference between the now values of successive calls, so
        /// callers pass a consistent time source.
        /// </summary>
        public GearSwitchStateUpdate Update(
            DateTimeOffset now,
            double measuredSignedSpeed,
            TravelDirection desiredDirection,
            TravelDirection currentDirection,
            bool directionConfirmed,
            bool atGearSwitchBoundary,
            bool atTerminal)
        {
            if (double.IsNaN(measuredSignedSpeed) || double.IsInfinity(measuredSignedSpeed))
            {
                throw new ArgumentOutOfRangeException(nameof(measuredSignedSpeed));
            }
            if (!Enum.IsDefined(typeof(TravelDirection), desiredDirection) ||
                !Enum.IsDefined(typeof(TravelDirection), currentDirection))
            {
                // An undefined value in either direction argument is reported under
                // desiredDirection's name.
                throw new ArgumentOutOfRangeException(nameof(desiredDirection));
            }
            // Checked before the switch, so it wins in any state; once Completed, later calls keep
            // reporting completion even without atTerminal.
            if (atTerminal)
            {
                State = GearSwitchState.Completed;
                zeroSpeedSince = null;
                return Held("terminal boundary reached", false, true);
            }

            switch (State)
            {
                case GearSwitchState.Following:
                    // As soon as the directions differ the state moves to approaching, but this
                    // call still returns Moving.
                    if (desiredDirection != currentDirection)
                    {
                        State = GearSwitchState.ApproachingGearSwitch;
                        return Moving("approaching gear-switch boundary");
                    }
                    return Moving("following current direction segment");

                case GearSwitchState.ApproachingGearSwitch:
                    if (!atGearSwitchBoundary)
                    {
                        return Moving("approaching gear-switch boundary");
                    }
                    State = GearSwitchState.HoldingZero;
                    // If the vehicle is already stopped on arrival, the dwell starts now;
                    // otherwise it starts on the first call that sees it stopped.
                    zeroSpeedSince = IsStopped(measuredSignedSpeed) ? now : null;
                    return Held("holding at gear-switch boundary", false, false);

                case GearSwitchState.HoldingZero:
                    // Any speed at or above tolerance resets the dwell, so it must be continuous.
                    // With tolerance 0.05 m/s and a 0.5 s hold: stopped at 1.0 s, 0.06 m/s at 1.3
                    // s resets it, and a stop seen again at 1.4 s is held until 1.9 s.
                    if (!IsStopped(measuredSignedSpeed))
                    {
                        zeroSpeedSince = null;
                        return Held("measured speed remains above stop tolerance", false, false);
                    }
                    if (!zeroSpeedSince.HasValue)
                    {
                        zeroSpeedSince = now;
                        return Held("zero-speed dwell started", false, false);
                    }
                    if (now - zeroSpeedSince.Value < zeroSpeedHoldDuration)
                    {
                        return Held("zero-speed dwell in progress", false, false);
                    }
                    // The request flag is true for this one update only; the next call moves
                    // straight to awaiting confirmation.
                    State = GearSwitchState.RequestingDirectionChange;
                    return Held("requesting direction change", true, false);

                case GearSwitchState.RequestingDirectionChange:
                    State = GearSwitchState.AwaitingDirectionConfirmation;
                    return Held("awaiting direction confirmation", false, false);

                case GearSwitchState.AwaitingDirectionConfirmation:
                    // Both the confirmation flag and matching directions are needed before motion
                    // resumes.
                    if (directionConfirmed && desiredDirection == currentDirection)
                    {
                        State = GearSwitchState.Following;
                        zeroSpeedSince = null;
                        return Moving("direction change confirmed");
                    }
                    return Held("awaiting direction confirmation", false, false);

                case GearSwitchState.Completed:
                    return Held("trajectory already completed", false, true);

                default:
                    throw new InvalidOperationException("Unsupported gear-switch state.");
            }
        }

        private GearSwitchStateUpdate Moving(string reason)
        {
            return new GearSwitchStateUpdate(State, false, false, true, false, reason);
        }

        private GearSwitchStateUpdate Held(
            string reason,
            bool requestDirectionChange,
            bool isTrajectoryComplete)
        {
            return new GearSwitchStateUpdate(
                State,
                true,
                requestDirectionChange,
                false,
                isTrajectoryComplete,
                reason);
        }

        private bool IsStopped(double measuredSignedSpeed)
        {
            // A speed exactly equal to the tolerance counts as moving.
            return Math.Abs(measuredSignedSpeed) < stopSpeedToleranceMetersPerSecond;
        }

        private static bool IsNonNegativeFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
        }
    }

    public sealed class GearSwitchStateUpdate
    {
        internal GearSwitchStateUpdate(
            GearSwitchState state,
            bool holdZero,
            bool requestDirectionChange,
            bool allowsTrajectoryMotion,
            bool isTrajectoryComplete,
            string reason)
        {
            State = state;
            HoldZero = holdZero;
            RequestDirectionChange = requestDirectionChange;
            AllowsTrajectoryMotion = allowsTrajectoryMotion;
            IsTrajectoryComplete = isTrajectoryComplete;
            Reason = reason ?? string.Empty;
        }

        public GearSwitchState State { get; }
        public bool HoldZero { get; }
        public bool RequestDirectionChange { get; }
        public bool AllowsTrajectoryMotion { get; }
        public bool IsTrajectoryComplete { get; }
        public string Reason { get; }
    }
}
