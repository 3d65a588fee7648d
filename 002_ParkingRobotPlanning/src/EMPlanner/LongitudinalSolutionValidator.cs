/*
 * Checks a longitudinal candidate against its planning input and speed envelope, and on success
 * publishes a copy pinned to the measured start state. The cheap checks run first and return on
 * the first failure: the knot schedule, the start state, continuous constant-jerk dynamics through
 * LongitudinalContinuousProfileValidator, the per-knot speed, acceleration, path and jerk limits,
 * and then the resting tail in exact-stop mode. Only after these are the hard speed envelope and
 * the stop boundary measured. Both of those results go into the observation before either one can
 * fail the call. The two shorter overloads forward to the full form and discard the outputs they
 * do not return.
 */
using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Independent check of a longitudinal candidate against its input and speed envelope: schedule,
/// exact start, continuous constant-jerk dynamics with nonnegative speed and monotone progress,
/// speed, acceleration and jerk limits, the path bound, the terminal condition of the mode, and the
/// hard speed envelope and the stop before a stop boundary (the costly checks last).
/// </summary>
internal sealed class LongitudinalSolutionValidator
{
    /// <summary>
    /// Use this form when only the verdict and the reason are needed; the status and the
    /// observation are dropped.
    /// </summary>
    public bool TryValidate(
        LongitudinalPlanningInput input,
        PathSpeedLimit speedLimit,
        LongitudinalCandidate candidate,
        out LongitudinalCandidate validated,
        out string failureReason)
    {
        return TryValidate(input, speedLimit, candidate, out validated, out _, out _, out failureReason);
    }

    public bool TryValidate(
        LongitudinalPlanningInput input,
        PathSpeedLimit speedLimit,
        LongitudinalCandidate candidate,
        out LongitudinalCandidate validated,
        out EmPlanningStatus status,
        out string failureReason)
    {
        return TryValidate(input, speedLimit, candidate, out validated, out _, out status, out failureReason);
    }

    /// <summary>
    /// validated is non-null only when true is returned. observation is set only after both
    /// envelope measurements have run, so it stays null for missing input and for every earlier
    /// failure.
    /// </summary>
    public bool TryValidate(
        LongitudinalPlanningInput input,
        PathSpeedLimit speedLimit,
        LongitudinalCandidate candidate,
        out LongitudinalCandidate validated,
        out LongitudinalCandidateValidationObservation observation,
        out EmPlanningStatus status,
        out string failureReason)
    {
        validated = null;
        observation = null;
        // Every failure after the null check keeps this default status. Only the null check
        // reports InvalidInput, and only the final success reports Success.
        status = EmPlanningStatus.LongitudinalInfeasible;
        failureReason = string.Empty;
        if (input is null || speedLimit is null || candidate is null)
        {
            status = EmPlanningStatus.InvalidInput;
            failureReason = "Longitudinal input, speed envelope and candidate are required.";
            return false;
        }

        LongitudinalFeasibilityConfiguration feasibility = input.Configuration.LongitudinalFeasibility;
        LongitudinalConfiguration limits = input.Configuration.Longitudinal;
        double kinematic = input.Configuration.Validation.KinematicTolerance;
        IReadOnlyList<double> times = input.KnotSchedule.KnotTimes;
        int count = times.Count;
        // The loops below index S, U and A by the schedule's count, so the candidate must have
        // exactly one knot per scheduled time.
        if (candidate.KnotTimes.Count != count)
        {
            failureReason = "Candidate knots do not match the knot schedule.";
            return false;
        }

        for (int knot = 0; knot < count; knot++)
        {
            // The tolerance is a fixed 1e-12 and does not come from configuration. For example, a
            // knot that is off by 1e-9 s fails here.
            if (Math.Abs(candidate.KnotTimes[knot] - times[knot]) > 1e-12)
            {
                failureReason = "Candidate knot times do not match the knot schedule.";
                return false;
            }
        }

        // Progress is measured from the current position, so S[0] must be close to zero. U[0] and
        // A[0] are compared with the measured speed and acceleration, each within its own boundary
        // tolerance.
        if (Math.Abs(candidate.S[0]) > feasibility.BoundaryPositionToleranceMeters ||
            Math.Abs(candidate.U[0] - input.InitialProgressSpeedMetersPerSecond) > feasibility.BoundarySpeedToleranceMetersPerSecond ||
            Math.Abs(candidate.A[0] - input.InitialAccelerationMetersPerSecondSquared) >
                feasibility.BoundaryAccelerationToleranceMetersPerSecondSquared)
        {
            failureReason = "Candidate does not start at the measured longitudinal state.";
            return false;
        }

        if (!LongitudinalContinuousProfileValidator.TryValidate(
                candidate,
                feasibility.DynamicsPositionToleranceMeters,
                feasibility.DynamicsSpeedToleranceMetersPerSecond,
                feasibility.DynamicsAccelerationToleranceMetersPerSecondSquared,
                out string dynamicsFailure))
        {
            failureReason = "Candidate violates continuous constant-jerk dynamics: " + dynamicsFailure;
            return false;
        }

        double maximumSpeed = input.DirectionMaximumSpeedMetersPerSecond;
        for (int knot = 0; knot < count; knot++)
        {
            // Speed is bounded only from above, by the direction maximum plus the hard speed guard
            // plus the kinematic tolerance; for example, 1.5 + 0.05 + 0.001 allows up to 1.551
            // m/s. Acceleration is checked on both sides, and S may pass the path upper bound only
            // by the position tolerance.
            if (candidate.U[knot] > maximumSpeed + feasibility.HardSpeedGuardMetersPerSecond + kinematic ||
                candidate.A[knot] > limits.MaximumAccelerationMetersPerSecondSquared + kinematic ||
                candidate.A[knot] < -limits.MaximumDecelerationMetersPerSecondSquared - kinematic ||
                candidate.S[knot] > input.PathUpperBoundS + feasibility.BoundaryPositionToleranceMeters)
            {
                failureReason = "Candidate exceeds a speed, acceleration or path limit at knot " + knot + ".";
                return false;
            }

            // J holds one value per interval, so the last knot has no jerk of its own to check.
            if (knot < count - 1 && Math.Abs(candidate.J[knot]) > limits.MaximumJerkMetersPerSecondCubed + kinematic)
            {
                failureReason = "Candidate exceeds the jerk limit in interval " + knot + ".";
                return false;
            }
        }

        int last = count - 1;
        if (input.Mode == EmLongitudinalMode.ExactStopAtBoundary)
        {
            // Every knot from the stabilization start onward must be at the boundary and at rest.
            // Math.Min ensures that at least the final knot is checked when the start lies beyond
            // the schedule.
            int tail = LongitudinalConstraintBuilder.StabilizationStart(input);
            for (int knot = Math.Min(tail, last); knot < count; knot++)
            {
                if (Math.Abs(candidate.S[knot] - input.StopBoundaryPathS) > feasibility.BoundaryPositionToleranceMeters ||
                    Math.Abs(candidate.U[knot]) > feasibility.BoundarySpeedToleranceMetersPerSecond ||
                    Math.Abs(candidate.A[knot]) > feasibility.BoundaryAccelerationToleranceMetersPerSecondSquared)
                {
                    failureReason = "Candidate does not come to rest at the stop boundary.";
                    return false;
                }
            }
        }

        // If the measurement itself fails, the call returns before any observation is built.
        if (!LongitudinalContinuousProfileValidator.TryMeasureHardSpeedEnvelope(
                candidate, speedLimit, feasibility.EnvelopeDomainToleranceMeters, null,
                out double hardExcess, out string hardFailure))
        {
            failureReason = "Hard speed envelope could not be measured: " + hardFailure;
            return false;
        }

        // The measured excess is judged against the configured publication cap, not against zero.
        bool hardPassed = LongitudinalContinuousProfileValidator.IsWithinHardSpeedPublicationCap(
            hardExcess, feasibility.MaximumPublishedHardSpeedEnvelopeExcessMetersPerSecond);
        // With no stop boundary these defaults stand, so the stopping check passes with zero
        // excess.
        bool stoppingPassed = true;
        double stoppingExcess = 0.0;
        string stoppingFailure = string.Empty;
        if (speedLimit.HasStopBoundary && input.KnotSchedule.StoppingEnvelopeCertificate is not null)
        {
            // A certified schedule publishes against the zero-acceleration stopping envelope.
            stoppingPassed = LongitudinalContinuousProfileValidator.TryCreateStoppingEnvelopeCertificate(
                candidate, speedLimit, feasibility.MaximumPublishedStoppingEnvelopeExcessMetersPerSecond,
                feasibility.EnvelopeDomainToleranceMeters, out _, out stoppingExcess, out stoppingFailure);
        }
        else if (speedLimit.HasStopBoundary)
        {
            // Otherwise every knot must still be able to make its jerk-limited stop, from its own
            // speed and acceleration, before the boundary.
            for (int knot = 0; knot < count && stoppingPassed; knot++)
            {
                // Negative speeds are clamped to zero before the distance is computed, and a
                // failed calculation counts as a violation. For example, with a boundary at 5.0
                // and a tolerance of 0.02, S = 3.9 with a 1.1 m stop gives 5.0 and passes, while S
                // = 4.0 gives 5.1 and fails. The loop stops at the first failing knot.
                if (!JerkLimitedStoppingMath.TryCalculateStoppingDistance(
                        Math.Max(0.0, candidate.U[knot]), candidate.A[knot],
                        limits.MaximumDecelerationMetersPerSecondSquared, limits.MaximumJerkMetersPerSecondCubed,
                        out double stoppingDistance) ||
                    candidate.S[knot] + stoppingDistance > input.StopBoundaryPathS + feasibility.BoundaryPositionToleranceMeters)
                {
                    stoppingPassed = false;
                    stoppingFailure = "knot " + knot + " cannot stop before the boundary";
                }
            }
        }

        // Both envelope results are recorded even when one of them fails. The label names the
        // hard-speed failure first if both fail, and it is empty if both pass. stoppingExcess
        // stays 0 on the per-knot path.
        observation = new LongitudinalCandidateValidationObservation(
            hardPassed,
            hardExcess,
            stoppingExcess,
            feasibility.MaximumPublishedStoppingEnvelopeExcessMetersPerSecond,
            stoppingPassed,
            !hardPassed ? "hard-speed" : !stoppingPassed ? "stopping" : string.Empty);
        if (!hardPassed)
        {
            failureReason = "Candidate exceeds the hard speed envelope by " + hardExcess.ToString("R") + " m/s.";
            return false;
        }

        if (!stoppingPassed)
        {
            failureReason = "Candidate exceeds the stopping envelope: " + stoppingFailure;
            return false;
        }

        // The start was checked to lie within the boundary tolerances; the published candidate starts
        // exactly at the measured state, so a trajectory planned from a handoff joins it exactly.
        double[] s = candidate.S.ToArray(), u = candidate.U.ToArray(), a = candidate.A.ToArray();
        s[0] = 0.0;
        u[0] = input.InitialProgressSpeedMetersPerSecond;
        a[0] = input.InitialAccelerationMetersPerSecondSquared;
        // Knot times and jerks are taken over unchanged, so only the first knot's state can differ
        // from the candidate.
        validated = new LongitudinalCandidate(candidate.KnotTimes, s, u, a, candidate.J);
        status = EmPlanningStatus.Success;
        return true;
    }
}
