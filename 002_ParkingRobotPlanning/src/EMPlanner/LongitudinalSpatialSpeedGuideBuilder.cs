/*
 * Builds a per-station speed ceiling from path speed limits. It then lowers a sparse set of anchor
 * speeds beneath that ceiling until every consecutive pair is reachable under bounded-jerk
 * kinematics. TryBuild produces the guide once, and every TryProjectAuthority overload funnels
 * into TryProjectAuthorityFromInitialState. That method alternates forward and backward sweeps
 * that lower speeds through TryProjectGreatestReachableSpeed, and after each sweep it rechecks the
 * intervals with TryFindFirstUnreachableIntervalFromInitialState. Interval reachability is judged
 * by IsTransitionReachable, which hands the kinematics to BoundedJerkSpeedTransitionMath. Long
 * loops poll cancellation and the shared deadline through CheckInterruption, and the Try methods
 * report failure as a status plus a diagnostic reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Builds the spatial velocity envelope and mutually reachable speed guide used by the nonlinear repair path.
/// </summary>
/// <remarks>
/// This is deliberately not a time-parameterized TOPP path. The guide authority is a function of path station and
/// contains no requested-time state. The planner, velocity profile, and brake planner can therefore each enter it at
/// their own path coordinate while still sharing these reachable speed anchors.
/// </remarks>
internal static class LongitudinalSpatialSpeedGuideBuilder
{
    /// <summary>
    /// Scales the geometry-derived limit before it joins the composite cap; at 1.0 the geometry
    /// limit passes through unchanged.
    /// </summary>
    private const double GeometryEnvelopeMargin = 1.0;
    /// <summary>
    /// Drops no larger than this are still applied but do not count as a tightening, so
    /// rounding-sized nudges cannot keep the sweep loop from converging.
    /// </summary>
    private const double ProjectionTolerance = 1e-10;
    /// <summary>
    /// Each bisection step halves the bracket between the last reachable and the last unreachable
    /// candidate, so 64 steps leave a bracket 2^-64 of its starting width.
    /// </summary>
    private const int BisectionSteps = 64;

    /// <summary>
    /// Sets guide only on Success. Other outcomes are InvalidInput, Cancelled, SolverTimedOut or
    /// LongitudinalInfeasible, each with a reason. Input checks run before interruption checks. The
    /// stop boundary is required because the last station is forced to zero further down.
    /// </summary>
    internal static EmPlanningStatus TryBuild(
        PathSpeedLimit speedLimit,
        double initialProgressSpeedMetersPerSecond,
        double desiredSpeedMetersPerSecond,
        EmPlannerConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out LongitudinalSpatialSpeedGuide? guide,
        out string failureReason)
    {
        // Outputs are cleared first, so every early return leaves guide null and the reason never
        // null.
        guide = null; failureReason = string.Empty;
        if (!HasValidInputs(speedLimit, initialProgressSpeedMetersPerSecond, desiredSpeedMetersPerSecond, configuration, componentDeadline))
        { failureReason = "Local spatial speed guide inputs are invalid."; return EmPlanningStatus.InvalidInput; }
        if (cancellationToken.IsCancellationRequested) { failureReason = "Local spatial speed guide construction was cancelled."; return EmPlanningStatus.Cancelled; }
        if (componentDeadline.IsExpired) { failureReason = "The shared longitudinal component deadline expired before local spatial speed guide construction."; return EmPlanningStatus.SolverTimedOut; }
        if (!speedLimit.HasStopBoundary) { failureReason = "A local spatial speed guide requires a real terminal stop boundary."; return EmPlanningStatus.InvalidInput; }

        // One value per dense station; the count comes from PathS, so every per-station limit
        // array is read with the same index i.
        int documentStationCount = speedLimit.PathS.Count; var values = new double[documentStationCount];
        for (int i = 0; i < documentStationCount; i++)
        {
            EmPlanningStatus status = CheckInterruption(componentDeadline, cancellationToken, "while calculating station-local speed caps", out failureReason);
            if (status != EmPlanningStatus.Success) return status;
            // Example: direction maximum 3.0, lateral limit 1.2 and curvature-rate limit 2.0 give
            // a geometry limit of 1.2. With a station maximum of 2.0 and a desired speed of 1.5,
            // the cap is 1.2.
            double geometryLimit = Math.Min(speedLimit.DirectionMaximumSpeedMetersPerSecond,
                Math.Min(speedLimit.LateralAccelerationSpeedLimitsMetersPerSecond[i], speedLimit.CurvatureRateSpeedLimitsMetersPerSecond[i]));
            values[i] = Math.Min(speedLimit.MaximumSpeedMetersPerSecond[i],
                Math.Min(desiredSpeedMetersPerSecond, GeometryEnvelopeMargin * geometryLimit));
        }

        // The station-zero cap is captured before the hard-speed guard can lower it, so both the
        // initial-speed check and the later restore of station zero use the pre-guard value.
        double localInitial = values[0];
        // The initial speed may exceed the cap by at most the kinematic tolerance. With a cap of
        // 1.0 and a tolerance of 0.01, 1.005 passes and 1.02 fails.
        if (initialProgressSpeedMetersPerSecond > localInitial + configuration.Validation.KinematicTolerance)
        { failureReason = "Fixed initial speed " + Format(initialProgressSpeedMetersPerSecond) + " exceeds the station-zero composite envelope " + Format(localInitial) + "."; return EmPlanningStatus.LongitudinalInfeasible; }
        // With a task reference, each station is also held one guard below its hard maximum,
        // floored at zero. For example, a hard maximum of 1.0 with a guard of 0.2 caps the station
        // at 0.8.
        if (speedLimit.TaskReference != null)
        {
            double hardSpeedGuard = configuration.LongitudinalFeasibility.HardSpeedGuardMetersPerSecond;
            for (int i = 0; i < documentStationCount; i++)
                values[i] = Math.Min(values[i], Math.Max(0.0, speedLimit.HardMaximumSpeedMetersPerSecond[i] - hardSpeedGuard));
            // Station zero keeps room for the accepted fixed initial speed.
            values[0] = Math.Max(values[0], Math.Min(initialProgressSpeedMetersPerSecond, localInitial));
        }
        // The last station is forced to a stop regardless of its caps, which is what projection
        // validation later requires of the final local target.
        values[documentStationCount - 1] = 0.0;
        // Only interior stations are checked: station zero may be zero for a standing start, and
        // the last station was just set to zero. The check runs after the hard-speed guard, which
        // can drive an interior cap to zero.
        for (int i = 1; i < documentStationCount - 1; i++)
        {
            EmPlanningStatus status = CheckInterruption(componentDeadline, cancellationToken, "while checking zero-speed spatial progress", out failureReason);
            if (status != EmPlanningStatus.Success) return status;
            if (values[i] == 0.0)
            {
                failureReason = "Internal zero-speed station " + i.ToString(CultureInfo.InvariantCulture) + " would require positive spatial progress.";
                return EmPlanningStatus.LongitudinalInfeasible;
            }
        }
        // The guide keeps the dense stations with their capped values; projection later samples it
        // by dense station index.
        guide = new LongitudinalSpatialSpeedGuide(speedLimit.PathS, values, initialProgressSpeedMetersPerSecond);
        return EmPlanningStatus.Success;
    }

    /// <summary>
    /// Convenience overload with no station ceilings, no terminal-entry cap (position -1) and zero
    /// initial acceleration.
    /// </summary>
    internal static EmPlanningStatus TryProjectAuthority(
        LongitudinalSpatialSpeedGuide guide,
        IReadOnlyList<int> stationIndices,
        EmPlannerConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out LongitudinalSparseSpeedAuthority? authority,
        out string failureReason)
        => TryProjectAuthority(guide, stationIndices, null, -1, 0.0, configuration, componentDeadline, cancellationToken, out authority, out failureReason);

    /// <summary>
    /// Adds per-station ceilings, but still uses no terminal-entry cap and zero initial
    /// acceleration.
    /// </summary>
    internal static EmPlanningStatus TryProjectAuthority(
        LongitudinalSpatialSpeedGuide guide,
        IReadOnlyList<int> stationIndices,
        IReadOnlyDictionary<int, double>? stationSpeedCeilings,
        EmPlannerConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out LongitudinalSparseSpeedAuthority? authority,
        out string failureReason)
        => TryProjectAuthority(guide, stationIndices, stationSpeedCeilings, -1, 0.0, configuration, componentDeadline, cancellationToken, out authority, out failureReason);

    /// <summary>
    /// Accepts both kinds of ceiling override, while the initial acceleration stays at zero.
    /// </summary>
    internal static EmPlanningStatus TryProjectAuthority(
        LongitudinalSpatialSpeedGuide guide,
        IReadOnlyList<int> stationIndices,
        IReadOnlyDictionary<int, double>? stationSpeedCeilings,
        int cappedAuthorityPosition,
        double cappedSpeedMetersPerSecond,
        EmPlannerConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out LongitudinalSparseSpeedAuthority? authority,
        out string failureReason)
        => TryProjectAuthorityFromInitialState(
            guide,
            stationIndices,
            stationSpeedCeilings,
            cappedAuthorityPosition,
            cappedSpeedMetersPerSecond,
            initialAcceleration: 0.0,
            configuration,
            componentDeadline,
            cancellationToken,
            out authority,
            out failureReason);

    /// <summary>
    /// Copies the anchor ceilings, pins the endpoint speeds, then alternates sweeps. Even sweeps
    /// run forward and lower the later speed of intervals that hold or gain speed. Odd sweeps run
    /// backward and lower the earlier speed of intervals that hold or lose speed. It succeeds only
    /// after a backward sweep, when neither sweep of that pair made a real tightening and every
    /// interval passes the coverage check. It reports infeasible when a pair makes no tightening
    /// yet an interval stays unreachable, or when the sweep budget runs out.
    /// </summary>
    internal static EmPlanningStatus TryProjectAuthorityFromInitialState(
        LongitudinalSpatialSpeedGuide guide,
        IReadOnlyList<int> stationIndices,
        IReadOnlyDictionary<int, double>? stationSpeedCeilings,
        int cappedAuthorityPosition,
        double cappedSpeedMetersPerSecond,
        double initialAcceleration,
        EmPlannerConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out LongitudinalSparseSpeedAuthority? authority,
        out string failureReason)
    {
        authority = null; failureReason = string.Empty;
        // Only finiteness is required of the initial acceleration; unlike speeds it may be
        // negative.
        if (!IsFinite(initialAcceleration) ||
            !HasValidProjectionInputs(guide, stationIndices, configuration, componentDeadline))
        { failureReason = "Sparse speed authority projection inputs are invalid."; return EmPlanningStatus.InvalidInput; }
        if (!HasValidStationSpeedCeilings(guide, stationIndices, stationSpeedCeilings))
        { failureReason = "Sparse speed authority station ceilings are invalid."; return EmPlanningStatus.InvalidInput; }
        // A nonnegative position turns the cap on; any negative value other than -1 is rejected
        // just below.
        bool hasCappedAuthority = cappedAuthorityPosition >= 0;
        // The cap must target the second-to-last anchor, the one entering the terminal stop. At
        // least three anchors are needed so that this anchor is not station zero, and the cap may
        // only lower that anchor's local target, never raise it.
        if (hasCappedAuthority && (stationIndices.Count < 3 ||
            cappedAuthorityPosition != stationIndices.Count - 2 ||
            !IsFinite(cappedSpeedMetersPerSecond) ||
            cappedSpeedMetersPerSecond < 0.0 ||
            cappedSpeedMetersPerSecond > guide.LocalTargetSpeedMetersPerSecond[stationIndices[cappedAuthorityPosition]]) ||
            !hasCappedAuthority && cappedAuthorityPosition != -1)
        { failureReason = "Sparse speed authority terminal-entry cap override is invalid."; return EmPlanningStatus.InvalidInput; }
        if (cancellationToken.IsCancellationRequested) { failureReason = "Sparse speed authority projection was cancelled."; return EmPlanningStatus.Cancelled; }
        if (componentDeadline.IsExpired) { failureReason = "The shared longitudinal component deadline expired before sparse speed authority projection."; return EmPlanningStatus.SolverTimedOut; }

        // These arrays are indexed by anchor position, not by dense station.
        int count = stationIndices.Count;
        var pathS = new double[count]; var ceilings = new double[count]; var speed = new double[count];
        for (int i = 0; i < count; i++)
        {
            EmPlanningStatus stationStatus = CheckInterruption(componentDeadline, cancellationToken, "while copying sparse speed authority anchors", out failureReason);
            if (stationStatus != EmPlanningStatus.Success) return stationStatus;
            int station = stationIndices[i]; pathS[i] = guide.PathS[station];
            // The effective ceiling is the minimum of the guide target, any override for this
            // station and the terminal cap. For example, a target of 1.0, an override of 0.6 and a
            // cap of 0.4 give 0.4.
            double ceiling = guide.LocalTargetSpeedMetersPerSecond[station];
            if (stationSpeedCeilings != null && stationSpeedCeilings.TryGetValue(station, out double overrideCeiling))
                ceiling = Math.Min(ceiling, overrideCeiling);
            if (hasCappedAuthority && i == cappedAuthorityPosition)
                ceiling = Math.Min(ceiling, cappedSpeedMetersPerSecond);
            ceilings[i] = ceiling;
            // Speeds start at their ceilings, and the sweeps only ever lower them.
            speed[i] = ceilings[i];
        }

        // Station zero takes the guide's initial speed, which may sit up to the tolerance above
        // its ceiling; the backward sweep never rewrites it because it skips interval 0.
        speed[0] = guide.FixedInitialSpeedMetersPerSecond; speed[count - 1] = 0.0;
        // Example: 5 anchors give 2*5+8 = 18 sweeps, which is 9 forward/backward pairs.
        int maximumProjectionSweepCount = GetMaximumDirectionalProjectionSweepCount(count);
        bool lowerTighteningObservedEver = false; int lastTighteningInterval = -1;
        for (int sweep = 0; sweep < maximumProjectionSweepCount; sweep++)
        {
            // Even sweeps run forward and odd sweeps backward, so each backward sweep closes a
            // pair.
            bool forward = (sweep & 1) == 0; bool lowerTighteningObserved = false; int firstLowerTighteningInterval = -1;
            if (forward)
            {
                for (int i = 0; i < count - 1; i++)
                {
                    EmPlanningStatus status = CheckInterruption(componentDeadline, cancellationToken, "during forward sparse speed authority projection", out failureReason);
                    if (status != EmPlanningStatus.Success) return status;
                    // Forward handles intervals that hold or gain speed, where the earlier speed
                    // is fixed; decelerating intervals are left to the backward sweep.
                    if (!(speed[i + 1] < speed[i]))
                    {
                        // Only the first interval starts from the actual state, and only the
                        // nonnegative part of its acceleration is used; a negative initial
                        // acceleration is handled by the coverage check instead.
                        EmPlanningStatus projectionStatus = TryProjectGreatestReachableSpeed(
                            pathS[i + 1] - pathS[i],
                            speed[i],
                            speed[i + 1],
                            fixedSpeedIsStart: true,
                            ceilings[i + 1],
                            configuration.Longitudinal,
                            componentDeadline,
                            cancellationToken,
                            out double projectedCeiling,
                            out failureReason,
                            initialAcceleration: i == 0 ? Math.Max(0.0, initialAcceleration) : 0.0);
                        if (projectionStatus != EmPlanningStatus.Success) return projectionStatus;
                        if (projectedCeiling < speed[i + 1])
                        {
                            // The first interval that tightened is remembered so that the
                            // budget-exhaustion message can name it.
                            if (speed[i + 1] - projectedCeiling > ProjectionTolerance)
                            { lowerTighteningObserved = true; if (firstLowerTighteningInterval < 0) firstLowerTighteningInterval = i; }
                            speed[i + 1] = projectedCeiling;
                        }
                    }
                }
            }
            else
            {
                for (int i = count - 2; i >= 0; i--)
                {
                    EmPlanningStatus status = CheckInterruption(componentDeadline, cancellationToken, "during backward sparse speed authority projection", out failureReason);
                    if (status != EmPlanningStatus.Success) return status;
                    // Interval 0 is skipped because its start speed is the fixed initial speed.
                    // Otherwise the later speed is held fixed and the earliest speed that still
                    // reaches it is found.
                    if (i != 0 && !(speed[i] < speed[i + 1]))
                    {
                        EmPlanningStatus projectionStatus = TryProjectGreatestReachableSpeed(
                            pathS[i + 1] - pathS[i],
                            speed[i + 1],
                            speed[i],
                            fixedSpeedIsStart: false,
                            ceilings[i],
                            configuration.Longitudinal,
                            componentDeadline,
                            cancellationToken,
                            out double projectedCeiling,
                            out failureReason);
                        if (projectionStatus != EmPlanningStatus.Success) return projectionStatus;
                        if (projectedCeiling < speed[i])
                        {
                            if (speed[i] - projectedCeiling > ProjectionTolerance)
                            { lowerTighteningObserved = true; if (firstLowerTighteningInterval < 0) firstLowerTighteningInterval = i; }
                            speed[i] = projectedCeiling;
                        }
                    }
                }
            }
            // A directional sweep can initially go quiescent even though a
            // later sweep in the opposite DAG direction uncovers a lower
            // reachability requirement. Retain the longest lower-tightening
            // wave, then stop only when that wave has fully propagated. Its
            // maximum DAG depth is therefore the natural convergence limit.
            lowerTighteningObservedEver = lowerTighteningObservedEver || lowerTighteningObserved;
            // Recorded only on the final sweep, for the message used when the budget runs out.
            if (sweep == maximumProjectionSweepCount - 1) lastTighteningInterval = firstLowerTighteningInterval;
            // Coverage is rechecked after every sweep but acted on only after backward sweeps; a
            // non-Success status here can only come from cancellation or the deadline.
            EmPlanningStatus coverageStatus = TryFindFirstUnreachableIntervalFromInitialState(
                pathS,
                speed,
                initialAcceleration,
                configuration.Longitudinal,
                componentDeadline,
                cancellationToken,
                out int remainingUnreachableInterval,
                out double firstCrossingSpeed,
                out failureReason);
            if (coverageStatus != EmPlanningStatus.Success) return coverageStatus;
            if (!forward)
            {
                // Converged: every interval is reachable, and neither sweep of this pair lowered
                // anything beyond the tolerance.
                if (remainingUnreachableInterval < 0 && !lowerTighteningObservedEver)
                {
                    // firstCrossingSpeed equals speed[1] unless the initial deceleration
                    // transition supplied its own knot-1 speed, which then replaces the swept
                    // value.
                    speed[1] = firstCrossingSpeed;
                    LongitudinalSparseSpeedAuthority convergedAuthority = new(stationIndices, speed);
                    authority = convergedAuthority;
                    return EmPlanningStatus.Success;
                }
                // A pair with no tightening leaves nothing for further sweeps to change, so an
                // interval that is still unreachable fails now, with its two ceilings appended.
                if (!lowerTighteningObservedEver)
                {
                    if (remainingUnreachableInterval >= 0)
                        failureReason += ";localStartCeilingMps=" + Format(ceilings[remainingUnreachableInterval]) +
                            ";localEndCeilingMps=" + Format(ceilings[remainingUnreachableInterval + 1]);
                    return EmPlanningStatus.LongitudinalInfeasible;
                }
                // Reset so that the next forward/backward pair is judged on its own tightening.
                lowerTighteningObservedEver = false;
            }
        }
        // Budget exhausted: the coverage check runs once more only to choose the interval named in
        // the message.
        EmPlanningStatus finalCoverageStatus = TryFindFirstUnreachableIntervalFromInitialState(
            pathS,
            speed,
            initialAcceleration,
            configuration.Longitudinal,
            componentDeadline,
            cancellationToken,
            out int finalUnreachableInterval,
            out _,
            out failureReason);
        if (finalCoverageStatus != EmPlanningStatus.Success) return finalCoverageStatus;
        // Priority: an interval that is still unreachable, then the first tightening of the last
        // sweep, then the terminal-entry interval.
        int reportedInterval = finalUnreachableInterval >= 0 ? finalUnreachableInterval : lastTighteningInterval >= 0 ? lastTighteningInterval : count - 2;
        failureReason = "Sparse speed authority projection did not converge at interval " + reportedInterval.ToString(CultureInfo.InvariantCulture) + ".";
        return EmPlanningStatus.LongitudinalInfeasible;
    }

    /// <summary>
    /// With a nonzero starting acceleration, builds the minimum-duration bounded-jerk speed change
    /// from that state to the end speed, within the acceleration, deceleration and jerk limits. It
    /// integrates that profile from position zero and accepts when the distance covered fits inside
    /// the interval. If no such transition can be formed, the pair counts as unreachable.
    /// </summary>
    internal static bool IsTransitionReachable(double distance, double startSpeed, double initialAcceleration, double endSpeed, LongitudinalConfiguration configuration)
    {
        if (initialAcceleration == 0.0) {
            return IsZeroAccelerationTransitionReachable(distance, startSpeed, endSpeed, configuration);
        }
        if (!BoundedJerkSpeedTransitionMath.TryCreateMinimumDuration(startSpeed, initialAcceleration, endSpeed,
                configuration.MaximumAccelerationMetersPerSecondSquared, configuration.MaximumDecelerationMetersPerSecondSquared,
                configuration.MaximumJerkMetersPerSecondCubed,
                out IReadOnlyList<BoundedJerkMotionPhase> phases, out _))
            return false;
        BoundedJerkSpeedTransitionMath.Integrate(phases, 0.0, startSpeed, initialAcceleration,
            out double progress, out _, out _, out _);
        return progress <= distance;
    }

    /// <summary>
    /// Throws below two stations; the budget grows linearly as two sweeps per station plus eight.
    /// </summary>
    internal static int GetMaximumDirectionalProjectionSweepCount(int stationCount)
    {
        if (stationCount < 2) throw new ArgumentOutOfRangeException(nameof(stationCount));
        return 2 * stationCount + 8;
    }

    /// <summary>
    /// Rejects a nonpositive distance, any negative or non-finite speed, and a pair of zero speeds,
    /// since that pair could never cover a positive distance.
    /// </summary>
    internal static bool IsZeroAccelerationTransitionReachable(double distanceMeters, double startSpeed,
        double endSpeed, LongitudinalConfiguration configuration)
    {
        if (configuration == null || !IsPositiveFinite(distanceMeters) || !IsFinite(startSpeed) || startSpeed < 0.0 ||
            !IsFinite(endSpeed) || endSpeed < 0.0 || startSpeed == 0.0 && endSpeed == 0.0)
            return false;
        // The duration treats the mean speed as the average of the endpoints. For example, 1.0 m
        // between 0.5 and 1.5 m/s takes 2*1.0/2.0 = 1.0 s.
        double speedSum = startSpeed + endSpeed;
        double timeToTravelDistance = 2.0 * distanceMeters / speedSum;
        // Catches a speed sum so small that the duration overflows to infinity.
        if (!IsPositiveFinite(timeToTravelDistance))
            return false;
        // The limit follows the direction of the speed change; equal speeds use the acceleration
        // limit.
        double stageAcceleration = endSpeed >= startSpeed
            ? configuration.MaximumAccelerationMetersPerSecondSquared
            : configuration.MaximumDecelerationMetersPerSecondSquared;
        // Accept only when the independently computed symmetric split
        // protocol would satisfy the same duration target. This delegates
        // stage sound-rounding, terminal-deficit adjustment, timestep
        // rounding, and segment-count rollover to one authoritative
        // implementation, so this liveness check cannot drift from its
        // reconstruction contract.
        return BoundedJerkSpeedTransitionMath.TryCreateZeroAccelerationTransitionForDuration(
            startSpeed, endSpeed, timeToTravelDistance, stageAcceleration,
            configuration.MaximumJerkMetersPerSecondCubed, out _, out _);
    }

    /// <summary>
    /// One endpoint speed is fixed and the other is searched. If the current pair is already
    /// reachable, the current value is returned unchanged. Otherwise it bisects between the fixed
    /// speed and the smaller of the current speed and the local target, keeping the highest
    /// candidate that tested reachable. Only an interruption yields a status other than Success.
    /// </summary>
    private static EmPlanningStatus TryProjectGreatestReachableSpeed(
        double distanceMeters,
        double fixedSpeed,
        double currentSpeed,
        bool fixedSpeedIsStart,
        double localTarget,
        LongitudinalConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out double projectedSpeed,
        out string failureReason,
        double initialAcceleration = 0.0)
    {
        projectedSpeed = currentSpeed; failureReason = string.Empty;
        double start = fixedSpeedIsStart ? fixedSpeed : currentSpeed;
        double end = fixedSpeedIsStart ? currentSpeed : fixedSpeed;
        if (IsTransitionReachable(distanceMeters, start, initialAcceleration, end, configuration))
            return EmPlanningStatus.Success;

        // The lower bracket starts at the fixed speed, which makes the interval hold speed; the
        // upper bracket is the value that just failed, clipped to the local target.
        double good = fixedSpeed;
        double bad = Math.Min(currentSpeed, localTarget);
        // Speed still gained while a positive starting acceleration is ramped to zero at maximum
        // jerk is a²/(2j). For example, fixed 1.0, a 0.5 and j 1.0 give 1.125. When the upper
        // bracket reaches that far, the search starts from there.
        double zeroJerkReach = fixedSpeed + initialAcceleration * initialAcceleration /
            (2.0 * configuration.MaximumJerkMetersPerSecondCubed);
        if (initialAcceleration > 0.0 && bad >= zeroJerkReach)
            good = zeroJerkReach;
        for (int step = 0; step < BisectionSteps; step++)
        {
            EmPlanningStatus status = CheckInterruption(componentDeadline, cancellationToken, "during bounded-jerk spatial reachability bisection", out failureReason);
            if (status != EmPlanningStatus.Success) return status;
            double candidate = 0.5 * (good + bad);
            start = fixedSpeedIsStart ? fixedSpeed : candidate;
            end = fixedSpeedIsStart ? candidate : fixedSpeed;
            if (IsTransitionReachable(distanceMeters, start, initialAcceleration, end, configuration))
                good = candidate;
            else
                bad = candidate;
        }
        // Taking the minimum with the local target keeps the result under this station's ceiling
        // even when the fixed speed is above it.
        projectedSpeed = Math.Min(good, localTarget);
        return EmPlanningStatus.Success;
    }

    /// <summary>
    /// Scans intervals from the start and stops at the first unreachable one, setting interval and
    /// a detailed reason. It still returns Success in that case, so callers test interval &gt;= 0;
    /// only an interruption returns another status.
    /// </summary>
    private static EmPlanningStatus TryFindFirstUnreachableIntervalFromInitialState(
        IReadOnlyList<double> pathS,
        IReadOnlyList<double> speeds,
        double initialAcceleration,
        LongitudinalConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out int interval,
        out double firstCrossingSpeed,
        out string failureReason)
    {
        interval = -1; firstCrossingSpeed = speeds[1]; failureReason = string.Empty;
        for (int i = 0; i < speeds.Count - 1; i++)
        {
            EmPlanningStatus status = CheckInterruption(componentDeadline, cancellationToken, "while validating projected spatial reachability", out failureReason);
            if (status != EmPlanningStatus.Success) return status;
            // Only interval 0 starts from the actual acceleration; every later interval is assumed
            // to start and end at zero acceleration.
            double startAcceleration = i == 0 ? initialAcceleration : 0.0;
            if (!IsTransitionReachable(pathS[i + 1] - pathS[i], speeds[i], startAcceleration, speeds[i + 1], configuration))
            {
                string attempt = string.Empty;
                // With a negative initial acceleration and at least four anchors, a braking
                // transition across the first two intervals to speeds[2] is tried. On success it
                // supplies the speed at knot 1 through firstCrossingSpeed.
                if (i == 0 && speeds.Count >= 4 && initialAcceleration < 0.0 &&
                    InitialDecelerationTransition.TryCreate(pathS[1] - pathS[0], pathS[2] - pathS[1], speeds[0],
                        initialAcceleration, speeds[2], configuration, out _, out _, out firstCrossingSpeed,
                        out _, out attempt))
                {
                    // Accepted braking occurs at initial knots 0 and 1, not
                    // in the bounded-jerk kinematics of interval 0. Validate
                    // the downstream assembled window instead.
                    i++;
                    // Together with the loop increment, this resumes checking at interval 2.
                    continue;
                }
                interval = i;
                // The reason records the interval geometry, both speeds, the average-speed
                // duration and the limits, in round-trip format.
                failureReason = "Local spatial speed guide interval " + i.ToString(CultureInfo.InvariantCulture) +
                    " is not bounded-jerk reachable." +
                    ";startPathSM=" + pathS[i].ToString("R", CultureInfo.InvariantCulture) +
                    ";endPathSM=" + pathS[i + 1].ToString("R", CultureInfo.InvariantCulture) +
                    ";distanceM=" + (pathS[i + 1] - pathS[i]).ToString("R", CultureInfo.InvariantCulture) +
                    ";startSpeedMps=" + speeds[i].ToString("R", CultureInfo.InvariantCulture) +
                    ";endSpeedMps=" + speeds[i + 1].ToString("R", CultureInfo.InvariantCulture) +
                    ";assumedStartAccelerationMps2=" + Format(startAcceleration) +
                    ";assumedEndAccelerationMps2=0" +
                    ";durationS=" + ((2.0 * (pathS[i + 1] - pathS[i])) / (speeds[i] + speeds[i + 1])).ToString("R", CultureInfo.InvariantCulture) +
                    ";maximumAccelerationMps2=" + configuration.MaximumAccelerationMetersPerSecondSquared.ToString("R", CultureInfo.InvariantCulture) +
                    ";maximumDecelerationMps2=" + configuration.MaximumDecelerationMetersPerSecondSquared.ToString("R", CultureInfo.InvariantCulture) +
                    ";maximumJerkMps3=" + configuration.MaximumJerkMetersPerSecondCubed.ToString("R", CultureInfo.InvariantCulture);
                // Appended only when the deceleration attempt left a description of its outcome.
                if (!string.IsNullOrEmpty(attempt))
                    failureReason += ";initialDecelerationAttempt=" + attempt +
                        ";actualInitialAccelerationMps2=" + Format(initialAcceleration);
                return EmPlanningStatus.Success;
            }
        }
        return EmPlanningStatus.Success;
    }

    /// <summary>
    /// Cancellation is tested before the deadline, so when both hold the result is Cancelled. The
    /// phase text is appended to the reason.
    /// </summary>
    private static EmPlanningStatus CheckInterruption(
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        string phase,
        out string failureReason)
    {
        failureReason = string.Empty;
        if (cancellationToken.IsCancellationRequested)
        {
            failureReason = "Local spatial speed guide construction was cancelled " + phase + ".";
            return EmPlanningStatus.Cancelled;
        }
        if (componentDeadline.IsExpired)
        {
            failureReason = "The shared longitudinal component deadline expired " + phase + ".";
            return EmPlanningStatus.SolverTimedOut;
        }
        return EmPlanningStatus.Success;
    }

    /// <summary>
    /// The hard speed guard is required only when a task reference is present, because only then
    /// does TryBuild use it.
    /// </summary>
    private static bool HasValidInputs(PathSpeedLimit? speedLimit, double initialSpeed, double desiredSpeed, EmPlannerConfiguration? configuration, LongitudinalComponentDeadline componentDeadline)
        => speedLimit is not null && configuration is not null && configuration.Longitudinal is not null &&
           (speedLimit.TaskReference is null || (configuration.LongitudinalFeasibility is not null && IsPositiveFinite(configuration.LongitudinalFeasibility.HardSpeedGuardMetersPerSecond))) &&
           configuration.Validation is not null && componentDeadline is not null && IsFinite(initialSpeed) && initialSpeed >= 0.0 && IsPositiveFinite(desiredSpeed) &&
           IsPositiveFinite(configuration.Longitudinal.MaximumAccelerationMetersPerSecondSquared) &&
           IsPositiveFinite(configuration.Longitudinal.MaximumDecelerationMetersPerSecondSquared) &&
           IsPositiveFinite(configuration.Longitudinal.MaximumJerkMetersPerSecondCubed) &&
           IsFinite(configuration.Validation.KinematicTolerance) && configuration.Validation.KinematicTolerance >= 0.0;

    /// <summary>
    /// Anchors must start at station zero, end at the last station and strictly increase within
    /// range. Dense stations must be finite and strictly increasing, and targets finite and
    /// nonnegative with a final target of exactly zero. The fixed initial speed may exceed the
    /// station-zero target by at most the tolerance.
    /// </summary>
    private static bool HasValidProjectionInputs(LongitudinalSpatialSpeedGuide? guide, IReadOnlyList<int>? stationIndices, EmPlannerConfiguration? configuration, LongitudinalComponentDeadline? componentDeadline)
    {
        if (guide is null || stationIndices is null || stationIndices.Count < 2 || configuration is null || configuration.Longitudinal is null || configuration.Validation is null || componentDeadline is null ||
            guide.PathS.Count < 2 || guide.LocalTargetSpeedMetersPerSecond.Count != guide.PathS.Count || stationIndices[0] != 0 ||
            stationIndices[stationIndices.Count - 1] != guide.PathS.Count - 1 || !IsFinite(guide.FixedInitialSpeedMetersPerSecond) || guide.FixedInitialSpeedMetersPerSecond < 0.0 ||
            !IsFinite(configuration.Validation.KinematicTolerance) || configuration.Validation.KinematicTolerance < 0.0 ||
            guide.FixedInitialSpeedMetersPerSecond > guide.LocalTargetSpeedMetersPerSecond[0] + configuration.Validation.KinematicTolerance ||
            !IsPositiveFinite(configuration.Longitudinal.MaximumAccelerationMetersPerSecondSquared) ||
            !IsPositiveFinite(configuration.Longitudinal.MaximumDecelerationMetersPerSecondSquared) ||
            !IsPositiveFinite(configuration.Longitudinal.MaximumJerkMetersPerSecondCubed))
            return false;
        // Used only by the anchor loop below, to enforce strictly increasing indices.
        int previousStation = -1;
        for (int stationPosition = 0; stationPosition < guide.PathS.Count; stationPosition++)
        {
            if (!IsFinite(guide.PathS[stationPosition]) || (stationPosition > 0 && guide.PathS[stationPosition] <= guide.PathS[stationPosition - 1]) ||
                !IsFinite(guide.LocalTargetSpeedMetersPerSecond[stationPosition]) || guide.LocalTargetSpeedMetersPerSecond[stationPosition] < 0.0)
                return false;
        }
        for (int index = 0; index < stationIndices.Count; index++)
        {
            int station = stationIndices[index];
            if (station < 0 || station >= guide.PathS.Count || station <= previousStation) return false;
            previousStation = station;
        }
        // Matches the zero that TryBuild writes at the last station.
        return guide.LocalTargetSpeedMetersPerSecond[guide.PathS.Count - 1] == 0.0;
    }

    /// <summary>
    /// Override keys must be interior dense stations that also appear among the interior anchors.
    /// Each value must lie between zero and that station's local target, so an override can only
    /// lower a ceiling.
    /// </summary>
    private static bool HasValidStationSpeedCeilings(LongitudinalSpatialSpeedGuide guide, IReadOnlyList<int> stationIndices, IReadOnlyDictionary<int, double>? stationSpeedCeilings)
    {
        if (stationSpeedCeilings is null) return true;
        // More keys than anchors means at least one key cannot be an anchor, so the input fails
        // before the per-key search.
        if (stationSpeedCeilings.Count > stationIndices.Count) return false;
        foreach (KeyValuePair<int, double> pair in stationSpeedCeilings)
        {
            int station = pair.Key; double ceiling = pair.Value;
            if (station <= 0 || station >= guide.PathS.Count - 1 || !IsFinite(ceiling) || ceiling < 0.0 ||
                ceiling > guide.LocalTargetSpeedMetersPerSecond[station]) return false;
            bool inProjectionGraph = false;
            // Positions 0 and Count-1 are not searched, because the endpoint speeds are pinned and
            // never take an override.
            for (int index = 1; index < stationIndices.Count - 1; index++)
            {
                if (stationIndices[index] == station)
                {
                    inProjectionGraph = true;
                    break;
                }
            }
            if (!inProjectionGraph) return false;
        }
        return true;
    }

    /// <summary>
    /// Round-trip format, so diagnostic values can be reproduced exactly.
    /// </summary>
    private static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool IsPositiveFinite(double value) => IsFinite(value) && value > 0.0;
}
