/*
 * Runs the two planning stages in order under one cycle deadline: a coarse path search, then
 * smoothing of that path, each inside a named trace phase. The public Bootstrap overloads all lead
 * to the five-argument one, and a PlanningDeadline is created from the job's search timeout when
 * the caller gives none. The deadline is checked before and after each stage, and both services
 * receive a token that fires on either deadline expiry or caller cancellation. Every non-throwing
 * exit returns a PlanningBootstrapResult that carries the trace and whatever coarse and smoothing
 * results exist at that point.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;
using ParkingRobot.Planning.PathSmoothing.Facade;

namespace ParkingRobot.Planning.Preparation;

public sealed class PlanningBootstrapper
{
    private readonly CoarsePathPlanningService coarseService;
    private readonly PathSmoothingService smoothingService;

    /// <summary>
    /// Builds its own coarse-planning and smoothing services; the second constructor accepts them
    /// from the caller and rejects null for either one.
    /// </summary>
    public PlanningBootstrapper()
        : this(new CoarsePathPlanningService(), new PathSmoothingService())
    {
    }

    public PlanningBootstrapper(
        CoarsePathPlanningService coarseService,
        PathSmoothingService smoothingService)
    {
        this.coarseService = coarseService
            ?? throw new ArgumentNullException(nameof(coarseService));
        this.smoothingService = smoothingService
            ?? throw new ArgumentNullException(nameof(smoothingService));
    }

    /// <summary>
    /// Plans with zero extra clearance reserve; the deadline is created from the job, as in the
    /// next overload.
    /// </summary>
    public PlanningBootstrapResult Bootstrap(
        CoarsePathPlanningJob job,
        CancellationToken cancellationToken = default)
    {
        return Bootstrap(job, 0.0, cancellationToken);
    }

    /// <summary>
    /// Validates the job before reading its configuration, because the deadline length comes from
    /// Configuration.SearchTimeout, or five seconds when the configuration is null.
    /// </summary>
    public PlanningBootstrapResult Bootstrap(
        CoarsePathPlanningJob job,
        double additionalClearanceReserveMeters,
        CancellationToken cancellationToken = default)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));
        // Declared with using, so the deadline created here is disposed when this call returns or
        // throws, unlike a deadline passed in by the caller.
        using var deadline = new PlanningDeadline(
            job.Configuration == null
                ? TimeSpan.FromSeconds(5.0)
                : job.Configuration.SearchTimeout,
            cancellationToken);
        return Bootstrap(job, deadline, additionalClearanceReserveMeters, cancellationToken);
    }

    /// <summary>
    /// Takes a deadline from the caller and does not dispose it here, so the caller keeps ownership
    /// of it.
    /// </summary>
    public PlanningBootstrapResult Bootstrap(
        CoarsePathPlanningJob job,
        PlanningDeadline deadline,
        CancellationToken cancellationToken = default)
    {
        return Bootstrap(job, deadline, 0.0, cancellationToken);
    }

    public PlanningBootstrapResult Bootstrap(
        CoarsePathPlanningJob job,
        PlanningDeadline deadline,
        double additionalClearanceReserveMeters,
        CancellationToken cancellationToken = default)
    {
        return Bootstrap(
            job,
            deadline,
            additionalClearanceReserveMeters,
            cancellationToken,
            null);
    }

    /// <summary>
    /// Main pipeline: coarse planning, then smoothing, then segmentation of the smoothed path into
    /// a success result. The observer may be null, and its completion callbacks are isolated so
    /// that an exception inside one cannot abort planning.
    /// </summary>
    public PlanningBootstrapResult Bootstrap(
        CoarsePathPlanningJob job,
        PlanningDeadline deadline,
        double additionalClearanceReserveMeters,
        CancellationToken cancellationToken,
        IPlanningPreparationObserver? observer)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));
        if (deadline == null) throw new ArgumentNullException(nameof(deadline));
        // Built before any phase starts, so a NaN, infinite or negative reserve throws without
        // opening a trace phase or spending search time.
        PathSmoothingConfiguration smoothingConfiguration =
            CreateSmoothingConfiguration(additionalClearanceReserveMeters);

        // Both services get this combined token, so either cycle-deadline expiry or caller
        // cancellation stops them; the source is disposed on every return path.
        using (var ownerCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            deadline.Token,
            cancellationToken))
        {
            CoarsePathPlanningJobResult coarse;
            PathSmoothingResult smoothing;
            using (EmPlanningTrace.EmPlanningPhaseScope coarsePath =
                deadline.PlanningTrace.StartPhase("coarse-path"))
            {
                // If a deadline was already used up by earlier work, this fails with phase=coarse
                // and no results, before the coarse service is called.
                if (DeadlineExpired(deadline))
                {
                    coarsePath.SetOutcome("CycleDeadlineExpired");
                    return DeadlineFailure(
                        job,
                        null,
                        null,
                        deadline,
                        "coarse");
                }

                // The planner runs on a copy whose search timeout has passed through
                // deadline.Clamp; the caller's job and configuration are left unmodified.
                CoarsePathPlanningJob deadlineJob = CopyJobWithDeadline(
                    job,
                    deadline);
                // True when clamping shortened the configured search timeout. A null configuration
                // short-circuits before the null-forgiving access, and in that case the copy's
                // configuration is null too.
                bool optimisticSearchRequested =
                    job.Configuration != null
                    && deadlineJob.Configuration!.SearchTimeout
                        < job.Configuration.SearchTimeout;
                // OnMapBuilt is wrapped as a callback only when an observer exists; otherwise the
                // coarse service receives null.
                coarse = coarseService.Plan(
                    deadlineJob,
                    ownerCancellation.Token,
                    observer == null ? null : new Action<PlanningMapBuildResult>(observer.OnMapBuilt));
                // Observer exceptions are swallowed so that reporting cannot change the planning
                // outcome.
                try
                {
                    observer?.OnCoarseCompleted(coarse);
                }
                catch (Exception)
                {
                }
                // A SearchTimeout counts as a cycle-deadline failure only when the clamp shortened
                // the budget. Example: a 2 s configured timeout clamped to 0.4 s that then times
                // out gives the deadline reason. With the full configured timeout, the same status
                // is an ordinary coarse failure, reported below.
                if (DeadlineExpired(deadline)
                    || (optimisticSearchRequested
                        && coarse.PlanningResult.Status
                            == PlanningStatus.SearchTimeout))
                {
                    coarsePath.SetOutcome("CycleDeadlineExpired");
                    return DeadlineFailure(
                        job,
                        coarse,
                        null,
                        deadline,
                        "coarse");
                }
                // The phase outcome is recorded as the status name before the code decides whether
                // smoothing runs.
                coarsePath.SetOutcome(coarse.PlanningResult.Status.ToString());
                // Any status other than Success stops the pipeline with a reason such as "Coarse
                // planning status: SearchTimeout" and no smoothing result.
                if (coarse.PlanningResult.Status != PlanningStatus.Success)
                {
                    return PlanningBootstrapResult.FromFailure(
                        job,
                        coarse,
                        null,
                        "Coarse planning status: "
                        + coarse.PlanningResult.Status,
                        deadline.PlanningTrace);
                }
            }

            using (EmPlanningTrace.EmPlanningPhaseScope pathSmoothing =
                deadline.PlanningTrace.StartPhase("path-smoothing"))
            {
                // Checked again because coarse planning may have used the rest of the cycle; the
                // failure keeps the coarse result.
                if (DeadlineExpired(deadline))
                {
                    pathSmoothing.SetOutcome("CycleDeadlineExpired");
                    return DeadlineFailure(
                        job,
                        coarse,
                        null,
                        deadline,
                        "smoothing");
                }

                // Smoothing works on a copy of the path in which infinite body clearances are
                // replaced by the map diagonal; the segments and map are reused, and the vehicle
                // comes from the caller's job.
                var smoothingRequest = new PathSmoothingRequest(
                    CopyFiniteClearance(
                        coarse.PlanningResult.Path,
                        coarse.MapResult.Map),
                    coarse.PlanningResult.Segments,
                    coarse.MapResult.Map,
                    job.Vehicle,
                    smoothingConfiguration);
                smoothing = smoothingService.Smooth(
                    smoothingRequest,
                    ownerCancellation.Token);
                // Same isolation as for the coarse callback: exceptions from the observer are
                // ignored.
                try
                {
                    observer?.OnSmoothingCompleted(smoothing);
                }
                catch (Exception)
                {
                }
                // A smoothing result that arrives after the deadline is treated as a deadline
                // failure, but both results are attached for diagnostics.
                if (DeadlineExpired(deadline))
                {
                    pathSmoothing.SetOutcome("CycleDeadlineExpired");
                    return DeadlineFailure(
                        job,
                        coarse,
                        smoothing,
                        deadline,
                        "smoothing");
                }
                pathSmoothing.SetOutcome(smoothing.Status.ToString());
                // Any status outside the four published ones fails, using the smoother's own
                // termination reason as the message.
                if (!IsPublishedSmoothingStatus(smoothing.Status))
                {
                    return PlanningBootstrapResult.FromFailure(
                        job,
                        coarse,
                        smoothing,
                        smoothing.Diagnostics.TerminationReason,
                        deadline.PlanningTrace);
                }
            }

            // Reached only when both stages pass; the reference path segments are derived from the
            // smoothing result.
            return PlanningBootstrapResult.Success(
                job,
                coarse,
                smoothing,
                ReferencePathSegmenter.Create(smoothing),
                deadline.PlanningTrace);
        }
    }

    /// <summary>
    /// Sets only MinimumClearanceReserveMeters, so all other smoothing settings keep their
    /// defaults. Zero is accepted, while NaN, infinity and negative values throw.
    /// </summary>
    internal static PathSmoothingConfiguration CreateSmoothingConfiguration(
        double additionalClearanceReserveMeters)
    {
        if (double.IsNaN(additionalClearanceReserveMeters)
            || double.IsInfinity(additionalClearanceReserveMeters)
            || additionalClearanceReserveMeters < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(additionalClearanceReserveMeters));
        }
        return new PathSmoothingConfiguration
        {
            MinimumClearanceReserveMeters = additionalClearanceReserveMeters
        };
    }

    /// <summary>
    /// Reports expiry only when the caller has not cancelled, so a caller cancellation is not
    /// labelled as a deadline failure and goes on to the status checks instead.
    /// </summary>
    private static bool DeadlineExpired(PlanningDeadline deadline)
    {
        return deadline.IsExpired && !deadline.CallerCancellationRequested;
    }

    private static PlanningBootstrapResult DeadlineFailure(
        CoarsePathPlanningJob job,
        CoarsePathPlanningJobResult? coarse,
        PathSmoothingResult? smooth,
        PlanningDeadline deadline,
        string phase)
    {
        // The reason is a semicolon-separated key=value string formatted with the invariant
        // culture. Example: phase "smoothing" with 12.5 ms remaining gives
        // cycleDeadlineExpired=true;phase=smoothing;remainingMs=12.500.
        string reason = $"cycleDeadlineExpired=true;phase={phase};remainingMs={deadline.Remaining.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture)}";
        return PlanningBootstrapResult.FromFailure(
            job,
            coarse,
            smooth,
            reason,
            deadline.PlanningTrace);
    }

    /// <summary>
    /// Copies the job field by field and swaps in a new Configuration; every other planning input
    /// is taken from the source job.
    /// </summary>
    private static CoarsePathPlanningJob CopyJobWithDeadline(
        CoarsePathPlanningJob source,
        PlanningDeadline deadline)
    {
        return new CoarsePathPlanningJob
        {
            MapRequest = source.MapRequest,
            Start = source.Start,
            Goal = source.Goal,
            Vehicle = source.Vehicle,
            Configuration = CopyConfigurationWithDeadline(
                source.Configuration,
                deadline),
            StartVehicleCurvature = source.StartVehicleCurvature,
            StartDirection = source.StartDirection,
            GoalDirection = source.GoalDirection,
            DebugOptions = source.DebugOptions
        };
    }

    /// <summary>
    /// Returns null for a null source. Otherwise it copies every listed setting and replaces
    /// SearchTimeout with deadline.Clamp of the configured value.
    /// </summary>
    private static HybridAStarConfiguration? CopyConfigurationWithDeadline(
        HybridAStarConfiguration? source,
        PlanningDeadline deadline)
    {
        if (source == null) return null;
        return new HybridAStarConfiguration
        {
            PrimitiveLengthMeters = source.PrimitiveLengthMeters,
            IntegrationStepMeters = source.IntegrationStepMeters,
            MaximumCollisionCheckStepMeters = source.MaximumCollisionCheckStepMeters,
            HeadingResolutionRadians = source.HeadingResolutionRadians,
            CurvatureLevelCount = source.CurvatureLevelCount,
            GoalPositionToleranceMeters = source.GoalPositionToleranceMeters,
            GoalHeadingToleranceRadians = source.GoalHeadingToleranceRadians,
            MaximumExpandedNodes = source.MaximumExpandedNodes,
            SearchTimeout = deadline.Clamp(source.SearchTimeout),
            HeuristicWeight = source.HeuristicWeight,
            ReverseCostMultiplier = source.ReverseCostMultiplier,
            GearSwitchPenaltyMeters = source.GearSwitchPenaltyMeters,
            CurvatureMagnitudeWeight = source.CurvatureMagnitudeWeight,
            CurvatureChangePenaltyMetersPerLevel =
                source.CurvatureChangePenaltyMetersPerLevel,
            ClearanceCostWeight = source.ClearanceCostWeight,
            ClearanceCostDistanceMeters = source.ClearanceCostDistanceMeters,
            AllowReverse = source.AllowReverse,
            AllowDirectionChanges = source.AllowDirectionChanges,
            EnablePerformanceDiagnostics = source.EnablePerformanceDiagnostics
        };
    }

    private static IReadOnlyList<CoarsePathPoint> CopyFiniteClearance(
        IReadOnlyList<CoarsePathPoint>? path,
        PlanningGridMap map)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (map == null) throw new ArgumentNullException(nameof(map));
        // Bound node-only clearances with the finite map diagonal.
        double xAxis = (map.Bounds.XMax - map.Bounds.XMin) / 1000.0;
        double yAxis = (map.Bounds.YMax - map.Bounds.YMin) / 1000.0;
        // Example: bounds spanning 40000 by 30000 scale to 40 and 30, which gives a diagonal of
        // 50.
        var dimensionSpan = Math.Sqrt(xAxis * xAxis + yAxis * yAxis);
        var result = new List<CoarsePathPoint>(path.Count);
        for (var i = 0; i < path.Count; i++)
        {
            var point = path[i] ?? throw new ArgumentException(
                "The coarse path cannot contain null points.", nameof(path));
            // Only positive infinity is replaced; finite values, including negative ones, and NaN
            // pass through unchanged.
            var clearance = double.IsPositiveInfinity(point.BodyClearance)
                ? dimensionSpan
                : point.BodyClearance;
            result.Add(new CoarsePathPoint(
                point.X,
                point.Y,
                point.Heading,
                point.UnwrappedHeading,
                point.ArcLength,
                point.Direction,
                point.VehicleCurvature,
                clearance,
                point.IsGearSwitchPoint,
                point.Source));
        }
        // Wrapped read-only, and the backing list is not reachable from outside this method.
        return new ReadOnlyCollection<CoarsePathPoint>(result);
    }

    /// <summary>
    /// Complete, PartialImprovement, NotNeeded and Unchanged all count as a usable smoothed path;
    /// every other status is a failure.
    /// </summary>
    private static bool IsPublishedSmoothingStatus(
        PathSmoothingStatus status)
    {
        return status == PathSmoothingStatus.Complete
            || status == PathSmoothingStatus.PartialImprovement
            || status == PathSmoothingStatus.NotNeeded
            || status == PathSmoothingStatus.Unchanged;
    }
}
