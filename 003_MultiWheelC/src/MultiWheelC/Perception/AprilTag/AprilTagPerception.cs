/*
 * Runs a background loop that reads down-camera frames, detects AprilTags, turns them into
 * body-frame observations and publishes the newest frame result, plus a target pose built from a
 * configured left/right tag pair. Start, Stop and Dispose share one lock and one run task. Readers
 * only take snapshots published with volatile writes. The pose tracker accepts a pair whose
 * spacing fits the configured tolerance, and may keep that pair's heading for a short time while
 * only one RGB tag is visible. A diagnostics recorder can come from the options at Start or be
 * attached later with StartDiagnostics.
 */
using System.Diagnostics;
using System.Numerics;
using ClumsyDance;

namespace MultiWheelC.Perception.AprilTag;

public sealed class AprilTagPerception : IDisposable
{
    private readonly AprilTagPerceptionOptions _options;
    private readonly Func<DownCameraFrame> _readFrame;
    private readonly Action<string>? _log;
    private readonly object _lifecycle = new();
    private CancellationTokenSource? _cancellation;
    private Task? _runTask;
    /// <summary>
    /// _stopping stays true while any Stop call is still waiting, counted by _stopCallers. Start
    /// throws during that time, so no new run can begin under a waiting Stop.
    /// </summary>
    private bool _disposed, _stopping;
    private int _stopCallers;
    /// <summary>
    /// Passed by ref to ApriltagCommons.ReadFrame by the default frame reader, and cleared on each
    /// Start.
    /// </summary>
    private DownCameraFrame? _cachedCameraFrame;
    private ApriltagFrameResult? _latestFrame;
    /// <summary>
    /// Holds the pose together with the capture time of the last pair that supplied its heading.
    /// </summary>
    private TargetPoseSnapshot? _latestTargetPose;
    private string _lastError = string.Empty;
    private AprilTagDiagnosticRecorder? _diagnostics;

    public ApriltagFrameResult? LatestFrame => Volatile.Read(ref _latestFrame);

    /// <summary>
    /// The age gate is checked again here at read time, because the loop may stall after
    /// publishing. A SingleHeld pose also fails once its pair heading is older than
    /// TargetSingleHold. With a 0.5 s hold and a pair at t=0, a held pose read at t=0.6 fails even
    /// when the held pose itself is newer.
    /// </summary>
    public bool TryGetTargetVehiclePose(out AprilTagRelativePose pose)
    {
        pose = default;
        var snapshot = Volatile.Read(ref _latestTargetPose);
        if (snapshot is null) return false;
        var now = DateTime.UtcNow;
        var age = now - snapshot.Pose.CapturedAtUtc;
        if (age < TimeSpan.Zero || age > _options.TargetPoseMaxAge) return false;
        if (snapshot.Pose.Source == AprilTagHeadingSource.SingleHeld &&
            now - snapshot.HeadingCapturedAtUtc > _options.TargetSingleHold)
            return false;
        pose = snapshot.Pose;
        return true;
    }
    public string LastError => Volatile.Read(ref _lastError);
    public string DiagnosticError => Volatile.Read(ref _diagnostics)?.LastError ?? string.Empty;
    public string LastDiagnosticDirectory => Volatile.Read(ref _diagnostics)?.LastSavedDirectory ?? string.Empty;
    public bool CaptureDiagnosticEvent(string reason) => Volatile.Read(ref _diagnostics)?.Capture(reason) ?? false;
    /// <summary>
    /// Needs a run task that is active and not stopping, and no recorder still open. Builds a
    /// session copy of the options with diagnostics forced on, and publishes the recorder so the
    /// loop uses it from the next frame. The caller receives the recorder itself.
    /// </summary>
    public IDisposable StartDiagnostics(AprilTagDiagnosticOptions options)
    {
        lock (_lifecycle)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_stopping || _runTask is null || _runTask.IsCompleted) throw new InvalidOperationException("请先启动相机识别，再开启诊断记录。");
            if (_diagnostics is { IsClosed: false }) throw new InvalidOperationException("相机诊断已在记录，请先结束上一次记录。");
            var session = _options.ValidatedCopy();
            session.Diagnostics = (options ?? throw new ArgumentNullException(nameof(options))).ValidatedCopy();
            session.Diagnostics.Enabled = true;
            var recorder = new AprilTagDiagnosticRecorder(session, Log);
            Volatile.Write(ref _diagnostics, recorder);
            return recorder;
        }
    }

    public AprilTagPerception(AprilTagPerceptionOptions options, Action<string>? log = null)
        : this(options, null, log) { }

    /// <summary>
    /// Lets a caller inject the frame source. Without one, frames come from
    /// ApriltagCommons.ReadFrame, which reuses _cachedCameraFrame.
    /// </summary>
    internal AprilTagPerception(AprilTagPerceptionOptions options, Func<DownCameraFrame>? readFrame, Action<string>? log = null)
    {
        _options = (options ?? throw new ArgumentNullException(nameof(options))).ValidatedCopy();
        _readFrame = readFrame ?? (() => ApriltagCommons.ReadFrame(_options, ref _cachedCameraFrame));
        _log = log;
    }

    /// <summary>
    /// Does nothing while a run is still active. Otherwise it discards the published state and the
    /// cached frame, then starts a fresh loop with a new cancellation source.
    /// </summary>
    public void Start()
    {
        CancellationToken token;
        lock (_lifecycle)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_stopping) throw new InvalidOperationException("感知正在停止，请等待Stop返回。");
            if (_runTask is { IsCompleted: false }) return;
            // Disposes a source left behind by an earlier run that ended without Stop clearing it.
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            _cachedCameraFrame = null;
            Volatile.Write(ref _latestFrame, null);
            Volatile.Write(ref _latestTargetPose, null);
            Volatile.Write(ref _lastError, string.Empty);
            var diagnostics = _options.Diagnostics.Enabled ? new AprilTagDiagnosticRecorder(_options, Log) : null;
            Volatile.Write(ref _diagnostics, diagnostics);
            token = _cancellation.Token;
            _runTask = Task.Run(async () =>
            {
                try
                {
                    await RunAsync(token).ConfigureAwait(false);
                }
                finally
                {
                    // Closes whichever recorder is current when the loop ends, including one
                    // attached through StartDiagnostics.
                    Volatile.Read(ref _diagnostics)?.Close("PerceptionStopped");
                }
            });
        }
    }

    /// <summary>
    /// Cancels the loop, clears the published results, then blocks until the task ends. GetResult
    /// rethrows any exception the task ended with.
    /// </summary>
    public void Stop()
    {
        Task? taskToStop;
        lock (_lifecycle)
        {
            taskToStop = _runTask;
            _stopping = true;
            _stopCallers++;
            _cancellation?.Cancel();
            Volatile.Write(ref _latestFrame, null);
            Volatile.Write(ref _latestTargetPose, null);
        }
        try
        {
            if (taskToStop is null) return;
            taskToStop.GetAwaiter().GetResult();
        }
        finally
        {
            lock (_lifecycle)
            {
                // Concurrent Stop calls all wait on the same task. Only the first one back finds
                // it still current and releases it; later ones see _runTask already null.
                if (ReferenceEquals(taskToStop, _runTask))
                {
                    _runTask = null;
                    _cancellation?.Dispose();
                    _cancellation = null;
                }
                _stopCallers--;
                // _stopping is cleared only when the last waiting caller leaves.
                _stopping = _stopCallers > 0;
                // Cleared again because the loop may have published after its last cancellation
                // check and before it exited.
                Volatile.Write(ref _latestFrame, null);
                Volatile.Write(ref _latestTargetPose, null);
            }
        }
    }

    /// <summary>
    /// A spacing of zero or less means no tracker, so no target pose is ever published.
    /// </summary>
    private AprilTagRelativePoseTracker? CreateTargetTracker()
        => _options.TargetTagSpacingMeters <= 0
            ? null
            : new AprilTagRelativePoseTracker(
                _options.LeftTagId,
                _options.RightTagId,
                _options.TargetTagSpacingMeters,
                _options.TargetTagSpacingToleranceMeters,
                _options.TargetPoseMaxAge,
                _options.TargetSingleHold);

    private async Task RunAsync(CancellationToken token)
    {
        // These three values identify the last frame processed successfully. They are used to skip
        // repeats and to notice a new capture session or source.
        long lastSequence = -1;
        long lastSession = 0;
        object? lastIdentity = null;
        var targetTracker = CreateTargetTracker();
        var lastPairCaptureUtc = default(DateTime);
        using var rgbd = new ApriltagRgbdWorker(_options, Log);
        while (!token.IsCancellationRequested)
        {
            AprilTagDiagnosticRecorder? diagnostics = null;
            AprilTagDiagnosticRecorder.Frame? diagnosticFrame = null;
            List<QRDetectedPy>? detectedTags = null;
            var startTicks = Stopwatch.GetTimestamp();
            try
            {
                DownCameraFrame? frame = _readFrame();
                // No frame yet, so poll again after 10 ms.
                if (frame is null) { await Task.Delay(10, token).ConfigureAwait(false); continue; }
                ApriltagFrameResult? current = LatestFrame;
                // A frame counts as a repeat when its sequence and capture time match and it comes
                // from the same session. When the session is 0, it must instead be the same
                // non-null source identity object. A session-0 frame with a null identity is never
                // treated as a repeat.
                if (current is not null && frame.Sequence == lastSequence &&
                    frame.CapturedAtUtc == current.CapturedAtUtc &&
                    (frame.CaptureSession > 0 ? frame.CaptureSession == lastSession
                        : frame.SourceIdentity is not null && ReferenceEquals(lastIdentity, frame.SourceIdentity)))
                {
                    await Task.Delay(10, token).ConfigureAwait(false);
                    continue;
                }
                // A new session or source identity discards the tracker and the pair time, so a
                // held heading never carries over to a different camera run. This check only
                // applies once a result exists.
                if (current is not null && (frame.CaptureSession != lastSession ||
                    frame.CaptureSession == 0 && !ReferenceEquals(frame.SourceIdentity, lastIdentity)))
                {
                    targetTracker = CreateTargetTracker();
                    lastPairCaptureUtc = default;
                    Volatile.Write(ref _latestTargetPose, null);
                }
                diagnostics = Volatile.Read(ref _diagnostics);
                diagnosticFrame = diagnostics?.BeginFrame(frame);
                detectedTags = await rgbd.DetectAsync(frame, token).ConfigureAwait(false);
                var result = new ApriltagFrameResult(frame.CapturedAtUtc, detectedTags.Select(tag => ApriltagCommons.ToBodyObservation(tag, frame)));
                TargetPoseSnapshot? targetPose = null;
                // The tracker gates age against the current clock, not against the frame's capture
                // time.
                if (targetTracker is not null && targetTracker.TryGetPose(result, DateTime.UtcNow, out var relativePose))
                {
                    // Held poses keep the earlier pair time, so the read-time hold check measures
                    // from the last real pair.
                    if (relativePose.Source != AprilTagHeadingSource.SingleHeld)
                        lastPairCaptureUtc = relativePose.CapturedAtUtc;
                    targetPose = new TargetPoseSnapshot(relativePose, lastPairCaptureUtc);
                }
                // Throwing here before publishing keeps a cancelled run from overwriting the state
                // that Stop just cleared.
                token.ThrowIfCancellationRequested();
                // These are updated only on success, so a frame that failed is not treated as a
                // repeat and can be processed again.
                lastSequence = frame.Sequence;
                lastSession = frame.CaptureSession;
                lastIdentity = frame.SourceIdentity;
                Volatile.Write(ref _lastError, string.Empty);
                Volatile.Write(ref _latestTargetPose, targetPose);
                Volatile.Write(ref _latestFrame, result);
                diagnostics?.CompleteFrame(diagnosticFrame, detectedTags, result, null, Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                diagnostics?.CancelFrame(diagnosticFrame);
                break;
            }
            catch (Exception exception)
            {
                Volatile.Write(ref _latestFrame, null);
                Volatile.Write(ref _latestTargetPose, null);
                // Logs only when the message changes, so a failure that repeats every frame is
                // reported once.
                if (LastError != exception.Message) Log($"AprilTag感知失败：{exception.Message}");
                Volatile.Write(ref _lastError, exception.Message);
                // If the failure happened before the recorder was read, the current one is used
                // instead.
                var recorder = diagnostics ?? Volatile.Read(ref _diagnostics);
                recorder?.CompleteFrame(diagnosticFrame, detectedTags, null, exception.ToString(), Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds);
                // After a failure the detector and tracker are reset, then the loop backs off for
                // 100 ms.
                rgbd.Reset();
                targetTracker = CreateTargetTracker();
                lastPairCaptureUtc = default;
                // Cancellation during the backoff ends the loop.
                try { await Task.Delay(100, token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// The message goes to the diagnostics recorder first. Exceptions from the caller's log
    /// callback are swallowed so logging cannot break the loop.
    /// </summary>
    private void Log(string message)
    {
        Volatile.Read(ref _diagnostics)?.RecordMessage(message);
        try { _log?.Invoke(message); } catch { }
    }

    /// <summary>
    /// Only the first call goes on to Stop. Stop is called outside the lock because it takes the
    /// lock itself and blocks.
    /// </summary>
    public void Dispose() { lock (_lifecycle) { if (_disposed) return; _disposed = true; } Stop(); }

    /// <summary>
    /// Immutable, so readers can take it with one volatile read.
    /// </summary>
    private sealed class TargetPoseSnapshot
    {
        internal readonly AprilTagRelativePose Pose;
        internal readonly DateTime HeadingCapturedAtUtc;

        internal TargetPoseSnapshot(AprilTagRelativePose pose, DateTime headingCapturedAtUtc)
        {
            Pose = pose;
            HeadingCapturedAtUtc = headingCapturedAtUtc;
        }
    }
}

/// <summary>
/// The center is the midpoint between the two tags, and the yaw is the heading taken from the pair.
/// </summary>
public readonly record struct AprilTagRelativePose(
    Vector2 CenterMeters,
    double YawRadians,
    DateTime CapturedAtUtc,
    AprilTagHeadingSource Source);

/// <summary>
/// Keeps the last accepted pair between calls, so a later frame showing only one tag can reuse the
/// pair's spacing vector and yaw. It is not synchronized; RunAsync uses each instance from the loop
/// alone.
/// </summary>
public sealed class AprilTagRelativePoseTracker
{
    private readonly int _leftId;
    private readonly int _rightId;
    private readonly double _expectedWidth;
    private readonly double _widthTolerance;
    private readonly TimeSpan _maximumFrameAge;
    private readonly TimeSpan _maximumSingleHold;
    /// <summary>
    /// State of the last accepted pair. It is meaningful only while _hasPair is true.
    /// </summary>
    private DateTime _lastPairCapture;
    private Vector2 _lastPairVector;
    private double _lastPairYaw;
    private bool _hasPair;

    public string LastFailureReason { get; private set; } = string.Empty;

    public AprilTagRelativePoseTracker(
        int leftId,
        int rightId,
        double expectedWidthMeters,
        double widthToleranceMeters,
        TimeSpan maximumFrameAge,
        TimeSpan maximumSingleHold)
    {
        if (leftId < 0 || rightId < 0 || leftId == rightId)
            throw new ArgumentException("Left and right tag IDs must be distinct and nonnegative.");
        // The single-tag hold must be positive and no longer than the frame age limit.
        if (!double.IsFinite(expectedWidthMeters) || expectedWidthMeters <= 0 ||
            !double.IsFinite(widthToleranceMeters) || widthToleranceMeters < 0 ||
            maximumFrameAge <= TimeSpan.Zero ||
            maximumSingleHold <= TimeSpan.Zero ||
            maximumSingleHold > maximumFrameAge)
            throw new ArgumentOutOfRangeException(nameof(expectedWidthMeters), "Invalid width or age gate.");
        _leftId = leftId;
        _rightId = rightId;
        _expectedWidth = expectedWidthMeters;
        _widthTolerance = widthToleranceMeters;
        _maximumFrameAge = maximumFrameAge;
        _maximumSingleHold = maximumSingleHold;
    }

    public bool TryGetPose(ApriltagFrameResult? frame, DateTime nowUtc, out AprilTagRelativePose pose)
    {
        pose = default;
        // Both timestamps must have Kind set to Utc; a frame with local or unspecified time is
        // rejected.
        if (nowUtc.Kind != DateTimeKind.Utc || frame?.CapturedAtUtc is not { Kind: DateTimeKind.Utc } capture)
            return Fail("Missing valid capture UTC.");
        var age = nowUtc - capture;
        if (age < TimeSpan.Zero || age > _maximumFrameAge) return Fail("Capture frame is stale or in the future.");
        // After a pair has been accepted, frames captured earlier than it are rejected as out of
        // order.
        if (_hasPair && capture < _lastPairCapture) return Fail("Capture time is older than the last accepted pair.");

        AprilTagObservation? left = null, right = null;
        foreach (var observation in frame.Tags)
        {
            if (observation.Id == _leftId)
            {
                // A second copy of either configured ID rejects the whole frame, rather than
                // choosing between the copies.
                if (left is not null) return Fail("Duplicate left tag.");
                left = observation;
            }
            else if (observation.Id == _rightId)
            {
                if (right is not null) return Fail("Duplicate right tag.");
                right = observation;
            }
        }

        if (left is { } leftObservation && right is { } rightObservation)
        {
            if (!Finite(leftObservation.PositionMeters) || !Finite(rightObservation.PositionMeters))
                return Fail("Nonfinite tag position.");
            var leftPosition = new Vector2(leftObservation.PositionMeters.X, leftObservation.PositionMeters.Y);
            var rightPosition = new Vector2(rightObservation.PositionMeters.X, rightObservation.PositionMeters.Y);
            // The vector points from the right tag to the left tag.
            var vector = leftPosition - rightPosition;
            var width = vector.Length();
            // Example: with expected width 0.5 and tolerance 0.05, a measured width of 0.57 fails.
            if (!float.IsFinite(width) || Math.Abs(width - _expectedWidth) > _widthTolerance)
                return Fail("Tag pair width outside configured range.");
            // Adds 90 degrees to the left-minus-right direction, then wraps the result into [-π,
            // π). Left (0.25,0) and right (-0.25,0) give π/2. Left (0,0.25) and right (0,-0.25)
            // give π, which wraps to -π.
            var yaw = Math.Atan2(vector.Y, vector.X) + Math.PI / 2;
            if (yaw >= Math.PI) yaw -= Math.PI * 2;
            // The source is DualRgbFallback only when both tags are RGB-only; otherwise it is
            // DualRgbd.
            var source = leftObservation.PoseSource == AprilTagPoseSource.Rgb &&
                         rightObservation.PoseSource == AprilTagPoseSource.Rgb
                ? AprilTagHeadingSource.DualRgbFallback
                : AprilTagHeadingSource.DualRgbd;
            _lastPairCapture = capture;
            _lastPairVector = vector;
            _lastPairYaw = yaw;
            _hasPair = true;
            pose = new AprilTagRelativePose((leftPosition + rightPosition) / 2, yaw, capture, source);
            LastFailureReason = string.Empty;
            return true;
        }
        // The both-present case returned above, so equal nullness here means neither tag was seen.
        if (left is null == right is null) return Fail("No configured tag in frame.");
        var single = (left ?? right)!.Value;
        if (single.PoseSource != AprilTagPoseSource.Rgb || !Finite(single.PositionMeters))
            return Fail("Single RGB fallback lacks pair-width validation.");
        // The single-tag frame must come strictly after the last pair and within
        // _maximumSingleHold of it.
        if (!_hasPair || capture <= _lastPairCapture || capture - _lastPairCapture > _maximumSingleHold)
            return Fail("No recent trusted pair heading.");
        var singlePosition = new Vector2(single.PositionMeters.X, single.PositionMeters.Y);
        // Because the vector runs from right to left, the center lies half a vector away from the
        // visible tag. Right tag at (1,0) with vector (0,0.5) gives center (1,0.25).
        var center = left is null ? singlePosition + _lastPairVector / 2 : singlePosition - _lastPairVector / 2;
        pose = new AprilTagRelativePose(center, _lastPairYaw, capture, AprilTagHeadingSource.SingleHeld);
        LastFailureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Records why the attempt failed; every failure path returns false through this method.
    /// </summary>
    private bool Fail(string reason)
    {
        LastFailureReason = reason;
        return false;
    }

    private static bool Finite(Vector3 value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
