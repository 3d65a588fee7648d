/*
 * TryBuild checks the inputs and caps the cruise speed at the lowest hard limit. It then tries up
 * to 40 cruise speeds, each 15% lower than the last, and at each speed tries three braking factors
 * in turn. TryBuildProfile assembles the phase list and integrates it into knots. IsAdmissible
 * runs dynamics, hard-envelope and stopping-certificate checks, and the first candidate that
 * passes is returned. CreateAuthority then samples that candidate's speed at every guide station.
 * The statistics count every profile built and every validation run. A knot-budget overrun aborts
 * at once; the other failures only lead to the next factor or a lower speed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Builds the strict reference for a whole direction segment without an optimiser: a bounded-jerk
/// transition from the measured state to a cruise speed, a cruise, a jerk-limited stop that ends
/// exactly on the segment end, and a zero-speed hold. The cruise speed starts at the lower of the
/// desired speed and the lowest hard speed limit on the segment and is lowered until the profile
/// fits the segment, keeps the hard speed envelope and earns a stopping-envelope certificate. The
/// stop uses reduced deceleration and jerk so that it stays under the zero-acceleration stopping
/// envelope. Knots sit on every phase boundary and split each phase into steps no longer than the
/// configured optimisation time and spatial steps.
/// </summary>
internal sealed class DeterministicLongitudinalReferenceBuilder
{
    /// <summary>
    /// Each factor scales both the stop's deceleration and its jerk. They are tried from the
    /// strongest (0.5) down, and the first admissible one wins.
    /// </summary>
    private static readonly double[] BrakingFactors = { 0.5, 0.35, 0.25 };
    /// <summary>
    /// Starting at 2.0 m/s, the tenth reduction gives 2.0 × 0.85^10 ≈ 0.39 m/s; the search also
    /// stops once the speed falls below MinimumCruiseSpeed.
    /// </summary>
    private const int MaximumCruiseSpeedReductions = 40;
    private const double CruiseSpeedReduction = 0.85;
    private const double MinimumCruiseSpeed = 1e-3;

    public EmPlanningStatus TryBuild(
        LateralPath path,
        PathSpeedLimit speedLimit,
        double initialSpeed,
        double initialAcceleration,
        double desiredSpeed,
        EmPlannerConfiguration configuration,
        double[] scheduleStationS,
        LongitudinalSpatialSpeedGuide spatialSpeedGuide,
        IReadOnlyList<int> scheduleStationIndices,
        LongitudinalComponentDeadline deadline,
        CancellationToken cancellationToken,
        out LongitudinalCandidate? reference,
        out int releaseStationSequenceIndex,
        out string failureReason,
        out DeterministicReferenceBuildStatistics statistics,
        out LongitudinalSparseSpeedAuthority? sparseSpeedAuthority)
    {
        reference = null;
        releaseStationSequenceIndex = -1;
        failureReason = string.Empty;
        statistics = new DeterministicReferenceBuildStatistics
        {
            RequiredStationVisitCount = scheduleStationS?.Length ?? 0
        };
        sparseSpeedAuthority = null;
        // The initial speed and acceleration are not checked here; they reach the transition math
        // as given.
        if (path is null || speedLimit is null || configuration?.Longitudinal is null || spatialSpeedGuide is null ||
            !double.IsFinite(desiredSpeed) || desiredSpeed <= 0.0)
        {
            failureReason = "Deterministic reference inputs are invalid.";
            return EmPlanningStatus.InvalidInput;
        }

        LongitudinalConfiguration limits = configuration.Longitudinal;
        SchedulingConfiguration scheduling = configuration.Scheduling;
        // The segment length is the last guide station, so the guide must have at least one
        // station.
        double length = spatialSpeedGuide.PathS[spatialSpeedGuide.PathS.Count - 1];
        double cruise = desiredSpeed;
        // If any hard limit is zero or below MinimumCruiseSpeed, the loop never runs and the
        // result is LongitudinalInfeasible.
        foreach (double hard in speedLimit.HardMaximumSpeedMetersPerSecond)
        {
            cruise = Math.Min(cruise, hard);
        }

        for (int attempt = 0; attempt < MaximumCruiseSpeedReductions && cruise >= MinimumCruiseSpeed; attempt++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                failureReason = "Deterministic reference construction was cancelled.";
                return EmPlanningStatus.Cancelled;
            }

            if (deadline is not null && deadline.IsExpired)
            {
                failureReason = "The shared longitudinal component deadline expired during strict-reference construction.";
                return EmPlanningStatus.SolverTimedOut;
            }

            foreach (double factor in BrakingFactors)
            {
                statistics.FullCandidateBuildCount++;
                EmPlanningStatus status = TryBuildProfile(
                    length, initialSpeed, initialAcceleration, cruise, factor, limits, scheduling,
                    out LongitudinalCandidate candidate, out int holdStart, out failureReason);
                // The knot-budget failure is returned at once instead of being retried with
                // another factor or speed.
                if (status == EmPlanningStatus.FullSegmentResourceLimitExceeded)
                {
                    return status;
                }

                if (status != EmPlanningStatus.Success)
                {
                    // Any other profile failure, such as a segment too short for this speed, skips
                    // the remaining factors and moves to a lower cruise speed.
                    break;
                }

                statistics.ContinuousValidationCount++;
                if (!IsAdmissible(candidate, speedLimit, configuration, out failureReason))
                {
                    // A rejected candidate goes on to the next braking factor; its failure reason
                    // is kept for the final message.
                    continue;
                }

                reference = candidate;
                releaseStationSequenceIndex = holdStart;
                sparseSpeedAuthority = CreateAuthority(candidate, spatialSpeedGuide);
                // One envelope segment lies between each pair of consecutive speed-limit stations.
                statistics.EnvelopeSegmentCount = speedLimit.PathS.Count - 1;
                return EmPlanningStatus.Success;
            }

            cruise *= CruiseSpeedReduction;
        }

        // The last recorded failure reason is appended so the cause of the final rejection is
        // visible.
        failureReason = "No deterministic full-segment reference fits the speed envelopes: " + failureReason;
        return EmPlanningStatus.LongitudinalInfeasible;
    }

    private static EmPlanningStatus TryBuildProfile(
        double length,
        double initialSpeed,
        double initialAcceleration,
        double cruiseSpeed,
        double brakingFactor,
        LongitudinalConfiguration limits,
        SchedulingConfiguration scheduling,
        out LongitudinalCandidate candidate,
        out int holdStart,
        out string failureReason)
    {
        candidate = null;
        holdStart = -1;
        if (!BoundedJerkSpeedTransitionMath.TryCreateMinimumDuration(
                initialSpeed, initialAcceleration, cruiseSpeed,
                limits.MaximumAccelerationMetersPerSecondSquared, limits.MaximumDecelerationMetersPerSecondSquared,
                limits.MaximumJerkMetersPerSecondCubed, out IReadOnlyList<BoundedJerkMotionPhase> transition,
                out failureReason))
        {
            return EmPlanningStatus.LongitudinalInfeasible;
        }

        // With factor 0.35 and a jerk limit of 2 m/s³, the stop uses 0.7 m/s³, and the same factor
        // scales the deceleration.
        double brakingJerk = brakingFactor * limits.MaximumJerkMetersPerSecondCubed;
        if (!JerkLimitedStoppingMath.TryCalculate(cruiseSpeed, 0.0,
                brakingFactor * limits.MaximumDecelerationMetersPerSecondSquared, brakingJerk,
                out JerkLimitedStoppingProfile stop, out failureReason))
        {
            return EmPlanningStatus.LongitudinalInfeasible;
        }

        // Only the distance is used; the end speed and acceleration of the transition are
        // discarded.
        BoundedJerkSpeedTransitionMath.Integrate(transition, 0.0, initialSpeed, initialAcceleration,
            out double transitionDistance, out _, out _, out _);
        // For a 10 m segment with a 2 m transition and a 3 m stop, 5 m are left to cruise, which
        // takes 5 s at 1 m/s.
        double cruiseDistance = length - transitionDistance - stop.DistanceMeters;
        if (cruiseDistance < 0.0)
        {
            failureReason = "The segment is too short for this cruise speed.";
            return EmPlanningStatus.LongitudinalInfeasible;
        }

        var phases = new List<BoundedJerkMotionPhase>(transition);
        // A cruise distance of zero gives a zero-length phase, which the knot loop skips.
        phases.Add(new BoundedJerkMotionPhase(0.0, cruiseDistance / cruiseSpeed));
        // The stop ramps deceleration in with negative jerk, holds it, then releases it with
        // positive jerk, so acceleration returns to zero as speed reaches zero.
        phases.Add(new BoundedJerkMotionPhase(-brakingJerk, stop.InitialJerkDurationSeconds));
        phases.Add(new BoundedJerkMotionPhase(0.0, stop.ConstantDecelerationDurationSeconds));
        phases.Add(new BoundedJerkMotionPhase(brakingJerk, stop.ReleaseJerkDurationSeconds));
        // Every phase from this index on is the terminal hold.
        int motionPhaseCount = phases.Count;
        phases.Add(new BoundedJerkMotionPhase(0.0,
            Math.Max(limits.ZeroSpeedHoldSeconds, scheduling.OutputTimeStepSeconds)));

        var times = new List<double> { 0.0 };
        var jerks = new List<double>();
        double speed = initialSpeed;
        double acceleration = initialAcceleration;
        double s = 0.0;
        for (int index = 0; index < phases.Count; index++)
        {
            if (index == motionPhaseCount)
            {
                // Recorded before the zero-duration skip, so the hold start is known even when the
                // hold itself adds no knots.
                holdStart = times.Count - 1;
            }

            BoundedJerkMotionPhase phase = phases[index];
            // Phases of 1e-9 s or less, and NaN durations, add no knots.
            if (!(phase.DurationSeconds > 1e-9))
            {
                continue;
            }

            double startSpeed = speed;
            // Advances s, speed and acceleration by ref to the end of this phase.
            BoundedJerkSpeedTransitionMath.Integrate(phase, ref s, ref speed, ref acceleration);
            // The highest speed in the phase bounds the distance each piece covers.
            double peakSpeed = Math.Max(Math.Max(startSpeed, speed), cruiseSpeed);
            // For a 2 s phase with a 0.5 s time step, a 0.25 m spatial step and a 1.5 m/s peak,
            // the time rule asks for 4 pieces and the distance rule for 1.5 × 2 / 0.25 = 12, so 12
            // are used. Subtracting 1e-9 keeps rounding noise from adding a piece.
            int pieces = (int)Math.Ceiling(Math.Max(
                phase.DurationSeconds / scheduling.MaximumOptimizationTimeStepSeconds,
                peakSpeed * phase.DurationSeconds / scheduling.MaximumOptimizationSpatialStepMeters) - 1e-9);
            pieces = Math.Max(1, pieces);
            double start = times[times.Count - 1];
            for (int piece = 1; piece <= pieces; piece++)
            {
                // The last piece lands exactly on the phase end, so rounding in the fractions does
                // not shift later knots.
                times.Add(piece == pieces ? start + phase.DurationSeconds : start + phase.DurationSeconds * piece / pieces);
                jerks.Add(phase.JerkMetersPerSecondCubed);
            }

            // Checked after each phase, so an oversized profile fails before the rest of its knots
            // are generated.
            if (times.Count > scheduling.MaximumOptimizationKnotCount)
            {
                failureReason = "The full-segment reference needs more knots than configured.";
                return EmPlanningStatus.FullSegmentResourceLimitExceeded;
            }
        }

        // The hold must start after at least one motion knot and before the last knot, so at least
        // one interval is held at rest.
        if (holdStart < 1 || holdStart >= times.Count - 1)
        {
            failureReason = "The full-segment reference has no terminal hold.";
            return EmPlanningStatus.LongitudinalInfeasible;
        }

        // All jerks are integrated again from the start to give the state at every knot.
        LongitudinalCandidate integrated = LongitudinalCandidate.Integrate(times, 0.0, initialSpeed, initialAcceleration, jerks);
        var sValues = new double[times.Count];
        var uValues = new double[times.Count];
        var aValues = new double[times.Count];
        for (int knot = 0; knot < times.Count; knot++)
        {
            bool held = knot >= holdStart;
            // Knots from the hold on are pinned to the segment end at rest; earlier knots are
            // clamped to at most the length and to a non-negative speed, which absorbs integration
            // drift.
            sValues[knot] = held ? length : Math.Min(integrated.S[knot], length);
            uValues[knot] = held ? 0.0 : Math.Max(0.0, integrated.U[knot]);
            aValues[knot] = held ? 0.0 : integrated.A[knot];
        }

        candidate = new LongitudinalCandidate(times, sValues, uValues, aValues, jerks);
        return EmPlanningStatus.Success;
    }

    private static bool IsAdmissible(
        LongitudinalCandidate candidate,
        PathSpeedLimit speedLimit,
        EmPlannerConfiguration configuration,
        out string failureReason)
    {
        // Three checks in order: dynamics consistency within tolerances, hard speed envelope
        // excess, and a stopping-envelope certificate.
        LongitudinalFeasibilityConfiguration feasibility = configuration.LongitudinalFeasibility;
        if (!LongitudinalContinuousProfileValidator.TryValidate(
                candidate,
                feasibility.DynamicsPositionToleranceMeters,
                feasibility.DynamicsSpeedToleranceMetersPerSecond,
                feasibility.DynamicsAccelerationToleranceMetersPerSecondSquared,
                out failureReason))
        {
            return false;
        }

        if (!LongitudinalContinuousProfileValidator.TryMeasureHardSpeedEnvelope(
                candidate, speedLimit, feasibility.EnvelopeDomainToleranceMeters, null,
                out double hardExcess, out failureReason))
        {
            return false;
        }

        // A hard-envelope excess up to the configured maximum is still accepted.
        if (hardExcess > feasibility.MaximumStrictReferenceSpeedEnvelopeExcessMetersPerSecond)
        {
            failureReason = "The reference exceeds the hard speed envelope.";
            return false;
        }

        // The certificate itself is discarded; only whether it could be created matters.
        return LongitudinalContinuousProfileValidator.TryCreateStoppingEnvelopeCertificate(
            candidate, speedLimit, feasibility.MaximumStoppingLinearizationErrorMetersPerSecond,
            feasibility.EnvelopeDomainToleranceMeters, out _, out failureReason);
    }

    /// <summary>
    /// The reference speed at every guide station, ending with an exact zero at the segment end.
    /// </summary>
    private static LongitudinalSparseSpeedAuthority CreateAuthority(
        LongitudinalCandidate candidate,
        LongitudinalSpatialSpeedGuide guide)
    {
        int count = guide.PathS.Count;
        var indices = new int[count];
        var speeds = new double[count];
        // The knot search resumes from the previous station's knot, so it finds the right interval
        // only when the guide stations are in non-decreasing order.
        int knot = 0;
        for (int station = 0; station < count; station++)
        {
            double s = guide.PathS[station];
            // Stops two knots before the end so knot + 1 is always valid; the hold check in
            // TryBuildProfile guarantees at least two knots.
            while (knot < candidate.S.Count - 2 && candidate.S[knot + 1] < s)
            {
                knot++;
            }

            double s0 = candidate.S[knot];
            double s1 = candidate.S[knot + 1];
            // Speed is interpolated linearly in s: with s0 = 4, s1 = 6, s = 5 and speeds 1.0 and
            // 0.6, the result is 0.8. Knots at the same s, such as the pinned hold knots, give a
            // ratio of 0.
            double ratio = s1 > s0 ? Math.Clamp((s - s0) / (s1 - s0), 0.0, 1.0) : 0.0;
            // Each station's index is its own position in the guide.
            indices[station] = station;
            speeds[station] = Math.Max(0.0, candidate.U[knot] + ratio * (candidate.U[knot + 1] - candidate.U[knot]));
        }

        // The segment end is forced to an exact zero whatever the interpolation gives.
        speeds[count - 1] = 0.0;
        return new LongitudinalSparseSpeedAuthority(indices, speeds);
    }
}
