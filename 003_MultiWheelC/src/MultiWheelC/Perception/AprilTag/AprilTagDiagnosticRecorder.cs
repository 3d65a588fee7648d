/*
 * Records short windows of down-camera frames around AprilTag detection problems and writes each
 * window to disk. Callers register each frame with BeginFrame and then report it with
 * CompleteFrame or CancelFrame. A failed or incomplete detection, or an explicit Capture, opens a
 * clip seeded with recent history, which then collects later frames. The clip closes when enough
 * later frames finish, when the post-trigger timeout passes, or on Close, and goes through a
 * two-slot queue to a background writer task. Shared state is guarded by _sync, and Close waits
 * for the writer to drain the queue.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MultiWheelC.Perception.AprilTag;

internal sealed class AprilTagDiagnosticRecorder : IDisposable
{
    /// <summary>
    /// Public fields of serialized types are written, not only properties. Named float literals let
    /// NaN or infinite values be written instead of making serialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// One registered frame: its own copy of the image plus the processing outcome that
    /// CompleteFrame or CancelFrame fills in. The writer reads these fields under _sync.
    /// </summary>
    internal sealed class Frame
    {
        internal required DownCameraFrame Image;
        internal DateTime ProcessingStartedAtUtc = DateTime.UtcNow;
        internal DateTime? ProcessingCompletedAtUtc;
        internal double ProcessingMilliseconds;
        internal string Status = "Processing";
        internal string Error = "";
        internal QRDetectedPy[] TagsInCamera = [];
        internal AprilTagObservation[] TagsInBody = [];
    }

    /// <summary>
    /// One diagnostic event: history frames up to and including the trigger frame, then up to
    /// FramesAfter later frames, plus the reasons that triggered it.
    /// </summary>
    private sealed class Clip
    {
        internal DateTime TriggeredAtUtc = DateTime.UtcNow;
        /// <summary>
        /// A monotonic timestamp that WriteLoop uses for the post-trigger timeout, so wall-clock
        /// changes do not affect it.
        /// </summary>
        internal long TriggeredAt = Stopwatch.GetTimestamp();
        internal List<Frame> Frames = [];
        /// <summary>
        /// Number of frames before the trigger frame, which is also the trigger frame's index in
        /// Frames.
        /// </summary>
        internal int BeforeCount;
        /// <summary>
        /// Counts post-trigger frames when they begin, not when they complete.
        /// </summary>
        internal int AfterCount;
        internal bool HasTriggerFrame;
        internal List<string> Reasons = [];
        internal string? EndReason;
        internal string[]? WorkerMessages;
    }

    private readonly object _sync = new();
    private readonly AprilTagPerceptionOptions _options;
    private readonly AprilTagDiagnosticOptions _settings;
    private readonly Action<string>? _log;
    /// <summary>
    /// Holds at most FramesBefore + 1 frames: the pre-trigger window plus the newest frame, which
    /// becomes the trigger frame.
    /// </summary>
    private readonly Queue<Frame> _history = new();
    private readonly Queue<string> _messages = new();
    /// <summary>
    /// Bounded to two clips, so at most two finished events wait for the writer; more are dropped
    /// with an error.
    /// </summary>
    private readonly BlockingCollection<Clip> _pending = new(2);
    private readonly Task _writer;
    private string _lastError = "";
    private string _lastSavedDirectory = "";
    private Frame? _lastFrame;
    private object? _lastSourceIdentity;
    private Clip? _active;
    /// <summary>
    /// Counts events started over the recorder's life and is checked against MaximumEventsPerRun;
    /// it is never reset.
    /// </summary>
    private int _eventCount;
    /// <summary>
    /// True while the last completed frame was an automatic failure, so a run of failing frames
    /// opens only one clip.
    /// </summary>
    private bool _automaticFailure;
    private bool _closed;
    /// <summary>
    /// Read with Volatile because the writer task sets these strings outside the lock.
    /// </summary>
    internal string LastError => Volatile.Read(ref _lastError);
    internal string LastSavedDirectory => Volatile.Read(ref _lastSavedDirectory);
    internal bool IsClosed { get { lock (_sync) return _closed; } }

    internal AprilTagDiagnosticRecorder(AprilTagPerceptionOptions options, Action<string>? log)
    {
        _options = options.ValidatedCopy();
        _settings = _options.Diagnostics;
        _log = log;
        _writer = Task.Run(WriteLoop);
    }

    internal Frame? BeginFrame(DownCameraFrame source)
    {
        lock (_sync)
        {
            // A null result means the frame is not recorded. Callers can still pass null to
            // CompleteFrame, which then only checks the result.
            if (_closed || source == null)
            {
                return null;
            }

            // Skips a repeat of the previous frame: same sequence, session and capture time, and
            // either a positive capture session or the same source identity object, compared by
            // reference.
            if (_lastFrame?.Image is { } previous &&
                previous.Sequence == source.Sequence &&
                previous.CaptureSession == source.CaptureSession &&
                previous.CapturedAtUtc == source.CapturedAtUtc &&
                (source.CaptureSession > 0 ||
                _lastSourceIdentity == source.SourceIdentity))
            {
                return null;
            }

            // The pixel and depth arrays are cloned so later writes by the producer cannot change
            // what is saved. Null arrays stay null.
            Frame frame = new()
            {
                Image = new DownCameraFrame
                {
                    Width = source.Width,
                    Height = source.Height,
                    Sequence = source.Sequence,
                    CaptureSession = source.CaptureSession,
                    CapturedAtUtc = source.CapturedAtUtc,
                    CameraPositionMeters = source.CameraPositionMeters,
                    MountRollPitchYawDegrees = source.MountRollPitchYawDegrees,
                    BgrBytes = source.BgrBytes == null ? null! : (byte[])source.BgrBytes.Clone(),
                    Depths = source.Depths == null ? null! : (float[])source.Depths.Clone()
                }
            };
            _lastFrame = frame;
            _lastSourceIdentity = source.SourceIdentity;
            _history.Enqueue(frame);
            // For example, FramesBefore = 2 keeps the three newest frames.
            while (_history.Count > _settings.FramesBefore + 1)
            {
                _history.Dequeue();
            }

            // While a clip is open and short of FramesAfter, each new frame is appended to it as a
            // post-trigger frame.
            if (_active is { AfterCount: var after } && after < _settings.FramesAfter)
            {
                _active.Frames.Add(frame);
                _active.AfterCount = after + 1;
            }

            return frame;
        }
    }

    internal void RecordMessage(string message)
    {
        lock (_sync)
        {
            if (_closed || message == null)
            {
                return;
            }

            // Prefixes each message with an ISO 8601 UTC timestamp and cuts it to 32768
            // characters.
            _messages.Enqueue($"{DateTime.UtcNow:O} {message[..Math.Min(message.Length, 32 * 1024)]}");
            while (_messages.Count > 64)
            {
                _messages.Dequeue();
            }
        }
    }

    internal void CancelFrame(Frame frame)
    {
        lock (_sync)
        {
            if (frame == null)
            {
                return;
            }

            // Unlike CompleteFrame, this still marks the frame after Close, and it never triggers
            // a clip.
            frame.Status = "Cancelled";
            frame.ProcessingCompletedAtUtc = DateTime.UtcNow;
        }
    }

    internal void CompleteFrame(
        Frame frame,
        IReadOnlyList<QRDetectedPy>? tags,
        ApriltagFrameResult? result,
        string? error,
        double processingMilliseconds)
    {
        lock (_sync)
        {
            if (_closed)
            {
                return;
            }

            if (frame != null)
            {
                frame.ProcessingCompletedAtUtc = DateTime.UtcNow;
                frame.ProcessingMilliseconds = processingMilliseconds;
                // Status depends only on the caller's error. A frame with missing tags is still
                // Succeeded but can trigger a clip below.
                frame.Status = error == null ? "Succeeded" : "Failed";
                frame.Error = error ?? "";
                frame.TagsInCamera = tags?.ToArray() ?? [];
                frame.TagsInBody = result?.Tags.ToArray() ?? [];
            }

            string? failure = error;
            // Tag checks run only on an error-free result. Missing required IDs are checked first,
            // and otherwise an empty result counts as a failure. For example, required {1,2} with
            // detected {1} fails listing 2.
            if (failure == null && result != null)
            {
                var detectedIds = result.Tags.Select(tag => tag.Id).ToHashSet();
                int[] missingIds = _settings.RequiredTagIds.Where(id => !detectedIds.Contains(id)).ToArray();
                if (missingIds.Length > 0)
                {
                    failure = "缺少目标标签：" + string.Join(',', missingIds);
                }
                else if (detectedIds.Count == 0)
                {
                    failure = "未检出有效标签。";
                }
            }

            // Only a change from passing to failing triggers a clip. Later consecutive failures do
            // not reopen one, and a single passing frame re-arms the trigger.
            if (failure != null && !_automaticFailure)
            {
                CaptureLocked(failure);
            }

            _automaticFailure = failure != null;
            // Checked after each completion rather than in BeginFrame, so the newest appended
            // frame usually has its result before the clip is queued.
            if (_active is { } clip && clip.AfterCount >= _settings.FramesAfter)
            {
                FinishLocked("FramesCollected");
            }
        }
    }

    internal bool Capture(string reason)
    {
        lock (_sync)
        {
            return !_closed && CaptureLocked(reason);
        }
    }

    private bool CaptureLocked(string reason)
    {
        // Blank reasons get a default text, and long ones are cut to 2048 characters.
        reason = string.IsNullOrWhiteSpace(reason) ? "调用方主动触发。" : reason;
        if (reason.Length > 2048)
        {
            reason = reason[..2048];
        }

        // A trigger while a clip is open merges into it: up to 8 distinct reasons are kept, and
        // the call still reports success.
        if (_active != null)
        {
            if (_active.Reasons.Count < 8 && !_active.Reasons.Contains(reason))
            {
                _active.Reasons.Add(reason);
            }

            return true;
        }

        // Refused when the per-run event limit is reached or both queue slots are taken.
        if (_eventCount >= _settings.MaximumEventsPerRun || _pending.Count >= _pending.BoundedCapacity)
        {
            ReportError("相机诊断事件已达上限或写盘队列已满，本次触发未保存。");
            return false;
        }

        _eventCount++;
        // The newest history frame is the trigger frame. For example, FramesBefore = 3 with four
        // frames gives BeforeCount 3. With empty history there is no trigger frame and BeforeCount
        // is 0.
        _active = new Clip
        {
            Frames = [.._history],
            HasTriggerFrame = _history.Count > 0
        };
        _active.BeforeCount = Math.Max(0, _active.Frames.Count - 1);
        _active.Reasons.Add(reason);
        // With no post-trigger frames requested, the clip is queued at once.
        if (_settings.FramesAfter == 0)
        {
            FinishLocked("FramesCollected");
        }

        return true;
    }

    private void FinishLocked(string reason)
    {
        Clip clip = _active!;
        _active = null;
        clip.EndReason = reason;
        // Messages are snapshotted at finish time, so they include those recorded during the
        // post-trigger window.
        clip.WorkerMessages = _messages.ToArray();
        // The queue can fill between the check in CaptureLocked and this point, in which case the
        // clip is not saved.
        if (!_pending.TryAdd(clip))
        {
            ReportError("相机诊断写盘队列已满，本次事件未保存。");
        }
    }

    private void WriteLoop()
    {
        // IsCompleted becomes true only after CompleteAdding and once the queue is empty, so clips
        // queued before Close are still written.
        while (!_pending.IsCompleted)
        {
            lock (_sync)
            {
                // Runs on every pass. When no write is in progress, the 100 ms take timeout means
                // an expired clip is closed at most about 100 ms late.
                if (_active is { } active && Stopwatch.GetElapsedTime(active.TriggeredAt) >= _settings.PostTriggerTimeout)
                {
                    FinishLocked("PostTriggerTimeout");
                }
            }

            if (_pending.TryTake(out Clip? clip, 100))
            {
                try
                {
                    WriteClip(clip);
                }
                catch (Exception ex)
                {
                    ReportError("相机诊断写入失败：" + ex.Message);
                }
            }
        }
    }

    private void WriteClip(Clip clip)
    {
        // Written first with Saved false and rewritten with Saved true after all frames are
        // stored, so an interrupted write stays visible. CompleteWindow requires a trigger frame
        // and both actual counts equal to the requested ones.
        object EventInfo(bool saved) => new
        {
            SchemaVersion = 1,
            TriggeredAtUtc = clip.TriggeredAtUtc,
            Reasons = clip.Reasons,
            EndReason = clip.EndReason,
            RequestedBefore = _settings.FramesBefore,
            RequestedAfter = _settings.FramesAfter,
            ActualBefore = clip.BeforeCount,
            ActualAfter = clip.AfterCount,
            TriggerFrameIndex = clip.HasTriggerFrame ? (int?)clip.BeforeCount : null,
            FrameCount = clip.Frames.Count,
            CompleteWindow = clip.HasTriggerFrame &&
                clip.BeforeCount == _settings.FramesBefore &&
                clip.AfterCount == _settings.FramesAfter,
            Saved = saved,
            Camera = _options.CameraName,
            WorkerMessages = clip.WorkerMessages,
            AssemblyVersion = typeof(AprilTagPerception).Assembly.FullName
        };

        // UTC time to the millisecond plus a GUID keeps directory names unique even for events in
        // the same millisecond.
        string directory = Path.Combine(
            _settings.DirectoryPath,
            $"{clip.TriggeredAtUtc:yyyyMMdd_HHmmss_fff}Z_{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        WriteJson(Path.Combine(directory, "event.json"), EventInfo(false));
        WriteJson(Path.Combine(directory, "options.json"), _options);
        // When the script file exists, it is copied together with its SHA-256 hex digest.
        if (File.Exists(_options.ScriptPath))
        {
            byte[] script = File.ReadAllBytes(_options.ScriptPath);
            File.WriteAllBytes(Path.Combine(directory, "apriltag-RGBD.py"), script);
            File.WriteAllText(Path.Combine(directory, "script.sha256"), Convert.ToHexString(SHA256.HashData(script)));
        }

        for (int index = 0; index < clip.Frames.Count; index++)
        {
            Frame frame = clip.Frames[index];
            // Each frame writes three files named by a zero-padded index, such as 000.json,
            // 000.rgbd and 000.png, in clip order.
            string baseName = Path.Combine(directory, index.ToString("D3"));
            string metadata;
            // Serialized under _sync because CompleteFrame or CancelFrame may still be updating a
            // post-trigger frame on another thread.
            lock (_sync)
            {
                metadata = JsonSerializer.Serialize(new
                {
                    Sequence = frame.Image.Sequence,
                    CaptureSession = frame.Image.CaptureSession,
                    CapturedAtUtc = frame.Image.CapturedAtUtc,
                    Width = frame.Image.Width,
                    Height = frame.Image.Height,
                    CameraPositionMeters = frame.Image.CameraPositionMeters,
                    MountRollPitchYawDegrees = frame.Image.MountRollPitchYawDegrees,
                    ProcessingStartedAtUtc = frame.ProcessingStartedAtUtc,
                    ProcessingCompletedAtUtc = frame.ProcessingCompletedAtUtc,
                    ProcessingMilliseconds = frame.ProcessingMilliseconds,
                    Status = frame.Status,
                    Error = frame.Error,
                    TagsInCamera = frame.TagsInCamera,
                    TagsInBody = frame.TagsInBody,
                    CameraPoseUnits = "TagsInCamera: mm, degrees; TagsInBody: m, quaternion",
                    DepthScaleToMeters = _options.DepthScaleToMeters
                }, JsonOptions);
            }

            File.WriteAllText(baseName + ".json", metadata);
            File.WriteAllBytes(baseName + ".rgbd", ApriltagCommons.PackRgbdWorkerBinary(frame.Image, _options));
            DiagnosticPng.Write(baseName + ".png", frame.Image);
        }

        WriteJson(Path.Combine(directory, "event.json"), EventInfo(true));
        Volatile.Write(ref _lastSavedDirectory, directory);
        Log($"相机诊断已保存：{directory}（{clip.Frames.Count}帧，{clip.EndReason}）");
    }

    private static void WriteJson(string path, object value)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));
    }

    private void ReportError(string error)
    {
        Volatile.Write(ref _lastError, error);
        Log(error);
    }

    private void Log(string message)
    {
        // Exceptions from the callback are swallowed so logging cannot break the writer loop or
        // callers holding _sync.
        try
        {
            _log?.Invoke(message);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        Close("RecordingStopped");
    }

    /// <summary>
    /// Only the first call finishes the active clip with the given reason and closes the queue;
    /// later calls only wait for the writer.
    /// </summary>
    internal void Close(string reason)
    {
        lock (_sync)
        {
            if (!_closed)
            {
                _closed = true;
                if (_active != null)
                {
                    FinishLocked(reason);
                }

                _pending.CompleteAdding();
                _history.Clear();
                _lastFrame = null;
                _lastSourceIdentity = null;
            }
        }

        // Waits outside the lock because the writer needs _sync; waiting inside it would deadlock.
        _writer.GetAwaiter().GetResult();
    }
}
