/*
 * Builds a longitudinal knot schedule for a whole driving direction that ends at a stop boundary.
 * The public TryBuild checks the configured timeout, caps it into a fresh deadline and delegates
 * to the overload that does the work. That overload validates inputs, builds a spatial speed
 * guide, picks schedule stations where the guide's slope changes or a curvature-rate limit starts
 * or bottoms out, runs the deterministic reference builder, then maps the reference's sparse speed
 * authority onto its knot times and finalizes the schedule with a stopping-envelope certificate.
 * One deadline and cancellation token are checked between these steps, and phases are timestamped
 * into the statistics. InitialDecelerationTransition separately builds a bounded-jerk release of a
 * negative initial acceleration and splits it at a distance.
 */
namespace ParkingRobot.Planning.EMPlanner;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

public sealed class FullDirectionSegmentScheduleBuilder
{
    /// <summary>
    /// Shared slack for matching path distances, classifying speed slopes as flat, and guarding the
    /// trapezoid denominator.
    /// </summary>
    private const double Tolerance = 1e-10;
    /// <summary>
    /// Upper bound on a single direct construction's deadline, whatever timeout is configured.
    /// </summary>
    private static readonly TimeSpan MaximumComponentGrant = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Entry point without a caller-owned deadline: each call gets its own deadline and
    /// CancellationToken.None, so it can end only by success, failure or timeout. A non-positive or
    /// non-finite SolverTimeoutSeconds is rejected before any deadline is made.
    /// </summary>
    public EmPlanningStatus TryBuild(
        LateralPath path,
        PathSpeedLimit speedLimit,
        double initialProgressSpeedMetersPerSecond,
        double initialAccelerationMetersPerSecondSquared,
        double desiredSpeedMetersPerSecond,
        EmPlannerConfiguration configuration,
        out LongitudinalKnotSchedule? schedule,
        out string failureReason)
    {
        // Out parameters must be assigned before the early return below.
        schedule = null;
        failureReason = string.Empty;
        // A single direct owner must never receive the entire unseparated longitudinal
        // budget as one timeslice. Preserve short caller budgets while bounding the
        // component's exact direct construction to 100 ms.
        if (configuration?.Scheduling is null ||
            !IsPositiveFinite(configuration.Scheduling.SolverTimeoutSeconds))
        {
            failureReason = "Full-direction schedule inputs are invalid.";
            return EmPlanningStatus.InvalidInput;
        }

        // A 0.05 s timeout gives a 50 ms grant; a 2 s timeout is capped to 100 ms.
        TimeSpan grant = GetDirectComponentGrant(
            TimeSpan.FromSeconds(configuration.Scheduling.SolverTimeoutSeconds));
        return TryBuild(
            path,
            speedLimit,
            initialProgressSpeedMetersPerSecond,
            initialAccelerationMetersPerSecondSquared,
            desiredSpeedMetersPerSecond,
            configuration,
            new LongitudinalComponentDeadline(grant),
            CancellationToken.None,
            out schedule,
            out failureReason);
    }

    /// <summary>
    /// Clamps a grant into the range zero to 100 ms; zero or negative input yields TimeSpan.Zero
    /// instead of a negative span.
    /// </summary>
    internal static TimeSpan GetDirectComponentGrant(TimeSpan configuredGrant)
    {
        if (configuredGrant <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return configuredGrant < MaximumComponentGrant
            ? configuredGrant
            : MaximumComponentGrant;
    }

    /// <summary>
    /// Same as the main overload but discards the phase statistics.
    /// </summary>
    internal EmPlanningStatus TryBuild(
        LateralPath path,
        PathSpeedLimit speedLimit,
        double initialProgressSpeedMetersPerSecond,
        double initialAccelerationMetersPerSecondSquared,
        double desiredSpeedMetersPerSecond,
        EmPlannerConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out LongitudinalKnotSchedule? schedule,
        out string failureReason)
    {
        return TryBuild(
            path,
            speedLimit,
            initialProgressSpeedMetersPerSecond,
            initialAccelerationMetersPerSecondSquared,
            desiredSpeedMetersPerSecond,
            configuration,
            componentDeadline,
            cancellationToken,
            out _,
            out schedule,
            out failureReason);
    }

    /// <summary>
    /// Returns Success only with a non-null schedule; every other status leaves schedule null and
    /// sets failureReason. Statistics are created before any check, so callers get a statistics
    /// object even on invalid input.
    /// </summary>
    internal EmPlanningStatus TryBuild(
        LateralPath path,
        PathSpeedLimit speedLimit,
        double initialProgressSpeedMetersPerSecond,
        double initialAccelerationMetersPerSecondSquared,
        double desiredSpeedMetersPerSecond,
        EmPlannerConfiguration configuration,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out LongitudinalPreparationStatistics statistics,
        out LongitudinalKnotSchedule? schedule,
        out string failureReason)
    {
        schedule = null;
        failureReason = string.Empty;
        // The deadline is null-checked only later, so its frequency falls back to 0 here.
        statistics = new LongitudinalPreparationStatistics
        {
            TimestampFrequency = componentDeadline?.TimestampFrequency ?? 0
        };
        // Initial speed may be zero but not negative; the initial acceleration may have any finite
        // sign, while desired speed must be strictly positive.
        if (path is null || speedLimit is null || configuration is null ||
            configuration.Scheduling is null ||
            configuration.Longitudinal is null ||
            !path.IsIndependentlyValidated ||
            path.Points.Count < 2 ||
            !IsFinite(initialProgressSpeedMetersPerSecond) ||
            initialProgressSpeedMetersPerSecond < 0.0 ||
            !IsFinite(initialAccelerationMetersPerSecondSquared) ||
            !IsPositiveFinite(desiredSpeedMetersPerSecond))
        {
            failureReason = "Full-direction schedule inputs are invalid.";
            return EmPlanningStatus.InvalidInput;
        }

        // Cancellation is tested before expiry, so a call that is both cancelled and late reports
        // Cancelled.
        if (cancellationToken.IsCancellationRequested)
        {
            failureReason = "Full-direction schedule construction was cancelled.";
            return EmPlanningStatus.Cancelled;
        }

        if (componentDeadline is null || componentDeadline.IsExpired)
        {
            failureReason = "The shared longitudinal component deadline expired before schedule construction.";
            return EmPlanningStatus.SolverTimedOut;
        }

        // The speed envelope must end at the real stop boundary of this very path: its upper path
        // distance must equal the last path point's distance within Tolerance.
        if (!speedLimit.HasStopBoundary ||
            Math.Abs(speedLimit.PathUpperBoundS - path.Points[^1].PathS) > Tolerance)
        {
            failureReason = "A full-direction schedule requires the matching real stop-boundary speed envelope.";
            return EmPlanningStatus.InvalidInput;
        }

        SchedulingConfiguration scheduling = configuration.Scheduling;
        LongitudinalConfiguration limits = configuration.Longitudinal;
        // At least three optimization knots are required, along with positive finite step sizes
        // and motion limits.
        if (!IsPositiveFinite(scheduling.MaximumOptimizationTimeStepSeconds) ||
            !IsPositiveFinite(scheduling.MaximumOptimizationSpatialStepMeters) ||
            scheduling.MaximumOptimizationKnotCount < 3 ||
            !IsPositiveFinite(limits.MaximumAccelerationMetersPerSecondSquared) ||
            !IsPositiveFinite(limits.MaximumDecelerationMetersPerSecondSquared) ||
            !IsPositiveFinite(limits.MaximumJerkMetersPerSecondCubed))
        {
            failureReason = "Full-direction schedule limits are invalid.";
            return EmPlanningStatus.InvalidInput;
        }

        // Start of both the guide-grid phase and the schedule-total phase.
        long pathTimestamp = componentDeadline.Now();
        // The guide and reference aim at the smaller of the requested and direction speeds, e.g.
        // 2.0 requested with a 1.5 direction maximum gives 1.5.
        double desiredTargetSpeed = Math.Min(
            desiredSpeedMetersPerSecond,
            speedLimit.DirectionMaximumSpeedMetersPerSecond);
        EmPlanningStatus guideStatus = LongitudinalSpatialSpeedGuideBuilder.TryBuild(
            speedLimit,
            initialProgressSpeedMetersPerSecond,
            desiredTargetSpeed,
            configuration,
            componentDeadline,
            cancellationToken,
            out LongitudinalSpatialSpeedGuide? spatialSpeedGuide,
            out failureReason);
        // Any non-cancelled guide failure, including invalid input, is logged as a truncated
        // guide-grid phase, and the guide's status is returned unchanged.
        if (guideStatus != EmPlanningStatus.Success)
        {
            RecordGuideFailure(
                statistics, pathTimestamp, componentDeadline.Now(),
                guideStatus == EmPlanningStatus.Cancelled ? "cancelled" : "truncated",
                speedLimit.PathS.Count, componentDeadline, "strict-reference");
            return guideStatus;
        }

        // A successful guide builder result is relied on to supply the guide.
        IReadOnlyList<double> targetSpeeds = spatialSpeedGuide!.LocalTargetSpeedMetersPerSecond;
        // Station indices refer to the speedLimit.PathS grid, on which the guide's target speeds
        // are also indexed.
        EmPlanningStatus stationStatus = TrySelectScheduleStations(
            path,
            speedLimit.PathS,
            targetSpeeds,
            speedLimit.CurvatureRateSpeedLimitsMetersPerSecond,
            speedLimit.DirectionMaximumSpeedMetersPerSecond,
            componentDeadline,
            cancellationToken,
            out IReadOnlyList<int> scheduleStationIndices,
            out failureReason);
        if (stationStatus != EmPlanningStatus.Success)
        {
            RecordGuideFailure(
                statistics, pathTimestamp, componentDeadline.Now(),
                stationStatus == EmPlanningStatus.Cancelled ? "cancelled" : "truncated",
                speedLimit.PathS.Count, componentDeadline, "strict-reference");
            return stationStatus;
        }

        // The hold duration is checked here, before the reference build that receives the same
        // configuration; a failure is logged against the guide-grid phase.
        if (!IsFinite(limits.ZeroSpeedHoldSeconds) || limits.ZeroSpeedHoldSeconds < 0.0)
        {
            RecordGuideFailure(
                statistics, pathTimestamp, componentDeadline.Now(), "truncated",
                speedLimit.PathS.Count, componentDeadline, "strict-reference");
            failureReason = "The full-direction zero-speed hold duration is invalid.";
            return EmPlanningStatus.InvalidInput;
        }

        // Turns station indices into path distances, checking the deadline on each entry.
        double[] scheduleStationS = new double[scheduleStationIndices.Count];
        for (int i = 0; i < scheduleStationIndices.Count; i++)
        {
            if (componentDeadline.IsExpired)
            {
                RecordGuideFailure(
                    statistics, pathTimestamp, componentDeadline.Now(), "truncated",
                    speedLimit.PathS.Count, componentDeadline, "strict-reference");
                failureReason = "The shared longitudinal component deadline expired during schedule station selection.";
                return EmPlanningStatus.SolverTimedOut;
            }

            scheduleStationS[i] = speedLimit.PathS[scheduleStationIndices[i]];
        }

        // Catches a deadline that ran out exactly after the loop, so the reference build never
        // starts with no time left.
        if (componentDeadline.Remaining <= TimeSpan.Zero)
        {
            RecordGuideFailure(
                statistics, pathTimestamp, componentDeadline.Now(), "truncated",
                speedLimit.PathS.Count, componentDeadline, "strict-reference");
            failureReason = "The shared longitudinal component deadline expired before strict-reference construction.";
            return EmPlanningStatus.SolverTimedOut;
        }

        // The guide-grid phase covers guide building, station selection and the station-distance
        // conversion, with the full grid size as its visit count.
        long guideGridTimestamp = componentDeadline.Now();
        statistics.RecordPhase(
            "schedule-guide-grid",
            pathTimestamp,
            guideGridTimestamp,
            "completed",
            "exclusive",
            speedLimit.PathS.Count,
            componentDeadline);

        long strictReferenceStart = guideGridTimestamp;
        // This wall-clock measurement of the reference build alone is passed into the finished
        // schedule, separate from the deadline timestamps used for statistics.
        Stopwatch referenceStopwatch = Stopwatch.StartNew();
        EmPlanningStatus referenceStatus = new DeterministicLongitudinalReferenceBuilder().TryBuild(
            path,
            speedLimit,
            initialProgressSpeedMetersPerSecond,
            initialAccelerationMetersPerSecondSquared,
            desiredTargetSpeed,
            configuration,
            scheduleStationS,
            spatialSpeedGuide,
            scheduleStationIndices,
            componentDeadline,
            cancellationToken,
            out LongitudinalCandidate? reference,
            out int releaseCandidateStationSequenceIndex,
            out failureReason,
            out DeterministicReferenceBuildStatistics referenceStatistics,
            out LongitudinalSparseSpeedAuthority? sparseSpeedAuthority);
        referenceStopwatch.Stop();
        // Outcome is read from the token at failure time, so a reference failure is labelled
        // cancelled only if cancellation is already requested; the skipped-successor hint names
        // finalization as not run.
        if (referenceStatus != EmPlanningStatus.Success)
        {
            string outcome = cancellationToken.IsCancellationRequested
                ? "cancelled"
                : "truncated";
            statistics.RecordPhase(
                "strict-reference",
                strictReferenceStart,
                componentDeadline.Now(),
                outcome,
                "exclusive",
                referenceStatistics.RequiredStationVisitCount,
                componentDeadline);
            statistics.SetSkippedSuccessorHint("schedule-finalization");
            return referenceStatus;
        }

        long strictReferenceEnd = componentDeadline.Now();
        statistics.RecordPhase(
            "strict-reference",
            strictReferenceStart,
            strictReferenceEnd,
            "completed",
            "exclusive",
            referenceStatistics.RequiredStationVisitCount,
            componentDeadline);

        // A reference that finishes after expiry is discarded; the finalization phase is recorded
        // as truncated over the gap since the reference ended.
        if (componentDeadline.IsExpired)
        {
            long finalizationStart = componentDeadline.Now();
            statistics.RecordPhase(
                "schedule-finalization",
                strictReferenceEnd,
                finalizationStart,
                "truncated",
                "exclusive",
                0,
                componentDeadline);
            statistics.SetSkippedSuccessorHint("longitudinal-observation-snapshot");
            failureReason = "The shared longitudinal component deadline expired after strict-reference construction.";
            return EmPlanningStatus.SolverTimedOut;
        }

        long finalizationPhaseStart = componentDeadline.Now();
        // Reference success is relied on to produce both the reference and the sparse authority.
        // The authority's station indices address the guide's PathS grid.
        double[] guidePathS = new double[sparseSpeedAuthority!.StationIndices.Count];
        for (int i = 0; i < guidePathS.Length; i++)
        {
            guidePathS[i] = spatialSpeedGuide.PathS[sparseSpeedAuthority.StationIndices[i]];
        }

        // The authority stations are passed both as the interpolation grid and as the required
        // stations, so each of them is pinned to some knot of the reference's time grid.
        CreateSpatialObjectiveGuide(
            guidePathS,
            sparseSpeedAuthority.ReachableSpeedMetersPerSecond,
            reference!.KnotTimes,
            guidePathS,
            out double[] objectiveGuidePathS,
            out double[] objectiveGuideSpeeds);
        // ArgumentException from verification or schedule creation becomes InvalidInput with the
        // exception message and a truncated finalization phase.
        try
        {
            // Runs before the certificate and the schedule are built, against the objective guide
            // just computed.
            LongitudinalKnotSchedule.VerifyOwnedTerminalHold(
                objectiveGuidePathS,
                reference,
                releaseCandidateStationSequenceIndex);

            // Certificate failure is reported as InvalidInput with the validator's own reason, not
            // as a timeout.
            if (!LongitudinalContinuousProfileValidator.TryCreateStoppingEnvelopeCertificate(
                    reference,
                    speedLimit,
                    configuration.LongitudinalFeasibility
                        .MaximumStoppingLinearizationErrorMetersPerSecond,
                    configuration.LongitudinalFeasibility
                        .EnvelopeDomainToleranceMeters,
                    out LongitudinalStoppingEnvelopeCertificate stoppingCertificate,
                    out string stoppingCertificateReason))
            {
                statistics.RecordPhase(
                    "schedule-finalization",
                    finalizationPhaseStart,
                    componentDeadline.Now(),
                    "truncated",
                    "exclusive",
                    0,
                    componentDeadline);
                statistics.SetSkippedSuccessorHint("longitudinal-observation-snapshot");
                failureReason = stoppingCertificateReason;
                return EmPlanningStatus.InvalidInput;
            }

            schedule = LongitudinalKnotSchedule.CreateValidatedAdaptive(
                objectiveGuidePathS,
                objectiveGuideSpeeds,
                reference,
                releaseCandidateStationSequenceIndex,
                referenceStopwatch.Elapsed,
                stoppingCertificate);
            long finalizationEnd = componentDeadline.Now();
            statistics.RecordPhase(
                "schedule-finalization",
                finalizationPhaseStart,
                finalizationEnd,
                "completed",
                "exclusive",
                schedule.KnotTimes.Count,
                componentDeadline);
            // The total phase spans from the first timestamp to the end of finalization and is
            // marked as a parent of the exclusive phases recorded above.
            statistics.RecordPhase(
                "schedule-total",
                pathTimestamp,
                finalizationEnd,
                "completed",
                "inclusive-parent",
                schedule.KnotTimes.Count,
                componentDeadline);
            return EmPlanningStatus.Success;
        }
        catch (ArgumentException exception)
        {
            statistics.RecordPhase(
                "schedule-finalization",
                finalizationPhaseStart,
                componentDeadline.Now(),
                "truncated",
                "exclusive",
                0,
                componentDeadline);
            statistics.SetSkippedSuccessorHint("longitudinal-observation-snapshot");
            failureReason = exception.Message;
            return EmPlanningStatus.InvalidInput;
        }
    }

    /// <summary>
    /// Logs a failed guide-grid phase and the successor phase that will not run; a null statistics
    /// object makes it a no-op.
    /// </summary>
    private static void RecordGuideFailure(
        LongitudinalPreparationStatistics? statistics,
        long startTimestamp,
        long endTimestamp,
        string outcome,
        int stationVisitCount,
        LongitudinalComponentDeadline componentDeadline,
        string successor)
    {
        if (statistics is null)
        {
            return;
        }

        statistics.RecordPhase(
            "schedule-guide-grid",
            startTimestamp,
            endTimestamp,
            outcome,
            "exclusive",
            stationVisitCount,
            componentDeadline);
        statistics.SetSkippedSuccessorHint(successor);
    }

    /// <summary>
    /// Maps a speed-by-distance guide onto the reference's knot times. Arrival times assume speed
    /// changes linearly in time between stations, so a segment takes 2·d/(v0+v1): 2 m from 1 to 3
    /// m/s takes 1 s. Each knot time is then inverted to a path distance, each required station is
    /// pinned to the latest knot not after its arrival time, and the result is made nondecreasing
    /// and ends at the final station. Guide speeds are read back by distance, with zero at the
    /// final station.
    /// </summary>
    private static void CreateSpatialObjectiveGuide(
        IReadOnlyList<double> stations,
        IReadOnlyList<double> stationSpeeds,
        IReadOnlyList<double> knotTimes,
        IReadOnlyList<double> requiredPathS,
        out double[] guidePathS,
        out double[] guideSpeeds)
    {
        // arrivalTimes[0] stays 0; a segment whose two speeds sum to Tolerance or less adds no
        // time instead of dividing by near zero.
        double[] arrivalTimes = new double[stations.Count];
        for (int i = 1; i < stations.Count; i++)
        {
            double distance = stations[i] - stations[i - 1];
            double denominator = stationSpeeds[i - 1] + stationSpeeds[i];
            double duration = denominator > Tolerance
                ? 2.0 * distance / denominator
                : 0.0;
            arrivalTimes[i] = arrivalTimes[i - 1] + duration;
        }

        guidePathS = new double[knotTimes.Count];
        // Index 0 is skipped, so guidePathS[0] keeps its 0.0 default.
        for (int i = 1; i < knotTimes.Count; i++)
        {
            guidePathS[i] = InterpolateGuidePathS(arrivalTimes, stations, knotTimes[i]);
        }
        // Index of the knot used by the previous required station; later stations start one knot
        // past it so no two required stations share a knot.
        int searchIndex = 0;
        for (int i = 1; i < requiredPathS.Count; i++)
        {
            double requiredS = requiredPathS[i];
            double requiredTime = InterpolateSpatialGuide(stations, arrivalTimes, requiredS);
            // With knot times [0, 0.5, 1, 1.5, 2] and a required time of 1.2, the search starts at
            // 1, moves to 2 because 1 ≤ 1.2, and stops since 1.5 > 1.2.
            int index = searchIndex + 1;
            while (index + 1 < knotTimes.Count &&
                knotTimes[index + 1] <= requiredTime + Tolerance)
            {
                index++;
            }

            // When searchIndex is already the last knot, index starts one past the end and is
            // pulled back to the last knot.
            index = Math.Min(index, knotTimes.Count - 1);

            // Never move a required station behind a sample selected at an
            // earlier station.
            guidePathS[index] = requiredS;
            searchIndex = index;

            // Once the final station is reached, every remaining knot is set to it and later
            // required stations are ignored.
            if (requiredS >= stations[^1] - Tolerance)
            {
                for (int j = index; j < guidePathS.Length; j++)
                {
                    guidePathS[j] = stations[^1];
                }

                break;
            }
        }

        // The last knot always lands on the final station even if no required station reached it.
        guidePathS[^1] = stations[^1];
        // Running maximum so path distance never decreases across knots, even where a pinned
        // station is behind an interpolated neighbour.
        for (int i = 1; i < guidePathS.Length; i++)
        {
            guidePathS[i] = Math.Max(guidePathS[i - 1], guidePathS[i]);
        }

        guideSpeeds = new double[knotTimes.Count];
        for (int i = 0; i < guideSpeeds.Length; i++)
        {
            // Knots at the final station get speed 0 so the guide ends stopped.
            guideSpeeds[i] = guidePathS[i] >= stations[^1] - Tolerance
                ? 0.0
                : InterpolateSpatialGuide(stations, stationSpeeds, guidePathS[i]);
        }
    }

    /// <summary>
    /// Inverts the arrival-time table: time at or below 0 gives the first station, times past the
    /// last arrival give the last station, and zero-duration segments are stepped over. With
    /// arrivals [0, 1, 3] and stations [0, 2, 4], time 2 gives ratio 0.5 in the second segment, so
    /// 3.
    /// </summary>
    private static double InterpolateGuidePathS(
        IReadOnlyList<double> arrivalTimes,
        IReadOnlyList<double> stations,
        double time)
    {
        if (time <= 0.0)
        {
            return stations[0];
        }

        for (int i = 1; i < arrivalTimes.Count; i++)
        {
            if (time <= arrivalTimes[i] && arrivalTimes[i] > arrivalTimes[i - 1])
            {
                double ratio = (time - arrivalTimes[i - 1]) /
                    (arrivalTimes[i] - arrivalTimes[i - 1]);
                return stations[i - 1] + ratio * (stations[i] - stations[i - 1]);
            }
        }

        return stations[^1];
    }

    /// <summary>
    /// Piecewise-linear lookup clamped at both ends. With pathS [0, 2], speeds [1, 3] and query 0.5
    /// the ratio is 0.25, giving 1.5. The first segment whose end is at or past the query is used,
    /// which needs that segment's distances to differ.
    /// </summary>
    private static double InterpolateSpatialGuide(
        IReadOnlyList<double> pathS,
        IReadOnlyList<double> speeds,
        double query)
    {
        if (query <= pathS[0])
        {
            return speeds[0];
        }

        for (int i = 1; i < pathS.Count; i++)
        {
            if (query <= pathS[i])
            {
                double ratio = (query - pathS[i - 1]) / (pathS[i] - pathS[i - 1]);
                return speeds[i - 1] + ratio * (speeds[i] - speeds[i - 1]);
            }
        }

        return speeds[^1];
    }

    /// <summary>
    /// Always keeps the first and last grid index. An interior index is kept when the one-sided
    /// speed slopes differ in sign, or when a geometry point lies on it and its curvature-rate
    /// limit is below the direction maximum and either borders an unlimited neighbour or is a local
    /// minimum. For s [0, 1, 2] and speeds [1, 2, 2] the slopes are +1 then 0, so index 1 is kept.
    /// </summary>
    internal static EmPlanningStatus TrySelectScheduleStations(
        LateralPath path,
        IReadOnlyList<double> pathS,
        IReadOnlyList<double> speeds,
        IReadOnlyList<double> curvatureRateSpeeds,
        double directionMaximumSpeed,
        LongitudinalComponentDeadline componentDeadline,
        CancellationToken cancellationToken,
        out IReadOnlyList<int> stations,
        out string failureReason)
    {
        stations = null!;
        failureReason = string.Empty;
        // Speed lists must match the grid length, and the grid needs at least two points, so the
        // interior loop can always read i−1 and i+1.
        if (path is null || pathS is null || speeds is null || curvatureRateSpeeds is null ||
            componentDeadline is null || pathS.Count < 2 ||
            speeds.Count != pathS.Count || curvatureRateSpeeds.Count != pathS.Count ||
            !IsPositiveFinite(directionMaximumSpeed))
        {
            failureReason = "Schedule-station selection inputs are invalid.";
            return EmPlanningStatus.InvalidInput;
        }
        if (cancellationToken.IsCancellationRequested)
        {
            failureReason = "Full-direction schedule construction was cancelled during schedule station selection.";
            return EmPlanningStatus.Cancelled;
        }

        if (componentDeadline.IsExpired)
        {
            failureReason = "The shared longitudinal component deadline expired during schedule station selection.";
            return EmPlanningStatus.SolverTimedOut;
        }

        List<int> scheduleStationIndices = [0];
        // Geometry cursor advanced only forward, pairing the two increasing distance lists in one
        // pass; cancellation and the deadline are checked on every step of both loops.
        int geometryIndex = 1;
        for (int i = 1; i < pathS.Count - 1; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                failureReason = "Full-direction schedule construction was cancelled during schedule station selection.";
                return EmPlanningStatus.Cancelled;
            }

            if (componentDeadline.IsExpired)
            {
                failureReason = "The shared longitudinal component deadline expired during schedule station selection.";
                return EmPlanningStatus.SolverTimedOut;
            }

            // Stops at the first geometry point not before pathS[i] within Tolerance; the last
            // path point is never reached by this cursor.
            while (geometryIndex < path.Points.Count - 1 &&
                path.Points[geometryIndex].PathS < pathS[i] - Tolerance)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    failureReason = "Full-direction schedule construction was cancelled during schedule station selection.";
                    return EmPlanningStatus.Cancelled;
                }

                if (componentDeadline.IsExpired)
                {
                    failureReason = "The shared longitudinal component deadline expired during schedule station selection.";
                    return EmPlanningStatus.SolverTimedOut;
                }

                geometryIndex++;
            }

            double previousDerivative = (speeds[i] - speeds[i - 1]) /
                (pathS[i] - pathS[i - 1]);
            double nextDerivative = (speeds[i + 1] - speeds[i]) /
                (pathS[i + 1] - pathS[i]);
            // Slopes within ±Tolerance count as flat, so a change from rising to flat, or flat to
            // falling, also marks a station.
            int previousSign = previousDerivative > Tolerance ? 1 : previousDerivative < -Tolerance ? -1 : 0;
            int nextSign = nextDerivative > Tolerance ? 1 : nextDerivative < -Tolerance ? -1 : 0;
            bool hasOppositeOrTransitionEvidence = previousSign != nextSign;

            // The last path point is excluded, so a curvature station can only sit on an interior
            // geometry point.
            bool hasMatchingGeometry =
                geometryIndex < path.Points.Count - 1 &&
                Math.Abs(path.Points[geometryIndex].PathS - pathS[i]) <= Tolerance;
            double curvatureRateSpeed = curvatureRateSpeeds[i];
            // A limit counts as active only when it is below the direction maximum by more than
            // Tolerance.
            bool activeCurvatureRateSpeed =
                curvatureRateSpeed < directionMaximumSpeed - Tolerance;
            // These two flags mark the index where a limited region begins or ends next to an
            // unlimited neighbour.
            bool previousNotLimited =
                activeCurvatureRateSpeed &&
                curvatureRateSpeeds[i - 1] >= directionMaximumSpeed - Tolerance;
            bool nextNotLimited =
                activeCurvatureRateSpeed &&
                curvatureRateSpeeds[i + 1] >= directionMaximumSpeed - Tolerance;
            // Not above either neighbour and strictly below at least one: [1.0, 0.8, 0.8] makes
            // the middle a minimum, while the middle of a flat [0.8, 0.8, 0.8] is not.
            bool isLimitedMinimum =
                activeCurvatureRateSpeed &&
                curvatureRateSpeed <= curvatureRateSpeeds[i - 1] + Tolerance &&
                curvatureRateSpeed <= curvatureRateSpeeds[i + 1] + Tolerance &&
                (curvatureRateSpeed < curvatureRateSpeeds[i - 1] - Tolerance ||
                curvatureRateSpeed < curvatureRateSpeeds[i + 1] - Tolerance);
            bool isCurvatureStation = hasMatchingGeometry &&
                (previousNotLimited || nextNotLimited || isLimitedMinimum);

            if (hasOppositeOrTransitionEvidence || isCurvatureStation)
            {
                scheduleStationIndices.Add(i);
            }
        }

        // With a two-point grid the loop does not run and the result is [0, 1].
        scheduleStationIndices.Add(pathS.Count - 1);
        stations = scheduleStationIndices;
        return EmPlanningStatus.Success;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Positive means finite and strictly above zero; NaN, infinities and 0.0 all fail.
    /// </summary>
    private static bool IsPositiveFinite(double value)
    {
        return IsFinite(value) && value > 0.0;
    }
}

/// <summary>
/// Builds the minimum-duration bounded-jerk transition from a positive speed with negative
/// acceleration to endSpeed at zero acceleration, pads it with constant-speed travel to cover
/// firstDistance + secondDistance, and splits the phases where travelled distance reaches
/// firstDistance. It returns the phases before and after the split and the speed and acceleration
/// at the crossing point; on any failure the outputs stay null or zero.
/// </summary>
internal static class InitialDecelerationTransition
{
    internal static bool TryCreate(
        double firstDistance,
        double secondDistance,
        double initialSpeed,
        double initialAcceleration,
        double endSpeed,
        LongitudinalConfiguration limits,
        out IReadOnlyList<BoundedJerkMotionPhase> first,
        out IReadOnlyList<BoundedJerkMotionPhase> second,
        out double crossingSpeed,
        out double crossingAcceleration,
        out string failureReason)
    {
        first = null!;
        second = null!;
        crossingSpeed = 0.0;
        crossingAcceleration = 0.0;
        // Default reason for the early rejections; successful paths clear it.
        failureReason = "The initial deceleration cannot be carried through the first internal anchor.";
        // The initial acceleration must be strictly negative yet no harsher than the maximum
        // deceleration; both distances and both speeds must be strictly positive.
        if (limits is null || !Positive(firstDistance) || !Positive(secondDistance) ||
            !Positive(initialSpeed) || !Positive(endSpeed) ||
            !Finite(initialAcceleration) || initialAcceleration >= 0.0 ||
            !Positive(limits.MaximumAccelerationMetersPerSecondSquared) ||
            !Positive(limits.MaximumDecelerationMetersPerSecondSquared) ||
            !Positive(limits.MaximumJerkMetersPerSecondCubed) ||
            initialAcceleration < -limits.MaximumDecelerationMetersPerSecondSquared)
        {
            return false;
        }

        if (!BoundedJerkSpeedTransitionMath.TryCreateMinimumDuration(
            initialSpeed,
            initialAcceleration,
            endSpeed,
            limits.MaximumAccelerationMetersPerSecondSquared,
            limits.MaximumDecelerationMetersPerSecondSquared,
            limits.MaximumJerkMetersPerSecondCubed,
            out IReadOnlyList<BoundedJerkMotionPhase> transition,
            out string releaseReason))
        {
            failureReason += " Release: " + releaseReason;
            return false;
        }

        double distance = 0.0;
        double speed = initialSpeed;
        double acceleration = initialAcceleration;
        // First pass integrates the whole transition only to check it; phase lists are built in
        // the second pass.
        foreach (BoundedJerkMotionPhase phase in transition)
        {
            // Within a phase, speed is v + a·t + j·t²/2 with its turning point at t = −a/j. For v
            // = 0.1, a = −1, j = 2 the turning point is 0.5 s where speed is −0.15, so the
            // transition is rejected.
            double vertex = phase.JerkMetersPerSecondCubed == 0.0
                ? -1.0
                : -acceleration / phase.JerkMetersPerSecondCubed;
            if (vertex > 0.0 && vertex < phase.DurationSeconds &&
                speed + acceleration * vertex +
                0.5 * phase.JerkMetersPerSecondCubed * vertex * vertex <= 0.0)
            {
                // A transition whose speed reaches zero inside a phase is rejected.
                return false;
            }

            BoundedJerkSpeedTransitionMath.Integrate(
                phase,
                ref distance,
                ref speed,
                ref acceleration);
            // Speed must stay strictly positive after each phase and acceleration within the
            // limits plus 1e-12 of rounding slack.
            if (!Finite(distance) || !Positive(speed) ||
                !Finite(acceleration) ||
                acceleration < -limits.MaximumDecelerationMetersPerSecondSquared - 1e-12 ||
                acceleration > limits.MaximumAccelerationMetersPerSecondSquared + 1e-12)
            {
                return false;
            }
        }

        // The transition must land on endSpeed with zero acceleration within 1e-9 and must not
        // overshoot the combined distance of both segments.
        double requiredDistance = firstDistance + secondDistance;
        if (!Finite(requiredDistance) ||
            Math.Abs(speed - endSpeed) > 1e-9 ||
            Math.Abs(acceleration) > 1e-9 ||
            distance > requiredDistance)
        {
            failureReason = "The carried initial deceleration cannot be released before the following anchor.";
            return false;
        }

        // Remaining distance is covered at constant endSpeed: 5 m required after 3.2 m of
        // transition at 0.6 m/s gives a 3 s tail.
        double tail = (requiredDistance - distance) / endSpeed;
        if (!Finite(tail) || tail < 0.0)
        {
            return false;
        }

        List<BoundedJerkMotionPhase> timedPhases = new(transition);
        if (tail > 0.0)
        {
            timedPhases.Add(new BoundedJerkMotionPhase(0.0, tail));
        }

        List<BoundedJerkMotionPhase> segmentFirst = new();
        List<BoundedJerkMotionPhase> segmentSecond = new();
        distance = 0.0;
        speed = initialSpeed;
        acceleration = initialAcceleration;
        bool split = false;
        // Phases ending before firstDistance go whole into the first segment, the phase that
        // reaches it is split, and all later phases go whole into the second.
        foreach (BoundedJerkMotionPhase phase in timedPhases)
        {
            double phaseEndDistance = distance;
            double phaseEndSpeed = speed;
            double phaseEndAcceleration = acceleration;
            BoundedJerkSpeedTransitionMath.Integrate(
                phase,
                ref phaseEndDistance,
                ref phaseEndSpeed,
                ref phaseEndAcceleration);
            if (split)
            {
                segmentSecond.Add(phase);
                continue;
            }

            // The comparison is strict, so a phase ending exactly at firstDistance is split with
            // almost its full duration consumed.
            if (phaseEndDistance < firstDistance)
            {
                segmentFirst.Add(phase);
                distance = phaseEndDistance;
                speed = phaseEndSpeed;
                acceleration = phaseEndAcceleration;
                continue;
            }

            double lower = 0.0;
            double upper = phase.DurationSeconds;
            double jerk = phase.JerkMetersPerSecondCubed;
            // Bisection on the cubic distance of this phase; distance rises monotonically because
            // speed stayed positive, and 64 halvings shrink the bracket far below any phase
            // duration.
            for (int iteration = 0; iteration < 64; iteration++)
            {
                double midpoint = 0.5 * (lower + upper);
                double midpointDistance = distance + speed * midpoint +
                    0.5 * acceleration * midpoint * midpoint +
                    jerk * midpoint * midpoint * midpoint / 6.0;
                if (midpointDistance < firstDistance)
                {
                    lower = midpoint;
                }
                else
                {
                    upper = midpoint;
                }
            }

            double consumed = 0.5 * (lower + upper);
            // A piece is added only when it has positive duration, so a split at a phase boundary
            // leaves no zero-length phase.
            if (consumed > 0.0)
            {
                segmentFirst.Add(new BoundedJerkMotionPhase(jerk, consumed));
            }

            if (consumed < phase.DurationSeconds)
            {
                segmentSecond.Add(new BoundedJerkMotionPhase(
                    jerk,
                    phase.DurationSeconds - consumed));
            }

            // Crossing state comes from the closed-form speed and acceleration at the consumed
            // time, not from re-integration.
            crossingSpeed = speed + acceleration * consumed +
                0.5 * jerk * consumed * consumed;
            crossingAcceleration = acceleration + jerk * consumed;
            split = true;
        }

        // Fails when firstDistance was never reached or either side ended up empty, resetting the
        // crossing outputs to zero.
        if (!split || segmentFirst.Count == 0 || segmentSecond.Count == 0)
        {
            crossingSpeed = 0.0;
            crossingAcceleration = 0.0;
            return false;
        }

        first = segmentFirst;
        second = segmentSecond;
        failureReason = string.Empty;
        return true;
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static bool Positive(double value)
    {
        return Finite(value) && value > 0.0;
    }
}
