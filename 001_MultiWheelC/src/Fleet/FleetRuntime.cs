/*
 * Runs the control cycle for a two-vehicle rigid fleet, one leader and one follower, that keep
 * their relative pose using AprilTag observations of the follower's two-leg target. Public request
 * methods called from other threads only raise Interlocked flags or Volatile fields. Update,
 * driven by the Run iterator about once per millisecond, reads those requests in a fixed priority
 * and then runs the leader or follower step. The leader captures three static samples from each
 * camera to build a FleetSetup, configures a session, and moves through Preparing, Driving,
 * Blocked and ObservationPaused using a shared motion revision number. The follower applies the
 * leader's commands, corrects from its own camera or from the leader's camera, and reports back
 * each cycle. StopSession is the common exit; when the vehicle is still moving it first coasts at
 * zero velocity, and diagnostics are published with Volatile writes after every cycle.
 */
using MDCSToolBox;
using MDCSToolBox.BasicStructures;
using MDCSToolBox.Clumsy.Pilot;
using MultiWheelC.Fleet;
using MultiWheelC.Perception.AprilTag;
using System.Diagnostics;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Geometry;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

/// <summary>双车刚性编队的1kHz运行时。</summary>
public sealed class FleetRuntime
{
    /// <summary>
    /// Automatic velocity requests whose timestamp is at least this old make ReadRequest stop the
    /// session. A client using SubmitVelocity must therefore resubmit within 0.5 s. Timed formation
    /// requests avoid the timeout because UpdateFormationVelocity rewrites the request every cycle.
    /// </summary>
    private const double InputTimeoutSeconds = 0.5;
    /// <summary>
    /// Upper bound on the zero-velocity coast that StopSession starts for a moving vehicle. Once
    /// the coast has lasted this long, Update finishes the stop immediately, whatever the chassis
    /// reports.
    /// </summary>
    private const double CoastStopTimeoutSeconds = 3.0;
    /// <summary>
    /// Polling limit shared by the pending-request wait and the overall wait in
    /// EstablishLayoutAsync, and by ReleaseLayoutAsync.
    /// </summary>
    private const double LayoutOperationTimeoutSeconds = 5.0;
    /// <summary>
    /// Planar speed threshold used by ApplyBoundedCorrection. With a base speed of 0.02 m/s the
    /// correction is dropped and the base velocity is returned unchanged; at 0.05 m/s the scaled
    /// correction is added.
    /// </summary>
    internal const double MinimumBaseSpeedForCorrectionMetersPerSecond = 0.03;
    private readonly PilotDefinition _pilot;
    private readonly MultiWheelChassisAdapter _chassis;
    private readonly FleetTransport _transport;
    private readonly AprilTagRelativePoseProvider _detector;
    private readonly FleetFollowerController _followerController;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Finite positive value in millimetres, checked in the constructor. CalculateSetup divides it
    /// by 1000 to build the cameraInTail offset.
    /// </summary>
    private readonly double _deltaDetectCenter;
    /// <summary>
    /// Each clamp centre is picked by vehicle id, with zero yaw. Vehicle A's configured values
    /// become the local centre when this car is vehicle A; otherwise vehicle B's do. CaptureLayout
    /// runs on the leader and passes the local centre as the front clamp and the peer centre as the
    /// rear clamp.
    /// </summary>
    private readonly Pose2D _localClampCenter;
    private readonly Pose2D _peerClampCenter;
    /// <summary>
    /// Reads the configuration flag through Volatile on every call, so switching the camera on or
    /// off takes effect on the next cycle.
    /// </summary>
    private readonly Func<bool> _cameraEnabled;
    private readonly double _maximumObservationAge;
    private readonly double _recoveryPositionTolerance;
    private readonly double _recoveryYawTolerance;
    /// <summary>
    /// Longest trusted-observation age for which the follower may keep moving on its last accepted
    /// pose. The constructor rejects values below the maximum frame age.
    /// </summary>
    private readonly double _cameraOpenLoopTimeout;

    // 相机和观测状态只允许当前后台运行循环读取或修改。
    private readonly double _maximumSingleHold;
    private MultiWheelC.Perception.AprilTag.AprilTagPerception? _camera;
    private string _observationFailure = "";
    /// <summary>
    /// Monotonic timestamp of the last accepted two-tag frame. Together with
    /// _observationInitialAge, the frame's age on arrival, it lets UpdateObservation keep
    /// increasing _observationAge between frames.
    /// </summary>
    private long _observationReceivedAt;
    private double _observationInitialAge;
    private double _observationAge;
    /// <summary>
    /// Follower-reported samples and leader-local samples. Each list is filled to three, matching
    /// MeanStaticObservation's exact count, and CaptureLayout clears both whenever a precondition
    /// lapses.
    /// </summary>
    private readonly List<Pose2D> _captureSamples = new(3);
    private readonly List<Pose2D> _leaderCaptureSamples = new(3);
    /// <summary>
    /// Weight in [0,1] for the follower's own correction. It is set to 1 on the first accepted
    /// pose, moves by dt divided by the maximum frame age each cycle (down while held, up
    /// otherwise), and is forced to 0 by ClearObservation.
    /// </summary>
    private double _correctionScale;
    private bool _observationHeld;
    private bool _observationInterrupted;
    private bool _observationCurrent;
    /// <summary>
    /// True when the last accepted pose came from a single-tag hold. CreateLeaderMotion then
    /// advertises the shorter single-hold age limit to the follower.
    /// </summary>
    private bool _lastAcceptedWasSingle;
    private bool _observationOpenLoop;
    /// <summary>
    /// Set only while the follower is Driving with a non-zero base velocity. Open-loop continuation
    /// requires it, so a follower that has not yet moved pauses instead.
    /// </summary>
    private bool _hasDriven;
    private bool _peerAvoidanceSeen;
    /// <summary>
    /// Kept through interrupted clears. It is the reference for jump rejection, the follower's
    /// open-loop pose fallback, and the leader's basis for CreateLeaderMotion.
    /// </summary>
    private Pose2D? _lastAcceptedObservation;
    private FleetReport? _lastFollowerReport;
    private FaultDiagnostic? _lastFault;
    private RejectedObservationDiagnostic? _lastRejectedObservation;
    private CorrectionDiagnostic? _correctionDiagnostic;
    /// <summary>
    /// Scratch value reset at the start of Update and published to _correctionDiagnostic at its
    /// end, so readers see one whole cycle's value or null.
    /// </summary>
    private CorrectionDiagnostic? _cycleCorrectionDiagnostic;
    private GeometryDiagnostic? _geometryDiagnostic;
    private StatusSnapshot? _statusDiagnostic;
    private DateTime? _lastLeaderCaptureUtc;
    /// <summary>
    /// Follower-side history of published report sequences with their send timestamps, trimmed to
    /// 256 entries. ReadLeaderMotion finds the report a leader motion was based on and adds the
    /// time since that report was sent to the motion's age.
    /// </summary>
    private readonly Queue<(long ReportSequence, long SentAt)> _sentReports = new();
    /// <summary>
    /// Leader-camera state as seen by the follower. The trusted capture time never moves backwards,
    /// and the age keeps increasing from the arrival timestamp until a newer frame arrives.
    /// </summary>
    private DateTime? _remoteTrustedCaptureUtc;
    private long _remoteObservationReceivedAt;
    private double _remoteObservationInitialAge;
    private double _remoteObservationAge;
    private bool _remoteObservationHeld;
    private bool _remoteObservationCurrent;
    private double _remoteObservationMaximumAge;
    /// <summary>
    /// The follower's active correction source and its fade-in weight. Switching source resets the
    /// weight to zero, so the new source ramps in.
    /// </summary>
    private FleetCorrectionSource _correctionSource = FleetCorrectionSource.FollowerSelfCapture;
    private double _sourceCorrectionScale = 1.0;

    // 共享配置和角色状态。
    private FleetCommand? _configuration;
    private Guid _session;
    /// <summary>
    /// Leader command sequence, incremented by every CreateCommand. On the follower it is not used;
    /// the follower echoes the last applied command sequence through _lastAppliedSequence instead.
    /// </summary>
    private long _sequence;
    private long _reportSequence;
    /// <summary>
    /// Motion preparation batch number. The leader increments it on each new preparation, on
    /// entering a pause, and on a zero request while Driving. The follower treats a change as a new
    /// batch that resets its readiness, and faults on a decrease.
    /// </summary>
    private long _revision;
    private long _lastAppliedSequence;
    private long _lastCaptureSequence;
    /// <summary>
    /// Sequence of the first Stop or Release command sent since the last entry into Stopped; 0
    /// means none has been sent yet. IsStopConfirmed waits for the follower to have applied at
    /// least this sequence.
    /// </summary>
    private long _stopCommandSequence;
    /// <summary>
    /// Three-state value. 0 means the next motion-allowing command's sequence has not been recorded
    /// yet. A positive value means the leader is waiting for the follower to apply that command. -1
    /// means it has, after which requests go through without rescaling.
    /// </summary>
    private long _releaseCommandSequence;
    /// <summary>
    /// Timestamp from which the capture, configuration, re-establishment and pause phases measure
    /// their timeouts and ordering.
    /// </summary>
    private long _phaseStarted;
    /// <summary>
    /// Fleet velocity currently being prepared or driven. SendLatest splits it into the follower
    /// part each cycle, so any value written here reaches the follower on the next send.
    /// </summary>
    private Twist2D _preparingVelocity;
    private Pose2D? _observation;
    private DateTime? _observationCapturedAtUtc;
    private DateTime? _observationTrustedCaptureUtc;
    private DateTime? _lastCaptureUtc;
    private FleetInputSource _inputSource;
    /// <summary>
    /// Whether this runtime currently commands the chassis. StopSession calls Stop on the chassis,
    /// and may coast, only when this is set.
    /// </summary>
    private bool _ownsMotion;
    /// <summary>
    /// Manual input is used only after it has been seen centred once since the session started or
    /// was last stopped.
    /// </summary>
    private bool _manualArmed;
    private bool _followerReady;
    /// <summary>
    /// Set by every StopSession while a manual mode is active. It is cleared only when the mode
    /// becomes invalid or a new layout is captured, so the automatic manual restart needs the
    /// operator to leave manual mode first.
    /// </summary>
    private bool _manualRestartNeedsRelease;
    private bool _alarmStop;
    /// <summary>
    /// The follower rejects a Configure whose ConfigurationReportSequence is below this value.
    /// After a local reset or fatal alarm it becomes the next report sequence, so only a start
    /// based on a later report is accepted.
    /// </summary>
    private long _minimumConfigurationReportSequence;
    /// <summary>
    /// Request flags raised from other threads with Interlocked.Exchange and consumed by the loop.
    /// _startRequested stores the input source plus one, so 0 means no request.
    /// </summary>
    private int _captureRequested;
    private int _startRequested;
    private int _stopRequested;
    private int _runStarted;
    private int _releaseLayoutRequested;
    private int _reestablishRequested;
    /// <summary>
    /// Transport handshakes of the re-establishment sequence. Each one is also stored in _sending,
    /// so the next step waits until it has finished.
    /// </summary>
    private Task<Guid>? _layoutRecoveryToken;
    private Task<FleetLeadershipReply>? _leadershipRequest;
    private bool _leadershipApplied;
    /// <summary>
    /// Follower timestamp of the last PrepareLayout. HasPreparedLayout treats the prepared state as
    /// live for five seconds after it.
    /// </summary>
    private long? _preparedForLayoutAt;
    private bool _layoutReleased;
    private bool _sawPreparation;
    private bool _blocked;
    /// <summary>
    /// Coast state. While _coastBeforeStop is set, Update commands zero velocity and delays the
    /// real StopSession; the reason, cancel flag and any pending layout release to apply at the end
    /// are kept in these fields.
    /// </summary>
    private bool _coastBeforeStop;
    private bool _coastReleaseLayout;
    private bool _coastCancelLayout = true;
    private long _coastStartedAt;
    /// <summary>
    /// At most one outstanding transport operation. Several steps wait for IsCompleted before
    /// sending, and ObserveSendResult collects its outcome at the start of each cycle.
    /// </summary>
    private Task _sending = Task.CompletedTask;
    private string _coastStopReason = "";
    private VelocityRequest? _automaticRequest;
    private FormationVelocityRequest? _formationVelocity;

    private int _motorResetRequested;
    /// <summary>
    /// Set for a single cycle when the follower held zero velocity because no fresh command
    /// arrived. It is copied into the status snapshot.
    /// </summary>
    private bool _communicationHold;

    /// <summary>编队装配数据；只在已请求或已完成建队时有效。</summary>
    public FleetSetup? Setup { get; private set; }
    /// <summary>
    /// Rebuilt from Setup and the transport's role ids on every read, so it follows a change of
    /// leader.
    /// </summary>
    public FleetLayout? Layout => Setup?.ToLayout(_transport.LeaderVehicleId, _transport.FollowerVehicleId);
    public FleetRuntimeState State { get; private set; } = FleetRuntimeState.Idle;
    public string LastError { get; private set; } = "";
    public string ObservationPauseReason { get; private set; } = "";
    public int LocalVehicleId => _transport.LocalVehicleId;
    public int LeaderVehicleId => _transport.LeaderVehicleId;
    public int FollowerVehicleId => _transport.FollowerVehicleId;
    public bool IsLeader => _transport.IsLeader;
    /// <summary>
    /// The leader has no open-loop flag of its own and relays the follower's last report. The
    /// follower uses the value it computes in UpdateFollower.
    /// </summary>
    public bool IsObservationOpenLoop => State is FleetRuntimeState.Preparing or FleetRuntimeState.Driving or FleetRuntimeState.Blocked
        && (_transport.IsLeader ? LastFollowerReport?.ObservationOpenLoop == true : _observationOpenLoop);
    internal FaultDiagnostic? LastObservationPause { get; private set; }
    /// <summary>
    /// Capture completes only when both lists hold three samples, so the smaller count is the
    /// progress.
    /// </summary>
    public int CapturedSampleCount => Math.Min(_captureSamples.Count, _leaderCaptureSamples.Count);
    public FleetCorrectionSource CorrectionSource => _transport.IsLeader ? LastFollowerReport?.CorrectionSource ?? FleetCorrectionSource.FollowerSelfCapture : _correctionSource;
    /// <summary>
    /// True only when the layout was captured with leader-side samples. It gates the leader-camera
    /// correction path in both roles.
    /// </summary>
    private bool HasLeaderCamera => Setup?.TargetTwoLegPoseInLeader.HasValue == true;
    /// <summary>
    /// Null until a trusted two-tag frame has been accepted. After that, held frames keep the age
    /// counting from that frame.
    /// </summary>
    internal double? LocalObservationAgeSeconds => _observationTrustedCaptureUtc.HasValue ? _observationAge : null;
    internal bool LocalObservationValid => _observation.HasValue;
    internal bool LocalObservationHeld => _observationHeld;
    internal bool LocalObservationCurrent => _observationCurrent;
    internal string LocalObservationFailure => _observationFailure;
    /// <summary>
    /// The loop writes these objects with Volatile.Write and they are read here with Volatile.Read,
    /// so other threads get a fully published object.
    /// </summary>
    public FleetReport? LastFollowerReport => Volatile.Read(in _lastFollowerReport);
    internal FaultDiagnostic? LastFault => Volatile.Read(in _lastFault);
    internal RejectedObservationDiagnostic? LastRejectedObservation => Volatile.Read(in _lastRejectedObservation);
    internal CorrectionDiagnostic? LastCorrectionDiagnostic => Volatile.Read(in _correctionDiagnostic);
    internal GeometryDiagnostic? LastGeometryDiagnostic => Volatile.Read(in _geometryDiagnostic);
    internal FleetTransport.ReportDiagnostics ReadReportDiagnostics() => _transport.ReadReportDiagnostics();
    internal FleetSerialChannel.Diagnostics ReadSerialDiagnostics() => _transport.ReadSerialDiagnostics();
    internal FleetTransport.CommandDiagnostics ReadCommandDiagnostics() => _transport.ReadCommandDiagnostics();
    internal FleetCommunicationTrace CommunicationTrace => _transport.Trace;
    internal bool? ManualRestartNeedsRelease => _transport.IsLeader ? _manualRestartNeedsRelease : null;
    internal bool? ManualArmed => _transport.IsLeader ? _manualArmed : null;
    /// <summary>
    /// Leader-only check that both vehicles have stopped. Locally it needs Stopped, no queued stop
    /// request, a Stop or Release already sent, and rest. From the follower it needs a report for
    /// this session that applied that command, shows rest and carries no fault.
    /// </summary>
    public bool IsStopConfirmed =>
        _transport.IsLeader
        && State == FleetRuntimeState.Stopped
        && Volatile.Read(in _stopRequested) == 0
        && _stopCommandSequence > 0
        && IsStationary
        && _transport.TryGetReport(out FleetReport? report)
        && report.SessionId == _session
        && report.LastAppliedCommandSequence >= _stopCommandSequence
        && report.IsStationary
        && report.Fault.Length == 0;
    /// <summary>
    /// A release counts as confirmed once the layout is cleared and no release request is queued.
    /// When a session id exists, the stop must also be confirmed.
    /// </summary>
    public bool IsLayoutReleaseConfirmed => _layoutReleased && Setup is null
        && Volatile.Read(in _releaseLayoutRequested) == 0
        && (_session == Guid.Empty || IsStopConfirmed);

    /// <summary>
    /// Checks that the pilot's car number matches the transport, that the detect distance is a
    /// finite positive millimetre value, and that the frame age, hold and jump thresholds are
    /// usable. It then connects the detector to the camera field that the loop updates.
    /// </summary>
    public FleetRuntime(
        PilotDefinition pilot,
        FleetTransport transport,
        FleetFollowerController followerController,
        PilotConfig configuration,
        TimeProvider? clock = null)
    {
        _pilot = pilot ?? throw new ArgumentNullException(nameof(pilot));
        _chassis = pilot.MotionChassis ?? throw new ArgumentException("请先初始化本车MotionChassis。");
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _followerController = followerController ?? throw new ArgumentNullException(nameof(followerController));
        ArgumentNullException.ThrowIfNull(configuration);
        if (pilot.CarNum != transport.LocalVehicleId)
        {
            throw new ArgumentException("Pilot车号与通信车号不一致。");
        }
        if (!float.IsFinite(configuration.DeltaDetectCenter) || configuration.DeltaDetectCenter <= 0)
        {
            throw new ArgumentException("DeltaDetectCenter须为正数，单位mm。");
        }

        _deltaDetectCenter = configuration.DeltaDetectCenter;
        Pose2D vehicleA = new(configuration.FleetVehicleAClampCenterXMeters, configuration.FleetVehicleAClampCenterYMeters, 0);
        Pose2D vehicleB = new(configuration.FleetVehicleBClampCenterXMeters, configuration.FleetVehicleBClampCenterYMeters, 0);
        (_localClampCenter, _peerClampCenter) = pilot.CarNum == configuration.FleetVehicleAId ? (vehicleA, vehicleB) : (vehicleB, vehicleA);
        _clock = clock ?? TimeProvider.System;
        _maximumObservationAge = configuration.AprilTagMaximumFrameAgeSeconds;
        _maximumSingleHold = Math.Min(configuration.AprilTagSingleHoldSeconds, _maximumObservationAge);
        _cameraOpenLoopTimeout = configuration.FleetCameraOpenLoopTimeoutSeconds;
        _recoveryPositionTolerance = configuration.AprilTagRecoveryPositionToleranceMeters;
        // Converts degrees to radians; the check below caps the result at π, i.e. 180 degrees.
        _recoveryYawTolerance = configuration.AprilTagRecoveryYawToleranceDegrees * Math.PI / 180.0;
        if (!double.IsFinite(_maximumObservationAge) || _maximumObservationAge <= 0
            || !double.IsFinite(_maximumSingleHold) || _maximumSingleHold <= 0
            || !double.IsFinite(_recoveryPositionTolerance) || _recoveryPositionTolerance <= 0
            || !double.IsFinite(_recoveryYawTolerance) || _recoveryYawTolerance <= 0 || _recoveryYawTolerance > Math.PI)
        {
            throw new ArgumentException("相机帧龄和恢复跳变门限须为有限正数，航向门限不超过180度。");
        }
        // The open-loop window must be at least the frame age; for example, a 0.25 s frame age
        // with a 0.2 s open-loop timeout is rejected.
        if (!double.IsFinite(_cameraOpenLoopTimeout) || _cameraOpenLoopTimeout < _maximumObservationAge)
        {
            throw new ArgumentException("相机开环期限须为有限正数，且不小于有效帧龄。");
        }
        _cameraEnabled = () => Volatile.Read(in configuration.EnableAprilTagPerception);
        // The provider reads _camera through a delegate, so the instance swapped in by
        // UpdateObservation is picked up without recreating the provider.
        _detector = new AprilTagRelativePoseProvider(() => _camera, TimeSpan.FromSeconds(_maximumObservationAge));
    }

    /// <summary>
    /// Only raises the flag. UpdateLeader consumes it on its next cycle, checks the session, camera
    /// and rest conditions, and then starts capture.
    /// </summary>
    public void RequestLayoutCapture()
    {
        RequireLeader();
        Interlocked.Exchange(ref _captureRequested, 1);
    }

    /// <summary>请求由本车发起两车停车建队。</summary>
    public void RequestReestablishLayout()
    {
        // Allowed only in rest states. The transport reservation is taken before the flag is
        // raised; UpdateReestablishment consumes the flag on the next cycle.
        if (State is not (FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted))
        {
            throw new InvalidOperationException("请先停止当前操作，再建立编队。");
        }
        // A follower may not start re-establishment while it holds a layout, the transport reports
        // an established layout, or a layout was prepared within the last five seconds.
        if (!IsLeader && (IsInFormation || HasPreparedLayout))
        {
            throw new InvalidOperationException("请先由本次主车解除编队，再更换建队发起车。");
        }
        _transport.ReserveLeadershipRequest();
        Interlocked.Exchange(ref _reestablishRequested, 1);
    }

    /// <summary>与解除编队相同，全部车队状态由当前控制循环处理。</summary>
    public async Task EstablishLayoutAsync(CancellationToken cancellationToken = default)
    {
        if (!IsCommunicationRunning)
        {
            throw new InvalidOperationException("车队通信尚未启动，不能建立编队。");
        }
        if (State is not (FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted))
        {
            throw new InvalidOperationException($"当前车队状态为{State}，请先停止会话再建立布局。{LastError}");
        }
        Stopwatch feedbackClock = Stopwatch.StartNew();
        while (!_pilot.IsMotorFeedbackFresh)
        {
            if (feedbackClock.Elapsed.TotalSeconds >= 0.5)
            {
                throw new TimeoutException("等待M反馈更新超过500ms，未建立编队；请确认M/C版本配套及IO连接。");
            }
            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }
        // Success is detected by reference: only a Setup object different from the one held before
        // the request counts, so an existing layout cannot end the wait early.
        FleetSetup? previousSetup = Setup;
        bool completed = false;
        bool captureStarted = false;
        Stopwatch clock = Stopwatch.StartNew();
        RequestReestablishLayout();
        try
        {
            while (true)
            {
                await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                if (!IsCommunicationRunning)
                {
                    throw new InvalidOperationException("采集期间车队循环已退出。");
                }
                // Until the loop consumes the request, State still shows the old rest state, so
                // only the timeout is checked here.
                if (IsLayoutReestablishmentPending)
                {
                    if (clock.Elapsed.TotalSeconds >= LayoutOperationTimeoutSeconds)
                    {
                        throw new TimeoutException("建队请求超过5秒未处理，请检查本车车队循环。");
                    }
                    continue;
                }
                FleetRuntimeState state = State;
                if (state == FleetRuntimeState.Faulted)
                {
                    throw new InvalidOperationException("建立车队布局失败：" + LastError);
                }
                if (Setup is not null && !ReferenceEquals(Setup, previousSetup))
                {
                    completed = true;
                    break;
                }
                // Stopped is a normal starting state, so it counts as cancellation only after
                // Capturing has been seen at least once.
                captureStarted |= state == FleetRuntimeState.Capturing;
                if (state == FleetRuntimeState.Stopped && captureStarted)
                {
                    throw new OperationCanceledException("车队布局采集已被停止。");
                }
                if (state is not (FleetRuntimeState.Idle or FleetRuntimeState.Capturing or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted or FleetRuntimeState.Reestablishing))
                {
                    throw new InvalidOperationException($"采集期间车队状态被切换为{state}。");
                }
                if (clock.Elapsed.TotalSeconds >= LayoutOperationTimeoutSeconds)
                {
                    throw new TimeoutException("等待车队布局超过5秒，请检查两车循环、停稳反馈和两腿检测。");
                }
            }
        }
        finally
        {
            // Exceptions, cancellation and timeouts all pass through here, so a half-finished
            // handshake or capture is stopped by the loop.
            if (!completed)
            {
                RequestStop();
            }
        }
    }

    /// <summary>本车持有布局，或通信层记录已建立编队。</summary>
    public bool IsInFormation => Setup is not null || _transport.HasEstablishedLayout;
    public bool IsCommunicationRunning => _transport.IsRunning;
    internal bool IsLayoutReestablishmentPending => Volatile.Read(in _reestablishRequested) != 0;
    /// <summary>
    /// Stores the source value plus one; UpdateLeader decodes it with start - 1.
    /// </summary>
    public void RequestStart(FleetInputSource source)
    {
        RequireLeader();
        if (!Enum.IsDefined(source))
        {
            throw new ArgumentOutOfRangeException(nameof(source));
        }
        Interlocked.Exchange(ref _startRequested, (int)source + 1);
    }

    /// <summary>
    /// Clears any timed formation request so it cannot overwrite this velocity, and timestamps the
    /// request so ReadRequest can time it out.
    /// </summary>
    public void SubmitVelocity(Twist2D velocity)
    {
        RequireLeader();
        Volatile.Write(ref _formationVelocity, null);
        Volatile.Write(ref _automaticRequest, new VelocityRequest(velocity, _clock.GetTimestamp()));
    }

    /// <summary>
    /// Starts an automatic session that holds the fleet velocity for the given time once Driving,
    /// then brings both vehicles to rest; the session then rests in Ready (FleetConstantVelocity).
    /// </summary>
    public void RequestFormationVelocity(Twist2D velocity, double durationSeconds, DateTime requestedAtUtc)
    {
        RequireLeader();
        if (Setup is null)
        {
            throw new InvalidOperationException("请先完成车队布局。");
        }
        Volatile.Write(ref _formationVelocity, new FormationVelocityRequest(velocity, durationSeconds, requestedAtUtc));
        RequestStart(FleetInputSource.Automatic);
    }

    /// <summary>
    /// Feeds a timed formation velocity as the automatic input. Returns true once it has ended with
    /// both vehicles still, which holds the session in Ready at zero speed.
    /// </summary>
    private bool UpdateFormationVelocity(FleetReport report, double dt)
    {
        FormationVelocityRequest? formation = Volatile.Read(in _formationVelocity);
        if (formation is null || _inputSource != FleetInputSource.Automatic)
        {
            return false;
        }
        if (State == FleetRuntimeState.Driving)
        {
            // The timer starts on the first cycle the session is Driving, not at request time, so
            // wheel preparation does not use up the duration.
            formation.DrivingSince ??= _clock.GetTimestamp();
        }
        // For example, with 2 s requested, once 2 s have passed since Driving began the automatic
        // request switches to zero.
        bool elapsed = formation.DrivingSince is long since
            && _clock.GetElapsedTime(since).TotalSeconds >= formation.DurationSeconds;
        // Completion needs the time to have elapsed, the zero request to have put the leader in
        // Preparing, and both vehicles at rest. Once Completed is set, every later cycle returns
        // here and holds Ready at zero velocity.
        if (formation.Completed || (elapsed && State == FleetRuntimeState.Preparing && IsStationary && report.IsStationary))
        {
            formation.Completed = true;
            _preparingVelocity = Twist2D.Zero;
            _chassis.Update(Twist2D.Zero, dt);
            State = FleetRuntimeState.Ready;
            return true;
        }
        // Rewritten every cycle, so ReadRequest's 0.5 s input timeout does not fire during a timed
        // run.
        Volatile.Write(ref _automaticRequest,
            new VelocityRequest(elapsed ? Twist2D.Zero : formation.Velocity, _clock.GetTimestamp()));
        return false;
    }

    public void RequestStop() => Interlocked.Exchange(ref _stopRequested, 1);
    internal int MotorResetHandledSequence { get; private set; }

    /// <summary>通信停止且车队处于空闲或停止状态时，外层可安全重建驱动。</summary>
    internal bool IsTerminatedAndStopped =>
        !_transport.IsRunning
        && State is FleetRuntimeState.Idle or FleetRuntimeState.Stopped;

    /// <summary>
    /// The loop swaps the value back to zero and records it in MotorResetHandledSequence once the
    /// reset stop has run.
    /// </summary>
    internal void RequestMotorReset(int sequence) => Interlocked.Exchange(ref _motorResetRequested, sequence);

    /// <summary>
    /// Only raises the flag. Update checks it before the stop flag, so within one cycle a release
    /// is handled ahead of a stop.
    /// </summary>
    public void RequestReleaseLayout()
    {
        RequireLeader();
        Interlocked.Exchange(ref _releaseLayoutRequested, 1);
    }

    /// <summary>仅循环成功确认双方已停稳且布局被释放后返回。</summary>
    public async Task ReleaseLayoutAsync(CancellationToken cancellationToken = default)
    {
        RequireLeader();
        RequestReleaseLayout();
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            if (!IsCommunicationRunning)
            {
                throw new InvalidOperationException("解除期间车队循环已退出，未确认双方解除。");
            }
            if (IsLayoutReleaseConfirmed)
            {
                return;
            }
            if (clock.Elapsed.TotalSeconds >= LayoutOperationTimeoutSeconds)
            {
                throw new TimeoutException(DescribeReleaseTimeout());
            }
            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>按1kHz周期调用的车队控制步。</summary>
    public void Update(double deltaTimeSeconds)
    {
        _communicationHold = false;
        _cycleCorrectionDiagnostic = null;
        try
        {
            // A gap of more than 0.5 s between cycles, such as a stalled caller, faults the
            // session through the catch below instead of applying one large step.
            if (!double.IsFinite(deltaTimeSeconds) || deltaTimeSeconds <= 0 || deltaTimeSeconds > 0.5)
            {
                throw new InvalidOperationException("车队控制周期无效或中断超过500ms。");
            }
            if (!_transport.IsRunning)
            {
                throw new InvalidOperationException("车队通信未运行。");
            }

            _ = _pilot.IsMotorFeedbackFresh;
            ObserveSendResult();
            int motorResetSequence = Interlocked.Exchange(ref _motorResetRequested, 0);
            // A requested or pending motor reset stops at once as a plain stop and marks an alarm
            // stop. Raising the minimum configuration report sequence makes the follower refuse a
            // start built on any report sent before this point.
            if (motorResetSequence != 0 || _pilot.MotionResetPending)
            {
                _alarmStop = true;
                _minimumConfigurationReportSequence = _reportSequence + 1;
                _transport.InvalidateLayoutRecovery();
                StopSession("", cancelLayoutRequest: true, immediate: true);
                if (motorResetSequence != 0)
                {
                    MotorResetHandledSequence = motorResetSequence;
                }
            }
            else if (!_coastBeforeStop)
            {
            // IsStationary is false at alarm level 2, so this non-immediate stop coasts whenever
            // the runtime owns motion and has a layout.
            bool localMChassisFatal = ((BasicPilotBase)_pilot).AlarmLevel == 2;
            if (localMChassisFatal)
            {
                _alarmStop = true;
                _minimumConfigurationReportSequence = _reportSequence + 1;
                _transport.InvalidateLayoutRecovery();
                StopSession("本车M层严重报警，车队已停止；报警解除后须人工重新启动或重新建立编队。");
            }
            else if (Interlocked.Exchange(ref _releaseLayoutRequested, 0) != 0)
            {
                _transport.InvalidateLayoutRecovery();
                ReleaseLayout();
            }
            else if (Interlocked.Exchange(ref _stopRequested, 0) != 0)
            {
                Interlocked.Exchange(ref _captureRequested, 0);
                Interlocked.Exchange(ref _startRequested, 0);
                _transport.InvalidateLayoutRecovery();
                StopSession("", cancelLayoutRequest: true);
            }
            else
            {
            // Leadership requests are answered first. While Reestablishing, UpdateReestablishment
            // returns true and the normal role step is skipped.
            ProcessLeadershipRequest();
            if (!UpdateReestablishment(deltaTimeSeconds))
            {
                if (_transport.IsLeader)
                {
                    UpdateLeader(deltaTimeSeconds);
                }
                else
                {
                    UpdateFollower(deltaTimeSeconds);
                }
            }
            }
            }
            else if (((BasicPilotBase)_pilot).AlarmLevel == 2)
            {
                _alarmStop = true;
                _minimumConfigurationReportSequence = _reportSequence + 1;
                _transport.InvalidateLayoutRecovery();
                _coastStopReason = string.IsNullOrEmpty(_coastStopReason)
                    ? "本车M层严重报警，车队已停止；报警解除后须人工重新启动或重新建立编队。"
                    : _coastStopReason;
            }
        }
        catch (Exception ex)
        {
            // Immediate stop: a failing cycle stops the chassis without coasting and leaves the
            // session Faulted with the exception message.
            StopSession(ex.Message, immediate: true);
        }
        // Coast step. It commands zero velocity and moves motion states back to Preparing, so
        // SendLatest sends a zero, motion-blocked command to the follower. The stop is finished
        // with the saved reason once the chassis rejects the setpoint or three seconds have
        // passed; rest alone does not end the coast.
        if (_coastBeforeStop)
        {
            try
            {
                MultiSteerSetpointStatus coastStatus = _chassis.Update(Twist2D.Zero, deltaTimeSeconds);
                _preparingVelocity = Twist2D.Zero;
                if (State is FleetRuntimeState.Driving or FleetRuntimeState.Blocked or FleetRuntimeState.ObservationPaused)
                {
                    State = FleetRuntimeState.Preparing;
                }
                if (coastStatus == MultiSteerSetpointStatus.Rejected
                    || _clock.GetElapsedTime(_coastStartedAt).TotalSeconds >= CoastStopTimeoutSeconds)
                {
                    StopSession(_coastStopReason, _coastCancelLayout, immediate: true);
                }
            }
            catch (Exception ex)
            {
                StopSession(ex.Message, immediate: true);
            }
        }
        // Runs even after a fault in this cycle, so the terminal command or the follower's fault
        // report goes out in the same cycle.
        SendLatest();
        Volatile.Write(ref _correctionDiagnostic, _cycleCorrectionDiagnostic);
        PublishGeometryDiagnostic();
        PublishStatusDiagnostic();
        PublishPeerAvoidanceLimit();
    }

    /// <summary>
    /// Publishes the layout distance between the two vehicle frames. When an observation and a
    /// target both exist, it also publishes where the peer would be in the local frame if the
    /// observed target were exactly at its layout target pose.
    /// </summary>
    private void PublishGeometryDiagnostic()
    {
        FleetSetup? setup = Setup;
        if (setup is null)
        {
            Volatile.Write(ref _geometryDiagnostic, null);
            return;
        }
        bool leader = _transport.IsLeader;
        Pose2D localPose = leader ? setup.LeaderPoseInFleet : setup.FollowerPoseInFleet;
        Pose2D peerPose = leader ? setup.FollowerPoseInFleet : setup.LeaderPoseInFleet;
        Pose2D peerInLocal = FrameTransform2D.ComposePose(
            FrameTransform2D.InversePose(localPose), peerPose);
        Pose2D? target = leader ? setup.TargetTwoLegPoseInLeader : setup.TargetTwoLegPoseInFollower;
        Pose2D? predictedObservation = null;
        if (_observation is Pose2D observation && target is Pose2D anchor)
        {
            predictedObservation = FrameTransform2D.ComposePose(
                FrameTransform2D.ComposePose(observation, FrameTransform2D.InversePose(anchor)), peerInLocal);
        }
        Volatile.Write(ref _geometryDiagnostic, new GeometryDiagnostic(
            double.Hypot(peerInLocal.XMeters, peerInLocal.YMeters), predictedObservation,
            predictedObservation.HasValue ? _observationCapturedAtUtc : null, LocalObservationAgeSeconds,
            predictedObservation.HasValue && _observationHeld,
            leader ? FleetCorrectionSource.LeaderCamera : FleetCorrectionSource.FollowerSelfCapture));
    }

    /// <summary>
    /// Public form without clamp centres. Both default to the zero pose, so the heading comes from
    /// the vector from the mapped rear clamp to the origin.
    /// </summary>
    public static FleetSetup CalculateSetup(
        IReadOnlyList<Pose2D> samples,
        double deltaDetectCenterMillimeters = 742.5,
        IReadOnlyList<Pose2D>? leaderSamples = null)
        => CalculateSetup(samples, deltaDetectCenterMillimeters, leaderSamples, default, default);

    /// <summary>
    /// Converts averaged static observations into both vehicle poses in a shared fleet frame. The
    /// follower's mean observation is combined with a camera pose offset by deltaDetectCenter to
    /// give the tail pose. The frame is then re-centred halfway along it and oriented by the
    /// clamp-centre vector.
    /// </summary>
    private static FleetSetup CalculateSetup(
        IReadOnlyList<Pose2D> samples,
        double deltaDetectCenterMillimeters,
        IReadOnlyList<Pose2D>? leaderSamples,
        Pose2D frontClampInLeader,
        Pose2D rearClampInFollower)
    {
        if (!double.IsFinite(deltaDetectCenterMillimeters) || deltaDetectCenterMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(deltaDetectCenterMillimeters));
        }
        Pose2D mean = MeanStaticObservation(samples);

        // For example, 742.5 mm gives the pose (-0.7425 m, 0, π).
        Pose2D cameraInTail = new(-deltaDetectCenterMillimeters / 1000.0, 0, Math.PI);
        Pose2D fleetInTail = FrameTransform2D.ComposePose(mean, FrameTransform2D.InversePose(cameraInTail));
        Pose2D tailInFleet = FrameTransform2D.InversePose(fleetInTail);
        Pose2D headInTail = FrameTransform2D.ComposePose(tailInFleet, rearClampInFollower);
        // Heading vector from the rear clamp, mapped through tailInFleet, to the front clamp. If
        // it is shorter than 1 µm the heading is undefined and the capture fails.
        double forwardX = frontClampInLeader.XMeters - headInTail.XMeters;
        double forwardY = frontClampInLeader.YMeters - headInTail.YMeters;
        if (double.Hypot(forwardX, forwardY) < 1e-6)
        {
            throw new InvalidOperationException("前后轴夹持中心重合，无法确定车身朝向。");
        }

        // The position is half of tailInFleet's, e.g. (-2, 0.4) becomes (-1, 0.2), and the yaw is
        // the clamp vector's angle. Its inverse is the leader pose in the fleet frame, and the
        // follower pose is that composed with tailInFleet.
        Pose2D midpoint = new(
            tailInFleet.XMeters / 2.0,
            tailInFleet.YMeters / 2.0,
            Math.Atan2(forwardY, forwardX));
        Pose2D leaderInFleet = FrameTransform2D.InversePose(midpoint);
        // Leader samples are optional. Without them the setup has no leader target, and
        // HasLeaderCamera stays false for that layout.
        Pose2D? leaderMean = leaderSamples is null ? null : MeanStaticObservation(leaderSamples);
        return new FleetSetup
        {
            LeaderPoseInFleet = leaderInFleet,
            FollowerPoseInFleet = FrameTransform2D.ComposePose(leaderInFleet, tailInFleet),
            TargetTwoLegPoseInFollower = mean,
            TargetTwoLegPoseInLeader = leaderMean
        };
    }

    /// <summary>
    /// Needs exactly three samples. Positions are averaged and yaw is taken as a circular mean of
    /// the unit vectors. Each sample must then lie within 30 mm and 5 degrees of the result,
    /// otherwise capture fails.
    /// </summary>
    private static Pose2D MeanStaticObservation(IReadOnlyList<Pose2D> samples)
    {
        if (samples is null || samples.Count != 3)
        {
            throw new ArgumentException("建队需要三次有效静止观测。");
        }
        const double toleranceMeters = 0.03;
        const double toleranceRadians = 5.0 * Math.PI / 180.0;
        double x = 0;
        double y = 0;
        double sin = 0;
        double cos = 0;
        foreach (Pose2D sample in samples)
        {
            x += sample.XMeters / 3.0;
            y += sample.YMeters / 3.0;
            sin += Math.Sin(sample.YawRadians);
            cos += Math.Cos(sample.YawRadians);
        }
        // Three unit vectors sum to at most 3 in length. Yaws of 0 and ±10° give about 2.97 and
        // pass; 0 and ±20° give about 2.88 and are rejected as inconsistent directions.
        if (Math.Sqrt(sin * sin + cos * cos) < 2.9)
        {
            throw new InvalidOperationException("三次检测朝向不一致，请核对腿顺序和方向符号。");
        }
        Pose2D result = new(x, y, Math.Atan2(sin, cos));
        foreach (Pose2D sample in samples)
        {
            double dx = sample.XMeters - x;
            double dy = sample.YMeters - y;
            // The yaw difference is wrapped into (-π, π], so samples on either side of ±180°
            // compare correctly.
            double dYaw = Math.Atan2(Math.Sin(sample.YawRadians - result.YawRadians), Math.Cos(sample.YawRadians - result.YawRadians));
            if (Math.Sqrt(dx * dx + dy * dy) > toleranceMeters || Math.Abs(dYaw) > toleranceRadians)
            {
                throw new InvalidOperationException("三次静止观测不稳定（位置30mm、朝向5度），请重新采集。");
            }
        }
        return result;
    }

    /// <summary>
    /// Called once per cycle while Capturing, for at most 3 s from the phase start. A follower
    /// sample is taken from each new report with a strictly later capture time that is not held; a
    /// leader sample from each strictly later local frame that is not held. Any lapse in rest,
    /// report or current observation clears both lists, so the three samples must come from one
    /// unbroken still period.
    /// </summary>
    private void CaptureLayout(FleetReport report)
    {
        if (_clock.GetElapsedTime(_phaseStarted).TotalSeconds > 3.0)
        {
            throw new InvalidOperationException("布局采集超时：需要两车停稳及三帧采集时间递增的有效相机观测。");
        }
        // A report counts as new only if its sequence is above the last one seen, so a repeated
        // report cannot add a second sample.
        bool fresh = report is not null && report.Sequence > _lastCaptureSequence;
        if (fresh)
        {
            _lastCaptureSequence = report!.Sequence;
        }
        DateTime? peerCapturedAt = report?.ObservationCapturedAtUtc;
        bool peerCaptureChanged = fresh && peerCapturedAt.HasValue && (!_lastCaptureUtc.HasValue || peerCapturedAt.Value > _lastCaptureUtc.Value);
        if (peerCaptureChanged)
        {
            _lastCaptureUtc = peerCapturedAt;
        }
        bool localCaptureChanged = _observationCapturedAtUtc.HasValue
            && (_lastLeaderCaptureUtc is not DateTime last || _observationCapturedAtUtc.Value > last);
        if (localCaptureChanged)
        {
            _lastLeaderCaptureUtc = _observationCapturedAtUtc;
        }
        // Needs both vehicles at rest, a follower observation with a capture time, and a current
        // local observation. Otherwise both sample lists are discarded and collection starts over.
        if (!IsStationary || report is null || !report.IsStationary || report.ObservedTwoLegPoseInFollower is null
            || peerCapturedAt is null || _observation is null || !_observationCurrent)
        {
            _captureSamples.Clear();
            _leaderCaptureSamples.Clear();
            return;
        }
        if (peerCaptureChanged && !report.ObservationHeld && _captureSamples.Count < 3)
        {
            _captureSamples.Add(report.ObservedTwoLegPoseInFollower.Value);
        }
        if (localCaptureChanged && !_observationHeld && _leaderCaptureSamples.Count < 3)
        {
            _leaderCaptureSamples.Add(_observation.Value);
        }
        if (_captureSamples.Count < 3 || _leaderCaptureSamples.Count < 3)
        {
            return;
        }
        FleetSetup setup = CalculateSetup(_captureSamples, _deltaDetectCenter, _leaderCaptureSamples, _localClampCenter, _peerClampCenter);
        Pose2D fleetInTail = FrameTransform2D.ComposePose(FrameTransform2D.InversePose(setup.FollowerPoseInFleet), setup.LeaderPoseInFleet);
        // Tail-to-tail check. The leader, seen from the follower, must lie at negative x and face
        // the opposite way (cosine of relative yaw negative). The leader's own target must also
        // lie at negative x with a positive yaw cosine.
        if (fleetInTail.XMeters >= 0 || Math.Cos(fleetInTail.YawRadians) >= 0)
        {
            throw new InvalidOperationException("观测不符合尾对尾摆放，请核对相机安装坐标、左右标签ID和两腿法向。");
        }
        if (setup.TargetTwoLegPoseInLeader is Pose2D leaderTarget && (leaderTarget.XMeters >= 0 || Math.Cos(leaderTarget.YawRadians) <= 0))
        {
            throw new InvalidOperationException("主车观测不符合尾对尾摆放，请核对主车相机安装和从车标签顺序。");
        }
        // Commit: from here IsInFormation is true, the session returns to Idle, and chassis
        // ownership is released so later stops do not command it.
        Setup = setup;
        _transport.MarkLayoutEstablished();
        State = FleetRuntimeState.Idle;
        _ownsMotion = false;
        _manualRestartNeedsRelease = false;
    }

    /// <summary>
    /// True for five seconds after the follower handled PrepareLayout. It blocks a leader change
    /// and local re-establishment during that window.
    /// </summary>
    private bool HasPreparedLayout
    {
        get
        {
            if (_preparedForLayoutAt is not long prepared)
            {
                return false;
            }
            return _clock.GetElapsedTime(prepared).TotalSeconds < 5.0;
        }
    }

    /// <summary>
    /// Answers a peer's leadership request once no send is pending. It refuses while this car is
    /// moving, busy, or still in a formation that a change of leader would break. Role state is
    /// reset only when the transport accepts the completion and the leader actually changes.
    /// </summary>
    private void ProcessLeadershipRequest()
    {
        if (!_transport.TryGetLeadershipRequest(out FleetLeadershipRequest request) || !_sending.IsCompleted)
        {
            return;
        }
        bool leaderChanged = request.LeaderVehicleId != _transport.LeaderVehicleId;
        string? reason = null;
        if (_pilot.CarNum != LocalVehicleId || !IsStationary || _coastBeforeStop
            || State is not (FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted))
        {
            reason = "本车尚未停稳、反馈无效或正在执行操作，不能确认建队角色。";
        }
        else if (leaderChanged && (IsInFormation || HasPreparedLayout || _ownsMotion))
        {
            reason = "本次编队尚未解除，不能更换主车。";
        }
        if (!_transport.CompleteLeadershipRequest(request, reason) || !leaderChanged)
        {
            return;
        }
        ResetRoleState();
        State = FleetRuntimeState.Idle;
        LastError = "";
    }

    /// <summary>
    /// Forgets everything tied to the old role and session: sequence counters, the sent-report
    /// history, the follower report, the leader-camera age, readiness flags and pending requests. A
    /// new role then starts from sequence zero.
    /// </summary>
    private void ResetRoleState()
    {
        _session = Guid.Empty;
        _configuration = null;
        _ = _sequence = _lastAppliedSequence = _revision = _reportSequence = 0;
        _ = _minimumConfigurationReportSequence = _releaseCommandSequence = _stopCommandSequence = 0;
        _sentReports.Clear();
        Volatile.Write(ref _lastFollowerReport, null);
        _remoteTrustedCaptureUtc = null;
        _remoteObservationAge = double.PositiveInfinity;
        _ = _blocked = _sawPreparation = _manualArmed = _followerReady = _layoutReleased = _observationOpenLoop = _hasDriven = false;
        _preparedForLayoutAt = null;
        _preparingVelocity = Twist2D.Zero;
        Interlocked.Exchange(ref _startRequested, 0);
        Volatile.Write(ref _automaticRequest, null);
    }

    /// <summary>
    /// Consumes the re-establish flag after checking for a rest state, rest, and an enabled camera;
    /// it then clears the layout and enters Reestablishing. While in that state it refreshes the
    /// observation and follower report each cycle, runs the handshake, and returns true so the role
    /// step is skipped.
    /// </summary>
    private bool UpdateReestablishment(double dt)
    {
        if (Volatile.Read(in _reestablishRequested) != 0)
        {
            if (State is not (FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted))
            {
                throw new InvalidOperationException("请先停止车队会话，再重新建立布局。");
            }
            if (!IsStationary)
            {
                throw new InvalidOperationException("请先停稳本车，再重新建立布局。");
            }
            if (!_cameraEnabled() || _pilot.TagPerception is null)
            {
                throw new InvalidOperationException("建队需要双向双码，请先开启两车相机。");
            }
            // The rest check above means this stop never coasts. Passing false skips clearing the
            // re-establish flag and calling CancelLeadershipRequest; the Stopped state it sets is
            // overwritten below.
            StopSession("", false);
            Setup = null;
            _alarmStop = false;
            _ownsMotion = true;
            _chassis.Stop();
            _layoutRecoveryToken = null;
            _leadershipRequest = null;
            _leadershipApplied = false;
            _configuration = null;
            _phaseStarted = _clock.GetTimestamp();
            State = FleetRuntimeState.Reestablishing;
            Interlocked.Exchange(ref _reestablishRequested, 0);
        }
        if (State != FleetRuntimeState.Reestablishing)
        {
            return false;
        }
        UpdateObservation(dt);
        _transport.TryGetReport(out FleetReport? reestablishmentReport);
        Volatile.Write(ref _lastFollowerReport, reestablishmentReport);
        UpdateLayoutRecovery(reestablishmentReport);
        return true;
    }

    /// <summary>
    /// Leader step. It refreshes its own observation and the follower report, reacts to a follower
    /// alarm, and handles capture and start requests. It then waits for the Configure
    /// acknowledgement and afterwards runs the preparation and driving logic on the requested fleet
    /// velocity.
    /// </summary>
    private void UpdateLeader(double dt)
    {
        UpdateObservation(dt);
        _transport.TryGetReport(out FleetReport? report, out FleetTransport.ReportDiagnostics reportDiagnostics);
        Volatile.Write(ref _lastFollowerReport, report);
        // A follower alarm outside configuration or re-establishment marks an alarm stop. An
        // active session is stopped, as a fault only if the report carries a fault text.
        if (report?.AlarmStop == true
            && State is not (FleetRuntimeState.Configuring or FleetRuntimeState.Reestablishing))
        {
            _alarmStop = true;
            if (State is not (FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted))
            {
                StopSession(report.Fault.Length == 0 ? "" : "从车M层严重报警，车队已停止；报警解除后须人工重新启动或重新建立编队。");
            }
        }
        if (Interlocked.Exchange(ref _captureRequested, 0) != 0)
        {
            // A new capture needs a confirmed release of the old session. Before any session
            // exists, _session is empty and the check passes.
            if (_session != Guid.Empty && !IsLayoutReleaseConfirmed)
            {
                throw new InvalidOperationException("请等待双方停稳并确认解除旧布局，再重新建队。");
            }
            if (!_cameraEnabled() || _pilot.TagPerception is null)
            {
                throw new InvalidOperationException("建队需要双向双码，请先开启主车及从车相机。");
            }
            if (!IsStationary)
            {
                throw new InvalidOperationException("请先停稳本车，再采集布局。");
            }
            BeginLayoutCapture(report);
        }
        if (State == FleetRuntimeState.Capturing)
        {
            CaptureLayout(report!);
            return;
        }
        // With no explicit start, a manual start that meets every arming condition counts as start
        // = 1, which decodes to the input source enum's zero value.
        int start = Interlocked.Exchange(ref _startRequested, 0);
        if (start == 0 && CanStartManualSession(report))
        {
            start = 1;
        }
        if (start != 0)
        {
            if (Setup is null || !IsStationary || report is null || !report.IsStationary
                || !HasMotionObservation(report))
            {
                throw new InvalidOperationException("启动前须有已采集布局、两车有效停稳反馈和当前相机观测。");
            }
            _inputSource = (FleetInputSource)(start - 1);
            _alarmStop = false;
            _manualArmed = false;
            Volatile.Write(ref _automaticRequest, null);
            // Each start creates a new session id and resets sequence, revision and stop tracking.
            // The Configure command carries the previous session and the report sequence it was
            // based on, which the follower checks against its alarm minimum.
            Guid previousSession = _session;
            _session = Guid.NewGuid();
            _sequence = 0;
            _revision = 1;
            _stopCommandSequence = 0;
            _preparingVelocity = Twist2D.Zero;
            _releaseCommandSequence = 0;
            _configuration = CreateCommand(FleetCommandKind.Configure) with
            {
                Setup = Setup,
                PreviousSessionId = previousSession,
                ConfigurationReportSequence = report.Sequence
            };
            _layoutReleased = false;
            _transport.ActivateSession(_configuration);
            _ownsMotion = true;
            _chassis.Stop();
            LastError = "";
            ObservationPauseReason = "";
            _phaseStarted = _clock.GetTimestamp();
            State = FleetRuntimeState.Configuring;
            return;
        }
        if (State is FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted)
        {
            return;
        }
        _pilot.RequireFreshMotorFeedback();
        if (!_pilot.ActualBodyVelocityValid)
        {
            throw new InvalidOperationException("本车实际速度反馈无效。");
        }
        // Waits for a report in this session that has applied the Configure sequence. Without one,
        // the follower is treated as not having accepted the layout after 1 s.
        if (State == FleetRuntimeState.Configuring)
        {
            if (report?.SessionId == _session && report.LastAppliedCommandSequence >= _configuration!.Sequence)
            {
                // A pending formation velocity goes straight to preparation: Ready is its completion.
                if (Volatile.Read(in _formationVelocity) is { Completed: false } formation)
                {
                    BeginPreparation(formation.Velocity);
                }
                else
                {
                    State = FleetRuntimeState.Ready;
                }
            }
            else if (_clock.GetElapsedTime(_phaseStarted).TotalSeconds > 1.0)
            {
                throw new InvalidOperationException("从车未确认本次布局配置。");
            }
            return;
        }
        if (report is null)
        {
            throw new InvalidOperationException(reportDiagnostics.AgeSeconds is double age
                ? FormattableString.Invariant($"从车报告超时：序号{reportDiagnostics.Sequence}，接收后已过{age * 1000.0:F1}ms。")
                : "尚未收到当前会话的从车报告。");
        }
        if (report.SessionId != _session)
        {
            throw new InvalidOperationException($"从车报告会话不匹配：期望{_session}，收到{report.SessionId}，序号{report.Sequence}。");
        }
        if (report.Fault.Length != 0)
        {
            throw new InvalidOperationException("从车故障：" + report.Fault);
        }
        // A timed formation request feeds the automatic input; once it has completed, the rest of
        // the leader step is skipped.
        if (UpdateFormationVelocity(report, dt))
        {
            return;
        }
        // ReadRequest can itself stop the session on input timeout or invalid manual input, so the
        // state is checked again before use.
        Twist2D request = ReadRequest(out long? automaticReceivedAt);
        if (State is FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted)
        {
            return;
        }
        // While the clamp permits motion from this layer, the request is forced to zero and manual
        // input must be re-armed by centring.
        if (_pilot.ClampMotionAllowedFromC)
        {
            _manualArmed = false;
            request = Twist2D.Zero;
        }
        // The leader follows a follower's pause only when the report's revision has caught up with
        // its own, so a pause from an older batch is ignored.
        if (report.ObservationPaused && report.PreparedMotionRevision >= _revision && State != FleetRuntimeState.ObservationPaused)
        {
            PauseForObservation(report.ObservationPauseReason);
        }
        else if (State == FleetRuntimeState.ObservationPaused)
        {
            _chassis.Update(Twist2D.Zero, dt);
            if (report.ObservationPaused && report.PreparedMotionRevision == _revision && report.IsStationary && IsStationary
                && HasMotionObservation(report) && !_pilot.ClampMotionAllowedFromC
                && (_inputSource != FleetInputSource.Automatic || automaticReceivedAt > _phaseStarted))
            {
                // 遥控撤销旧的预备命令后，必须回中并重新给出方向，避免突然跟踪残留目标。
                ObservationPauseReason = "";
                BeginPreparation(request);
            }
            return;
        }
        // A zero request from Driving increments the revision so the follower starts a new batch.
        // If the chassis rejects the zero setpoint, it is stopped and the session sits in Ready
        // instead of Preparing.
        if (IsZero(request))
        {
            if (State == FleetRuntimeState.Driving)
            {
                _revision++;
                _revision = Math.Max(1, _revision);
            }
            _preparingVelocity = Twist2D.Zero;
            _releaseCommandSequence = 0;
            MultiSteerSetpointStatus stopStatus = _chassis.Update(Twist2D.Zero, dt);
            if (stopStatus != MultiSteerSetpointStatus.Rejected)
            {
                State = FleetRuntimeState.Preparing;
            }
            else
            {
                _chassis.Stop();
                State = FleetRuntimeState.Ready;
            }
            return;
        }

        // Ready always starts a fresh preparation. Before the follower has applied the first
        // motion command, a request that is not a near-parallel rescale of the prepared velocity
        // also re-prepares; TryScalePreparationVelocity rescales _preparingVelocity when it
        // succeeds.
        if (State == FleetRuntimeState.Ready || (_releaseCommandSequence >= 0 && !TryScalePreparationVelocity(request)))
        {
            BeginPreparation(request);
        }
        if (State == FleetRuntimeState.Preparing)
        {
            (Twist2D leaderBody, _) = FleetKinematics.Decompose(Layout!, _preparingVelocity);
            // Driving starts only once the leader chassis reports NotReady (aligned, waiting for
            // permission) for the prepared setpoint and the follower reports ready on the same revision.
            MultiSteerSetpointStatus prep = _chassis.UpdateFleet(leaderBody, false, dt);
            if (prep == MultiSteerSetpointStatus.NotReady && report.Ready && report.PreparedMotionRevision == _revision)
            {
                State = FleetRuntimeState.Driving;
            }
        }
        else if (!report.Ready || report.PreparedMotionRevision != _revision)
        {
            BeginPreparation(request);
            _chassis.UpdateFleet(FleetKinematics.Decompose(Layout!, request).Item1, false, dt);
        }
        else
        {
            // Until the follower reports applying the first motion command, the leader keeps
            // driving the prepared, possibly rescaled, velocity so both sides run the same
            // command. The flag then becomes -1 and new requests pass through directly.
            if (_releaseCommandSequence >= 0)
            {
                if (_releaseCommandSequence > 0 && report.LastAppliedCommandSequence >= _releaseCommandSequence)
                {
                    _releaseCommandSequence = -1;
                }
                else
                {
                    request = _preparingVelocity;
                }
            }
            _preparingVelocity = request;
            (Twist2D leaderBody, Twist2D _) = FleetKinematics.Decompose(Layout!, request);
            MultiSteerSetpointStatus status = _chassis.UpdateFleet(leaderBody, true, dt);
            // Any result other than Running, or speed-limited continued tracking, restarts
            // preparation.
            if (status != MultiSteerSetpointStatus.Running && !ContinuesTracking(status))
            {
                BeginPreparation(request);
            }
        }
    }

    /// <summary>
    /// One handshake step per cycle, each after the previous send has finished: request leadership,
    /// apply the reply, request a recovery token, then activate a PrepareLayout session with the
    /// token as its id. Capture starts once the follower applies it without fault and at rest; the
    /// whole handshake must finish within 3 s of the phase start.
    /// </summary>
    private void UpdateLayoutRecovery(FleetReport? report)
    {
        if (_clock.GetElapsedTime(_phaseStarted).TotalSeconds > 3.0)
        {
            throw new TimeoutException("重新建队握手超过3秒，请检查两车通信、报警和停稳反馈。");
        }
        if (!IsStationary)
        {
            throw new InvalidOperationException("重新建队期间本车反馈无效或未停稳。");
        }
        if (!_sending.IsCompleted)
        {
            return;
        }
        if (_leadershipRequest is null)
        {
            _leadershipRequest = _transport.RequestLeadershipAsync();
            _sending = _leadershipRequest;
        }
        else if (!_leadershipApplied)
        {
            // The task is complete here because it was the pending send. A failed request throws
            // from GetResult, and the Update catch then faults the session with its message.
            FleetLeadershipReply reply = _leadershipRequest.GetAwaiter().GetResult();
            bool leaderChanged = reply.LeaderVehicleId != _transport.LeaderVehicleId;
            _transport.ApplyLocalLeadership(reply);
            if (leaderChanged)
            {
                ResetRoleState();
            }
            _leadershipApplied = true;
        }
        else if (_layoutRecoveryToken is null)
        {
            _layoutRecoveryToken = _transport.RequestLayoutRecoveryTokenAsync();
            _sending = _layoutRecoveryToken;
        }
        else if (_layoutRecoveryToken.IsCompleted)
        {
            // The token becomes the session id, and the sequence restarts at zero so PrepareLayout
            // is command 1 of this session.
            if (_configuration is null)
            {
                _session = _layoutRecoveryToken.GetAwaiter().GetResult();
                _sequence = 0;
                _configuration = CreateCommand(FleetCommandKind.PrepareLayout);
                _transport.ActivateSession(_configuration);
                _layoutReleased = false;
            }
            else if (report?.SessionId != _session || report.LastAppliedCommandSequence < _configuration.Sequence)
            {
                return;
            }
            else if (report.Fault.Length != 0 || report.AlarmStop)
            {
                throw new InvalidOperationException("从车尚不能重新建队：" + report.Fault);
            }
            else if (report.IsStationary)
            {
                BeginLayoutCapture(report);
            }
        }
    }

    /// <summary>
    /// Takes ownership so the stop below stops the chassis. StopSession runs with the default
    /// cancel flag, so it also clears the re-establish flag and calls CancelLeadershipRequest. The
    /// capture baselines are set to the current frame and report, so only later frames become
    /// samples.
    /// </summary>
    private void BeginLayoutCapture(FleetReport? report)
    {
        _ownsMotion = true;
        StopSession("");
        Setup = null;
        _captureSamples.Clear();
        _leaderCaptureSamples.Clear();
        _lastLeaderCaptureUtc = _observationCapturedAtUtc;
        _lastCaptureSequence = report?.Sequence ?? 0;
        _lastCaptureUtc = report?.ObservationCapturedAtUtc;
        _phaseStarted = _clock.GetTimestamp();
        State = FleetRuntimeState.Capturing;
    }

    /// <summary>
    /// Automatic manual start. It needs a rest state, a valid manual mode, no alarm stop, no
    /// pending release of manual input, a layout, no clamp permission, centred sticks within 1e-6,
    /// both vehicles at rest, and a usable observation.
    /// </summary>
    private bool CanStartManualSession(FleetReport? report)
    {
        if (State is not (FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted))
        {
            return false;
        }
        if (!HasManualMode)
        {
            _manualRestartNeedsRelease = false;
            return false;
        }
        return !_alarmStop
            && !_manualRestartNeedsRelease
            && Setup is not null
            && !_pilot.ClampMotionAllowedFromC
            && Math.Abs(_pilot.MultiVehicleManualVx) < 1e-6
            && Math.Abs(_pilot.MultiVehicleManualVy) < 1e-6
            && Math.Abs(_pilot.MultiVehicleManualVth) < 1e-6
            && IsStationary
            && report?.IsStationary == true
            && HasMotionObservation(report);
    }

    /// <summary>
    /// A usable observation is either the follower's reported, unheld pose or, when the layout
    /// includes a leader target, the leader's own current unheld pose.
    /// </summary>
    private bool HasMotionObservation(FleetReport? report) =>
        report is not null
        && ((report.ObservedTwoLegPoseInFollower.HasValue && !report.ObservationHeld)
            || (HasLeaderCamera && _observation.HasValue && !_observationHeld));

    /// <summary>
    /// Modes 0 to 2 count as a valid manual mode; any other value disables manual input.
    /// </summary>
    private bool HasManualMode
    {
        get
        {
            int mode = _pilot.MultiVehicleManualMode;
            return mode is >= 0 and <= 2;
        }
    }

    private Twist2D ManualVelocity => new(
        _pilot.MultiVehicleManualVx,
        _pilot.MultiVehicleManualVy,
        _pilot.MultiVehicleManualVth);

    /// <summary>
    /// Each new preparation increments the revision, which resets the follower's readiness. It also
    /// clears release tracking, so the first motion command of this batch is recorded again.
    /// </summary>
    private void BeginPreparation(Twist2D desired)
    {
        _revision++;
        _releaseCommandSequence = 0;
        _preparingVelocity = desired;
        State = FleetRuntimeState.Preparing;
    }

    /// <summary>
    /// The automatic source returns the latest request, or zero when none exists; a request 0.5 s
    /// old stops the session. The manual source returns zero until the sticks have been centred
    /// once, and stops an armed session if the manual mode becomes invalid.
    /// </summary>
    private Twist2D ReadRequest(out long? automaticReceivedAt)
    {
        automaticReceivedAt = null;
        if (_inputSource == FleetInputSource.Automatic)
        {
            VelocityRequest? request = Volatile.Read(in _automaticRequest);
            if (request is null)
            {
                return Twist2D.Zero;
            }
            if (_clock.GetElapsedTime(request.ReceivedAt).TotalSeconds >= InputTimeoutSeconds)
            {
                StopSession("自动车队速度请求超过500ms未更新。");
                return Twist2D.Zero;
            }
            automaticReceivedAt = request.ReceivedAt;
            return request.Velocity;
        }
        if (!HasManualMode)
        {
            if (_manualArmed)
            {
                StopSession("双车遥控输入无效，等待重新使能并回中。");
            }
            return Twist2D.Zero;
        }
        Twist2D velocity = ManualVelocity;
        if (!_manualArmed)
        {
            if (IsZero(velocity))
            {
                _manualArmed = true;
            }
            return Twist2D.Zero;
        }
        return velocity;
    }

    /// <summary>
    /// Follower step. It refreshes its observation, adopts new sessions, and handles Stop and
    /// Release commands. For motion commands it chooses its own camera or the leader's, decides
    /// between pause, open-loop and normal tracking, drives its chassis, and records a correction
    /// diagnostic.
    /// </summary>
    private void UpdateFollower(double dt)
    {
        UpdateObservation(dt);
        // Only a configuration with a new session id is adopted, and only at rest. It resets the
        // revision and readiness so the previous session's state cannot carry over.
        if (_transport.TryTakeConfiguration(out FleetCommand configuration)
            && configuration.SessionId != _session)
        {
            if (configuration.Kind == FleetCommandKind.Configure
                && configuration.ConfigurationReportSequence < _minimumConfigurationReportSequence)
            {
                throw new InvalidOperationException("启动请求早于本车严重报警，请人工重新启动或重新建立编队。");
            }
            if (!IsStationary)
            {
                throw new InvalidOperationException("从车尚未停稳，拒绝更换布局。");
            }
            _transport.ActivateSession(configuration);
            _alarmStop = false;
            _session = configuration.SessionId;
            Setup = configuration.Setup;
            _revision = 0;
            _lastAppliedSequence = configuration.Sequence;
            _ = _blocked = _sawPreparation = _followerReady = _observationOpenLoop = _hasDriven = false;
            _layoutReleased = false;
            _remoteTrustedCaptureUtc = null;
            _remoteObservationAge = double.PositiveInfinity;
            _correctionSource = FleetCorrectionSource.FollowerSelfCapture;
            _sourceCorrectionScale = 1.0;
            _ownsMotion = true;
            _chassis.Stop();
            LastError = "";
            ObservationPauseReason = "";
            State = FleetRuntimeState.Ready;
            // PrepareLayout adopts the session but then stops immediately and clears the layout
            // without releasing the transport role. It starts the five-second prepared window used
            // by the leadership and re-establishment checks.
            if (configuration.Kind == FleetCommandKind.PrepareLayout)
            {
                StopSession("", cancelLayoutRequest: true);
                FinishLayoutRelease(false);
                _preparedForLayoutAt = _clock.GetTimestamp();
                return;
            }
        }
        // Stop and Release are applied even in rest states, and the applied sequence is echoed so
        // the leader can confirm them. A Faulted follower stays Faulted on Stop.
        if (_transport.TryGetCommand(out FleetCommand terminalCommand)
            && terminalCommand.Kind is FleetCommandKind.Stop or FleetCommandKind.Release)
        {
            _lastAppliedSequence = terminalCommand.Sequence;
            if (terminalCommand.Kind == FleetCommandKind.Release)
            {
                ReleaseLayout();
            }
            else if (State != FleetRuntimeState.Faulted)
            {
                StopSession("", cancelLayoutRequest: true);
            }
            return;
        }
        if (State is FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted)
        {
            return;
        }
        // With no fresh command, a follower that already started motion holds zero for this cycle
        // when command replies carry reports, and faults otherwise.
        if (!_transport.TryGetCommand(out FleetCommand command))
        {
            if (_revision > 0)
            {
                if (_transport.CommandReplyCarriesReport)
                {
                    _chassis.Update(Twist2D.Zero, dt);
                    _communicationHold = true;
                    return;
                }
                throw new InvalidOperationException("主车运动命令已过期。");
            }
            return;
        }
        _lastAppliedSequence = command.Sequence;
        _pilot.RequireFreshMotorFeedback();
        if (!_pilot.ActualBodyVelocityValid)
        {
            throw new InvalidOperationException("从车实际速度反馈无效。");
        }
        FleetLeaderMotion? leaderMotion = ReadLeaderMotion(command);
        bool validLocal = _observation is not null;
        bool validRemote = leaderMotion is not null && _remoteObservationAge < _remoteObservationMaximumAge;
        // The leader's camera is used only when the local observation is not current and a leader
        // motion came with this command. It is chosen if the remote observation is valid and
        // current, or, when there is no local observation, if it is valid, if nothing was ever
        // accepted locally, or if it is younger than the local one.
        bool useLeader = !_observationCurrent && leaderMotion is not null
            && ((validRemote && _remoteObservationCurrent)
                || (!validLocal && ((validRemote || _lastAcceptedObservation is null) || _remoteObservationAge < _observationAge)));
        FleetCorrectionSource source = useLeader ? FleetCorrectionSource.LeaderCamera : FleetCorrectionSource.FollowerSelfCapture;
        // A source switch restarts the fade-in. With a 0.2 s maximum frame age and dt of 0.001 s,
        // the weight reaches 1 after 200 cycles.
        if (source != _correctionSource)
        {
            _sourceCorrectionScale = 0;
        }
        _correctionSource = source;
        _sourceCorrectionScale = Math.Min(1.0,
            _sourceCorrectionScale + dt / _maximumObservationAge);
        bool selectedObservationAvailable = useLeader ? validRemote : validLocal;
        bool selectedObservationHeld = useLeader ? _remoteObservationHeld : _observationHeld;
        double selectedObservationAge = useLeader ? _remoteObservationAge : _observationAge;
        bool everObserved = useLeader || _lastAcceptedObservation is not null;
        // Open-loop continuation needs no usable selected observation, prior driving, an earlier
        // observation to rely on, and an age still below the open-loop window.
        _observationOpenLoop = !selectedObservationAvailable && _hasDriven && everObserved
            && selectedObservationAge < _cameraOpenLoopTimeout;

        // Without a leader camera in the layout, a missing local observation that is not a
        // temporary interruption is a fault.
        if (_observation is null && !_observationInterrupted && !HasLeaderCamera)
        {
            throw new InvalidOperationException("从车相机两腿检测无效：" + _observationFailure);
        }
        if (command.MotionRevision < _revision)
        {
            throw new InvalidOperationException("轮向准备批次倒退。");
        }
        // A Pause command adopts the leader's revision and enters ObservationPaused, with the
        // local camera failure, if any, as the reason.
        if (command.Kind == FleetCommandKind.Pause)
        {
            _revision = command.MotionRevision;
            PauseForObservation(_observationFailure.Length == 0 ? "等待主车确认两车停稳与新的轮向准备。" : _observationFailure);
            return;
        }
        // With no usable observation and no open-loop allowance, the follower pauses at the
        // commanded revision rather than moving blind.
        if (selectedObservationAvailable == false && !_observationOpenLoop)
        {
            _revision = command.MotionRevision;
            PauseForObservation(HasLeaderCamera
                ? $"两路均无可用相机观测：最近可信观测年龄{selectedObservationAge:F2}s；{_observationFailure}"
                : _observationFailure);
            return;
        }
        // Leaving a pause needs a preparation command (motion not allowed) with a newer revision,
        // local rest, and an unheld observation; until then zero is held.
        if (State == FleetRuntimeState.ObservationPaused)
        {
            if (command.AllowMotion || command.MotionRevision <= _revision || !IsStationary || selectedObservationHeld)
            {
                _chassis.Update(Twist2D.Zero, dt);
                return;
            }
            ObservationPauseReason = "";
        }
        // A new revision clears the blocked, preparation-seen and ready flags, so readiness has to
        // be rebuilt for this batch.
        if (command.MotionRevision != _revision)
        {
            _revision = command.MotionRevision;
            _blocked = _sawPreparation = _followerReady = false;
        }
        if (!command.AllowMotion)
        {
            _sawPreparation = true;
        }

        Twist2D desiredFollower = command.VelocityInDesiredFollower!.Value;
        Twist2D baseVelocity = Twist2D.Zero;
        Pose2D? idealInCurrent = null;
        // The leader source uses its fade-in weight, or 0 when its observation is unusable. The
        // local source multiplies its own observation weight by the fade-in weight, so both must
        // be high for full correction.
        double correctionScale = useLeader
            ? (selectedObservationAvailable ? _sourceCorrectionScale : 0)
            : _correctionScale * _sourceCorrectionScale;
        Twist2D corrected = Twist2D.Zero;
        if (!IsZero(desiredFollower))
        {
            // The leader has already computed the base and corrected velocities in this follower's
            // frame; they are blended by the chosen weight.
            if (useLeader)
            {
                corrected = leaderMotion!.BaseVelocityInCurrentFollower;
                baseVelocity = BlendCorrection(corrected, leaderMotion.CorrectedVelocityInCurrentFollower, correctionScale);
            }
            else
            {
                // In open loop the last accepted pose stands in for the missing current one.
                baseVelocity = GetFollowerVelocity(desiredFollower, _observation ?? _lastAcceptedObservation!.Value,
                    correctionScale, out Pose2D idealForDiagnostic, out corrected);
                idealInCurrent = idealForDiagnostic;
            }
        }
        // Captured before any clamp override, so the diagnostic shows the velocity that would have
        // been commanded.
        Twist2D limitedCorrection = baseVelocity;
        if (_pilot.ClampMotionAllowedFromC)
        {
            baseVelocity = Twist2D.Zero;
            _blocked = true;
        }
        bool canMove = command.AllowMotion && _sawPreparation && _followerReady && !_blocked;
        MultiSteerSetpointStatus status = _chassis.UpdateFleet(baseVelocity, canMove, dt);
        bool trackingContinues = ContinuesTracking(status);
        // A motion-allowed command that cannot run, or runs with any status other than Running or
        // continued speed-limited tracking, latches _blocked until the next revision. The leader
        // then sees Ready drop and re-prepares.
        if (command.AllowMotion && !trackingContinues && (!canMove || status != MultiSteerSetpointStatus.Running))
        {
            _blocked = true;
        }
        // Ready means not blocked, preparation seen in this batch, and a chassis status of
        // Running, NotReady, or speed-limited tracking that continues.
        _followerReady = !_blocked && _sawPreparation
            && (status is MultiSteerSetpointStatus.Running or MultiSteerSetpointStatus.NotReady
                || trackingContinues);
        State = canMove && !_blocked ? FleetRuntimeState.Driving : FleetRuntimeState.Blocked;
        if (State == FleetRuntimeState.Driving && !IsZero(baseVelocity))
        {
            _hasDriven = true;
        }
        // The reported scale is 0 for a zero desired velocity because no correction is computed
        // then.
        _cycleCorrectionDiagnostic = new CorrectionDiagnostic(_clock.GetUtcNow().UtcDateTime,
            "FollowerCommand", command.Sequence, source,
            idealInCurrent, IsZero(desiredFollower) ? 0 : correctionScale, corrected, limitedCorrection,
            canMove && !_blocked && status == MultiSteerSetpointStatus.Running, status);
    }

    /// <summary>
    /// Each cycle recomputes the observation age as the larger of the arrival-based age and the
    /// wall-clock age of the trusted frame. It then accepts, holds, or clears the camera result,
    /// rejects jumps while moving, and updates the current flag and the correction weight.
    /// </summary>
    private void UpdateObservation(double dt)
    {
        _observationCurrent = false;
        if (_observationTrustedCaptureUtc is DateTime trusted)
        {
            _observationAge = Math.Max(
                _observationInitialAge + _clock.GetElapsedTime(_observationReceivedAt).TotalSeconds,
                (DateTime.UtcNow - trusted).TotalSeconds);
        }

        MultiWheelC.Perception.AprilTag.AprilTagPerception? perception = _pilot.TagPerception;
        // A different perception object than last cycle counts as a camera change and clears the
        // observation even if the camera is still enabled.
        bool instanceChanged = _camera is not null && !ReferenceEquals(_camera, perception);
        _camera = perception;
        if (!_cameraEnabled() || perception is null || instanceChanged)
        {
            // On the leader, or when the layout has a leader target, camera loss counts as an
            // interruption, so the history stays for open loop and jump checks.
            ClearObservation("相机已关闭或实例已更换。", interrupted: HasLeaderCamera || _transport.IsLeader);
            return;
        }
        if (perception.LastError.Length != 0)
        {
            ClearObservation("相机感知故障：" + perception.LastError, interrupted: HasLeaderCamera || _transport.IsLeader);
            return;
        }
        bool accepted = _detector.TryGetPose(out Pose2D pose, out DateTime capturedAt);
        // A single-tag held result cannot provide the first pose or recover after a
        // non-interrupted clear, because its heading comes from an earlier two-tag frame.
        if (accepted && _detector.IsHeld && (_observationTrustedCaptureUtc is null || _observation is null))
        {
            ClearObservation("等待完整双码观测，单码保持结果不能用于首次测量或超时恢复。", interrupted: true);
            return;
        }
        if (accepted && (_observationCapturedAtUtc is null || capturedAt > _observationCapturedAtUtc.Value))
        {
            bool jump = false;
            // Only in motion states is a newer frame compared with the last accepted pose. A jump
            // beyond either tolerance keeps the old pose as held, and each rejected frame is
            // recorded once.
            if (_lastAcceptedObservation is Pose2D last
                && State is FleetRuntimeState.Preparing or FleetRuntimeState.Driving or FleetRuntimeState.Blocked or FleetRuntimeState.ObservationPaused)
            {
                double dx = pose.XMeters - last.XMeters;
                double dy = pose.YMeters - last.YMeters;
                double dYaw = Math.Atan2(Math.Sin(pose.YawRadians - last.YawRadians),
                    Math.Cos(pose.YawRadians - last.YawRadians));
                double positionDelta = Math.Sqrt(dx * dx + dy * dy);
                bool positionJump = positionDelta > _recoveryPositionTolerance;
                bool yawJump = Math.Abs(dYaw) > _recoveryYawTolerance;
                jump = positionJump || yawJump;
                if (jump)
                {
                    _observationHeld = true;
                    _observationFailure = positionJump && yawJump ? "相机位置和航向跳变超过门限。" :
                        positionJump ? "相机位置跳变超过门限。" : "相机航向跳变超过门限。";
                    if (_lastRejectedObservation?.CapturedAtUtc != capturedAt)
                    {
                        Volatile.Write(ref _lastRejectedObservation,
                            new RejectedObservationDiagnostic(capturedAt, positionDelta,
                                dYaw * 180.0 / Math.PI, _observationFailure));
                    }
                }
            }
            // The first acceptance ever starts the weight at 1. Only two-tag frames update the
            // trusted capture time, so a single-tag hold keeps ageing from the last full frame.
            if (!jump)
            {
                if (_lastAcceptedObservation is null)
                {
                    _correctionScale = 1;
                }
                _observation = pose;
                _lastAcceptedObservation = pose;
                _observationInterrupted = false;
                _observationCapturedAtUtc = capturedAt;
                if (!_detector.IsHeld)
                {
                    _observationTrustedCaptureUtc = capturedAt;
                    _observationReceivedAt = _clock.GetTimestamp();
                    _observationAge = _observationInitialAge = Math.Max(0, (DateTime.UtcNow - capturedAt).TotalSeconds);
                }
                _observationHeld = _detector.IsHeld;
                _lastAcceptedWasSingle = _detector.IsHeld;
                _observationFailure = _detector.IsHeld ? "相机单码中点，航向沿用最近完整双码。" : "";
            }
        }
        else if (accepted && capturedAt == _observationCapturedAtUtc)
        {
            _observationHeld = _detector.IsHeld;
            _observationFailure = _detector.IsHeld ? "相机单码中点，航向沿用最近完整双码。" : "";
        }
        else if (!accepted || capturedAt < _observationCapturedAtUtc)
        {
            if (!accepted && !_detector.IsTemporaryMiss)
            {
                ClearObservation(_detector.LastFailureReason, HasLeaderCamera || _transport.IsLeader);
                return;
            }
            _observationHeld = _observation is not null;
            _observationFailure = accepted ? "相机返回倒序帧。" : _detector.LastFailureReason;
        }
        // Once the trusted age reaches the maximum frame age, the observation is cleared as
        // interrupted, while its history is kept for open loop.
        if (_observation is null || _observationAge >= _maximumObservationAge)
        {
            ClearObservation(_observationHeld
                ? "相机观测中断超过最后可信帧的允许帧龄：" + _observationFailure
                : "尚无可信相机观测，或最后可信帧已过期。", interrupted: true);
            return;
        }

        // Current means this cycle's accepted frame is the stored one and its age is within the
        // limit, the shorter single-hold limit while the detector holds.
        _observationCurrent = accepted && capturedAt == _observationCapturedAtUtc
            && _observationAge < (_detector.IsHeld ? _maximumSingleHold : _maximumObservationAge);
        // With a 0.2 s maximum frame age and dt of 0.001 s, the weight moves by 0.005 per cycle:
        // down while held, up otherwise, always within [0, 1].
        _correctionScale = Math.Clamp(_correctionScale + (_observationHeld ? -dt : dt) / _maximumObservationAge, 0.0, 1.0);
    }

    /// <summary>
    /// An interrupted clear keeps the last accepted pose and its timestamps, so age tracking and
    /// open loop can continue; a plain clear forgets them. Both drop the current pose and set the
    /// correction weight to zero.
    /// </summary>
    private void ClearObservation(string reason, bool interrupted = false)
    {
        _observation = null;
        _observationCurrent = false;
        _observationInterrupted = interrupted;
        // Once a vehicle that has driven passes the open-loop window, the reason is prefixed with
        // the elapsed and allowed times.
        if (interrupted && _hasDriven && _observationAge >= _cameraOpenLoopTimeout)
        {
            reason = $"无可信相机观测已达{_observationAge:F2}s（最长{_cameraOpenLoopTimeout:F2}s）：{reason}";
        }
        if (!interrupted)
        {
            _lastAcceptedObservation = null;
            _observationCapturedAtUtc = null;
            _observationTrustedCaptureUtc = null;
        }
        _observationHeld = false;
        _correctionScale = 0;
        _observationFailure = reason;
    }

    /// <summary>
    /// Finds where the ideal follower frame lies in the current one from the observed and target
    /// poses. It rotates the desired velocity into the current frame and adds the lever-arm terms
    /// for rotating about the ideal frame. For example, a desired (0, 0, 1 rad/s) with the ideal
    /// frame at (1 m, 0) gives a basic velocity of (0, -1, 1).
    /// </summary>
    private Twist2D GetFollowerVelocity(Twist2D desired, Pose2D observed, double correctionScale,
        out Pose2D idealInCurrent, out Twist2D basic)
    {
        idealInCurrent = FrameTransform2D.ComposePose(observed, FrameTransform2D.InversePose(Setup!.TargetTwoLegPoseInFollower));
        Twist2D desiredInCurrent = FrameTransform2D.TransformTwistAtSamePoint(idealInCurrent.YawRadians, desired);
        Twist2D correction = correctionScale > 0
            ? _followerController.ComputeCorrection(Setup.TargetTwoLegPoseInFollower, observed)
            : Twist2D.Zero;
        basic = new Twist2D(
            desiredInCurrent.VxMetersPerSecond + desired.OmegaRadiansPerSecond * idealInCurrent.YMeters,
            desiredInCurrent.VyMetersPerSecond - desired.OmegaRadiansPerSecond * idealInCurrent.XMeters,
            desired.OmegaRadiansPerSecond);
        return ApplyBoundedCorrection(basic, correction, correctionScale);
    }

    /// <summary>
    /// Adds the scaled correction to all three components, but returns the basic velocity unchanged
    /// below the minimum planar speed. For example, a basic (0.1, 0, 0), correction (0.02, 0, 0.1)
    /// and scale 0.5 give (0.11, 0, 0.05).
    /// </summary>
    internal static Twist2D ApplyBoundedCorrection(Twist2D basic, Twist2D correction, double correctionScale)
    {
        double basicSpeed = basic.VxMetersPerSecond;
        double basicYSpeed = basic.VyMetersPerSecond;
        double minimumSpeed = MinimumBaseSpeedForCorrectionMetersPerSecond;
        if (basicSpeed * basicSpeed + basicYSpeed * basicYSpeed < minimumSpeed * minimumSpeed)
        {
            return basic;
        }
        return new Twist2D(
            basicSpeed + correctionScale * correction.VxMetersPerSecond,
            basicYSpeed + correctionScale * correction.VyMetersPerSecond,
            basic.OmegaRadiansPerSecond + correctionScale * correction.OmegaRadiansPerSecond);
    }

    /// <summary>
    /// Linear interpolation per component: scale 0 gives basic, scale 1 gives corrected, and 0.5
    /// gives the halfway point.
    /// </summary>
    private static Twist2D BlendCorrection(Twist2D basic, Twist2D corrected, double scale) => new(
        basic.VxMetersPerSecond + scale * (corrected.VxMetersPerSecond - basic.VxMetersPerSecond),
        basic.VyMetersPerSecond + scale * (corrected.VyMetersPerSecond - basic.VyMetersPerSecond),
        basic.OmegaRadiansPerSecond + scale * (corrected.OmegaRadiansPerSecond - basic.OmegaRadiansPerSecond));

    /// <summary>
    /// Leader side of the leader-camera correction. From its last accepted observation it works out
    /// the follower's pose error in the follower frame and converts it into the observation the
    /// follower camera would show. It then reuses GetFollowerVelocity, so the follower can blend
    /// base and corrected velocities itself. It returns null without a leader target, without a
    /// trusted frame, or before a report from this session has arrived.
    /// </summary>
    private FleetLeaderMotion? CreateLeaderMotion(Twist2D desiredVelocity)
    {
        if (!HasLeaderCamera || _lastAcceptedObservation is null
            || _observationTrustedCaptureUtc is null
            || LastFollowerReport?.SessionId != _session || LastFollowerReport.Sequence <= 0)
        {
            return null;
        }
        Pose2D peerInFollower = FrameTransform2D.ComposePose(
            FrameTransform2D.InversePose(Setup!.LeaderPoseInFleet), Setup.FollowerPoseInFleet);
        Pose2D idealPeerInLeader = FrameTransform2D.ComposePose(
            FrameTransform2D.ComposePose(_lastAcceptedObservation.Value,
                FrameTransform2D.InversePose(Setup.TargetTwoLegPoseInLeader!.Value)), peerInFollower);
        Pose2D errorInPeer = FrameTransform2D.ComposePose(
            FrameTransform2D.InversePose(idealPeerInLeader), peerInFollower);
        Pose2D observedAccessory = FrameTransform2D.ComposePose(errorInPeer, Setup.TargetTwoLegPoseInFollower);
        Twist2D basic = Twist2D.Zero;
        // A zero desired velocity sends zero base and corrected velocities; no correction is
        // computed.
        Twist2D corrected = IsZero(desiredVelocity)
            ? Twist2D.Zero : GetFollowerVelocity(desiredVelocity, observedAccessory, _correctionScale, out _, out basic);
        _cycleCorrectionDiagnostic = new CorrectionDiagnostic(
            _clock.GetUtcNow().UtcDateTime, "LeaderCandidate", _sequence,
            FleetCorrectionSource.LeaderCamera, errorInPeer,
            IsZero(desiredVelocity) ? 0 : _correctionScale, basic, corrected, null, null);
        return new FleetLeaderMotion
        {
            BaseVelocityInCurrentFollower = basic, CorrectedVelocityInCurrentFollower = corrected,
            TrustedCapturedAtUtc = _observationTrustedCaptureUtc.Value, ObservationAgeSeconds = _observationAge,
            ObservationHeld = _observationHeld || _observation is null, ObservationCurrent = _observationCurrent,
            ObservationMaximumAgeSeconds = _lastAcceptedWasSingle
                ? _maximumSingleHold : _maximumObservationAge, BasedOnReportSequence = LastFollowerReport.Sequence
        };
    }

    /// <summary>
    /// Accepts a leader motion only if it is based on a report this follower sent and still has in
    /// its 256-entry history, and its capture time is not older than the last one accepted. Its age
    /// is the leader's reported age plus the time since that report was sent, and it never
    /// decreases between new frames.
    /// </summary>
    private FleetLeaderMotion? ReadLeaderMotion(FleetCommand command)
    {
        FleetLeaderMotion? motion = command.LeaderMotion;
        if (!HasLeaderCamera || motion is null)
        {
            return null;
        }
        // 从车仅在确已配对自己发布的报告时扣除本端等待；配对丢失则不采用该主车观测。
        long? reportPublishedAt = null;
        foreach ((long reportSequence, long publishedAt) in _sentReports)
        {
            if (reportSequence == motion.BasedOnReportSequence)
            {
                reportPublishedAt = publishedAt;
                break;
            }
        }
        if (reportPublishedAt is null || (_remoteTrustedCaptureUtc is DateTime remote && motion.TrustedCapturedAtUtc < remote))
        {
            return null;
        }
        double age = motion.ObservationAgeSeconds + _clock.GetElapsedTime(reportPublishedAt.Value).TotalSeconds;
        if (_remoteTrustedCaptureUtc is DateTime previous && motion.TrustedCapturedAtUtc > previous
            || _remoteTrustedCaptureUtc is null)
        {
            _remoteTrustedCaptureUtc = motion.TrustedCapturedAtUtc;
            _remoteObservationReceivedAt = _clock.GetTimestamp();
            _remoteObservationInitialAge = age;
        }
        _remoteObservationAge = Math.Max(
            age, _remoteObservationInitialAge + _clock.GetElapsedTime(_remoteObservationReceivedAt).TotalSeconds);
        _remoteObservationHeld = motion.ObservationHeld;
        // The remote limit is the smaller of the local frame age and the limit the leader
        // advertised, so a single-tag hold on the leader also shortens it here.
        _remoteObservationMaximumAge = Math.Min(_maximumObservationAge, motion.ObservationMaximumAgeSeconds);
        _remoteObservationCurrent = motion.ObservationCurrent && _remoteObservationAge < _remoteObservationMaximumAge;
        return motion;
    }

    /// <summary>
    /// Sends once per cycle. The follower builds a full report and publishes it as a command reply,
    /// as a separate send, or both. The leader sends its stored configuration while Configuring or
    /// Reestablishing, Pause while paused, Velocity in motion states, and Stop or Release in every
    /// other state with a session.
    /// </summary>
    private void SendLatest()
    {
        if (!_transport.IsRunning)
        {
            return;
        }
        // Sending waits for the previous operation and for any pending leadership exchange. During
        // re-establishment it also waits until the PrepareLayout command exists.
        bool ready = _sending.IsCompleted && !_transport.HasPendingLeadership
            && (State != FleetRuntimeState.Reestablishing || _configuration is not null);
        // A follower whose replies carry reports still builds and publishes its report when a send
        // is pending; only the separate send is skipped.
        if (!ready && (_transport.IsLeader || !_transport.CommandReplyCarriesReport))
        {
            // 从车报告+命令回复事务仅在上一事务终止后重试；主车保持原语义。
            return;
        }
        try
        {
            if (!_transport.IsLeader)
            {
                FleetReport report = new()
                {
                    SessionId = _session,
                    Sequence = ++_reportSequence,
                    VehicleId = _transport.LocalVehicleId,
                    LastAppliedCommandSequence = _lastAppliedSequence,
                    PreparedMotionRevision = _revision,
                    Ready = _followerReady,
                    IsStationary = IsStationary,
                    ObservationPaused = State == FleetRuntimeState.ObservationPaused,
                    ObservationOpenLoop = IsObservationOpenLoop,
                    CorrectionSource = _correctionSource,
                    LeaderObservationAgeSeconds = _correctionSource == FleetCorrectionSource.LeaderCamera
                        ? _remoteObservationAge : null,
                    LeaderObservationHeld = _correctionSource == FleetCorrectionSource.LeaderCamera && _remoteObservationHeld,
                    ObservationPauseReason = ObservationPauseReason,
                    Fault = LastError.Length > 1024 ? LastError[..1024] : LastError,
                    AlarmStop = _alarmStop,
                    AvoidanceSpeedMetersPerSecond = CurrentAvoidanceSpeedMetersPerSecond(),
                    ObservedTwoLegPoseInFollower = _observation,
                    ObservationCapturedAtUtc = _observation.HasValue ? _observationCapturedAtUtc : null,
                    ObservationHeld = _observationHeld,
                    ObservationAgeSeconds = _observation.HasValue || IsObservationOpenLoop ? _observationAge : null
                };
                Volatile.Write(ref _lastFollowerReport, report);
                // The queue pairs each report sequence with its send time for ReadLeaderMotion.
                // Trimming to 256 entries means leader motions based on older reports are no
                // longer accepted.
                _sentReports.Enqueue((report.Sequence, _clock.GetTimestamp()));
                while (_sentReports.Count > 256)
                {
                    _sentReports.Dequeue();
                }
                if (_transport.CommandReplyCarriesReport)
                {
                    _transport.PublishCommandReply(report);
                    // When a fresh command exists, the reply already carries this report and no
                    // separate send is made.
                    if (_transport.TryGetFreshCommand(out _))
                    {
                        return;
                    }
                }
                if (!ready)
                {
                    return;
                }
                _sending = _transport.SendReportAsync(report);
            }
            else if (_session != Guid.Empty)
            {
                if (State == FleetRuntimeState.Reestablishing && _configuration is null)
                {
                    return;
                }
                FleetCommand command;
                // Resends the same configuration object with its original sequence until the
                // follower reports it applied.
                if (State is FleetRuntimeState.Configuring or FleetRuntimeState.Reestablishing)
                {
                    command = _configuration!;
                }
                else if (State == FleetRuntimeState.ObservationPaused)
                {
                    command = CreateCommand(FleetCommandKind.Pause) with
                    {
                        MotionRevision = _revision,
                        LeaderMotion = CreateLeaderMotion(Twist2D.Zero)
                    };
                }
                else if (State is FleetRuntimeState.Preparing or FleetRuntimeState.Driving or FleetRuntimeState.Blocked)
                {
                    // The follower receives its own part of the decomposed fleet velocity. Motion
                    // is allowed only in Driving, and the revision is sent as at least 1.
                    command = CreateCommand(FleetCommandKind.Velocity);
                    Twist2D desiredFollower = FleetKinematics.Decompose(Layout!, _preparingVelocity).Item2;
                    command = command with
                    {
                        MotionRevision = Math.Max(1, _revision),
                        AllowMotion = State == FleetRuntimeState.Driving,
                        VelocityInDesiredFollower = desiredFollower,
                        LeaderMotion = CreateLeaderMotion(desiredFollower)
                    };
                }
                else
                {
                    command = CreateCommand(_layoutReleased ? FleetCommandKind.Release : FleetCommandKind.Stop);
                }
                command = command with { AvoidanceSpeedMetersPerSecond = CurrentAvoidanceSpeedMetersPerSecond() };
                // Records only the first terminal command sequence; IsStopConfirmed and the status
                // text wait for the follower to apply it.
                if (command.Kind is FleetCommandKind.Stop or FleetCommandKind.Release && _stopCommandSequence == 0)
                {
                    _stopCommandSequence = command.Sequence;
                }
                // Records the first motion-allowing command of the batch, for the leader's wait in
                // the Driving branch.
                if (command.AllowMotion && _releaseCommandSequence == 0)
                {
                    _releaseCommandSequence = command.Sequence;
                }
                // Periodic Velocity and Pause commands are published for the reply exchange
                // without replacing _sending. Every other command becomes the tracked send.
                if (_transport.CommandReplyCarriesReport
                    && command.Kind is FleetCommandKind.Velocity or FleetCommandKind.Pause)
                {
                    // 每周期仅等待上一从车报告及其命令回复到达；不阻塞1kHz循环。
                    _transport.PublishPeriodicCommand(command);
                }
                else
                {
                    _sending = _transport.SendCommandAsync(command);
                }
            }
        }
        catch (Exception ex)
        {
            // A send that throws stops the session with its message and also cancels any layout
            // request.
            StopSession(ex.Message, cancelLayoutRequest: true);
        }
    }

    /// <summary>
    /// Every command increments the session's sequence and records whether a layout is held.
    /// </summary>
    private FleetCommand CreateCommand(FleetCommandKind kind) => new()
    {
        SessionId = _session,
        Sequence = ++_sequence,
        Kind = kind,
        LeaderVehicleId = _transport.LeaderVehicleId,
        FollowerVehicleId = _transport.FollowerVehicleId,
        LayoutEstablished = Setup is not null
    };

    /// <summary>
    /// A non-finite or negative computed speed is sent as 0.
    /// </summary>
    private double CurrentAvoidanceSpeedMetersPerSecond()
    {
        float speed = PilotDefinition.ComputeTheoryThresSpeed(
            ((BasicPilotBase)_pilot).ThresSpeed, _pilot.GaSpeed, _pilot.SonicSpeed);
        return float.IsFinite(speed) && speed >= 0 ? speed : 0;
    }

    /// <summary>
    /// Sets the local limit on the peer's avoidance speed. It is 99 when not in formation or before
    /// a valid peer value has arrived, the peer's value when one arrived this cycle, and 0 once a
    /// value has been seen but none arrived this cycle.
    /// </summary>
    private void PublishPeerAvoidanceLimit()
    {
        if (!IsInFormation)
        {
            _peerAvoidanceSeen = false;
            // 未组队时不限制对端避障速度。
            _pilot.FleetPeerAvoidanceSpeedLimit = 99f;
            return;
        }
        double? peerSpeed = null;
        bool currentCycleValue = false;
        if (_transport.IsLeader)
        {
            if (_transport.TryGetReport(out FleetReport? report))
            {
                currentCycleValue = true;
                peerSpeed = report!.AvoidanceSpeedMetersPerSecond;
            }
        }
        else if (_transport.TryGetFreshCommand(out FleetCommand command))
        {
            currentCycleValue = true;
            peerSpeed = command.AvoidanceSpeedMetersPerSecond;
        }
        if (currentCycleValue && peerSpeed is double payload && double.IsFinite(payload) && payload >= 0)
        {
            // 收到对端有效避障速度后开始采用。
            _peerAvoidanceSeen = true;
        }
        if (!_peerAvoidanceSeen)
        {
            _pilot.FleetPeerAvoidanceSpeedLimit = 99f;
        }
        else if (currentCycleValue && peerSpeed is double speed
                 && double.IsFinite(speed) && speed >= 0)
        {
            _pilot.FleetPeerAvoidanceSpeedLimit = (float)speed;
        }
        else
        {
            // 已采用对端速度但本周期无有效值：按0m/s限速。
            _pilot.FleetPeerAvoidanceSpeedLimit = 0f;
        }
    }

    /// <summary>
    /// Collects a finished send. A failure stops the session only in Driving, Blocked or
    /// ObservationPaused; in any other state it is dropped and _sending is reset.
    /// </summary>
    private void ObserveSendResult()
    {
        if (!_sending.IsCompleted)
        {
            return;
        }
        try
        {
            _sending.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            if (State is FleetRuntimeState.Driving or FleetRuntimeState.Blocked or FleetRuntimeState.ObservationPaused)
            {
                StopSession(ex.Message);
            }
        }
        _sending = Task.CompletedTask;
    }

    /// <summary>
    /// On entry to the pause, the leader increments the revision and the phase start and pause
    /// diagnostic are recorded. Every call resets readiness and open-loop state and prepares zero
    /// velocity. The reason is cut to 1024 characters for reports.
    /// </summary>
    private void PauseForObservation(string reason)
    {
        _cycleCorrectionDiagnostic = null;
        Volatile.Write(ref _correctionDiagnostic, null);
        if (State != FleetRuntimeState.ObservationPaused)
        {
            if (_transport.IsLeader)
            {
                _revision++;
            }
            _phaseStarted = _clock.GetTimestamp();
            LastObservationPause = new FaultDiagnostic(_clock.GetUtcNow().UtcDateTime, reason);
        }
        ObservationPauseReason = reason.Length > 1024 ? reason[..1024] : reason;
        State = FleetRuntimeState.ObservationPaused;
        _ = _observationOpenLoop = _hasDriven = _sawPreparation = _followerReady = false;
        _blocked = true;
        _releaseCommandSequence = 0;
        _preparingVelocity = Twist2D.Zero;
    }

    /// <summary>
    /// A non-immediate stop of a moving vehicle that owns motion and has a layout only starts or
    /// updates the coast, keeping any earlier non-empty reason. Otherwise it stops at once: Stopped
    /// for an empty reason, Faulted otherwise. It clears requests and readiness, stops the chassis
    /// if owned, and completes a release deferred by the coast.
    /// </summary>
    private void StopSession(
        string reason,
        bool cancelLayoutRequest = true,
        bool immediate = false)
    {
        if (!immediate && _ownsMotion && Layout is not null && !IsStationary)
        {
            if (!_coastBeforeStop || reason.Length > 0)
            {
                _coastStopReason = reason;
            }
            if (!_coastBeforeStop)
            {
                _coastStartedAt = _clock.GetTimestamp();
            }
            _coastBeforeStop = true;
            _coastCancelLayout = cancelLayoutRequest;
            _preparingVelocity = Twist2D.Zero;
            if (State is FleetRuntimeState.Driving or FleetRuntimeState.Blocked or FleetRuntimeState.ObservationPaused)
            {
                State = FleetRuntimeState.Preparing;
            }
            return;
        }
        bool releaseLayout = _coastReleaseLayout;
        _coastBeforeStop = false;
        _coastReleaseLayout = false;
        _coastStopReason = "";
        _cycleCorrectionDiagnostic = null;
        Volatile.Write(ref _correctionDiagnostic, null);
        if (reason.Length != 0)
        {
            Volatile.Write(ref _lastFault,
                new FaultDiagnostic(_clock.GetUtcNow().UtcDateTime, reason));
        }
        // Repeated stops while already Stopped keep the recorded terminal sequence, so a
        // confirmation already in progress is not restarted.
        if (!(State == FleetRuntimeState.Stopped))
        {
            _stopCommandSequence = 0;
        }
        State = reason.Length == 0 ? FleetRuntimeState.Stopped : FleetRuntimeState.Faulted;
        LastError = reason;
        ObservationPauseReason = "";
        _ = _observationOpenLoop = _hasDriven = false;
        // Recorded per stop, so a manual restart needs manual mode to be left first.
        _manualRestartNeedsRelease = HasManualMode;
        _ = _manualArmed = _followerReady = false;
        Interlocked.Exchange(ref _captureRequested, 0);
        if (cancelLayoutRequest)
        {
            Interlocked.Exchange(ref _reestablishRequested, 0);
            _transport.CancelLeadershipRequest();
        }
        Interlocked.Exchange(ref _startRequested, 0);
        Volatile.Write(ref _automaticRequest, null);
        Volatile.Write(ref _formationVelocity, null);
        if (_ownsMotion)
        {
            _chassis.Stop();
            _ownsMotion = false;
        }
        if (releaseLayout)
        {
            FinishLayoutRelease(true);
        }
    }

    /// <summary>
    /// Invalidates layout recovery when a layout is held or prepared, and stops with a possible
    /// coast. If a coast started, the release is finished by the StopSession that ends it.
    /// </summary>
    private void ReleaseLayout()
    {
        if (IsInFormation || _preparedForLayoutAt is not null)
        {
            _transport.InvalidateLayoutRecovery();
        }
        StopSession("", immediate: false);
        if (_coastBeforeStop)
        {
            _coastReleaseLayout = true;
            return;
        }
        FinishLayoutRelease(true);
    }

    /// <summary>
    /// Clears the layout and capture samples and blocks motion. With clearRole true it also
    /// releases the transport's layout state and the prepared window. The terminal sequence is
    /// reset only on the first release, so the next command sent becomes Release.
    /// </summary>
    private void FinishLayoutRelease(bool clearRole = true)
    {
        if (clearRole)
        {
            _transport.MarkLayoutReleased();
            _preparedForLayoutAt = null;
        }
        if (!_layoutReleased)
        {
            _stopCommandSequence = 0;
        }
        _layoutReleased = true;
        Setup = null;
        _captureSamples.Clear();
        _leaderCaptureSamples.Clear();
        _sawPreparation = false;
        _blocked = true;
        _releaseCommandSequence = 0;
    }

    /// <summary>
    /// Rest needs no fatal alarm, fresh and valid finite velocity feedback, a planar speed of at
    /// most 0.01 m/s, an angular rate of at most 0.01, and a chassis that reports rest.
    /// </summary>
    private bool IsStationary => ((BasicPilotBase)_pilot).AlarmLevel != 2
        && _pilot.IsMotorFeedbackFresh
        && _pilot.ActualBodyVelocityValid
        && float.IsFinite(_pilot.ActualBodyVx) && float.IsFinite(_pilot.ActualBodyVy)
        && float.IsFinite(_pilot.ActualBodyOmega)
        && Math.Sqrt(
            _pilot.ActualBodyVx * (double)_pilot.ActualBodyVx
            + _pilot.ActualBodyVy * (double)_pilot.ActualBodyVy) <= 0.01
        && Math.Abs(_pilot.ActualBodyOmega) <= 0.01
        && _chassis.IsStationary;

    /// <summary>
    /// Speed-limited output counts as continued tracking only when the chassis says the speed step
    /// still tracks.
    /// </summary>
    private bool ContinuesTracking(MultiSteerSetpointStatus status) =>
        status == MultiSteerSetpointStatus.SpeedLimited && _chassis.SpeedStepContinuesTracking;

    private static bool IsZero(Twist2D velocity) =>
        Math.Abs(velocity.VxMetersPerSecond) < 1e-6
        && Math.Abs(velocity.VyMetersPerSecond) < 1e-6
        && Math.Abs(velocity.OmegaRadiansPerSecond) < 1e-6;

    /// <summary>
    /// Accepts a new request as a rescale of the prepared velocity when the combined planar vectors
    /// of both vehicles point the same way and the perpendicular part is within 5% of the request's
    /// magnitude. For example, a request decomposing to exactly twice the prepared vectors scales
    /// _preparingVelocity by 2; a perpendicular request returns false. Yaw rate enters only through
    /// the decomposition.
    /// </summary>
    private bool TryScalePreparationVelocity(Twist2D desired)
    {
        (Twist2D activeLeader, Twist2D activeFollower) =
            FleetKinematics.Decompose(Layout!, _preparingVelocity);
        (Twist2D leader, Twist2D follower) = FleetKinematics.Decompose(Layout!, desired);
        double activeMagnitudeSquared = PlanarDot(activeLeader, activeLeader)
            + PlanarDot(activeFollower, activeFollower);
        double desiredMagnitudeSquared = PlanarDot(leader, leader) + PlanarDot(follower, follower);
        double dot = PlanarDot(activeLeader, leader) + PlanarDot(activeFollower, follower);
        if (activeMagnitudeSquared <= 0 || dot <= 0)
        {
            return false;
        }
        const double maximumDeviation = 0.05;
        double projectedMagnitudeSquared = dot * dot / activeMagnitudeSquared;
        // Compares squares: the residual squared must not exceed 0.05² of the desired magnitude
        // squared.
        if (desiredMagnitudeSquared - projectedMagnitudeSquared >
            maximumDeviation * maximumDeviation * desiredMagnitudeSquared)
        {
            return false;
        }
        double scale = dot / activeMagnitudeSquared;
        _preparingVelocity = new Twist2D(
            _preparingVelocity.VxMetersPerSecond * scale,
            _preparingVelocity.VyMetersPerSecond * scale,
            _preparingVelocity.OmegaRadiansPerSecond * scale);
        return true;
    }

    /// <summary>
    /// Public commands must reach the car that is currently leader, with a positive car number that
    /// matches the transport.
    /// </summary>
    public void RequireLeader()
    {
        if (!_transport.IsLeader || _pilot.CarNum <= 0 || _pilot.CarNum != LocalVehicleId)
        {
            throw new InvalidOperationException("请将车队运动和解除命令发送给本次建立编队的主车。");
        }
    }

    /// <summary>
    /// Ignores yaw rate, so only translational components are compared.
    /// </summary>
    internal static double PlanarDot(Twist2D a, Twist2D b) =>
        a.VxMetersPerSecond * b.VxMetersPerSecond
        + a.VyMetersPerSecond * b.VyMetersPerSecond;

    private sealed record VelocityRequest(Twist2D Velocity, long ReceivedAt);

    /// <summary>
    /// Mutable timing state. The loop sets DrivingSince and Completed, and the object is replaced
    /// or cleared by new requests and by StopSession.
    /// </summary>
    private sealed class FormationVelocityRequest(Twist2D velocity, double durationSeconds, DateTime requestedAtUtc)
    {
        public Twist2D Velocity { get; } = velocity;
        public double DurationSeconds { get; } = durationSeconds;
        public DateTime RequestedAtUtc { get; } = requestedAtUtc;
        public long? DrivingSince { get; set; }
        public bool Completed { get; set; }
    }

    internal sealed record FaultDiagnostic(DateTime OccurredAtUtc, string Reason);

    internal sealed record RejectedObservationDiagnostic(
        DateTime CapturedAtUtc, double PositionDeltaMeters,
        double YawDeltaDegrees, string Reason);

    internal sealed record CorrectionDiagnostic(
        DateTime CalculatedAtUtc, string Kind, long CommandSequence,
        FleetCorrectionSource Source, Pose2D? Error, double Scale,
        Twist2D BaseVelocity, Twist2D CorrectedVelocity, bool? MotionAllowed,
        MultiSteerSetpointStatus? WheelStatus)
    {
        /// <summary>
        /// Difference between corrected and base velocity, i.e. the correction actually applied in
        /// that cycle.
        /// </summary>
        public Twist2D Correction => new(
            CorrectedVelocity.VxMetersPerSecond - BaseVelocity.VxMetersPerSecond,
            CorrectedVelocity.VyMetersPerSecond - BaseVelocity.VyMetersPerSecond,
            CorrectedVelocity.OmegaRadiansPerSecond - BaseVelocity.OmegaRadiansPerSecond);
    }

    internal sealed record GeometryDiagnostic(double LayoutCenterDistanceMeters,
        Pose2D? ObservedPeerPose, DateTime? CapturedAtUtc, double? TrustedAgeSeconds,
        bool Held, FleetCorrectionSource Source);

    /// <summary>运行时整车诊断快照。</summary>
    public sealed record StatusSnapshot(string DisplayText, string Communication,
        bool? LocalStationary, string StopWaitReason, string ReleaseWaitReason,
        bool CommunicationHold);

    public StatusSnapshot? StatusDiagnostic => Volatile.Read(in _statusDiagnostic);

    /// <summary>与界面诊断快照一致，读取最近一次已发布的周期诊断。</summary>
    public string DescribeReleaseTimeout()
    {
        string? reason = StatusDiagnostic?.ReleaseWaitReason;
        return "5秒内未完成解除编队确认；最近控制周期："
            + (string.IsNullOrEmpty(reason)
                ? "等待最新周期确认结果，请检查车队循环是否持续运行。"
                : reason);
    }

    /// <summary>
    /// Final snapshot after the loop ends. Stationarity is reported as unknown because feedback is
    /// no longer checked.
    /// </summary>
    private void PublishTerminatedStatusDiagnostic()
    {
        Volatile.Write(ref _statusDiagnostic, new StatusSnapshot(
            "车队控制循环已退出；通信通道未运行；当前停稳状态未知",
            "通信通道未运行", null, "车队循环已退出，无法继续确认停稳",
            "车队循环已退出，无法继续确认双方解除", false));
    }

    /// <summary>
    /// Builds the communication, stop-wait and release-wait texts each cycle. On the leader, the
    /// stop-wait list tracks the same conditions as IsStopConfirmed. Any exception while reading
    /// publishes an unknown snapshot instead of the status.
    /// </summary>
    private void PublishStatusDiagnostic()
    {
        try
        {
            bool leader = _transport.IsLeader;
            FleetTransport.ReportDiagnostics reports = _transport.ReadReportDiagnostics(out FleetReport? peerReport);
            FleetTransport.CommandDiagnostics commands = _transport.ReadCommandDiagnostics(out bool handledCommand);

            string communication;
            if (!_transport.IsRunning)
            {
                communication = "通信通道未运行";
            }
            else if (!leader)
            {
                if (!commands.Sequence.HasValue)
                {
                    communication = "尚未收到主车指令，通信待命";
                }
                else
                {
                    communication = handledCommand
                        ? $"主车指令新鲜（{commands.AgeSeconds * 1000.0:F0}ms）"
                        : $"主车指令已超时（{commands.AgeSeconds * 1000.0:F0}ms）";
                }
            }
            else if (peerReport is null)
            {
                communication = "尚未收到对车状态报告";
            }
            else
            {
                communication = reports.IsFresh
                    ? $"对车状态报告新鲜（{reports.AgeSeconds * 1000.0:F0}ms）"
                    : $"对车状态报告超时（{reports.AgeSeconds * 1000.0:F0}ms）";
            }

            bool? localStationary = ReadLocalStationarity(out string localStatusReason);
            List<string> stopWaitItems = [];
            if (!leader)
            {
                stopWaitItems.Add($"双方停车须由主车{LeaderVehicleId}确认");
            }
            else
            {
                if (State != FleetRuntimeState.Stopped)
                {
                    stopWaitItems.Add(State == FleetRuntimeState.Faulted
                        ? "本车处于故障状态：" + LastError
                        : "等待本车结束运动并进入停车状态");
                }
                if (Volatile.Read(in _stopRequested) != 0)
                {
                    stopWaitItems.Add("等待控制周期处理停车请求");
                }
                if (_stopCommandSequence <= 0)
                {
                    stopWaitItems.Add("等待生成本次停车/解除命令");
                }

                if (!localStationary.GetValueOrDefault())
                {
                    stopWaitItems.Add(localStatusReason);
                }
                if (peerReport is null)
                {
                    stopWaitItems.Add("尚未收到对车状态报告，无法确认对车停稳与命令执行");
                }
                else if (!reports.IsFresh)
                {
                    stopWaitItems.Add(communication + "，不能用旧报告确认停稳或解除");
                }
                else if (peerReport.SessionId != _session)
                {
                    stopWaitItems.Add("对车报告会话与本次会话不一致");
                }
                else
                {
                    if (_stopCommandSequence > 0 && peerReport.LastAppliedCommandSequence < _stopCommandSequence)
                    {
                        stopWaitItems.Add(FormattableString.Invariant(
                            $"等待对端执行确认：要求应用序号≥{_stopCommandSequence}，当前{peerReport.LastAppliedCommandSequence}"));
                    }
                    if (!peerReport.IsStationary)
                    {
                        stopWaitItems.Add("对车尚未确认停稳或反馈无效");
                    }
                    if (peerReport.Fault.Length != 0)
                    {
                        stopWaitItems.Add("对车故障：" + peerReport.Fault);
                    }
                }
            }
            string stopReason = string.Join("；", stopWaitItems);

            List<string> releaseWaitItems = [];
            if (Volatile.Read(in _releaseLayoutRequested) != 0)
            {
                releaseWaitItems.Add("等待控制周期处理解除请求");
            }
            if (!_layoutReleased || Setup is not null)
            {
                releaseWaitItems.Add("本车布局尚未解除");
            }
            // The stop reasons also block release only when a session exists, matching
            // IsLayoutReleaseConfirmed.
            if (_session != Guid.Empty && stopReason.Length > 0)
            {
                releaseWaitItems.Add(stopReason);
            }
            string releaseReason = string.Join("；", releaseWaitItems);

            string status = State == FleetRuntimeState.Reestablishing
                ? "重新建队握手中"
                : State == FleetRuntimeState.Capturing
                    ? "采集中"
                    : IsInFormation ? "布局已建立" : "等待建队";
            // A requested, deferred or completed release replaces the layout status text.
            if (Volatile.Read(in _releaseLayoutRequested) != 0 || _coastReleaseLayout
                || (_layoutReleased && _preparedForLayoutAt is null && !IsInFormation))
            {
                status = leader
                    ? (releaseReason.Length == 0
                        ? "双方布局已解除，通信待命"
                        : "解除编队确认中：" + releaseReason)
                    : "本车布局解除处理中，双方结果由主车确认";
            }
            // Only one suffix is added, in this order: communication hold, pause, open loop,
            // fault, correction source.
            if (_communicationHold)
            {
                status += "（本周期因主车指令超时已下发零速，编队会话保留）";
            }
            else if (State == FleetRuntimeState.ObservationPaused)
            {
                status += "（相机暂停，等待恢复：" + ObservationPauseReason + "）";
            }
            else if (IsObservationOpenLoop)
            {
                status += "（相机观测过期，限时开环，纠偏已关闭）";
            }
            else if (State == FleetRuntimeState.Faulted)
            {
                status += "（故障：" + LastError + "）";
            }
            else if (State is FleetRuntimeState.Preparing or FleetRuntimeState.Driving or FleetRuntimeState.Blocked)
            {
                status += CorrectionSource == FleetCorrectionSource.LeaderCamera ? "（主车相机备用纠偏）" : "（从车相机纠偏）";
            }
            status = status + "；" + communication + "；" + localStatusReason;
            Volatile.Write(ref _statusDiagnostic, new StatusSnapshot(
                status, communication, localStationary, stopReason, releaseReason,
                _communicationHold));
        }
        catch (Exception ex)
        {
            string unknown = "诊断读取失败，无法确认停稳或解除：" + ex.Message;
            Volatile.Write(ref _statusDiagnostic, new StatusSnapshot(
                unknown, "通信状态待确认", null, unknown, unknown, _communicationHold));
        }
    }

    /// <summary>
    /// Returns null when stationarity cannot be judged (fatal alarm, stale or invalid feedback) and
    /// otherwise the result of IsStationary, with a matching description.
    /// </summary>
    private bool? ReadLocalStationarity(out string description)
    {
        if (((BasicPilotBase)_pilot).AlarmLevel == 2)
        {
            description = "本车M层严重报警，无法确认停稳";
        }
        else if (!_pilot.IsMotorFeedbackFresh)
        {
            description = "本车M反馈未更新或已过期，无法确认停稳";
        }
        else if (!_pilot.ActualBodyVelocityValid
            || !float.IsFinite(_pilot.ActualBodyVx) || !float.IsFinite(_pilot.ActualBodyVy)
            || !float.IsFinite(_pilot.ActualBodyOmega))
        {
            description = "本车实际速度反馈无效，无法确认停稳";
        }
        else
        {
            bool stationary = IsStationary;
            description = stationary ? "本车反馈已确认停稳" : "本车尚未确认停稳";
            return stationary;
        }
        return null;
    }

    /// <summary>在独立车队线程上标准退出的1kHz循环。</summary>
    public IEnumerable<bool> Run()
    {
        if (Interlocked.Exchange(ref _runStarted, 1) != 0)
        {
            throw new InvalidOperationException("同一个FleetRuntime不能重复启动。");
        }
        _transport.Start();
        try
        {
            Stopwatch loop = Stopwatch.StartNew();
            while (true)
            {
                yield return true;
                double dt = loop.Elapsed.TotalSeconds;
                loop.Restart();
                Update(dt);
            }
        }
        finally
        {
            try
            {
                StopSession("", immediate: true);
                try
                {
                    // Errors from the pending send are ignored so that the final Stop and
                    // transport disposal still run.
                    _sending.GetAwaiter().GetResult();
                }
                catch
                {
                }
                if (_transport.IsLeader && _session != Guid.Empty && _transport.IsRunning)
                {
                    try
                    {
                        _transport.SendCommandAsync(CreateCommand(FleetCommandKind.Stop) with
                        {
                            AvoidanceSpeedMetersPerSecond = CurrentAvoidanceSpeedMetersPerSecond()
                        }).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                    }
                }
            }
            finally
            {
                try
                {
                    _transport.Dispose();
                }
                finally
                {
                    PublishTerminatedStatusDiagnostic();
                }
            }
        }
    }
}
