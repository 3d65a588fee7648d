/*
 * Bundles everything one EM planning cycle needs (reference geometry, vehicle data, configuration,
 * prior trajectory, identifiers and deadline handles) into an immutable request. It also routes
 * deadline checks and the publication gate through a publication-authorization object. There are
 * two input modes. The public constructor takes a smoothed reference path plus a grid map. The
 * ForTrustedPath factories leave ReferencePath and Map null and carry the path in TrustedPath
 * instead. Every deadline or publication query converts an exception from the authorization into
 * an expired or zero-budget answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.PathSmoothing;

namespace ParkingRobot.Planning.EMPlanner;

public sealed class EmPlanningRequest
{
    public static EmPlanningRequest ForTrustedPath(
        TrustedReferencePath referencePath,
        VehicleParameters vehicle,
        VehicleMotionState vehicleState,
        EmPlannerConfiguration configuration,
        EmTrajectory? previousTrajectory,
        DateTimeOffset requestedAtUtc,
        DateTimeOffset effectiveAtUtc,
        string outputTrajectoryId,
        string referencePathId,
        string? previousTrajectoryId,
        EmPlanningScope planningScope,
        TimeSpan? cycleDeadlineRemaining = null,
        CancellationToken callerCancellationToken = default,
        CancellationToken cycleDeadlineToken = default)
    {
        ArgumentNullException.ThrowIfNull(referencePath);
        // A previous trajectory is accepted here only if it also came from path-only planning. A
        // MapSnapshotId marks one built against a grid map, and a differing CoordinateFrameId
        // marks another frame. Two null frame IDs count as equal.
        if (previousTrajectory is not null &&
            (previousTrajectory.Metadata.MapSnapshotId.HasValue ||
             previousTrajectory.Metadata.CoordinateFrameId != referencePath.CoordinateFrameId))
        {
            throw new ArgumentException("The previous trajectory belongs to a different input mode or coordinate frame.", nameof(previousTrajectory));
        }
        // ReferencePath and Map are filled with null! and the segment index is fixed at 0, so code
        // reading ReferencePath or Map has to check TrustedPath first. The motion model is always
        // NonholonomicForwardReverse in this mode. TrustedPath is set through its private setter
        // in the object initializer, after the constructor has run.
        return new EmPlanningRequest(
            referencePath: null!,
            map: null!,
            vehicle,
            vehicleState,
            configuration,
            segmentIndex: 0,
            previousTrajectory,
            requestedAtUtc,
            effectiveAtUtc,
            outputTrajectoryId,
            referencePathId,
            previousTrajectoryId,
            EmMotionModel.NonholonomicForwardReverse,
            planningScope,
            cycleDeadlineRemaining,
            callerCancellationToken,
            cycleDeadlineToken)
        {
            TrustedPath = referencePath
        };
    }

    /// <summary>
    /// Non-null only for requests built by ForTrustedPath, since the constructors never set it.
    /// </summary>
    public TrustedReferencePath? TrustedPath { get; private set; }
    /// <summary>
    /// Optional callback that maps a lateral path to extra speed limits. Only the second
    /// ForTrustedPath overload sets it, and null means none were supplied.
    /// </summary>
    public Func<LateralPath, IReadOnlyList<double>>? AdditionalSpeedLimits { get; private set; }

    public static EmPlanningRequest ForTrustedPath(
        TrustedReferencePath referencePath,
        Func<LateralPath, IReadOnlyList<double>>? additionalSpeedLimits,
        VehicleParameters vehicle,
        VehicleMotionState vehicleState,
        EmPlannerConfiguration configuration,
        EmTrajectory? previousTrajectory,
        DateTimeOffset requestedAtUtc,
        DateTimeOffset effectiveAtUtc,
        string outputTrajectoryId,
        string referencePathId,
        string? previousTrajectoryId,
        EmPlanningScope planningScope,
        TimeSpan? cycleDeadlineRemaining = null,
        CancellationToken callerCancellationToken = default,
        CancellationToken cycleDeadlineToken = default)
    {
        // Delegates to the first overload and then attaches the callback, so both overloads apply
        // the same previous-trajectory check.
        EmPlanningRequest request = ForTrustedPath(
            referencePath,
            vehicle,
            vehicleState,
            configuration,
            previousTrajectory,
            requestedAtUtc,
            effectiveAtUtc,
            outputTrajectoryId,
            referencePathId,
            previousTrajectoryId,
            planningScope,
            cycleDeadlineRemaining,
            callerCancellationToken,
            cycleDeadlineToken);
        request.AdditionalSpeedLimits = additionalSpeedLimits;
        return request;
    }

    /// <summary>
    /// Map-mode constructor. It always builds a fresh EmPlanningRequestPublicationAuthorization
    /// from the remaining deadline and its token, so the internal constructor's null fallback is
    /// not reached from here.
    /// </summary>
    public EmPlanningRequest(PathSmoothingResult referencePath, PlanningGridMap map,
        VehicleParameters vehicle, VehicleMotionState vehicleState,
        EmPlannerConfiguration configuration, int segmentIndex, EmTrajectory? previousTrajectory,
        DateTimeOffset requestedAtUtc, DateTimeOffset effectiveAtUtc, string outputTrajectoryId,
        string referencePathId, string? previousTrajectoryId, EmMotionModel motionModel,
        EmPlanningScope planningScope,
        TimeSpan? cycleDeadlineRemaining = null,
        CancellationToken callerCancellationToken = default,
        CancellationToken cycleDeadlineToken = default) : this(
            referencePath, map, vehicle, vehicleState, configuration, segmentIndex, previousTrajectory,
            requestedAtUtc, effectiveAtUtc, outputTrajectoryId, referencePathId, previousTrajectoryId, motionModel,
            planningScope,
            cycleDeadlineRemaining, callerCancellationToken, cycleDeadlineToken,
            new EmPlanningRequestPublicationAuthorization(cycleDeadlineRemaining, cycleDeadlineToken))
    {
    }

    /// <remarks>
    /// Allows a custom publication authorization and planning trace to be supplied.
    /// Without one, the authorization is built from the remaining cycle deadline and its token.
    /// </remarks>
    internal EmPlanningRequest(PathSmoothingResult referencePath, PlanningGridMap map,
        VehicleParameters vehicle, VehicleMotionState vehicleState,
        EmPlannerConfiguration configuration, int segmentIndex, EmTrajectory? previousTrajectory,
        DateTimeOffset requestedAtUtc, DateTimeOffset effectiveAtUtc, string outputTrajectoryId,
        string referencePathId, string? previousTrajectoryId, EmMotionModel motionModel,
        EmPlanningScope planningScope, TimeSpan? cycleDeadlineRemaining, CancellationToken callerCancellationToken,
        CancellationToken cycleDeadlineToken, IEmPlanningPublicationAuthorization? publicationAuthorization,
        EmPlanningTrace? planningTrace = null)
    {
        ReferencePath = referencePath;
        Map = map;
        Vehicle = vehicle;
        VehicleState = vehicleState;
        Configuration = configuration;
        SegmentIndex = segmentIndex;
        PreviousTrajectory = previousTrajectory;
        RequestedAtUtc = requestedAtUtc;
        EffectiveAtUtc = effectiveAtUtc;
        OutputTrajectoryId = outputTrajectoryId;
        ReferencePathId = referencePathId;
        PreviousTrajectoryId = previousTrajectoryId;
        MotionModel = motionModel;
        PlanningScope = planningScope;
        CycleDeadlineRemaining = cycleDeadlineRemaining;
        CallerCancellationToken = callerCancellationToken;
        CycleDeadlineToken = cycleDeadlineToken;
        // A null trace gets a fresh EmPlanningTrace. Together with the authorization fallback,
        // this keeps both properties non-null for every later call.
        PublicationAuthorization = publicationAuthorization ?? new EmPlanningRequestPublicationAuthorization(cycleDeadlineRemaining, cycleDeadlineToken);
        PlanningTrace = planningTrace ?? new EmPlanningTrace();
    }

    public PathSmoothingResult ReferencePath { get; }
    public PlanningGridMap Map { get; }
    public VehicleParameters Vehicle { get; }
    public VehicleMotionState VehicleState { get; }
    public EmPlannerConfiguration Configuration { get; }
    public int SegmentIndex { get; }
    public EmTrajectory? PreviousTrajectory { get; }
    public DateTimeOffset RequestedAtUtc { get; }
    public DateTimeOffset EffectiveAtUtc { get; }
    public string OutputTrajectoryId { get; }
    public string ReferencePathId { get; }
    public string? PreviousTrajectoryId { get; }
    public EmMotionModel MotionModel { get; }
    public EmPlanningScope PlanningScope { get; }
    /// <summary>
    /// Remaining cycle deadline as given when the request was constructed.
    /// </summary>
    public TimeSpan? CycleDeadlineRemaining { get; }
    public CancellationToken CallerCancellationToken { get; }
    public CancellationToken CycleDeadlineToken { get; }
    internal IEmPlanningPublicationAuthorization PublicationAuthorization { get; }
    internal EmPlanningTrace PlanningTrace { get; }

    /// <summary>
    /// If reading IsExpired throws, the answer is true, so an unknown deadline state reads as
    /// expired.
    /// </summary>
    internal bool IsCycleDeadlineExpired()
    {
        try { return PublicationAuthorization.IsExpired; } catch { return true; }
    }

    /// <summary>
    /// Unlike CycleDeadlineRemaining, which is fixed at construction, this asks the authorization
    /// on every call, so it reflects whatever the authorization currently reports.
    /// </summary>
    public TimeSpan? GetRemainingCycleBudget() => DynamicCycleDeadlineRemaining();

    /// <summary>
    /// Clamps the authorization's remaining time at zero and maps any exception to zero, so it
    /// never returns null or a negative span. For example, a Remaining of -5 ms becomes
    /// TimeSpan.Zero.
    /// </summary>
    internal TimeSpan? DynamicCycleDeadlineRemaining()
    {
        try
        {
            TimeSpan remaining = PublicationAuthorization.Remaining;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
        catch { return TimeSpan.Zero; }
    }

    /// <summary>
    /// Passes both the request's own caller token and the coordinator's token, together with the
    /// publish callback, to the authorization. A null callback throws ArgumentNullException before
    /// the try block, so that misuse is not reported as DeadlineExpired.
    /// </summary>
    internal EmPlanningPublicationDecision TryAuthorizePublication(
        CancellationToken coordinatorCallerCancellationToken,
        Action publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        try
        {
            return PublicationAuthorization.TryPublish(
                CallerCancellationToken,
                coordinatorCallerCancellationToken,
                publish);
        }
        catch
        {
            // A custom authorization implementation may throw; treat that as an expired deadline.
            return EmPlanningPublicationDecision.DeadlineExpired;
        }
    }
}
