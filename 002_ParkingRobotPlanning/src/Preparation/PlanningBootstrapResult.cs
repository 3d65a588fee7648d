/*
 * Immutable outcome of the planning bootstrap, built only through Success or FromFailure. Success
 * rejects any null stage result. FromFailure keeps whichever stages were passed in and always
 * leaves Segments empty. The trace passed in is kept privately and handed to every deadline that
 * CreateDeadline makes, so the planning that follows records into the same trace.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;

namespace ParkingRobot.Planning.Preparation;

/// <summary>
/// Outcome of PlanningBootstrapper.Bootstrap: on success the coarse and smoothed paths with the
/// smoothed path's direction segments; on failure the reason and whatever stages had finished.
/// </summary>
public sealed class PlanningBootstrapResult
{
    /// <summary>
    /// This field is not exposed as a property; callers reach it only through CreateDeadline.
    /// </summary>
    private readonly EmPlanningTrace planningTrace;

    private PlanningBootstrapResult(
        bool succeeded,
        string failureReason,
        CoarsePathPlanningJob job,
        CoarsePathPlanningJobResult? coarseResult,
        PathSmoothingResult? smoothedPath,
        IReadOnlyList<DirectionSegmentView> segments,
        EmPlanningTrace planningTrace)
    {
        Succeeded = succeeded;
        FailureReason = failureReason ?? string.Empty;
        Job = job;
        CoarseResult = coarseResult;
        SmoothedPath = smoothedPath;
        Segments = segments ?? Array.Empty<DirectionSegmentView>();
        // A null trace becomes a fresh empty trace, so CreateDeadline never passes null.
        this.planningTrace = planningTrace ?? new EmPlanningTrace();
    }

    public bool Succeeded { get; }

    public string FailureReason { get; }

    public CoarsePathPlanningJob Job { get; }

    public CoarsePathPlanningJobResult? CoarseResult { get; }

    public PathSmoothingResult? SmoothedPath { get; }

    public IReadOnlyList<DirectionSegmentView> Segments { get; }

    /// <summary>The planning map of the coarse stage; null when no map was built.</summary>
    public PlanningGridMap? Map => CoarseResult?.MapResult?.Map;

    /// <summary>
    /// Null when Job is null, which only FromFailure allows, since it does not check job.
    /// </summary>
    public VehicleParameters? Vehicle => Job?.Vehicle;

    /// <summary>A new deadline for the planning that follows, sharing this bootstrap's trace.</summary>
    public PlanningDeadline CreateDeadline(TimeSpan budget, CancellationToken callerToken)
    {
        // Each call builds a new deadline, and all of them share the one trace.
        return new PlanningDeadline(budget, callerToken, planningTrace);
    }

    internal static PlanningBootstrapResult Success(
        CoarsePathPlanningJob job,
        CoarsePathPlanningJobResult coarseResult,
        PathSmoothingResult smoothedPath,
        IReadOnlyList<DirectionSegmentView> segments,
        EmPlanningTrace planningTrace)
    {
        // Success never yields a null Job, CoarseResult, SmoothedPath or Segments. An empty
        // segment list is still accepted.
        return new PlanningBootstrapResult(
            true,
            string.Empty,
            job ?? throw new ArgumentNullException(nameof(job)),
            coarseResult ?? throw new ArgumentNullException(nameof(coarseResult)),
            smoothedPath ?? throw new ArgumentNullException(nameof(smoothedPath)),
            segments ?? throw new ArgumentNullException(nameof(segments)),
            planningTrace);
    }

    internal static PlanningBootstrapResult FromFailure(
        CoarsePathPlanningJob job,
        CoarsePathPlanningJobResult? coarseResult,
        PathSmoothingResult? smoothedPath,
        string reason,
        EmPlanningTrace planningTrace)
    {
        // Segments are passed as null, so the constructor turns them into the empty array.
        return new PlanningBootstrapResult(false, reason, job, coarseResult, smoothedPath, null, planningTrace);
    }
}
