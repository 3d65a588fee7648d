/*
 * Turns 3D camera frames into a 2D obstacle scan in car coordinates, searches that scan for the
 * inner edges of a tire pair, and publishes a stabilized line segment across them. It can also
 * record every new frame to a per-session JSON file. Each Detect overload takes the per-camera
 * tracker lock and enters DetectCore, which validates the camera and frame and stamps the frame's
 * first-seen time in SeenFrames. DetectCore then either reads a synchronized virtual 2D lidar
 * through DetectFromVirtual or builds the scan itself with BuildScan. Both paths run Search, axle
 * association and the pose processor, then check observation age against
 * TireCameraMaxObservationAgeMs again before publishing, drawing and writing. Per-camera state
 * lives in static dictionaries guarded by FrameLock, and BeginSession resets that state and seeds
 * the frame record before a ResultSession starts.
 */
using ClumsyCore.DTools;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Utilities;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Sensors;
using static ClumsyDance.Sensors.Camera3D;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Sensors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using ClumsyCore;
using ClumsyCore.Types;
using Newtonsoft.Json;
using System.Threading;

namespace MultiWheelC
{
    /// <summary>
    /// Every piece of state is keyed by camera name, so different cameras keep separate tracking
    /// while all callers using one name share it.
    /// </summary>
    public static class TireCameraDetect
    {
        /// <summary>
        /// Guards the four dictionaries below. It is always taken after the tracker lock, never
        /// before it, which keeps the lock order the same in ResetTracking and in every detection
        /// path.
        /// </summary>
        private static readonly object FrameLock = new object();
        /// <summary>
        /// Holds, per key, the identity of the last frame seen (counter plus source time) and the
        /// wall-clock and monotonic time it was first seen. The direct path uses the camera name as
        /// the key and the virtual path uses the name plus ".virtual". A frame counts as new when
        /// either the counter or the time differs, and re-reads of the same frame reuse the stored
        /// times, so its age keeps growing.
        /// </summary>
        private static readonly Dictionary<string, (long Counter, long Time, DateTime UtcTime, double MonotonicMs)> SeenFrames = new Dictionary<string, (long Counter, long Time, DateTime UtcTime, double MonotonicMs)>();
        /// <summary>
        /// Holds the UTC time of the last status line logged per camera, which LogStatus uses to
        /// rate-limit itself.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastStatusLog = new Dictionary<string, DateTime>();
        /// <summary>
        /// Holds one tracker per camera, created on first use. The tracker object is also the
        /// monitor that serializes all detection for that camera.
        /// </summary>
        private static readonly Dictionary<string, TireCameraAxleTracker> AxleTrackers = new Dictionary<string, TireCameraAxleTracker>();
        /// <summary>
        /// Holds one pose processor per camera, created on first use. It is reset together with the
        /// tracker, and also alone whenever a frame expires.
        /// </summary>
        private static readonly Dictionary<string, TireCameraPoseProcessor> PoseProcessors = new Dictionary<string, TireCameraPoseProcessor>();

        /// <summary>
        /// Writes one JSON document per session: a header in the constructor, one element of the
        /// frames array per Add, and closing fields in Dispose. The text goes to a ".tmp" file that
        /// is renamed to Path only after a successful close, so a file under the final name is
        /// always a finished document. All members synchronize on _lock, so detection threads and
        /// the owner that disposes the session can call them concurrently.
        /// </summary>
        public sealed class ResultSession : IDisposable
        {
            private readonly object _lock = new object();
            /// <summary>
            /// CloseOutput is set, so closing this writer also closes the underlying StreamWriter
            /// and releases the file.
            /// </summary>
            private readonly JsonTextWriter _writer;
            private readonly string _temporaryPath;
            /// <summary>
            /// Tracks whether the latest observation is still within the maximum age, and collects
            /// the events that Dispose writes under "events".
            /// </summary>
            private readonly TireCameraObservationValidity _validity = new TireCameraObservationValidity();
            /// <summary>
            /// Counts only the frames actually serialized by Add, and is written out as frameCount.
            /// </summary>
            private int _frameCount;
            /// <summary>
            /// Once Dispose sets this flag, Add, Unavailable and CheckExpiry do nothing;
            /// CheckExpiry returns false.
            /// </summary>
            private bool _closed;

            public string CameraName { get; }
            public string Path { get; }

            /// <summary>
            /// The file name combines the camera name, a local timestamp to the millisecond and a
            /// GUID, so two sessions started in the same millisecond still get distinct files. The
            /// directory is relative to the process working directory. Any exception thrown here
            /// propagates to BeginSession, which logs it and returns null.
            /// </summary>
            internal ResultSession(string cameraName)
            {
                CameraName = cameraName;
                var directory = System.IO.Path.Combine("Logs", "TireCameraDetect");
                Directory.CreateDirectory(directory);
                Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    directory,
                    $"{cameraName}_session_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.json"));
                _temporaryPath = Path + ".tmp";
                // UTF8Encoding(false) writes no byte-order mark, and append is false, so a
                // leftover temporary file with the same name is overwritten.
                _writer = new JsonTextWriter(new StreamWriter(
                    _temporaryPath,
                    false,
                    new UTF8Encoding(false)))
                {
                    Formatting = Formatting.Indented,
                    CloseOutput = true
                };

                // The header fields come first, then the frames array is opened and left open
                // until Dispose. Until then the file on disk is not valid JSON, which is why it
                // lives under the temporary name.
                _writer.WriteStartObject();
                _writer.WritePropertyName("camera"); _writer.WriteValue(cameraName);
                _writer.WritePropertyName("startedAtUtc"); _writer.WriteValue(DateTime.UtcNow.ToString("O"));
                _writer.WritePropertyName("staticGeometryFusion"); _writer.WriteValue(false);
                _writer.WritePropertyName("schemaVersion"); _writer.WriteValue(5);
                _writer.WritePropertyName("detectorBuild");
                // ModuleVersionId is the module's MVID, a GUID that changes with each compilation,
                // so sessions can be matched to the exact detector build.
                _writer.WriteValue(typeof(TireCameraDetect).Assembly.ManifestModule.ModuleVersionId.ToString());
                _writer.WritePropertyName("parameters");
                // Parameters are captured once, at session start. Configuration changes made later
                // are not reflected in this file.
                JsonSerializer.CreateDefault().Serialize(_writer, ParameterSnapshot(cameraName));
                _writer.WritePropertyName("frames");
                _writer.WriteStartArray();
                // Flushing here puts the header on disk immediately, before any frame arrives.
                _writer.Flush();
                Log("检测记录开始：" + Path);
            }

            /// <summary>
            /// Returns true only when this call moved the validity from valid to invalid, so a
            /// caller sees each expiry exactly once. It returns false after Dispose.
            /// </summary>
            internal bool CheckExpiry()
            {
                lock (_lock)
                {
                    if (_closed) return false;
                    var wasValid = _validity.IsValid;
                    _validity.CheckExpiry(MonotonicMs, DateTime.UtcNow);
                    return wasValid && !_validity.IsValid;
                }
            }

            /// <summary>
            /// Records why no observation is available. Callers pass invalidate false for the two
            /// waiting states (no camera frame yet, no synchronized virtual frame yet). They keep
            /// the default of true for a camera absent from the layout and for expired frames.
            /// </summary>
            internal void Unavailable(string reason, bool invalidate = true)
            {
                lock (_lock)
                {
                    if (_closed) return;
                    _validity.Unavailable(
                        reason,
                        MonotonicMs,
                        DateTime.UtcNow,
                        invalidate);
                }
            }

            /// <summary>
            /// Hands the observation's first-seen and publish times, plus the configured maximum
            /// age, to the validity tracker. It returns the tracker's ValidUntilUtc, which
            /// WriteFrameResult stores only for frames that published a line.
            /// </summary>
            internal DateTime? RecordObservation(
                long counter,
                long sourceTime,
                bool detected,
                string reason,
                double observedMs,
                DateTime observedUtc,
                double publishedMs,
                DateTime publishedUtc)
            {
                lock (_lock)
                {
                    _validity.Record(
                        counter,
                        sourceTime,
                        detected,
                        reason,
                        observedMs,
                        observedUtc,
                        publishedMs,
                        publishedUtc,
                        MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs);
                    return _validity.ValidUntilUtc;
                }
            }

            /// <summary>
            /// Serializes any object as the next element of the frames array. The flush after each
            /// element keeps the temporary file current frame by frame.
            /// </summary>
            internal void Add(object result)
            {
                lock (_lock)
                {
                    if (_closed) return;
                    JsonSerializer.CreateDefault().Serialize(_writer, result);
                    _writer.Flush();
                    _frameCount++;
                }
            }

            /// <summary>
            /// A second call returns at once. A final expiry check runs first, so an expiry that
            /// happened after the last frame is recorded before the events are written. The steps
            /// then run in order: close the array, write events, frame count and completion time,
            /// close the object, close the file, and only then rename.
            /// </summary>
            public void Dispose()
            {
                lock (_lock)
                {
                    if (_closed) return;
                    _closed = true;
                    try
                    {
                        _validity.CheckExpiry(MonotonicMs, DateTime.UtcNow);
                        _writer.WriteEndArray();
                        _writer.WritePropertyName("events");
                        JsonSerializer.CreateDefault().Serialize(_writer, _validity.Events);
                        _writer.WritePropertyName("frameCount"); _writer.WriteValue(_frameCount);
                        _writer.WritePropertyName("completedAtUtc"); _writer.WriteValue(DateTime.UtcNow.ToString("O"));
                        _writer.WriteEndObject();
                        _writer.Close();
                        // The rename comes after Close because the file must be released first. If
                        // any earlier step throws, the catch logs it and the document stays under
                        // the temporary name.
                        File.Move(_temporaryPath, Path);
                        Log($"检测记录完成：{Path}，帧数={_frameCount}");
                    }
                    catch (Exception e) { Log("检测记录收尾失败：" + e.Message); }
                    finally
                    {
                        // Guarantees the file handle is released even when finishing failed
                        // partway; a failure here is only logged.
                        try { _writer.Close(); }
                        catch (Exception e) { Log("检测记录关闭失败：" + e.Message); }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the processor under FrameLock but returns it outside that lock. Its use is
        /// serialized by the caller holding the camera's tracker lock.
        /// </summary>
        private static TireCameraPoseProcessor GetPoseProcessor(string cameraName)
        {
            lock (FrameLock)
            {
                if (!PoseProcessors.TryGetValue(cameraName, out var processor))
                    PoseProcessors[cameraName] = processor = new TireCameraPoseProcessor();
                return processor;
            }
        }

        /// <summary>
        /// Holding the tracker lock while resetting both objects means a detection already running
        /// for this camera finishes first, and the next one starts with both the tracker and the
        /// pose processor clean.
        /// </summary>
        public static void ResetTracking(string cameraName)
        {
            var tracker = GetTracker(cameraName);
            lock (tracker)
            {
                tracker.Reset();
                GetPoseProcessor(cameraName).Reset();
            }
        }

        /// <summary>
        /// Creates the tracker under FrameLock on first request, so concurrent first calls for one
        /// camera get the same instance.
        /// </summary>
        private static TireCameraAxleTracker GetTracker(string cameraName)
        {
            lock (FrameLock)
            {
                if (!AxleTrackers.TryGetValue(cameraName, out var tracker))
                    AxleTrackers[cameraName] = tracker = new TireCameraAxleTracker();
                return tracker;
            }
        }

        /// <summary>
        /// Every Detect overload already holds this tracker's monitor, and Monitor is reentrant, so
        /// taking it again here does not block. raw is null when the ground fit failed or the frame
        /// is stale; the tracker is still updated with the scan and frame identity.
        /// </summary>
        private static TireCameraAxleTracker.Decision Associate(
            string cameraName,
            Camera3DFrame frame,
            double observedMs,
            LineSegment raw,
            IReadOnlyList<LidarPoint2D> scan)
        {
            var tracker = GetTracker(cameraName);
            lock (tracker)
                return tracker.Update(frame.counter, frame.st_time, observedMs, raw, scan);
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. All age comparisons use this clock, which is
        /// not affected by wall-clock changes; UTC is used only for recorded timestamps.
        /// </summary>
        internal static double MonotonicMs => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
        internal static void Log(string message) => Console.WriteLine("[TireCameraDetect] " + message);

        /// <summary>
        /// Returns, in degrees, the negated arctangent of dx over dy between the endpoints.
        /// Example: Src (100, 500) and Dst (0, 0) give atan(100/500) = 11.31°, so the result is
        /// −11.3. ShowResult and WriteFrameResult use the same formula inline.
        /// </summary>
        private static float AngleOf(LineSegment line) => -(float)(Math.Atan(
            (line.Src.X - line.Dst.X) / (line.Src.Y - line.Dst.Y)) * 180.0 / Math.PI);

        public static ResultSession BeginSession(string cameraName)
        {
            // Discard any continuity learned in an earlier pilot instance so the next
            // completed observation can initialize from a clean start line.
            ResetTracking(cameraName);
            // The frame already present when the session starts is stored as seen, with its
            // first-seen time set one second in the past. It therefore never counts as a new
            // frame, so it is neither drawn nor recorded, and its age starts at 1000 ms. For
            // example, with a maximum age of 500 ms, DetectCore reports camera_frame_expired until
            // the camera delivers a different frame. Only the direct-path key is seeded here, not
            // the ".virtual" key.
            try
            {
                var camera = Configuration.conf?.layout?.FindByName<Camera3D>(cameraName);
                var frame = (camera?.getStatus() as Camera3D.Camera3DStat)?.lastCapture;
                if (frame != null)
                {
                    lock (FrameLock)
                    {
                        var beginUtc = DateTime.UtcNow - TimeSpan.FromSeconds(1);
                        SeenFrames[cameraName] = (frame.counter, frame.st_time, beginUtc,
                            MonotonicMs - 1000.0);
                    }
                }
                // If the layout lookup or the file creation throws, the result is null. Every use
                // of the session in detection is null-conditional, so detection then runs without
                // recording.
                return new ResultSession(cameraName);
            }
            catch (Exception e) { Log("检测记录创建失败：" + e.Message); return null; }
        }

        /// <summary>
        /// Clears both the detection painter and the Car2D scan painter for this camera.
        /// </summary>
        public static void ClearVisuals(string cameraName)
        {
            foreach (var painter in new[]
            {
                UI.GetPainter("TireCameraDetect." + cameraName),
                UI.GetPainter("TireCameraScan." + cameraName, false, null, ClumsyWindowType.Car2D)
            })
            {
                painter.Clear();
                painter.Clear();
            }
        }

        /// <summary>
        /// The larger of half the tire filter width and (the widest of the pair, front-inner and
        /// back-inner widths) / 2 + the pair width error + 200 mm. Example: filter width 1000,
        /// widths 1800/1700/1600 and error 100 give max(500, 900 + 100 + 200) = 1200. It is
        /// recomputed from the current configuration on every read.
        /// </summary>
        public static float RoiHalfWidth => Math.Max(
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterWidth / 2f,
            Math.Max(
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraPairWidth,
                Math.Max(
                    MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraFrontInnerWidth,
                    MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraBackInnerWidth)) / 2f +
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraPairWidthErr + 200f);

        // Front and rear tires have different models even when both cameras share this
        // implementation. Select by camera direction so stale deployment text cannot
        // silently mix a corrected back-axle model with the old front geometry.
        private static float InnerWidth(string cameraName)
        {
            var conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            // Only the exact name "tirecam" selects the front width; every other camera name gets
            // the back width. A configured value of zero or less falls back to
            // TireCameraPairWidth. For example, a back width of 0 with a pair width of 1800 yields
            // 1800.
            var configured = cameraName == "tirecam"
                ? conf.TireCameraFrontInnerWidth
                : conf.TireCameraBackInnerWidth;
            return configured > 0 ? configured : conf.TireCameraPairWidth;
        }

        /// <summary>
        /// Forwards to the overload that takes a frame waiter, passing none.
        /// </summary>
        public static LineSegment Detect(float guessX, List<DetectFilter> filters, string cameraName,
            ResultSession session = null, bool allowReacquisition = false)
            => Detect(guessX, filters, cameraName, session, allowReacquisition, null);

        /// <summary>
        /// Holds the camera's tracker lock for the whole detection, so frames from one camera are
        /// processed strictly one at a time. readSingle is false here, so no single-tire
        /// observation is produced.
        /// </summary>
        internal static LineSegment Detect(float guessX, List<DetectFilter> filters, string cameraName,
            ResultSession session, bool allowReacquisition, TireCameraFrameWaiter input)
        {
            lock (GetTracker(cameraName))
                return DetectCore(guessX, filters, cameraName, session,
                    allowReacquisition, input, false, out _, out _, out _);
        }

        /// <summary>
        /// The out values stay zero when no valid frame was reached; otherwise they carry the
        /// source frame's counter and time, even when the frame was later found to be expired.
        /// </summary>
        public static LineSegment Detect(float guessX, List<DetectFilter> filters, string cameraName,
            ResultSession session, bool allowReacquisition, out long frameCounter, out long frameTimeMs)
        {
            lock (GetTracker(cameraName))
                return DetectCore(guessX, filters, cameraName, session, allowReacquisition,
                    null, false, out frameCounter, out frameTimeMs, out _);
        }

        internal static LineSegment Detect(
            float guessX,
            List<DetectFilter> filters,
            string cameraName,
            out long frameCounter,
            out long frameTimeMs,
            out SingleTireObservation? single,
            CancellationToken cancellationToken = default)
        {
            // An ordinary observation must keep its established bounded time limit.
            // Waiting for breakout cancellation uninterrupted would let one observation
            // hold the publisher for the entire scheduling attempt.  Poll at a small
            // interval so leaving the crossing search releases promptly while normal
            // contention is inside one fresh full breakout observation.
            var tracker = GetTracker(cameraName);
            // Waits in 25 ms attempts and checks cancellation between them. A cancellation throws
            // OperationCanceledException while the monitor is not held, and the try/finally starts
            // only after entry succeeds, so Exit runs only when the monitor was actually taken.
            while (!Monitor.TryEnter(tracker, 25))
                cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Breakout-search budgets are hard caps. An observation that only
                // reaches this virtual camera after its search timeout or acceptance
                // has been consumed must not raise the pilot's sequence counter or
                // advance its observation baseline.
                cancellationToken.ThrowIfCancellationRequested();
                // This call always allows reacquisition and requests a single-tire observation; it
                // passes no session and no waiter.
                return DetectCore(guessX, filters, cameraName, null, true, null, true,
                    out frameCounter, out frameTimeMs, out single);
            }
            finally
            {
                Monitor.Exit(tracker);
            }
        }

        private static LineSegment DetectCore(float guessX, List<DetectFilter> filters, string cameraName,
            ResultSession session, bool allowReacquisition, TireCameraFrameWaiter input,
            bool readSingle, out long frameCounter, out long frameTimeMs, out SingleTireObservation? single)
        {
            // Defaults for every early return: zero means no frame identity was reached, and null
            // means no single observation.
            frameCounter = 0;
            frameTimeMs = 0;
            single = null;
            var poseProcessor = GetPoseProcessor(cameraName);
            // The waiter is first told nothing, then told the camera's notify handle and capture
            // accessor once the status is known. Any early return below therefore leaves it with
            // the last state it was given.
            input?.Observe(null, null, null);
            // Checking session expiry on every call records an expiry even when this call returns
            // early with no frame.
            session?.CheckExpiry();
            var painter = UI.GetPainter("TireCameraDetect." + cameraName);
            var camera = Configuration.conf?.layout?.FindByName<Camera3D>(cameraName);
            // A camera missing from the layout clears the drawing, shows and logs a status, and
            // marks the session unavailable with invalidation.
            if (camera == null)
            {
                session?.Unavailable("camera_missing");
                painter.Clear();
                painter.DrawText(Color.OrangeRed, cameraName + ": layout 中未找到 Camera3D", guessX, 0);
                ShowScanStatus(cameraName, guessX, "layout 中未找到 Camera3D");
                LogStatus(cameraName, "layout 中未找到 Camera3D");
                return null;
            }

            var camStatus = camera.getStatus() as Camera3D.Camera3DStat;
            var frame = camStatus?.lastCapture;
            if (camStatus != null)
                input?.Observe(camStatus.notify, () => camStatus.lastCapture, frame);
            // BuildScan indexes XYZs as v * width + u, so the array must hold exactly width ×
            // height points; a 640×480 frame needs 307200 entries. Anything else is treated as no
            // usable frame yet.
            if (frame?.XYZs == null || frame.XYZs.Length != frame.width * frame.height)
            {
                session?.Unavailable("waiting_camera_frame", false);
                painter.Clear();
                painter.DrawText(Color.OrangeRed, cameraName + ": 等待有效相机帧", guessX, 0);
                ShowScanStatus(cameraName, guessX, "等待有效相机帧");
                LogStatus(cameraName, "等待有效相机帧");
                return null;
            }

            // The out values are set before the freshness check, so even an expired frame reports
            // its identity.
            frameCounter = frame.counter;
            frameTimeMs = frame.st_time;
            bool newFrame;
            DateTime observedUtc;
            double observedMs;
            lock (FrameLock)
            {
                // The frame is new when this camera has no record yet, or when the counter or
                // source time differs. Comparing both lets a counter that restarts with a new time
                // still count as new.
                newFrame = !SeenFrames.TryGetValue(cameraName, out var previous)
                           || previous.Counter != frame.counter
                           || previous.Time != frame.st_time;
                if (newFrame)
                {
                    observedUtc = DateTime.UtcNow;
                    observedMs = MonotonicMs;
                    SeenFrames[cameraName] = (frame.counter, frame.st_time,
                        observedUtc, observedMs);
                }
                else
                {
                    // Associate new projections and diagnostics with the first observation of
                    // this camera frame. Rewriting the clock on every call hides the extrapolation
                    // that older frames were already offering to the pilot.
                    var record = SeenFrames[cameraName];
                    observedUtc = record.UtcTime;
                    observedMs = record.MonotonicMs;
                }
                // Age is measured from the first time this frame was seen, not from this call.
                // With a maximum of 200 ms and a first sighting at t = 1000 ms, a call at t = 1250
                // ms gives 250 ≥ 200, so the frame is expired. Math.Max(1, …) turns a configured 0
                // or negative maximum into 1 ms.
                if (MonotonicMs - observedMs >=
                    Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs))
                {
                    TireCameraPipelineTiming.Complete(cameraName, frame, "before_projection",
                        null, null, null, TireCameraPipelineTiming.NowMs, false, "camera_frame_expired");
                    // Expiry discards pose continuity but keeps the axle tracker; only
                    // ResetTracking clears both.
                    poseProcessor.Reset();
                    session?.Unavailable("camera_frame_expired");
                    painter.Clear();
                    painter.DrawText(Color.OrangeRed, cameraName + ": 帧超时", guessX, 0);
                    ShowScanStatus(cameraName, guessX, "帧超时");
                    LogStatus(cameraName, $"帧超时，最后帧={frame.counter}");
                    return null;
                }
            }

            // If the layout has a virtual 2D lidar named after this camera plus "2d", it takes
            // precedence and the direct projection below is skipped entirely.
            var virtualLidar = Configuration.conf.layout
                .FindByName<TireCameraVirtualLidar2D>(cameraName + "2d");
            if (virtualLidar != null)
                return DetectFromVirtual(virtualLidar, cameraName, guessX, filters, painter,
                    session, allowReacquisition, input, readSingle,
                    out frameCounter, out frameTimeMs, out single);

            // In reacquisition mode the scan is built from a fixed car-frame box of ±5000 mm in x
            // and ±RoiHalfWidth in y instead of the caller's filters. Search still receives the
            // caller's filters for its local window.
            var searchFilters = allowReacquisition
                ? new List<DetectFilter> {
                    new DetectFilter(CoordinateSystem.Car2D,
                        p => Math.Abs(p.X) <= 5000 && Math.Abs(p.Y) <= RoiHalfWidth)
                }
                : filters;
            var breakoutSearchStartedMs = TireCameraPipelineTiming.NowMs;
            // The output bounds are left open, and an outputMinAbsY of 0 makes BuildScan use
            // TireCameraMinAbsY.
            var scan = BuildScan(frame, camera, guessX, searchFilters,
                out var slicePointCount, out var groundFit,
                outputMinX: float.NegativeInfinity, outputMaxX: float.PositiveInfinity,
                outputMinAbsY: 0f);
            var breakoutSearchCompletedMs = TireCameraPipelineTiming.NowMs;
            var poseUpdateStartedMs = TireCameraPipelineTiming.NowMs;
            var search = Search(scan, guessX, filters, cameraName, allowReacquisition);
            var raw = search.Line;
            // The first freshness check decides what the tracker sees: a stale or groundless frame
            // still updates it, but with a null raw line.
            var observationAgeMs = MonotonicMs - observedMs;
            var fresh = observationAgeMs < Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs);
            search.Association = Associate(cameraName, frame, observedMs,
                groundFit.HasValue && fresh ? raw : null, scan);
            var association = groundFit.HasValue && fresh ? search.Association.Line : null;
            // Pose is updated only for a fresh frame whose association is not out of order;
            // otherwise search.Pose keeps whatever Search returned.
            if (fresh && search.Association.Status != "out_of_order")
                search.Pose = poseProcessor.Process(
                    frame.counter,
                    frame.st_time,
                    search.Association.AxleId,
                    association,
                    search.Left,
                    search.Right);
            var line = search.Pose?.PublishedLine;

            // Age is checked again at publish time, because the search and pose steps themselves
            // take time. A frame first seen 190 ms ago that finishes 15 ms later, with a 200 ms
            // maximum, fails here and is not published.
            var publishedMs = MonotonicMs;
            observationAgeMs = publishedMs - observedMs;
            fresh = observationAgeMs < Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs);
            if (!fresh)
            {
                poseProcessor.Reset();
                search.Pose = null;
                line = null;
            }
            var directPoseCompletedMs = TireCameraPipelineTiming.NowMs;
            // Timing is completed before the out-of-order return, so out-of-order frames still
            // produce a timing record.
            var directTiming = TireCameraPipelineTiming.Complete(
                cameraName, frame, "direct_projection",
                breakoutSearchStartedMs, breakoutSearchCompletedMs, poseUpdateStartedMs,
                directPoseCompletedMs, line != null,
                ResultReason(line, fresh, groundFit.HasValue, search.Points.Count, raw, search));

            // An out-of-order frame is neither drawn nor written to the session.
            if (search.Association.Status == "out_of_order")
                return null;
            ShowResult(painter, cameraName, frame, guessX, search.Points, slicePointCount, line == null ? 0 : 1, line,
                newFrame, session, raw, search.Left, search.Right, search.Diagnostics,
                groundFit.HasValue, groundFit?.Rms, groundFit?.TiltDeg, groundFit?.A, groundFit?.B, groundFit?.C,
                groundFit?.InlierRatio, search, observedUtc, observedMs, fresh, publishedMs, directTiming);
            if (newFrame && fresh) DrawCornerFits(cameraName, search.Left, search.Right);
            // A single-tire observation is only attempted when none was published, the ground fit
            // succeeded, and the frame is still within the maximum age at this moment.
            if (readSingle && line == null && groundFit.HasValue &&
                MonotonicMs - observedMs <
                    Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs))
                single = GetSingleObservation(search, line, guessX, LocalSearchHalfLength,
                    frameCounter, frameTimeMs);

            return line;
        }

        /// <summary>
        /// Half of TireFilterLength, but at least 1; a length of 1200 gives 600.
        /// </summary>
        private static float LocalSearchHalfLength =>
            Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireFilterLength / 2f);

        /// <summary>
        /// Produces a one-sided reading only when there is no published line, no raw pair line, and
        /// exactly one of the two corners. The expression (Left == null) == (Right == null) is true
        /// for both or neither, and those cases are rejected.
        /// </summary>
        private static SingleTireObservation? GetSingleObservation(
            TireCameraSearch.Result search, LineSegment published, float guessX, float halfLength,
            long frameCounter, long frameTimeMs)
        {
            if (published != null || search.Line != null || (search.Left == null) == (search.Right == null))
                return null;
            bool left = search.Left != null;
            var corner = search.Left ?? search.Right;
            float x = corner.Point.X;
            float y = corner.Point.Y;
            // Rejects non-finite values, a corner more than halfLength from guessX in x, and a
            // corner on the wrong side: a left corner must have y > 0 and a right corner y < 0,
            // with y pointing left. With guessX 3000 and halfLength 600, a corner at x 3700 is
            // rejected.
            if (!float.IsFinite(x) || !float.IsFinite(y) || !double.IsFinite(corner.InnerSlope) ||
                !double.IsFinite(corner.InnerRms) || !double.IsFinite(corner.FrontRms) ||
                Math.Abs(x - guessX) > halfLength ||
                (left ? y <= 0 : y >= 0))
                return null;
            // Converts the inner-edge slope to degrees; a slope of 0.1 gives 5.71°.
            float angle = (float)(Math.Atan(corner.InnerSlope) * 180.0 / Math.PI);
            return new SingleTireObservation(
                x,
                y,
                angle,
                left,
                frameCounter,
                frameTimeMs,
                (float)corner.InnerRms,
                (float)corner.FrontRms);
        }

        /// <summary>
        /// Builds the local window from points within halfLength of guessX in x. With null filters
        /// it also requires |y| ≤ RoiHalfWidth; otherwise it requires every Car2D filter with a
        /// test to pass and ignores other coordinate systems. A non-null but empty list therefore
        /// applies no y limit. Both the full scan and the window go to TireCameraSearch.Detect
        /// together with the camera's expected inner width and the configured tolerances.
        /// </summary>
        private static TireCameraSearch.Result Search(List<LidarPoint2D> fullScan, float guessX,
            List<DetectFilter> filters, string cameraName, bool allowReacquisition)
        {
            float halfLength = LocalSearchHalfLength;
            var local = fullScan.Where(p =>
                    Math.Abs(p.x - guessX) <= halfLength &&
                    (filters == null
                        ? Math.Abs(p.y) <= RoiHalfWidth
                        : filters.All(f => f.coordinateSystem != CoordinateSystem.Car2D || f.testFunction == null ||
                                           f.testFunction(new Vector2(p.x, p.y)))))
                .ToArray();
            return TireCameraSearch.Detect(fullScan, local, guessX, InnerWidth(cameraName),
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraPairWidthErr, halfLength, RoiHalfWidth,
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMinPairCostMarginMm,
                allowReacquisition);
        }

        // New path: consume the obstacle slice of the synchronized virtual 2D scan.
        private static LineSegment DetectFromVirtual(TireCameraVirtualLidar2D virtualLidar, string cameraName,
            float guessX, List<DetectFilter> filters, Painter painter,
            ResultSession session, bool allowReacquisition,
            TireCameraFrameWaiter input, bool readSingle,
            out long frameCounter, out long frameTimeMs,
            out SingleTireObservation? single)
        {
            // Defaults for the early returns, matching DetectCore.
            frameCounter = 0;
            frameTimeMs = 0;
            single = null;
            var poseProcessor = GetPoseProcessor(cameraName);
            // Without a running capture thread, capture once here.
            var virtualStatus = (TireCameraVirtualLidar2D.TireCameraVirtualLidar2DStat)virtualLidar.getStatus();
            // If no capture thread is alive, one capture runs synchronously here so this call
            // still has a current frame.
            if (virtualStatus.th == null || !virtualStatus.th.IsAlive)
                virtualLidar.capture();
            var virtualFrame = virtualStatus.lastCapture;
            // Without a live capture thread the accessor returns the status object itself;
            // otherwise it returns the latest capture.
            input?.Observe(
                virtualStatus.notify,
                () => virtualStatus.th == null || !virtualStatus.th.IsAlive
                    ? (object)virtualStatus
                    : virtualStatus.lastCapture,
                virtualFrame);
            // Each status field is read once into a local, so the rest of the method works with
            // one set of values even if a capture thread replaces them meanwhile.
            var source = virtualStatus.SourceFrame;
            var scan = virtualStatus.lastFrame;
            var sourceTick = virtualStatus.SourceOutputTick;
            var observedUtc = virtualStatus.SourceObservedAtUtc;
            var observedMs = virtualStatus.SourceObservedMs;
            var groundValid = virtualStatus.GroundValid;
            var slicePointCount = virtualStatus.SlicePointCount;
            var groundRms = virtualStatus.GroundRmsMm;
            var groundTilt = virtualStatus.GroundTiltDeg;
            var groundA = virtualStatus.GroundA;
            var groundB = virtualStatus.GroundB;
            var groundC = virtualStatus.GroundC;
            var groundInlier = virtualStatus.GroundInlierRatio;
            var projectionTiming = virtualStatus.ProjectionTiming;
            // Re-reads every status field and compares it with the local copy; any difference
            // means a capture landed between the reads. A zero output tick, a virtual frame whose
            // counter differs from the source tick, or any null input also counts as not yet
            // synchronized.
            bool waitingForSynchronizedFrame = scan == null || source == null || sourceTick == 0 ||
                virtualFrame == null || virtualFrame.counter != sourceTick ||
                virtualStatus.lastCapture != virtualFrame || virtualStatus.SourceCounter != source.counter ||
                virtualStatus.SourceFrame != source || virtualStatus.SourceOutputTick != sourceTick ||
                virtualStatus.lastFrame != scan;
            if (waitingForSynchronizedFrame)
            {
                // Waiting for a synchronized frame does not invalidate the session's validity.
                session?.Unavailable("waiting_virtual_frame", false);
                ShowScanStatus(cameraName, guessX, "等待 " + virtualLidar.name + " 二维帧");
                LogStatus(cameraName, "等待 " + virtualLidar.name + " 二维帧");
                return null;
            }

            // The reported identity is the source camera frame's, not the virtual frame's, so both
            // paths report the same counter and time for the same capture.
            frameCounter = source.counter;
            frameTimeMs = source.st_time;
            // Projection timing is kept only if it belongs to this source frame and output tick. A
            // null timing also makes the first comparison true, so it stays null.
            if ((projectionTiming?.Frame != source) || projectionTiming.OutputTick != sourceTick)
                projectionTiming = null;

            var breakoutSearchStartedMs = TireCameraPipelineTiming.NowMs;
            // Rotates each virtual-lidar point by the sensor's yaw and then adds its position,
            // giving car coordinates; returns with d ≤ 10 are dropped. With yaw 90° and the sensor
            // at (x0, y0), a point (1000, 0) maps to (x0, y0 + 1000).
            double yaw = virtualLidar.yaw * Math.PI / 180.0;
            var cos = Math.Cos(yaw);
            var sin = Math.Sin(yaw);
            var carScan = scan.Where(p => p.d > 10).Select(p => new LidarPoint2D
            {
                x = (float)(virtualLidar.x + p.x * cos - p.y * sin),
                y = (float)(virtualLidar.y + p.x * sin + p.y * cos),
                d = p.d,
                th = p.th
            }).ToList();
            bool newFrame;
            lock (FrameLock)
            {
                var key = cameraName + ".virtual";
                newFrame = !SeenFrames.TryGetValue(key, out var previous)
                           || previous.Counter != source.counter || previous.Time != source.st_time;
                if (newFrame)
                    SeenFrames[key] = (source.counter, source.st_time, observedUtc, observedMs);

                // The scan and its frame identity fix this age. Valid and invalid maps expire
                // by the same projection time; no earlier observation is extrapolated here.
                if (MonotonicMs - observedMs >=
                    Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs))
                {
                    var expiredCompletedMs = TireCameraPipelineTiming.NowMs;
                    TireCameraPipelineTiming.Complete(
                        cameraName,
                        source,
                        "virtual_lidar",
                        projectionTiming?.StartedMs,
                        projectionTiming?.CompletedMs,
                        breakoutSearchStartedMs,
                        expiredCompletedMs,
                        false,
                        "virtual_frame_expired");
                    poseProcessor.Reset();
                    session?.Unavailable("virtual_frame_expired");
                    painter.Clear();
                    ShowScanStatus(cameraName, guessX, "二维帧超时");
                    return null;
                }
            }

            var search = Search(carScan, guessX, filters, cameraName, allowReacquisition);
            var raw = search.Line;
            var observationAgeMs = MonotonicMs - observedMs;
            var fresh = observationAgeMs < Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs);
            // From here on the steps are the same as the direct path: association with a null raw
            // line when the frame is stale or the ground is invalid, a pose update only for fresh
            // frames in order, and a second age check at publish time.
            search.Association = Associate(cameraName, source, observedMs,
                groundValid && fresh ? raw : null, carScan);
            var association = groundValid && fresh ? search.Association.Line : null;
            if (fresh && search.Association.Status != "out_of_order")
                search.Pose = poseProcessor.Process(
                    source.counter,
                    source.st_time,
                    search.Association.AxleId,
                    association,
                    search.Left,
                    search.Right);
            var line = search.Pose?.PublishedLine;
            var publishedMs = MonotonicMs;
            observationAgeMs = publishedMs - observedMs;
            fresh = observationAgeMs < Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs);
            if (!fresh)
            {
                poseProcessor.Reset();
                search.Pose = null;
                line = null;
            }
            var breakoutSearchCompletedMs = TireCameraPipelineTiming.NowMs;
            var timing = TireCameraPipelineTiming.Complete(
                cameraName,
                source,
                "virtual_lidar",
                projectionTiming?.StartedMs,
                projectionTiming?.CompletedMs,
                breakoutSearchStartedMs,
                breakoutSearchCompletedMs,
                line != null,
                ResultReason(line, fresh, groundValid, search.Points.Count, raw, search));
            if (search.Association.Status == "out_of_order")
                return null;
            // Ground parameters are passed only when the ground is valid, so invalid frames record
            // nulls rather than the last stored plane values.
            ShowResult(painter, cameraName, source, guessX, search.Points, slicePointCount, line == null ? 0 : 1, line,
                newFrame, session, raw, search.Left, search.Right, search.Diagnostics,
                groundValid,
                groundValid ? groundRms : (float?)null,
                groundValid ? groundTilt : (float?)null,
                groundValid ? groundA : (double?)null,
                groundValid ? groundB : (double?)null,
                groundValid ? groundC : (double?)null,
                groundValid ? groundInlier : (float?)null,
                search, observedUtc, observedMs, fresh, publishedMs, timing);
            if (newFrame && fresh) DrawCornerFits(cameraName, search.Left, search.Right);
            if (readSingle && line == null && groundValid &&
                MonotonicMs - observedMs <
                    Math.Max(1, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs))
                single = GetSingleObservation(search, line, guessX, LocalSearchHalfLength,
                    frameCounter, frameTimeMs);
            return line;
        }

        /// <summary>
        /// Draws onto the scan painter without clearing it. Callers invoke this after ShowResult,
        /// so the fits overlay the scan that ShowResult just redrew: inner edge in green, front
        /// edge in orange, corner point in gold.
        /// </summary>
        private static void DrawCornerFits(string cameraName,
            TireCameraLCornerDetector.Corner left, TireCameraLCornerDetector.Corner right)
        {
            var painter = UI.GetPainter("TireCameraScan." + cameraName, false, null, ClumsyWindowType.Car2D);
            foreach (var corner in new[] { left, right })
            {
                if (corner == null) continue;
                painter.DrawLine(Color.LimeGreen, corner.InnerStart, corner.InnerEnd, false, false, 2);
                painter.DrawLine(Color.Orange, corner.FrontStart, corner.FrontEnd, false, false, 2);
                painter.DrawDot(Color.Gold, corner.Point, 4);
            }
        }

        /// <summary>
        /// Allows at most one status line per second per camera regardless of the text, so a
        /// different message within that second is also dropped. Only the timestamp update happens
        /// under FrameLock; the console write happens outside it.
        /// </summary>
        private static void LogStatus(string cameraName, string message)
        {
            lock (FrameLock)
            {
                if (LastStatusLog.TryGetValue(cameraName, out var previous) &&
                    (DateTime.UtcNow - previous).TotalSeconds < 1)
                    return;
                LastStatusLog[cameraName] = DateTime.UtcNow;
            }
            Log(cameraName + ": " + message);
        }

        private static void ShowScanStatus(string cameraName, float guessX, string message)
        {
            var painter = UI.GetPainter("TireCameraScan." + cameraName, false, null, ClumsyWindowType.Car2D);
            // Clear before adding the status. Direct 3D-camera projection can intentionally
            // withhold publication for an extended period; stale map dots must not be
            // mistaken for evidence that a fresh observation is in progress.
            painter.Clear();
            painter.DrawText(Color.OrangeRed, cameraName + ": " + message, guessX, 0);
        }

        // X-Y的构建函数,Car2D输出（x前, y左）
        internal static List<LidarPoint2D> BuildScan(Camera3DFrame frame, Camera3D camera,
            float guessX, List<DetectFilter> filters, out int slicePointCount,
            out TireCameraGround.Fit? groundFit,
            float outputMinX = float.NegativeInfinity, float outputMaxX = float.PositiveInfinity,
            float outputMinAbsY = 0,
            float minHeightMm = float.NaN, float maxHeightMm = float.NaN,
            // Fractional angle bins preserve the observation; one return is kept per bin.
            float angleStepDeg = 0.25f, float depthClusterMm = 30f, int minSupportPoints = 3,
            // Full-frame reconstruction may be requested explicitly. The ordinary path
            // intentionally samples every fourth pixel for real-time virtual-LiDAR work.
            int pixelStep = 4)
        {
            // A step below 1 would keep the pixel loops from advancing, so it is rejected up
            // front.
            if (pixelStep < 1) throw new ArgumentOutOfRangeException(nameof(pixelStep), "Pixel step must be >= 1");
            var conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            // NaN is the marker for "use the configured slice heights".
            float sliceMin = float.IsNaN(minHeightMm) ? conf.TireCameraMinHeight : minHeightMm;
            float sliceMax = float.IsNaN(maxHeightMm) ? conf.TireCameraMaxHeight : maxHeightMm;
            var transform = new CameraTransform(camera);
            var all = new List<Vector3>();
            slicePointCount = 0;
            groundFit = null;

            // Samples a grid of every pixelStep-th row and column; a 640×480 frame with step 4
            // gives 160 × 120 = 19200 samples.
            for (int v = 0; v < frame.height; v += pixelStep)
            for (int u = 0; u < frame.width; u += pixelStep)
            {
                int idx = v * frame.width + u;
                // The depth array is consulted only when its length matches XYZs; a depth that is
                // zero, negative, NaN or infinite skips the pixel.
                if (frame.depths != null && frame.depths.Length == frame.XYZs.Length &&
                    (frame.depths[idx] <= 0 || float.IsNaN(frame.depths[idx]) || float.IsInfinity(frame.depths[idx]))) continue;
                var point = frame.XYZs[idx];
                // X is the axis that ToCar maps to forward, so points with non-positive X lie at
                // or behind the camera plane and are skipped.
                if (!Finite(point) || point.X <= 0) continue;
                var car = transform.ToCar(point);
                bool accepted = true;
                // Any Car2D filter whose test fails rejects the point. These same points feed the
                // ground fit, so the filters also limit which ground the plane is fitted to.
                if (filters != null)
                {
                    foreach (var f in filters)
                        if (f.coordinateSystem == CoordinateSystem.Car2D && f.testFunction != null &&
                            !f.testFunction(new Vector2(car.X, car.Y)))
                        { accepted = false; break; }
                }
                if (!accepted) continue;
                // With null filters a fixed window is used instead: x within half of
                // TireFilterLength from guessX and |y| ≤ RoiHalfWidth.
                if (filters == null && (Math.Abs(car.X - guessX) > conf.TireFilterLength / 2 || Math.Abs(car.Y) > RoiHalfWidth))
                    continue;
                all.Add(car);
            }

            // The plane is fitted to all accepted points, ground and obstacles alike. If the fit
            // fails, the result is an empty scan with groundFit left null, which callers report as
            // ground_invalid.
            if (!TireCameraGround.TryFit(all, out var fit))
                return new List<LidarPoint2D>();
            groundFit = fit;

            // Keep every slice point before choosing the closest return in each angular bin.
            // A contiguous vertical bundle about one sample wide is obstacle support; multiple
            // bundles in one angle are alternative depths, so only the nearest bundle is retained.
            var sliceKinds = new Dictionary<int, List<(Vector3 Point, float Depth)>>();
            foreach (var p in all)
            {
                // Height is measured from the fitted plane, not from the car's z, so a tilted
                // floor does not shift the slice.
                var height = fit.Height(p);
                if (height < sliceMin || height > sliceMax) continue;
                // slicePointCount counts points in the height slice before the output x and |y|
                // bounds are applied.
                slicePointCount++;
                if ((p.X < outputMinX || p.X > outputMaxX) ||
                    Math.Abs(p.Y) < (outputMinAbsY > 0 ? outputMinAbsY : conf.TireCameraMinAbsY)) continue;
                float depth = (float)Math.Sqrt(p.X * p.X + p.Y * p.Y);
                float th = (float)(Math.Atan2(p.Y, p.X) * 180.0 / Math.PI);
                // When guessX is negative, angles in (−180°, 0°) are shifted by 360°, so bins
                // behind the car run continuously through 180° instead of being split at ±180°;
                // −179° becomes 181°.
                if (guessX < 0 && th < 0) th += 360;
                // Bin keys come from Math.Round, which rounds midpoints to even: 10.1° / 0.25 =
                // 40.4 gives key 40, and 10.125° / 0.25 = 40.5 also gives 40.
                int key = (int)Math.Round(th / angleStepDeg);
                if (!sliceKinds.TryGetValue(key, out var values))
                    sliceKinds[key] = values = new List<(Vector3, float)>();
                values.Add((p, depth));
            }

            var result = new List<LidarPoint2D>();
            // Bins are emitted in ascending angle, so the resulting scan is ordered by angle.
            foreach (var entry in sliceKinds.OrderBy(p => p.Key))
            {
                // In each bin, sorted by depth, the first run of points within depthClusterMm of
                // its starting point that has at least minSupportPoints members wins, and its
                // middle element is emitted. With depths 1000, 1010, 1500, 1505, 1512, 1520, a 30
                // mm cluster and a minimum of 3, the runs starting at 1000 and 1010 are too small,
                // and the run starting at 1500 holds 4 points, so 1512 is chosen. Bins with no
                // qualifying run emit nothing.
                var values = entry.Value.OrderBy(p => p.Depth).ToArray();
                for (int start = 0; start < values.Length; start++)
                {
                    int end = start + 1;
                    while (end < values.Length && values[end].Depth - values[start].Depth <= depthClusterMm) end++;
                    if (end - start < minSupportPoints) continue;
                    var chosen = values[start + (end - start) / 2];
                    // th is the bin's center angle (key × step), not the chosen point's own angle.
                    result.Add(new LidarPoint2D { x = chosen.Point.X, y = chosen.Point.Y, d = chosen.Depth, th = entry.Key * angleStepDeg });
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// The reasons are checked in priority order. An out-of-order association overrides
        /// everything, then a published line, then expiry, invalid ground and an empty scan. If no
        /// raw pair was found at all, the detector's reject reason is used, or "no_pair". If a raw
        /// pair existed but the pose never received one, the association status explains why.
        /// Otherwise the result is "pose_" plus the pose status.
        /// </summary>
        private static string ResultReason(
            LineSegment line, bool fresh, bool groundValid, int pointCount,
            LineSegment rawLine, TireCameraSearch.Result search)
        {
            if (search.Association?.Status == "out_of_order") return "out_of_order";
            if (line != null) return "detected";
            if (!fresh) return "expired_before_publish";
            if (!groundValid) return "ground_invalid";
            if (pointCount == 0) return "no_scan_points";
            if (search.Pose?.RawLine == null && rawLine == null)
                return search.Diagnostics?.RejectReason ?? "no_pair";
            if (search.Pose?.RawLine == null) return search.Association?.Status ?? "association_missing";
            return "pose_" + search.Pose.Status;
        }

        /// <summary>
        /// Only new frames are drawn and written; repeated reads of the same frame leave the
        /// previous drawing in place. The session record is written before the painters are cleared
        /// and redrawn.
        /// </summary>
        private static void ShowResult(Painter painter, string cameraName, Camera3DFrame frame, float guessX,
            List<LidarPoint2D> points, int slicePointCount, int candidateCount, LineSegment line,
            bool newFrame, ResultSession session, LineSegment rawLine,
            TireCameraLCornerDetector.Corner rawLeft, TireCameraLCornerDetector.Corner rawRight,
            TireCameraLCornerDetector.Diagnostics rawDiagnostics,
            bool groundValid, float? groundRmsMm, float? groundTiltDeg,
            double? groundA, double? groundB, double? groundC, float? groundInlierRatio,
            TireCameraSearch.Result search, DateTime observedUtc, double observedMs, bool fresh,
            double publishedMs, TireCameraPipelineTiming.Result timing)
        {
            if (!newFrame) return;
            long counter = frame.counter;
            int pointCount = points.Count;
            WriteFrameResult(cameraName, frame, guessX, slicePointCount, pointCount, candidateCount,
                line, session, rawLine, rawLeft, rawRight, rawDiagnostics, groundValid,
                groundRmsMm, groundTiltDeg, groundA, groundB, groundC, groundInlierRatio,
                search, observedUtc, observedMs, fresh, publishedMs, timing);
            var scanPainter = UI.GetPainter("TireCameraScan." + cameraName, false, null, ClumsyWindowType.Car2D);
            scanPainter.Clear();
            foreach (var p in points) scanPainter.DrawDot(Color.LightGray, p.x, p.y, 2);
            scanPainter.DrawText(Color.Yellow, $"{cameraName} #{counter} 送检二维点={pointCount}", guessX, 0);
            // An undetected frame shows its reason text under the scan header.
            if (line == null) scanPainter.DrawText(Color.Cyan, ResultReason(line, fresh, groundValid, pointCount, rawLine, search), guessX, -250);

            painter.Clear();
            if (line == null)
            {
                scanPainter.DrawText(Color.OrangeRed, "未检出", guessX, -150);
                painter.DrawText(Color.OrangeRed, $"{cameraName} #{counter}: 未检出 (二维点 {pointCount})", guessX, 0);
                // Each undetected new frame is logged directly, without the LogStatus rate limit.
                Log($"{cameraName} frame={counter} 未检出，二维点={pointCount}");
                return;
            }
            // The endpoint with the larger y is labeled left because y points left in Car2D. With
            // equal y values, Src is left and Dst is right.
            var larger = line.Src.Y >= line.Dst.Y ? line.Src : line.Dst;
            var closer = line.Src.Y < line.Dst.Y ? line.Src : line.Dst;
            var mid = (larger + closer) / 2f;
            // This uses the same angle formula as AngleOf.
            var angle = -(float)(Math.Atan((line.Src.X - line.Dst.X) / (line.Src.Y - line.Dst.Y)) * 180.0 / Math.PI);
            scanPainter.DrawLine(Color.Magenta, line, false, false, 3);
            scanPainter.DrawDot(Color.Lime, larger, 5);
            scanPainter.DrawDot(Color.DeepSkyBlue, closer, 5);
            scanPainter.DrawDot(Color.Yellow, mid, 5);

            painter.DrawLine(Color.Magenta, line, false, false, 3);
            painter.DrawDot(Color.Lime, larger, 5);
            painter.DrawDot(Color.DeepSkyBlue, closer, 5);
            painter.DrawDot(Color.Yellow, mid, 5);
            painter.DrawText(Color.Lime, $"左({larger.X:F0},{larger.Y:F0})", larger.X + 40, larger.Y + 40);
            painter.DrawText(Color.DeepSkyBlue, $"右({closer.X:F0},{closer.Y:F0})", closer.X + 40, closer.Y - 40);
            painter.DrawText(Color.Yellow, $"稳定中点({mid.X:F0},{mid.Y:F0}) 角{angle:F1}°",
                mid.X + 40, mid.Y);
            Log($"{cameraName} frame={counter} 左=({larger.X:F0},{larger.Y:F0}) 右=({closer.X:F0},{closer.Y:F0}) " +
                $"中点=({mid.X:F0},{mid.Y:F0}) 角度={angle:F1}° 二维点={pointCount}");
        }

        private static void WriteFrameResult(
            string cameraName, Camera3DFrame frame, float guessX,
            int slicePointCount, int pointCount, int candidateCount,
            LineSegment line, ResultSession session, LineSegment rawLine,
            TireCameraLCornerDetector.Corner rawLeft, TireCameraLCornerDetector.Corner rawRight,
            TireCameraLCornerDetector.Diagnostics rawDiagnostics,
            bool groundValid, float? groundRmsMm, float? groundTiltDeg,
            double? groundA, double? groundB, double? groundC, float? groundInlierRatio,
            TireCameraSearch.Result search, DateTime observedUtc, double observedMs, bool fresh,
            double publishedMs, TireCameraPipelineTiming.Result timing)
        {
            // File failure is a diagnostic problem, not a reason to stop pilot control.
            if (session == null || session.CameraName != cameraName) return;
            try
            {
                // One timestamp serves both as processedAtUtc and as the publish time in the
                // validity record, so the two match. RecordObservation runs before Add so that
                // validUntilUtc already reflects this frame.
                var sessionRecordedUtc = DateTime.UtcNow;
                var reason = ResultReason(line, fresh, groundValid, pointCount, rawLine, search);
                var validUntilUtc = session.RecordObservation(frame.counter, frame.st_time, line != null,
                    reason, observedMs, observedUtc, publishedMs, sessionRecordedUtc);
                // These use the same y rule as ShowResult: the larger-y endpoint is written as
                // "left", the other as "right".
                Vector2? rearLarge = line != null ? (line.Src.Y >= line.Dst.Y ? line.Src : line.Dst) : null;
                Vector2? frontClose = line != null ? (line.Src.Y < line.Dst.Y ? line.Src : line.Dst) : null;
                Vector2? mid = line != null ? (line.Src + line.Dst) / 2f : null;
                float? angle = line != null ? (float?)-(float)(Math.Atan(
                    (line.Src.X - line.Dst.X) / (line.Src.Y - line.Dst.Y)) * 180.0 / Math.PI) : null;
                // observationAgeMs is clamped at 0, and validUntilUtc is written only for frames
                // that published a line. The raw* fields describe the unstabilized detector
                // output, so a mismatch between them and the published fields shows what
                // association and pose changed.
                session.Add(new {
                    camera = cameraName,
                    // Counter alone is ambiguous during counter recovery. Time is the
                    // cross-component identity required by the arrival/publication map.
                    frameCounter = frame.counter,
                    frameTimeMs = frame.st_time,
                    processedAtUtc = sessionRecordedUtc.ToString("O"),
                    firstObservedAtUtc = observedUtc.ToString("O"),
                    observationAgeMs = Math.Max(0, publishedMs - observedMs),
                    timing,
                    validUntilUtc = line != null ? validUntilUtc?.ToString("O") : null,
                    maxObservationAgeMs = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.TireCameraMaxObservationAgeMs,
                    frameWidth = frame.width,
                    frameHeight = frame.height,
                    coordinateSystem = "Car2D",
                    unit = "mm",
                    pointMeaning = "stabilized_inner_tire_pair",
                    publicationPolicy = "observed_update_only",
                    detector = "TireCameraLCornerDetector+PoseStabilizer",
                    expectedInnerWidthMm = InnerWidth(cameraName),
                    guessX,
                    slicePointCount,
                    scanPointCount = pointCount,
                    scanPointCountBeforeRoi = search.BeforeRoiPoints,
                    localScanPointCount = search.LocalPoints,
                    searchMode = search.Mode,
                    localRejectReason = search.LocalDiagnostics.RejectReason,
                    groundValid,
                    groundRmsMm,
                    groundTiltDeg,
                    groundA,
                    groundB,
                    groundC,
                    groundInlierRatio,
                    candidateCount = candidateCount < 0 ? (int?)null : candidateCount,
                    detected = line != null,
                    status = reason,
                    temporalMotionCheck = "not_evaluated_no_synchronized_odometry",
                    pose = search.Pose,
                    axleId = search.Association?.AxleId,
                    associationStatus = search.Association?.Status,
                    associationPendingFrames = search.Association?.PendingFrames,
                    previousAxleVisible = search.Association?.PreviousAxleVisible,
                    left = rearLarge != null ? new { x = rearLarge.Value.X, y = rearLarge.Value.Y } : null,
                    right = frontClose != null ? new { x = frontClose.Value.X, y = frontClose.Value.Y } : null,
                    center = mid != null ? new { x = mid.Value.X, y = mid.Value.Y } : null,
                    angleDeg = angle,
                    rawDetected = rawLine != null,
                    rawCenter = rawLine == null ? null : new {
                        x = (rawLine.Src.X + rawLine.Dst.X) / 2,
                        y = (rawLine.Src.Y + rawLine.Dst.Y) / 2
                    },
                    rawAngleDeg = rawLine == null ? (float?)null : AngleOf(rawLine),
                    rawLeftCandidates = rawDiagnostics?.LeftCandidates,
                    rawRightCandidates = rawDiagnostics?.RightCandidates,
                    rawValidPairs = rawDiagnostics?.ValidPairs,
                    rawPairWidthMm = rawDiagnostics?.PairWidthMm,
                    rawPairLongitudinalGapMm = rawDiagnostics?.PairLongitudinalGapMm,
                    rawPairCostMarginMm = rawDiagnostics?.PairCostMarginMm,
                    rawRejectReason = rawDiagnostics?.RejectReason,
                    rawLeftStages = StageInfo(rawDiagnostics?.LeftSide),
                    rawRightStages = StageInfo(rawDiagnostics?.RightSide),
                    rawLeftFit = FitInfo(rawLeft),
                    rawRightFit = FitInfo(rawRight)
                });
            }
            catch (Exception e) { LogStatus(cameraName, "检测记录写入失败: " + e.Message); }
        }

        // Diagnostics record what each stage received and retained. A later recall can then
        // distinguish acquisition, segmentation, stability and pairing failures instead of
        // reducing them all to the pilot's single "no line" outcome.
        private static object StageInfo(TireCameraLCornerDetector.SideDiagnostics stages)
            => stages == null ? null : new {
                innerSegments = stages.InnerSegments,
                innerFits = stages.InnerFits,
                frontSegments = stages.FrontSegments,
                frontFits = stages.FrontFits,
                corners = stages.Corners,
                rejections = stages.Rejections,
                rejectedFits = stages.RejectedFits
            };

        /// <summary>
        /// Flattens a detected corner into JSON fields; its support arrays are recorded only by
        /// their lengths. A null corner yields null.
        /// </summary>
        private static object FitInfo(TireCameraLCornerDetector.Corner corner)
            => corner == null ? null : new {
                innerPoints = corner.InnerPoints,
                frontPoints = corner.FrontPoints,
                innerRmsMm = corner.InnerRms,
                frontRmsMm = corner.FrontRms,
                innerInlierCount = corner.InnerSupport.Length,
                frontInlierCount = corner.FrontSupport.Length,
                innerSpanMm = corner.InnerSpan,
                frontSpanMm = corner.FrontSpan,
                innerExtrapolationMm = corner.InnerExtrapolation,
                frontExtrapolationMm = corner.FrontExtrapolation,
                predictionNoiseMm = corner.PredictionNoise,
                innerSlope = corner.InnerSlope,
                frontSlope = corner.FrontSlope,
                frontFitMode = corner.FrontFitMode,
                innerGapRecovery = corner.InnerGapRecovery,
                x = corner.Point.X,
                y = corner.Point.Y
            };

        /// <summary>
        /// Slice and binning values come from the virtual lidar when it exists, and otherwise from
        /// the configuration and from the same defaults BuildScan uses (step 4, 0.25°, 30 mm, 3
        /// points). For minAbsY, a missing lidar makes the lifted comparison false, so the
        /// configured value is used. The final five fields are fixed labels written as constants.
        /// </summary>
        private static object ParameterSnapshot(string cameraName)
        {
            var conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            var virtualLidar = Configuration.conf?.layout?.FindByName<TireCameraVirtualLidar2D>(cameraName + "2d");
            var camera = Configuration.conf?.layout?.FindByName<Camera3D>(cameraName);
            return new {
                conf.TireFilterLength,
                conf.TireFilterWidth,
                expectedInnerWidthMm = InnerWidth(cameraName),
                conf.TireCameraPairWidthErr,
                conf.TireCameraMinPairCostMarginMm,
                conf.TireCameraMaxObservationAgeMs,
                minHeightMm = virtualLidar?.SliceHeightMinMm ?? conf.TireCameraMinHeight,
                maxHeightMm = virtualLidar?.SliceHeightMaxMm ?? conf.TireCameraMaxHeight,
                pixelStep = virtualLidar?.PixelStep ?? 4,
                angleStepDeg = virtualLidar?.VirtualAngleStepDeg ?? 0.25f,
                depthClusterMm = virtualLidar?.VirtualBinDepthClusterMm ?? 30f,
                minSupportPoints = virtualLidar?.VirtualBinMinSupportPoints ?? 3,
                scanMinX = virtualLidar?.ScanMinX ?? -5000f,
                scanMaxX = virtualLidar?.ScanMaxX ?? 5000f,
                minAbsY = virtualLidar?.ScanMinAbsY > 0
                    ? virtualLidar.ScanMinAbsY
                    : conf.TireCameraMinAbsY,
                groundRoiMinX = virtualLidar?.GroundRoiMinX ?? -5000f,
                groundRoiMaxX = virtualLidar?.GroundRoiMaxX ?? 5000f,
                cameraPose = camera == null ? null : new {
                    x = camera.x, y = camera.y, z = camera.z,
                    th = camera.th, pitch = camera.pitch, roll = camera.roll
                },
                frontMinOutwardMm = 15,
                localFrontSegment = true,
                sameFrameConsensus = false,
                axleAssociation = "geometry_v1",
                axleSwitchConfirmFrames = 3
            };
        }

        /// <summary>
        /// Besides NaN and infinite coordinates, the exact origin is also rejected and treated as
        /// no return.
        /// </summary>
        private static bool Finite(Vector3 point) =>
            !float.IsNaN(point.X) && !float.IsNaN(point.Y) && !float.IsNaN(point.Z) &&
            !float.IsInfinity(point.X) && !float.IsInfinity(point.Y) && !float.IsInfinity(point.Z) &&
            !(point.X == 0 && point.Y == 0 && point.Z == 0);

        /// <summary>
        /// Precomputes position and trigonometry once per BuildScan call, so each pixel costs only
        /// multiplications.
        /// </summary>
        private readonly struct CameraTransform
        {
            private readonly float x, y, z, cr, sr, cp, sp, cy, sy;
            internal CameraTransform(Camera3D camera)
            {
                x = camera.x; y = camera.y; z = camera.z;
                float roll = camera.roll * (float)(Math.PI / 180.0);
                float pitch = camera.pitch * (float)(Math.PI / 180.0);
                float yaw = camera.th * (float)(Math.PI / 180.0);
                cr = (float)Math.Cos(roll); sr = (float)Math.Sin(roll);
                cp = (float)Math.Cos(pitch); sp = (float)Math.Sin(pitch);
                cy = (float)Math.Cos(yaw); sy = (float)Math.Sin(yaw);
            }

            /// <summary>
            /// Applies roll about X (mixing Y and Z), then pitch about Y (mixing X and Z), then yaw
            /// about Z (mixing X and Y), and finally adds the camera position. With all angles
            /// zero, point (1000, 200, −50) from a camera at (500, 0, 800) becomes (1500, 200,
            /// 750). A pitch of 10° lowers a point 1000 mm ahead by about 174 mm.
            /// </summary>
            internal Vector3 ToCar(Vector3 point)
            {
                float y1 = point.Y * cr - point.Z * sr;
                float z1 = point.Y * sr + point.Z * cr;
                float x2 = point.X * cp + z1 * sp;
                float z2 = -point.X * sp + z1 * cp;
                return new Vector3(x + x2 * cy - y1 * sy, y + x2 * sy + y1 * cy, z + z2);
            }
        }
    }
}
