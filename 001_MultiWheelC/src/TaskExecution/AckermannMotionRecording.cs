/*
 * Turns one motion action into an ordered series of typed entries written to a MotionRecording
 * sink. The entries cover the action start, segments, vehicle sources, trajectories with their
 * receipt statuses, active references, control cycles, continuation decisions and rotation
 * references, cycles and samples, ending with action_end. Every entry point returns at once while
 * the sink is not accepting. Most wrap their work in Observe, so a capture failure becomes a
 * recording_error entry instead of reaching the caller. Shared fields carry motionId, the current
 * "V" source id, the "T" trajectory id, the "R" rotation id and the pending submission from call
 * to call. The expected order is Begin, then Bind or BindVelocitySource, then cycles and steps,
 * with SubmitFuture followed by Update receipts, and finally End.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;
using ParkingRobot.Planning.EMPlanner;

namespace MultiWheelC.TaskExecution;

internal sealed class AckermannMotionRecording
{
    /// <summary>
    /// Sink for every entry. Its IsAccepting flag gates all public methods, and Observe completes
    /// it after a capture failure.
    /// </summary>
    private readonly MotionRecording output;
    private readonly string taskKind;
    private readonly string referenceFrame;
    /// <summary>
    /// Session whose reference is recorded. Bind compares it by reference to decide whether a new
    /// source id is needed, and ActiveReference reads the current reference from it.
    /// </summary>
    private VehicleControlSession vehicleSource;
    private long motionId;
    /// <summary>
    /// Sequence counters are never reset in Begin, so "V", "T" and "R" ids keep rising across
    /// actions recorded by this instance.
    /// </summary>
    private long sourceSequence;
    private long trajectorySequence;
    private int segmentIndex;
    private string sourceId;
    private string trajectoryId;
    /// <summary>
    /// Trajectory written by SubmitFuture that is still waiting for a terminal receipt. Update
    /// clears it on Applied, Rejected or Cancelled, and End clears it unconditionally.
    /// </summary>
    private string pendingTrajectoryId;
    private string rotationReferenceId;
    /// <summary>
    /// Request id taken from the first receipt after a submission. Receipts carrying any other id
    /// are then ignored until the next SubmitFuture clears it.
    /// </summary>
    private long? pendingRequest;
    private string pendingVehicleStatus;
    /// <summary>
    /// Id and revision of the last reference_active entry. Together they stop the same reference
    /// from being written twice.
    /// </summary>
    private string recordedReferenceId;
    /// <summary>
    /// Key of the last continuation decision written, used to suppress immediate repeats.
    /// </summary>
    private string lastContinuationDecision;
    /// <summary>
    /// Maps each written plan to its "T" id for ReferenceMapping, without keeping the plan alive.
    /// Begin and End both clear it.
    /// </summary>
    private readonly ConditionalWeakTable<AckermannMotionPlan, string> trajectoryIds = new();
    /// <summary>
    /// Highest cycle id written for the current source. It starts at -1 so that a first cycle with
    /// id 0 is still accepted.
    /// </summary>
    private long lastCycleIndex = -1;
    private long recordedReferenceRevision = -1;
    /// <summary>
    /// Capture statistics reported in action_end. Cycle and the three rotation-cycle methods
    /// increment the count, but only Cycle adds to the total and maximum times.
    /// </summary>
    private long capturedCycles;
    private double captureTotalMilliseconds;
    private double captureMaximumMilliseconds;
    private long rotationReferenceSequence;

    /// <summary>
    /// Leaves taskKind and referenceFrame null. With a null taskKind, source entries take the
    /// non-fleet sourceType labels.
    /// </summary>
    internal AckermannMotionRecording(MotionRecording output)
        : this(output, null, null)
    {
    }

    internal AckermannMotionRecording(MotionRecording output, string taskKind,
        string referenceFrame)
    {
        this.output = output;
        this.taskKind = taskKind;
        this.referenceFrame = referenceFrame;
    }

    private bool Enabled => output.IsAccepting;

    /// <summary>
    /// Resets all per-action state except the sequence counters, then writes the action entry. When
    /// a plan is given, it also writes that plan as the initial trajectory and makes it the current
    /// trajectoryId. Clearing lastContinuationDecision lets the first decision of a new action be
    /// written even if it matches the previous action's last one.
    /// </summary>
    internal void Begin(long id, string kind, AckermannMotionPlan plan = null,
        double? targetYaw = null, double? relativeAngle = null)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            motionId = id;
            vehicleSource = null;
            sourceId = null;
            segmentIndex = 0;
            trajectoryId = null;
            pendingTrajectoryId = null;
            pendingRequest = null;
            lastCycleIndex = -1;
            rotationReferenceId = null;
            recordedReferenceId = lastContinuationDecision = null;
            recordedReferenceRevision = -1;
            trajectoryIds.Clear();
            capturedCycles = 0;
            captureTotalMilliseconds = captureMaximumMilliseconds = 0;
            output.Write("action", new
            {
                motionId,
                kind,
                taskKind,
                referenceFrame,
                planId = plan?.Id,
                originRouteS = plan?.OriginRouteS,
                targetRouteS = plan?.TargetRouteS,
                rotationTargetYaw = targetYaw,
                rotationRelativeAngle = relativeAngle
            });
            if (plan != null) trajectoryId = WriteTrajectory(plan, null);
        });
    }

    /// <summary>
    /// Only changes the segment index stamped on later entries and writes a marker. Unlike most
    /// methods it is not wrapped in Observe.
    /// </summary>
    internal void Segment(int index)
    {
        if (!Enabled) return;
        segmentIndex = index;
        output.Write("event", new
        {
            name = "SegmentStarted", motionId, segmentIndex
        });
    }

    /// <summary>
    /// A new source id is issued only when the session object differs from the one already bound.
    /// Rebinding the same session writes another source entry under the unchanged id. Binding null
    /// after a session also issues a new id and reports available as false.
    /// </summary>
    internal void Bind(VehicleControlSession session)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            if (!ReferenceEquals(vehicleSource, session))
            {
                vehicleSource = session;
                // Pre-increment, so the first source of this instance is "V1".
                sourceId = "V" + ++sourceSequence;
                // Resets the cycle filter so cycles from the new session are not dropped by
                // Cycle's id check when their ids are lower than the old session's.
                lastCycleIndex = -1;
            }
            output.Write("source", new
            {
                motionId,
                segmentIndex,
                sourceId,
                sourceType = taskKind == "FleetGo" ? "FleetCenterControlSession"
                    : "VehicleControlHost",
                referenceFrame,
                available = session != null,
                referenceId = session?.ReferenceId,
                referenceRevision = session?.ReferenceRevision
            });
            // Records the bound session's reference immediately. ActiveReference skips this when
            // the session is still in the Created state.
            ActiveReference();
        });
    }

    /// <summary>
    /// Binds a feedback-only source. It always issues a fresh id and clears vehicleSource, so
    /// ActiveReference writes nothing for this source.
    /// </summary>
    internal void BindVelocitySource()
    {
        if (!Enabled) return;
        vehicleSource = null;
        sourceId = "V" + ++sourceSequence;
        lastCycleIndex = -1;
        output.Write("source", new
        {
            motionId,
            segmentIndex,
            sourceId,
            sourceType = taskKind == "FleetGo"
                ? "FleetCenterFeedback"
                : "VehicleControlHost.ReadVelocity",
            referenceFrame,
            available = true
        });
    }

    /// <summary>
    /// Drops null cycles and any cycle whose id is not above the last one written. For example,
    /// after cycle 7 has been written, a repeated 7 is ignored while 8 is written.
    /// </summary>
    internal void Cycle(VehicleControlCycle cycle, double routeS, double? targetRouteS,
        long hostStep, AckermannRouteProgressMap progress = null, bool hasEnteredRoute = true)
    {
        if (!Enabled || cycle == null || cycle.CycleId <= lastCycleIndex) return;
        Observe(() =>
        {
            long started = Stopwatch.GetTimestamp();
            lastCycleIndex = cycle.CycleId;
            // Writes reference_active only when the cycle reports a reference different from the
            // one recorded and that reference equals the bound session's current one. This
            // guarantees the points ActiveReference reads from the session belong to the reference
            // the cycle actually ran on.
            if ((cycle.ReferenceId != recordedReferenceId
                || cycle.ReferenceRevision != recordedReferenceRevision)
                && cycle.ReferenceId == vehicleSource?.ReferenceId
                && cycle.ReferenceRevision == vehicleSource?.ReferenceRevision)
                ActiveReference();

            var feedback = cycle.Feedback;
            var observation = feedback.VelocityObservation;
            // snapshotMilliseconds is measured while this entry's fields are being built, so it
            // excludes the write itself. The capture time measured after the write includes it.
            output.Write("cycle", new
            {
                motionId,
                sourceId,
                segmentIndex,
                trajectoryId,
                hostStep,
                referenceMapping = ReferenceMapping(cycle, progress),
                cycleIndex = cycle.CycleId,
                cycleFresh = true,
                cycle.ReferenceId,
                cycle.ReferenceRevision,
                cycle.AppliedRequestId,
                result = cycle.GoalReached
                    ? "Completed"
                    : "AdapterReturned",
                hasCurrentState = feedback.IsValid,
                state = feedback.IsValid
                    ? new
                    {
                        timestampSeconds = (double?)null,
                        x = feedback.Pose.XMeters,
                        y = feedback.Pose.YMeters,
                        yaw = feedback.Pose.YawRadians,
                        vx = feedback.Velocity.VxMetersPerSecond,
                        vy = feedback.Velocity.VyMetersPerSecond,
                        omega = feedback.Velocity.OmegaRadiansPerSecond,
                        velocityValid = true,
                        sourceSequence = observation?.SourceSequence,
                        observedAtUtc = observation?.ObservedAtUtc,
                        observationEvidence =
                            "first-local-observation-of-M-sequence-not-device-sample-time"
                    }
                    : null,
                projection = Projection(cycle.Projection),
                reference = new
                {
                    controlSpeed = cycle.ReferenceSpeedMetersPerSecond,
                    safeSpeed = cycle.LinearSpeedLimitMetersPerSecond,
                    terminalApproach = cycle.IsInTerminalApproach
                },
                requestedCommand = (object)null,
                sentCommand = (object)null,
                requestedTwist = Twist(cycle.Command),
                submittedTwist = cycle.OutputStatus.HasValue
                    ? Twist(cycle.Command)
                    : (object)null,
                outputStatus = cycle.OutputStatus?.ToString(),
                execution = new
                {
                    mode = cycle.Mode.ToString(),
                    confirmedMode = cycle.ConfirmedMode.ToString(),
                    cycle.IsExecutionCycle,
                    cycle.ControllerGoalReached,
                    cycle.HasExecutedReference,
                    cycle.CompletionReason,
                    cycle.ExecutionElapsedSeconds,
                    cycle.TerminalElapsedSeconds
                },
                commandEvidence =
                    "adapter-return-not-chassis-acknowledgement-or-achieved-velocity",
                lastKnown = (object)null,
                provider = (object)null,
                timing = new
                {
                    deltaTimeSeconds = cycle.DeltaTimeSeconds
                },
                routeS,
                targetRouteS,
                hasEnteredRoute,
                routeSValidity = cycle.Projection.HasValue
                    ? "current-cycle-projection"
                    : "last-known-adapter-progress",
                completed = cycle.GoalReached,
                snapshotMilliseconds = Milliseconds(started)
            }, false);
            // Timing statistics cover the whole capture, including the write, and are reported by
            // End.
            double captureMilliseconds = Milliseconds(started);
            capturedCycles++;
            captureTotalMilliseconds += captureMilliseconds;
            captureMaximumMilliseconds = Math.Max(
                captureMaximumMilliseconds, captureMilliseconds);
        });
    }

    /// <summary>
    /// Records a velocity-only rotation sample. requestedOmega is written as null because no
    /// command is captured here.
    /// </summary>
    internal void Rotation(VehicleVelocityFeedback feedback, long hostStep)
    {
        if (!Enabled) return;
        Observe(() => output.Write("rotation_sample", new
        {
            motionId,
            sourceId,
            segmentIndex,
            hostStep,
            requestedOmega = (double?)null,
            wheelTwist = Twist(feedback.Velocity),
            feedback.SourceSequence,
            feedback.ObservedAtUtc,
            commandEvidence = "velocity-observation-only-rotation-command-not-observed"
        }, false));
    }

    /// <summary>
    /// Receipts are ignored while no future trajectory is pending. An unknown status throws inside
    /// Observe, which turns the failure into a recording_error entry and completes the sink.
    /// </summary>
    internal void Update(long requestId, string status, string reason = null)
    {
        if (!Enabled || pendingTrajectoryId == null) return;
        Observe(() =>
        {
            if (status != "Pending" && status != "Applied" && status != "Rejected"
                && status != "Cancelled")
                throw new ArgumentException("Unknown vehicle reference receipt status.",
                    nameof(status));
            // The first receipt binds its request id. After that, receipts for other request ids
            // are discarded.
            if (pendingRequest is long submittedRequest && submittedRequest != requestId) return;
            // A repeat of the same status for the bound request is suppressed. For example, after
            // SubmitFuture makes T3 pending: Update(5,"Pending") is written and binds 5,
            // Update(6,"Applied") is ignored, and Update(5,"Applied") is written, makes T3 current
            // and clears the pending id.
            if (pendingRequest == requestId && pendingVehicleStatus == status) return;
            pendingRequest = requestId;
            pendingVehicleStatus = status;
            output.Write("trajectory_status", new
            {
                motionId,
                trajectoryId = pendingTrajectoryId,
                requestId,
                status,
                reason
            });
            // Only Applied promotes the pending trajectory to the current one and records the
            // session's new reference.
            if (status == "Applied")
            {
                trajectoryId = pendingTrajectoryId;
                ActiveReference();
            }
            // Rejected and Cancelled also end the submission, but they leave trajectoryId pointing
            // at the previously applied trajectory.
            if (status != "Pending") pendingTrajectoryId = null;
        });
    }

    /// <summary>
    /// Writes a host step marker tagged with the current motion, segment and source.
    /// </summary>
    internal void Step(long hostStep)
    {
        if (Enabled) output.Write("host_step", new
        {
            motionId,
            segmentIndex,
            sourceId,
            hostStep
        }, false);
    }

    /// <summary>
    /// Writes the session's current reference points once per distinct id and revision pair. Bind,
    /// Cycle and Update call it, always from inside Observe. It skips when there is no session or
    /// when the session is still in the Created state.
    /// </summary>
    private void ActiveReference()
    {
        VehicleControlSession session = vehicleSource;
        if (session == null || session.State == VehicleControlSessionState.Created) return;
        string id = session.ReferenceId;
        long revision = session.ReferenceRevision;
        // Prevents a duplicate entry when Bind, Cycle and Update all observe the same reference.
        if (id == recordedReferenceId && revision == recordedReferenceRevision) return;
        var trajectory = session.ReferenceTrajectory;
        recordedReferenceId = id;
        recordedReferenceRevision = revision;
        output.Write("reference_active", new
        {
            motionId,
            sourceId,
            trajectoryId,
            referenceId = id,
            referenceRevision = revision,
            appliedRequestId = session.LatestCycle?.AppliedRequestId,
            afterCycleId = session.LatestCycle?.CycleId,
            points = trajectory.Points.Select(Point),
            evidence = "actual-control-session-reference-after-update-not-motor-receipt"
        });
    }

    /// <summary>
    /// Suppresses a decision whose key equals the immediately preceding one. Only the last key is
    /// kept, so the sequence A, B, A writes all three. The cycle details come from the bound
    /// session's latest cycle and are null when no session is bound.
    /// </summary>
    internal void ContinuationDecision(string stage, string reason, string planId,
        double? budgetSeconds = null, AckermannHandoffToken token = null)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            // The key uses only the part of the reason before the first full-width semicolon, so
            // changing detail after it does not create a new entry. For example, "wait；1.2s" and
            // "wait；0.8s" share a key. A null reason leaves the key ending in ":".
            string key = stage + ":" + planId + ":" + reason?.Split('；')[0];
            if (key == lastContinuationDecision) return;
            lastContinuationDecision = key;
            var cycle = vehicleSource?.LatestCycle;
            output.Write("continuation_decision", new
            {
                motionId,
                stage,
                reason,
                planId,
                budgetSeconds,
                referenceId = cycle?.ReferenceId,
                referenceRevision = cycle?.ReferenceRevision,
                cycleId = cycle?.CycleId,
                projection = Projection(cycle?.Projection),
                terminalApproach = cycle?.IsInTerminalApproach,
                handoffS = token?.ReferencePoint.ArcLengthMeters,
                handoffReferenceId = token?.ReferenceId,
                handoffRevision = token?.TrajectoryRevision,
                handoffCycleId = token?.CycleId
            });
        });
    }

    /// <summary>
    /// Writes the plan as a future trajectory carrying its handoff data, and makes it the pending
    /// submission. Clearing the request binding lets the next receipt bind a new request id.
    /// </summary>
    internal void SubmitFuture(AckermannMotionPlan plan, AckermannHandoff handoff)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            pendingTrajectoryId = WriteTrajectory(plan, handoff);
            pendingRequest = null;
            pendingVehicleStatus = null;
        });
    }

    /// <summary>
    /// The entries are written only while the sink accepts, but source, pending submission and the
    /// plan map are cleared in every case. Other per-action fields are left for Begin to reset.
    /// </summary>
    internal void End(Exception error)
    {
        if (Enabled)
        {
            // A submission with no terminal receipt is closed out as UnresolvedAtActionEnd,
            // carrying the bound request id, which is null if no receipt arrived.
            if (pendingTrajectoryId is not null)
                output.Write("trajectory_status", new
                {
                    motionId,
                    trajectoryId = pendingTrajectoryId,
                    requestId = pendingRequest,
                    status = "UnresolvedAtActionEnd",
                    reason = "No matching terminal controller receipt observed before cleanup."
                });
            // cancelled is true for OperationCanceledException and its subclasses. Any other error
            // is reported only through its text.
            output.Write("action_end", new
            {
                motionId,
                sourceId,
                segmentIndex,
                cancelled = error is OperationCanceledException,
                error = error?.ToString(),
                capturedCycles,
                captureTotalMilliseconds,
                captureMaximumMilliseconds
            });
        }
        vehicleSource = null;
        sourceId = null;
        pendingTrajectoryId = null;
        trajectoryIds.Clear();
    }

    /// <summary>
    /// Issues a new "T" id on every call, even for a plan already written. The plan's map entry
    /// then points at the newest id.
    /// </summary>
    private string WriteTrajectory(AckermannMotionPlan plan, AckermannHandoff handoff)
    {
        string id = "T" + ++trajectorySequence;
        // ConditionalWeakTable.Add throws when the key already exists, so any earlier entry for
        // the plan is removed first.
        trajectoryIds.Remove(plan);
        trajectoryIds.Add(plan, id);
        // points come from the control trajectory, while plannerProfile lists the planner's own
        // points. Each planner point carries its path arc length converted to control arc length.
        var outputTrajectory = plan.Control.ControlTrajectory;
        output.Write("trajectory", new
        {
            motionId,
            trajectoryId = id,
            planId = plan.Id,
            submissionKind = handoff == null ? "initial" : "future",
            originRouteS = plan.OriginRouteS,
            targetRouteS = plan.TargetRouteS,
            approach = plan.Approach == null ? null : new
            {
                mode = plan.Approach.Mode.ToString(),
                endReferenceS = plan.Approach.EndReferenceS,
                endPathS = plan.Approach.EndPathS,
                endControlS = plan.ApproachEndControlS
            },
            handoff = handoff == null ? null : new
            {
                handoff.RouteS,
                handoff.ExpectedPlanId,
                referenceId = handoff.VehicleToken.ReferenceId,
                cycleId = handoff.VehicleToken.CycleId,
                revision = handoff.VehicleToken.TrajectoryRevision,
                reference = Point(handoff.VehicleToken.ReferencePoint),
                signedSpeed =
                    handoff.VehicleToken.SignedSpeedMetersPerSecond
            },
            points = outputTrajectory.Points.Select(Point),
            plannerProfile = new
            {
                source = "em-final-output",
                points = plan.Trajectory.Points.Select(p => new
                {
                    time = p.TimeFromStart,
                    // Both ordinate systems are retained separately.
                    pathS = p.PathS,
                    controlS = plan.Control.ToControlArcLength(p.PathS),
                    referenceS = p.SegmentLocalS,
                    x = p.X,
                    y = p.Y,
                    yaw = p.Yaw,
                    curvature = p.VehicleCurvature,
                    speed = p.Speed,
                    signedSpeed = p.SignedLongitudinalVelocity,
                    acceleration =
                        p.LongitudinalAcceleration,
                    jerk = p.LongitudinalJerk,
                    direction = p.Direction.ToString(),
                    boundaryType = p.BoundaryType.ToString()
                })
            }
        });
        // Every written trajectory is immediately followed by a Submitted status. Activation is
        // recorded separately, through Update.
        output.Write("trajectory_status", new
        {
            motionId,
            trajectoryId = id,
            status = "Submitted",
            reason = "Input passed to motion/control boundary; " +
                "submission alone does not prove activation."
        });
        return id;
    }

    /// <summary>
    /// Locates the plan portion covering the current projected arc length and reports the position
    /// relative to that portion's control origin. It returns null when feedback is invalid, there
    /// is no projection or progress map, the portion has no plan, or the plan was not written
    /// during this action.
    /// </summary>
    private object ReferenceMapping(VehicleControlCycle cycle, AckermannRouteProgressMap progress)
    {
        if (!cycle.Feedback.IsValid || cycle.Projection is not { } projection
            || progress is null) return null;
        double runtimeS = projection.ArcLengthMeters;
        var portion = progress.Find(runtimeS);
        if (portion.Plan is not AckermannMotionPlan plan ||
            !trajectoryIds.TryGetValue(plan, out string outputTrajectoryId)) return null;
        // localControlS clamps the arc length at the portion end. For example, with runtimeS 12.4,
        // End 12.0 and ControlOrigin 5.0, the result is 7.0.
        return new
        {
            trajectoryId = outputTrajectoryId,
            planId = plan.Id,
            controlOrigin = portion.ControlOrigin,
            localControlS = Math.Min(runtimeS, portion.End) - portion.ControlOrigin
        };
    }

    /// <summary>
    /// Catches every exception from a capture, writes it as a recording_error with stage snapshot,
    /// and completes the sink with "snapshot-failed". The exception never propagates to the caller.
    /// </summary>
    private void Observe(Action capture)
    {
        try { capture(); }
        catch (Exception exception)
        {
            output.Write("recording_error", new { motionId, error = exception.ToString(), stage = "snapshot" });
            output.Complete("snapshot-failed");
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. For example, 25,000 ticks at a frequency of
    /// 10,000,000 gives 2.5 ms.
    /// </summary>
    private static double Milliseconds(long started)
        => (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Flattens a trajectory point into arc length, world pose, curvature and reference speed.
    /// </summary>
    private static object Point(TrajectoryPoint p) => new
    {
        s = p.ArcLengthMeters,
        x = p.PoseInWorld.XMeters,
        y = p.PoseInWorld.YMeters,
        yaw = p.PoseInWorld.YawRadians,
        curvature = p.CurvaturePerMeter,
        speed = p.ReferenceSpeedMetersPerSecond
    };

    private static object Twist(Twist2D t) => new
    {
        vx = t.VxMetersPerSecond,
        vy = t.VyMetersPerSecond,
        omega = t.OmegaRadiansPerSecond
    };

    /// <summary>
    /// Returns null when there is no projection, so cycles and decisions without one record a null
    /// projection.
    /// </summary>
    private static object Projection(TrajectoryProjection? p) => p is { } projection
        ? new
        {
            s = projection.ArcLengthMeters,
            x = projection.ReferencePoint.PoseInWorld.XMeters,
            y = projection.ReferencePoint.PoseInWorld.YMeters,
            yaw = projection.ReferencePoint.PoseInWorld.YawRadians,
            crossTrackError = projection.LateralErrorMeters,
            headingError = projection.HeadingErrorRadians,
            distance = projection.DistanceToTrajectoryMeters,
            remaining = projection.RemainingDistanceMeters
        }
        : null;

    /// <summary>
    /// Starts a goal-based rotation reference under a new "R" id. Only the goal and its limits are
    /// recorded, with no sampled points.
    /// </summary>
    internal void BeginFleetAngleRotation(FleetRotationGoal goal)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            rotationReferenceId = "R" + ++rotationReferenceSequence;
            output.Write("rotation_reference", new
            {
                motionId,
                referenceId = rotationReferenceId,
                scheme = "whole-vehicle-angle-feedback",
                referenceFrame = "fleet-center",
                angleFrame = "world-unwrapped",
                startYaw = goal.StartYawRadians,
                targetYaw = goal.TargetYawRadians,
                signedDeltaYaw = goal.SignedDeltaYawRadians,
                minimumAngularSpeed = 0.05,
                maximumAngularSpeed = goal.MaximumSpeed,
                maximumAngularAcceleration = goal.Acceleration,
                maximumAngularDeceleration = goal.Deceleration,
                samplingEvidence = "goal-and-limits-only-no-time-profile",
                points = (object)null
            });
        });
    }

    /// <summary>
    /// State is reported only when an actual yaw is present and the feedback is valid. This method
    /// increments the cycle count without adding timing, so action_end totals reflect Cycle only.
    /// </summary>
    internal void FleetAngleCycle(FleetAngleCycle cycle,
        VehicleControlFeedback? feedback,
        VehicleMotionControl.Chassis.MultiSteer.MultiSteerSetpointStatus? outputStatus,
        string runtimeState, Twist2D? submittedTwist)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            // A null feedback makes the comparison false, which keeps state null.
            bool yawValid = cycle.ActualYawRadians.HasValue && feedback?.IsValid == true;
            var observation = feedback?.VelocityObservation;
            output.Write("rotation_cycle", new
            {
                motionId,
                sourceId,
                referenceId = rotationReferenceId,
                scheme = "whole-vehicle-angle-feedback",
                cycleIndex = cycle.CycleIndex,
                cycleFresh = true,
                phase = cycle.Phase,
                hasCurrentState = yawValid,
                state = yawValid ? new
                {
                    yaw = cycle.ActualYawRadians.Value,
                    omega = cycle.ActualOmega,
                    velocityValid = true,
                    sourceSequence = observation?.SourceSequence,
                    observedAtUtc = observation?.ObservedAtUtc
                } : null,
                targetYaw = cycle.TargetYawRadians,
                reference = (object)null,
                remainingAngle = cycle.RemainingAngleRadians,
                elapsedActiveSeconds = cycle.ElapsedSeconds,
                speedLimit = cycle.SpeedLimit,
                feedbackLimited = cycle.FeedbackLimited,
                requestedTwist = cycle.RequestedOmega.HasValue
                    ? Twist(new Twist2D(0, 0, cycle.RequestedOmega.Value)) : null,
                submittedTwist = submittedTwist.HasValue
                    ? Twist(submittedTwist.Value) : null,
                outputStatus = outputStatus?.ToString(),
                runtimeState,
                requestAccepted = (bool?)null,
                terminalLimited = cycle.TerminalLimited,
                stopped = cycle.Stopped,
                dt = cycle.DeltaTimeSeconds,
                feedbackEvidence = "leader-feedback-transformed-to-fleet-center-not-atomic-device-frame",
                commandEvidence = "adapter-return-not-chassis-acknowledgement-or-achieved-velocity"
            }, false);
            capturedCycles++;
        });
    }

    /// <summary>
    /// Starts a time-profiled rotation reference under a new "R" id and records its samples for
    /// display.
    /// </summary>
    internal void BeginFleetRotation(FleetAngularReference reference)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            rotationReferenceId = "R" + ++rotationReferenceSequence;
            // Takes 201 evenly spaced samples covering 0 through DurationSeconds inclusive. For
            // example, a 4 s duration gives a 0.02 s step, and i = 200 lands exactly on 4 s. A
            // zero duration samples time 0 every time.
            var samples = Enumerable.Range(0, 201).Select(i =>
            {
                double time = reference.DurationSeconds * i / 200d;
                var sample = reference.Sample(time);
                return new
                {
                    time,
                    yaw = sample.YawRadians,
                    omega = sample.AngularSpeedRadiansPerSecond
                };
            }).ToArray();
            output.Write("rotation_reference", new
            {
                motionId,
                referenceId = rotationReferenceId,
                scheme = "whole-vehicle-time",
                referenceFrame = "fleet-center",
                angleFrame = "world-unwrapped",
                startYaw = reference.StartYawRadians,
                targetYaw = reference.StartYawRadians + reference.SignedDeltaYawRadians,
                signedDeltaYaw = reference.SignedDeltaYawRadians,
                durationSeconds = reference.DurationSeconds,
                maximumAngularSpeed =
                    reference.MaximumAngularSpeedRadiansPerSecond,
                maximumAngularAcceleration =
                    reference.MaximumAngularAccelerationRadiansPerSecondSquared,
                maximumAngularDeceleration =
                    reference.MaximumAngularDecelerationRadiansPerSecondSquared,
                samplingEvidence = "bounded-display-samples-not-execution-time",
                points = samples
            });
        });
    }

    /// <summary>
    /// Records a rotation reference with limits only, since the legacy scheme carries no time
    /// profile to sample.
    /// </summary>
    internal void BeginLegacyFleetRotation(
        ParkingRobot.Planning.FleetPlanning.FleetRotationReference reference)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            rotationReferenceId = "R" + ++rotationReferenceSequence;
            output.Write("rotation_reference", new
            {
                motionId,
                referenceId = rotationReferenceId,
                scheme = "legacy-wheel-constraints",
                referenceFrame = "fleet-center",
                startYaw = reference.StartYawRadians,
                targetYaw = reference.StartYawRadians
                    + reference.SignedDeltaYawRadians,
                signedDeltaYaw = reference.SignedDeltaYawRadians,
                maximumAngularSpeed =
                    reference.MaximumAngularSpeedRadiansPerSecond,
                maximumAngularAcceleration =
                    reference.MaximumAngularAccelerationRadiansPerSecondSquared,
                maximumAngularDeceleration =
                    reference.MaximumAngularDecelerationRadiansPerSecondSquared,
                samplingEvidence = "legacy-controller-does-not-track-a-time-profile",
                points = (object)null
            });
        });
    }

    /// <summary>
    /// Unlike FleetAngleCycle, omega in the state comes from the feedback velocity. The reference
    /// yaw and omega at the cycle's reference time are also recorded.
    /// </summary>
    internal void FleetRotationCycle(FleetAngularCycle cycle,
        VehicleControlFeedback? feedback,
        VehicleMotionControl.Chassis.MultiSteer.MultiSteerSetpointStatus? outputStatus)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            bool yawValid = cycle.ActualYawRadians.HasValue && feedback?.IsValid == true;
            var observation = feedback?.VelocityObservation;
            output.Write("rotation_cycle", new
            {
                motionId,
                sourceId,
                referenceId = rotationReferenceId,
                cycleIndex = cycle.CycleIndex,
                cycleFresh = true,
                phase = cycle.Phase,
                hasCurrentState = yawValid,
                state = yawValid ? new
                {
                    yaw = cycle.ActualYawRadians.Value,
                    omega = feedback.Value.Velocity.OmegaRadiansPerSecond,
                    velocityValid = true,
                    sourceSequence = observation?.SourceSequence,
                    observedAtUtc = observation?.ObservedAtUtc
                } : null,
                reference = new
                {
                    time = cycle.ReferenceTimeSeconds,
                    yaw = cycle.ReferenceYawRadians,
                    omega = cycle.ReferenceOmega
                },
                remainingAngle = cycle.RemainingAngleRadians,
                requestedTwist = cycle.RequestedOmega.HasValue
                    ? Twist(new Twist2D(0, 0, cycle.RequestedOmega.Value)) : null,
                submittedTwist = cycle.RequestedOmega.HasValue && outputStatus.HasValue
                    ? Twist(new Twist2D(0, 0, cycle.RequestedOmega.Value)) : null,
                outputStatus = outputStatus?.ToString(),
                requestAccepted = cycle.RequestAccepted,
                terminalLimited = cycle.TerminalLimited,
                stopped = cycle.Stopped,
                dt = cycle.DeltaTimeSeconds,
                feedbackEvidence = "leader-feedback-transformed-to-fleet-center-not-atomic-device-frame",
                commandEvidence = "adapter-return-not-chassis-acknowledgement-or-achieved-velocity"
            }, false);
            capturedCycles++;
        });
    }

    /// <summary>
    /// The wheel twist is recorded only when feedback is present and valid. The requested omega
    /// always comes from the command.
    /// </summary>
    internal void LegacyFleetRotationSample(
        VehicleControlFeedback? feedback, Twist2D command,
        VehicleMotionControl.Chassis.MultiSteer.MultiSteerSetpointStatus status,
        string phase)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            var observation = feedback?.VelocityObservation;
            output.Write("rotation_sample", new
            {
                motionId,
                sourceId,
                referenceId = rotationReferenceId,
                segmentIndex,
                phase,
                requestedOmega = command.OmegaRadiansPerSecond,
                wheelTwist = feedback?.IsValid == true
                    ? Twist(feedback.Value.Velocity) : null,
                sourceSequence = observation?.SourceSequence,
                observedAtUtc = observation?.ObservedAtUtc,
                outputStatus = status.ToString(),
                commandEvidence = "adapter-return-not-chassis-acknowledgement-or-achieved-velocity"
            }, false);
        });
    }

    /// <summary>
    /// State is always reported as present. The output operation and spin direction are derived
    /// from whether the phase is "preparing-wheels".
    /// </summary>
    internal void SingleRotationCycle(SingleRotationObservation cycle,
        SingleRotationWheelObservation[] wheels, string wheelCaptureError)
    {
        if (!Enabled) return;
        Observe(() =>
        {
            output.Write("rotation_cycle", new
            {
                motionId,
                sourceId,
                segmentIndex,
                scheme = "single-vehicle-angle-feedback",
                phase = cycle.Phase,
                cycleFresh = true,
                hasCurrentState = true,
                state = new
                {
                    yaw = cycle.ActualYawRadians,
                    vx = cycle.ActualBodyVelocity.VxMetersPerSecond,
                    vy = cycle.ActualBodyVelocity.VyMetersPerSecond,
                    omega = cycle.ActualBodyVelocity.OmegaRadiansPerSecond
                },
                targetYaw = cycle.TargetYawRadians,
                startYaw = cycle.StartYawRadians,
                targetAngle = cycle.TargetAngleRadians,
                rotatedAngle = cycle.RotatedAngleRadians,
                remainingAngle = cycle.RemainingAngleRadians,
                elapsedActiveSeconds = cycle.ElapsedSeconds,
                dt = cycle.DeltaTimeSeconds,
                reference = (object)null,
                bodyStopped = cycle.BodyStopped,
                wheelsStopped = cycle.WheelsStopped,
                stopped = cycle.BodyStopped && cycle.WheelsStopped is true,
                prepared = cycle.Prepared,
                outputOperation = cycle.Phase == "preparing-wheels" ? "PrepareSpin" : "Update",
                prepareSpinDirection = cycle.Phase == "preparing-wheels"
                    ? Math.Sign(cycle.RemainingAngleRadians)
                    : (int?)null,
                requestedTwist = Twist(new Twist2D(0, 0, cycle.RequestedOmega)),
                submittedTwist = (object)null,
                requestAccepted = (bool?)null,
                outputStatus = cycle.OutputStatus.ToString(),
                wheels = wheels?.Select(w => new
                {
                    id = w.Id,
                    targetAngleDegrees = w.TargetAngleDegrees,
                    actualAngleDegrees = w.ActualAngleDegrees,
                    targetSpeedMetersPerSecond = w.TargetSpeedMetersPerSecond,
                    actualSpeedMetersPerSecond = w.ActualSpeedMetersPerSecond
                }).ToArray(),
                wheelCaptureError,
                wheelEvidence =
                    "post-cycle-C-target-cache-and-mapped-feedback-IO-not-M-receipt-" +
                    "or-atomic-stop-check-snapshot",
                feedbackEvidence =
                    "existing-rotation-feedback-and-original-stop-check-result-null-means-check-skipped",
                commandEvidence =
                    "adapter-return-not-chassis-acknowledgement-or-achieved-velocity"
            }, false);
            capturedCycles++;
        });
    }
}
