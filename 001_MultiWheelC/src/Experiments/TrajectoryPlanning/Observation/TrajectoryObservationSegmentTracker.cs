/*
 * Confirms, from measured vehicle states, when the vehicle has finished one direction segment and
 * started the next. Each Update call must bring a strictly higher sequence id and a time no
 * earlier than the last accepted one; otherwise the confirmation resets. While on an eligible
 * terminal trajectory near the segment boundary, the phase moves in order: Planning, then
 * WaitingForStop after the first stopped sample, then WaitingForDirection once the stop has lasted
 * GearSwitchStopHoldSeconds. After DirectionConfirmationSamples consecutive samples moving in the
 * next segment's direction, it moves to Planning on the next segment. Reaching the end of the last
 * segment sets Completed. Every call returns an update carrying the current State snapshot.
 */
namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;

/// <summary>Immutable current state exposed by the direction confirmation tracker.</summary>
public sealed class TrajectoryObservationSegmentState {
    internal TrajectoryObservationSegmentState(
        int activeSegmentIndex,
        TrajectoryObservationSegmentPhase phase,
        TravelDirection? expectedDirection,
        int confirmedDirectionSamples) {
        ActiveSegmentIndex = activeSegmentIndex;
        Phase = phase;
        ExpectedDirection = expectedDirection;
        ConfirmedDirectionSamples = confirmedDirectionSamples;
    }

    public int ActiveSegmentIndex { get; }
    public TrajectoryObservationSegmentPhase Phase { get; }
    public TravelDirection? ExpectedDirection { get; }
    public int ConfirmedDirectionSamples { get; }
}

/// <summary>One immutable result from advancing the direction confirmation tracker.</summary>
public sealed class TrajectoryObservationSegmentUpdate {
    internal TrajectoryObservationSegmentUpdate(
        bool advanced,
        bool completed,
        string diagnostic,
        TrajectoryObservationSegmentState state) {
        Advanced = advanced;
        Completed = completed;
        // A null diagnostic becomes an empty string, but a state is required.
        Diagnostic = diagnostic ?? string.Empty;
        State = state ?? throw new ArgumentNullException(nameof(state));
    }

    public bool Advanced { get; }
    public bool Completed { get; }
    public string Diagnostic { get; }
    public TrajectoryObservationSegmentState State { get; }
}

/// <summary>
/// Confirms direction transitions from real arrival at the connection boundary and successful
/// projection, followed by a stop hold and consecutive speed samples in the next direction.
/// The measured state sequence must advance.
/// </summary>
public sealed class TrajectoryObservationSegmentTracker {
    /// <summary>
    /// The same projector instance serves the end-of-segment check and the next-segment start
    /// check.
    /// </summary>
    private readonly FrenetProjector projector = new FrenetProjector();
    private readonly IReadOnlyList<DirectionSegmentView> segments;
    private readonly TrajectoryObservationSettings settings;
    private readonly double stopSpeedTolerance;

    /// <summary>
    /// The sequence id and time of the last accepted sample are what each new sample is compared
    /// against.
    /// </summary>
    private long? lastSequenceId;
    private DateTimeOffset? lastUpdateAtUtc;
    /// <summary>
    /// Set when WaitingForStop is entered, and cleared on any reset or advance.
    /// </summary>
    private DateTimeOffset? stopHoldStartedAtUtc;
    private int confirmedDirectionSamples;

    public TrajectoryObservationSegmentTracker(
        IReadOnlyList<DirectionSegmentView> segments,
        TrajectoryObservationSettings settings,
        double stopSpeedTolerance) {
        // The segments must be non-empty and free of nulls, and each SegmentIndex must equal its
        // list position. This lets the tracker index segments directly by ActiveSegmentIndex.
        if (segments == null || segments.Count == 0) throw new ArgumentException("At least one direction segment is required.", nameof(segments));
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (!IsFinite(stopSpeedTolerance) || stopSpeedTolerance <= 0d) throw new ArgumentOutOfRangeException(nameof(stopSpeedTolerance));

        var snapshot = new List<DirectionSegmentView>(segments.Count);
        for (var index = 0; index < segments.Count; index++) {
            var segment = segments[index] ?? throw new ArgumentException("Direction segments cannot contain null values.", nameof(segments));
            if (segment.SegmentIndex != index) throw new ArgumentException("Direction segments must be ordered with consecutive indexes.", nameof(segments));
            snapshot.Add(segment);
        }

        this.segments = new ReadOnlyCollection<DirectionSegmentView>(snapshot);
        // The tracker keeps the validated snapshot rather than the caller's settings object. The
        // stop tolerance must be finite and strictly positive.
        this.settings = settings.CreateValidatedSnapshot();
        this.stopSpeedTolerance = stopSpeedTolerance;
        // Tracking always starts on segment 0 in the Planning phase.
        State = CreateState(0, TrajectoryObservationSegmentPhase.Planning, 0);
    }

    public TrajectoryObservationSegmentState State { get; private set; }

    public TrajectoryObservationSegmentUpdate Update(
        DateTimeOffset now,
        VehicleMotionState measuredState,
        EmTrajectory trajectory) {
        if (measuredState == null) throw new ArgumentNullException(nameof(measuredState));
        // A rejected sample is not recorded, so the next sample is still compared with the last
        // accepted one.
        if (!HasStrictlyNewEvidence(now, measuredState.SequenceId)) {
            return ResetConfirmation("换向确认已重置：状态序列或观察时间不连续。");
        }

        // The sample is recorded before the Completed check, so samples that are later ignored
        // still raise the bar for the next one.
        lastSequenceId = measuredState.SequenceId;
        lastUpdateAtUtc = now;

        // After completion, further accepted samples are ignored without changing State.
        if (State.Phase == TrajectoryObservationSegmentPhase.Completed) {
            return CreateUpdate(false, true, "方向段已完成，忽略后续观察样本。");
        }

        var current = segments[State.ActiveSegmentIndex];
        // If the terminal is not eligible, Planning simply keeps waiting, while either later phase
        // drops back to Planning.
        if (!IsEligibleTerminal(now, measuredState, trajectory, current)) {
            return State.Phase == TrajectoryObservationSegmentPhase.Planning
                ? CreateUpdate(false, false, "等待当前方向段的有效换向终点轨迹。")
                : ResetConfirmation("换向确认已重置：轨迹、终点或连接点投影不再满足条件。");
        }

        // On the last segment, an eligible terminal completes tracking at once, with no stop hold
        // or direction check.
        if (State.ActiveSegmentIndex + 1 >= segments.Count) {
            State = CreateState(State.ActiveSegmentIndex, TrajectoryObservationSegmentPhase.Completed, 0);
            return CreateUpdate(false, true, "方向段观察完成：已到达最后一个方向段末端。");
        }

        var signedSpeed = measuredState.SignedLongitudinalSpeedMetersPerSecond;
        switch (State.Phase) {
            case TrajectoryObservationSegmentPhase.Planning:
                // With a tolerance of 0.02 m/s, a speed of 0.015 starts the hold, while -0.03
                // keeps waiting.
                if (Math.Abs(signedSpeed) > stopSpeedTolerance) return CreateUpdate(false, false, "等待真实速度连续停车后确认换向。");
                stopHoldStartedAtUtc = now;
                confirmedDirectionSamples = 0;
                State = CreateState(State.ActiveSegmentIndex, TrajectoryObservationSegmentPhase.WaitingForStop, 0);
                return CreateUpdate(false, false, "已检测到停车样本，开始换向停车保持。");
            case TrajectoryObservationSegmentPhase.WaitingForStop:
                if (Math.Abs(signedSpeed) > stopSpeedTolerance) return ResetConfirmation("换向确认已重置：停车保持期间速度不为零。");
                // The hold is timed from the first stopped sample. For example, with a 1.0 s hold
                // started at 10.0 s, a sample at 10.6 s waits and one at 11.0 s moves on. The
                // value is set here because WaitingForStop is entered only through the Planning
                // branch.
                if (now - stopHoldStartedAtUtc.Value < TimeSpan.FromSeconds(settings.GearSwitchStopHoldSeconds)) {
                    return CreateUpdate(false, false, "等待连续停车保持完成。");
                }
                State = CreateState(State.ActiveSegmentIndex, TrajectoryObservationSegmentPhase.WaitingForDirection, 0);
                return CreateUpdate(false, false, "停车保持完成，等待下一方向的连续速度样本。");
            case TrajectoryObservationSegmentPhase.WaitingForDirection:
                var expected = segments[State.ActiveSegmentIndex + 1].Direction;
                // One wrong or too-slow sample sends the phase back to Planning, so a full stop
                // hold is needed again.
                if (!MatchesExpectedDirection(signedSpeed, expected)) {
                    return ResetConfirmation("换向确认已重置：下一方向速度样本符号或幅值无效。");
                }
                confirmedDirectionSamples++;
                // With three required samples, counts 1 and 2 stay in WaitingForDirection, and the
                // third advances.
                if (confirmedDirectionSamples < settings.DirectionConfirmationSamples) {
                    State = CreateState(State.ActiveSegmentIndex, TrajectoryObservationSegmentPhase.WaitingForDirection, confirmedDirectionSamples);
                    return CreateUpdate(false, false, "已确认下一方向速度样本 " + confirmedDirectionSamples + "/" + settings.DirectionConfirmationSamples + "。");
                }
                var next = State.ActiveSegmentIndex + 1;
                // The next segment starts in Planning with the hold time and sample count cleared.
                State = CreateState(next, TrajectoryObservationSegmentPhase.Planning, 0);
                stopHoldStartedAtUtc = null;
                confirmedDirectionSamples = 0;
                return CreateUpdate(true, false, "换向确认完成：方向段 " + (next - 1) + " 已切换到 " + next + "。");
            default:
                throw new InvalidOperationException("Unexpected direction-segment phase.");
        }
    }

    private bool HasStrictlyNewEvidence(DateTimeOffset now, long sequenceId) {
        // The first call is always accepted. After that, sequence ids must strictly increase,
        // while equal timestamps are allowed.
        return (!lastSequenceId.HasValue || sequenceId > lastSequenceId.Value) &&
               (!lastUpdateAtUtc.HasValue || now >= lastUpdateAtUtc.Value);
    }

    /// <summary>
    /// For the sample to qualify, the trajectory must belong to the current segment and direction
    /// and end in a gear switch or a goal. Its final point must match the segment, the terminal
    /// time must have passed, and the vehicle must project near the segment's end.
    /// </summary>
    private bool IsEligibleTerminal(DateTimeOffset now, VehicleMotionState measuredState, EmTrajectory trajectory, DirectionSegmentView current) {
        // && binds tighter than ||, so the last two comparisons together mean the terminal type is
        // neither GearSwitch nor Goal.
        if (trajectory == null ||
            trajectory.Metadata.SegmentIndex != current.SegmentIndex ||
            trajectory.Metadata.Direction != current.Direction ||
            trajectory.Metadata.TerminalType != EmTerminalType.GearSwitch &&
            trajectory.Metadata.TerminalType != EmTerminalType.Goal) {
            return false;
        }

        // Reads the last point, so the trajectory must have at least one point.
        var terminal = trajectory.Points[trajectory.Points.Count - 1];
        if (terminal.SegmentIndex != current.SegmentIndex || terminal.Direction != current.Direction) return false;
        // The terminal time is when the trajectory takes effect plus the last point's offset;
        // earlier samples are not eligible.
        var terminalTime = trajectory.Metadata.EffectiveAtUtc + TimeSpan.FromSeconds(terminal.TimeFromStart);
        if (now < terminalTime) return false;

        FrenetProjection projection;
        // The window and hint are pinned to LengthMeters, so the pose counts only if it lies
        // within the tolerance of the segment's end.
        if (!projector.TryProject(measuredState.Pose, current, current.LengthMeters, current.LengthMeters, settings.GearSwitchProjectionToleranceMeters, current.LengthMeters, out projection)) {
            return false;
        }
        // A Goal terminal qualifies only on the last segment. On any other segment it never
        // starts a direction change.
        if (trajectory.Metadata.TerminalType == EmTerminalType.Goal) return State.ActiveSegmentIndex + 1 >= segments.Count;
        if (State.ActiveSegmentIndex + 1 >= segments.Count) return true;

        var next = segments[State.ActiveSegmentIndex + 1];
        // The window is pinned to 0, so the pose must also lie within the tolerance of the next
        // segment's start.
        return projector.TryProject(measuredState.Pose, next, 0d, 0d, settings.GearSwitchProjectionToleranceMeters, 0d, out projection);
    }

    private bool MatchesExpectedDirection(double signedSpeed, TravelDirection expectedDirection) {
        // The speed must be finite and at least the confirmation speed in magnitude, so a zero
        // speed never matches.
        if (!IsFinite(signedSpeed) || Math.Abs(signedSpeed) < settings.DirectionConfirmationSpeedMetersPerSecond) return false;
        return expectedDirection == TravelDirection.Forward ? signedSpeed > 0d : signedSpeed < 0d;
    }

    /// <summary>
    /// Clears the hold and the sample count but keeps the active segment index, so progress on
    /// earlier segments is never undone.
    /// </summary>
    private TrajectoryObservationSegmentUpdate ResetConfirmation(string diagnostic) {
        stopHoldStartedAtUtc = null;
        confirmedDirectionSamples = 0;
        State = CreateState(State.ActiveSegmentIndex, TrajectoryObservationSegmentPhase.Planning, 0);
        return CreateUpdate(false, false, diagnostic);
    }

    private TrajectoryObservationSegmentState CreateState(int activeSegmentIndex, TrajectoryObservationSegmentPhase phase, int samples) {
        // ExpectedDirection is null on the last segment, which has no next segment.
        var expected = activeSegmentIndex + 1 >= segments.Count ? (TravelDirection?)null : segments[activeSegmentIndex + 1].Direction;
        return new TrajectoryObservationSegmentState(activeSegmentIndex, phase, expected, samples);
    }

    private TrajectoryObservationSegmentUpdate CreateUpdate(bool advanced, bool completed, string diagnostic) {
        return new TrajectoryObservationSegmentUpdate(advanced, completed, diagnostic, State);
    }

    private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
}
