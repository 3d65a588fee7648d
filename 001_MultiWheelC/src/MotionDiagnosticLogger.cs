/*
 * Records a motion test's diagnostics as CSV rows. Each Record call takes a snapshot of pose,
 * command, arm, wheel, fleet and communication state under one lock, formats it into a single line
 * and adds it to a bounded queue. A background task, started by the constructor, drains that queue
 * into the file, flushing every half second, and also keeps a companion communication trace file.
 * RunTest and Track move the outcome from NotStarted to Completed, Cancelled or Faulted, and push
 * status texts to the pilot along the way. Dispose writes the final outcome row, completes the
 * queue and waits for the writer.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;
using MultiWheelC.Fleet;
using System.Reflection;

namespace MultiWheelC
{
    internal class MotionDiagnosticLogger : IDisposable
    {
        internal string FilePath { get; private set; }
        internal string Outcome { get { lock (_sync) { return _outcome; } } }

        /// <summary>
        /// Binds the logger to the multi-wheel pilot definition singleton. The using declaration
        /// runs Dispose whether run returns or throws, so the final outcome row is always
        /// attempted. An exception is passed to Fault before it is rethrown, which makes the
        /// outcome Faulted. If run never enumerates Track and never faults, the outcome stays
        /// NotStarted.
        /// </summary>
        internal static void RunTest(string name, Action<MotionDiagnosticLogger> run,
            bool manualRecording = false, string logRoot = null, bool timeOnlyFileName = false)
        {
            using var logger = new MotionDiagnosticLogger(name, MDCSToolBox.Clumsy.Pilot.MultiWheel.
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self, logRoot, manualRecording,
                timeOnlyFileName);
            // _pilot may be null, so every pilot call in this class goes through the
            // null-conditional operator.
            logger._pilot?.ReportTestOperation("已收到：" + logger._displayName);
            try
            {
                run(logger);
            }
            catch (Exception exception)
            {
                logger.Fault(exception);
                throw;
            }
        }

        /// <summary>
        /// Cancellation takes precedence over the already-running case when the reason text is
        /// chosen. On success the waiting status is sent with a final argument of true, whereas
        /// ShowStatus always passes false.
        /// </summary>
        internal bool TryBeginTest(bool cancelled, bool alreadyRunning)
        {
            if (cancelled || alreadyRunning)
            {
                NotStarted(cancelled ? "已取消" : "该测试正在运行，请勿重复点击");
                return false;
            }
            _pilot?.UpdateTestStatus(_statusOwner, _isManualRecording, _displayName + "：等待启动", true);
            return true;
        }

        /// <summary>
        /// The status shows the prompt for as long as the blocking input call lasts, then returns
        /// to the waiting-to-start text.
        /// </summary>
        internal string ReadInput(string prompt, string defaultValue)
        {
            ShowStatus("等待输入：" + prompt);
            string value = ClumsyCore.UI.GetInput(prompt, defaultValue);
            ShowStatus("等待启动");
            return value;
        }

        /// <summary>
        /// The stored reason later fills the Detail cell of the final row that Dispose writes. It
        /// is also shown by ShowOutcome while the outcome is still NotStarted.
        /// </summary>
        internal void NotStarted(string reason)
        {
            _notStartedReason = reason;
            _pilot?.ReportTestOperation(_displayName + "：未启动，" + reason);
            ShowStatus("未启动：" + reason);
        }

        private void ShowStatus(string status) =>
            _pilot?.UpdateTestStatus(_statusOwner, _isManualRecording, _displayName + "：" + status, false);

        /// <summary>
        /// Dispose calls this while already holding _sync, which the reentrant Monitor allows;
        /// WriteLoop calls it from its own thread. Manual recordings show a stopped text instead of
        /// cancelled. The suffix shows a write error first, then either saved or still saving.
        /// </summary>
        private void ShowOutcome(bool saved)
        {
            lock (_sync)
            {
                string result = _outcome switch
                {
                    "Completed" => "已完成",
                    "Cancelled" => _isManualRecording ? "已停止" : "已取消",
                    "Faulted" => "失败：" + _failureSummary,
                    _ => "未启动：" + _notStartedReason
                };
                ShowStatus(result + "；" + (_writeError != null ? "CSV" + _writeError : saved ? "CSV已保存" : "正在保存CSV"));
            }
        }

        /// <summary>
        /// The finally block polls for up to 5000 ms until the task leaves the running list, even
        /// when Wait threw. A timeout exception raised there replaces any exception from Wait. A
        /// stopped_reason of -1 is turned into a failure for the caller.
        /// </summary>
        internal void WaitForExit(ClumsyCore.DriveTask task)
        {
            try { task.Wait(); }
            finally
            {
                if (!SpinWait.SpinUntil(() => !ClumsyCore.DriveTask.GetRunningTasks().Contains(task), 5000))
                    throw new TimeoutException("测试任务尚未退出，日志可能不包含后续数据，请检查宿主任务状态。");
            }
            if (task.stopped_reason == -1)
                throw new InvalidOperationException("测试动作失败，原始原因已记录在本次CSV中。");
        }
        /// <summary>
        /// Written into the StepIndex column of every row; it stays -1 until a caller sets it.
        /// </summary>
        internal int StepIndex { get; set; } = -1;

        /// <summary>
        /// Bounded by QueueCapacity, which Dispose also uses to decide when to make room.
        /// </summary>
        private readonly BlockingCollection<string> _rows = new BlockingCollection<string>(QueueCapacity);
        /// <summary>
        /// Guards the outcome and failure fields, _sequence, _dropped, _disposed and the enqueue
        /// itself, so Sequence numbers follow queue order.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Passed as the owner identity with every status update this logger sends.
        /// </summary>
        private readonly object _statusOwner = new object();
        private protected readonly PilotDefinition _pilot;
        private readonly string _testName;
        private protected readonly string _displayName;
        private readonly bool _isManualRecording;
        /// <summary>
        /// The background WriteLoop task; it is the only reader of _rows.
        /// </summary>
        private readonly Task _writer;
        /// <summary>
        /// Started at construction, so ElapsedSeconds counts from the moment the logger was
        /// created.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private long _sequence;
        /// <summary>
        /// Counts rows refused because the queue was full or evicted by Dispose. The count appears
        /// in each row's DroppedRecords cell and in the final console message.
        /// </summary>
        private long _dropped;
        /// <summary>
        /// Takes one of the values NotStarted, Completed, Cancelled or Faulted.
        /// </summary>
        private string _outcome = "NotStarted";
        private string _failure = "";
        private string _notStartedReason = "尚未执行动作";
        private bool _disposed;
        /// <summary>
        /// Volatile because both the writer task and Record set it. Once it is set, Record stops
        /// adding rows.
        /// </summary>
        private volatile string _writeError;
        private string _failureSummary = "";
        private readonly FleetCommunicationTraceWriter _communicationWriter;
        private const int QueueCapacity = 4096;
        /// <summary>
        /// The column order must match the order in which Record appends values, including the 6
        /// manual cells, the 16 wheel cells and whatever CsvCells returns.
        /// </summary>
        private const string Header =
            "UtcTime,UnixMs,ElapsedSeconds,Sequence,TestName,CarNum,Event,Phase,StepIndex,DtSeconds," +
            "RotationTarget_Rad,RotationActual_Rad,RotationRemaining_Rad,LeftArmTarget,RightArmTarget," +
            "PoseX_M,PoseY_M,PoseYaw_Rad,ReferenceX_M,ReferenceY_M,ReferenceYaw_Rad,ErrorX_M,ErrorY_M,ErrorYaw_Rad," +
            "VelocityFrame,CommandVx_Mps,CommandVy_Mps,CommandOmega_Radps,ActualVx_Mps,ActualVy_Mps,ActualOmega_Radps,ActualVelocityValid,WheelStatus,FleetState,FleetCaptureCount,FleetError," +
            "ClampAllowed,LeftArmPosition,RightArmPosition,LeftArmCommand,RightArmCommand,DroppedRecords,Detail,DetectionDurationSeconds," +
            "ManualMode,ManualVx_Mps,ManualVy_Mps,ManualOmega_Radps,FleetRuntimePresent,FleetLayoutKnown," +
            "LF_TargetAngle_Deg,LF_ActualAngle_Deg,LF_TargetSpeed_Mps,LF_ActualSpeed_Mps," +
            "RF_TargetAngle_Deg,RF_ActualAngle_Deg,RF_TargetSpeed_Mps,RF_ActualSpeed_Mps," +
            "LR_TargetAngle_Deg,LR_ActualAngle_Deg,LR_TargetSpeed_Mps,LR_ActualSpeed_Mps," +
            "RR_TargetAngle_Deg,RR_ActualAngle_Deg,RR_TargetSpeed_Mps,RR_ActualSpeed_Mps," +
            "DetectionCapturedAtUtc,DetectionAgeSeconds,DetectionTimestampChanged," +
            "FleetObservationCapturedAtUtc,FleetObservationAgeSeconds,FleetObservationHeld," +
            "FleetTransportRunning,FleetReportSequence,FleetReportSessionId,FleetReportAgeSeconds,FleetReportFresh," +
            "FleetCommandRoundTripSeconds,FleetCommunicationErrorUtc,FleetCommunicationError," +
            "FleetManualRestartNeedsRelease,FleetManualArmed,FleetLastFaultUtc,FleetLastFaultReason," +
            "FleetRejectedObservationCapturedAtUtc,FleetRejectedObservationPositionDelta_M," +
            "FleetRejectedObservationYawDelta_Deg,FleetRejectedObservationReason,FleetObservationPauseReason," +
            "FleetLastObservationPauseUtc,FleetLastObservationPauseReason,FleetObservationOpenLoop,FleetCorrectionSource,FleetLeaderObservationAgeSeconds,FleetLeaderObservationHeld,FleetLocalObservationValid,FleetLocalObservationAgeSeconds,FleetLocalObservationHeld,FleetLocalObservationFailure,FleetLocalObservationCurrent," +
            "FleetCorrectionCalculatedAtUtc,FleetCorrectionKind,FleetCorrectionCommandSequence,FleetCorrectionDiagnosticSource,FleetCorrectionErrorX_M,FleetCorrectionErrorY_M,FleetCorrectionErrorYaw_Rad,FleetCorrectionScale,FleetBaseVx_Mps,FleetBaseVy_Mps,FleetBaseOmega_Radps,FleetCorrectionVx_Mps,FleetCorrectionVy_Mps,FleetCorrectionOmega_Radps,FleetCorrectedVx_Mps,FleetCorrectedVy_Mps,FleetCorrectedOmega_Radps,FleetCorrectionMotionAllowed,FleetCorrectionWheelStatus," +
            "FleetLayoutCenterDistance_M,FleetObservedCenterDistance_M,FleetCenterDistanceChange_M,FleetObservedPeerX_M,FleetObservedPeerY_M,FleetObservedPeerYaw_Rad,FleetGeometryCapturedAtUtc,FleetGeometryTrustedAgeSeconds,FleetGeometryHeld,FleetGeometrySource," +
            "FleetSerialSentFrames,FleetSerialReceivedFrames,FleetSerialSentBytes,FleetSerialReceivedBytes,FleetSerialReplacedFrames,FleetSerialReplyTimeouts,FleetSerialLateReplies,FleetSerialDroppedReplies,FleetSerialRejectedFrames,FleetSerialIoFailures,FleetSerialPendingReplies,FleetSerialQueuedWrites,FleetSerialQueueMs,FleetSerialWriteMs,FleetSerialReplyMs,FleetSerialLastSentUtc,FleetSerialLastReceivedUtc,FleetSerialMaxQueueMs,FleetSerialMaxWriteMs,FleetSerialMaxReplyMs," +
            "FleetReceivedCommandSequence,FleetCommandReceivedUtc,FleetCommandAgeSeconds,FleetCommandIntervalSeconds,FleetMaxCommandIntervalSeconds,FleetExpiredCommands,FleetIgnoredCommands," +
            "FleetCommunicationRunId,FleetCommunicationChannel,FleetPeerVehicleId,FleetDisplayStatus,FleetCommunicationStatus,FleetLocalStationary,FleetStopWaitReason,FleetReleaseWaitReason,FleetCommunicationHold";

        /// <summary>
        /// The display name comes from the MovementTestAttribute on the type
        /// MultiWheelC.&lt;testName&gt; in the PilotDefinition assembly, and falls back to testName
        /// when either the type or the attribute is missing.
        /// </summary>
        internal MotionDiagnosticLogger(string testName, PilotDefinition pilot, string directory = null,
            bool manualRecording = false, bool timeOnlyFileName = false)
        {
            _pilot = pilot;
            _testName = testName;
            Type testType = typeof(PilotDefinition).Assembly.GetType("MultiWheelC." + testName);
            _displayName = testType?.GetCustomAttribute<MovementTestAttribute>()?.name ?? testName;
            _isManualRecording = manualRecording;
            directory ??= Path.Combine(AppContext.BaseDirectory, "logs", "motion-tests");
            DateTime now = DateTime.Now;
            string fileName;
            // A time-only name has one-second resolution. If that file already exists,
            // milliseconds are added once. WriteLoop opens the file with CreateNew, so a name that
            // still exists ends in a write error instead of an overwrite.
            if (timeOnlyFileName)
            {
                fileName = $"{now:yyyyMMdd_HHmmss}.csv";
                if (File.Exists(Path.Combine(directory, fileName)))
                    fileName = $"{now:yyyyMMdd_HHmmss_fff}.csv";
            }
            else
            {
                // Each invalid file-name character is replaced, so a test name such as "A/B"
                // becomes "A_B". The GUID suffix keeps names distinct when the same test starts
                // twice in one millisecond.
                string safeName = string.Concat(testName.Select(ch =>
                    Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
                fileName =
                    $"{now:yyyyMMdd_HHmmss_fff}_Car{pilot?.CarNum ?? 0}_{safeName}_{Guid.NewGuid():N}.csv";
            }
            FilePath = Path.Combine(directory, fileName);
            // The trace file sits beside the CSV, for example X.csv becomes X.communication.csv.
            _communicationWriter = new FleetCommunicationTraceWriter(
                Path.ChangeExtension(FilePath, ".communication.csv"));
            // The writer starts before the first Record, so the Created row can be drained at
            // once.
            _writer = Task.Run(WriteLoop);
            Record("Test", 0.0, null, null, null, "", "", "Body", null, "Created");
        }

        /// <summary>
        /// Because this is an iterator, nothing here runs until the caller starts enumerating. Each
        /// value is passed through. A false value is yielded and then ends the run as completed. If
        /// the caller stops early, the finally block runs with completed still false and the
        /// outcome becomes Cancelled. Exceptions from GetEnumerator, MoveNext or Dispose are sent
        /// to Fault and then rethrown.
        /// </summary>
        internal IEnumerable<bool> Track(IEnumerable<bool> movement)
        {
            IEnumerator<bool> action = null;
            bool completed = false;
            try
            {
                // The catch blocks wrap only the calls, because C# forbids yield return inside a
                // try block that has a catch clause.
                try { action = movement.GetEnumerator(); }
                catch (Exception exception)
                {
                    Exception error = exception; Fault(error); throw;
                }
                Record("Test", 0.0, null, null, null, "", "", "Body", null, "Started");
                ShowStatus(_isManualRecording ? "正在记录" : "运行中");
                while (true)
                {
                    bool value = false;
                    try
                    {
                        if (!action.MoveNext()) { completed = true; break; }
                        value = action.Current;
                    }
                    catch (Exception exception)
                    {
                        Exception error = exception; Fault(error); throw;
                    }
                    // For example, a sequence of true, true, false yields three values and ends
                    // Completed without calling MoveNext again.
                    if (!value) completed = true;
                    yield return value;
                    if (completed) break;
                }
            }
            finally
            {
                try { action?.Dispose(); }
                catch (Exception exception)
                {
                    Exception error = exception; Fault(error); throw;
                }
                finally
                {
                    // Sets the outcome on every exit path: finished, abandoned or thrown. A
                    // Faulted outcome is never overwritten.
                    lock (_sync)
                    {
                        if (_outcome != "Faulted")
                            _outcome = completed ? "Completed" : "Cancelled";
                    }
                }
            }
        }

        /// <summary>
        /// The first fault wins and later faults are ignored. The summary falls back to the
        /// exception type name when the message is blank. The full ToString text goes into the
        /// Detail cell.
        /// </summary>
        internal void Fault(Exception error)
        {
            lock (_sync)
            {
                if (_outcome == "Faulted") return;
                _outcome = "Faulted";
                _failure = error.ToString();
                _failureSummary = string.IsNullOrWhiteSpace(error.Message) ? error.GetType().Name : error.Message;
                ShowStatus("失败：" + _failureSummary);
                Record("Test", 0.0, null, null, null, "", _failure, "Body", null, "Faulted");
            }
        }

        /// <summary>
        /// Writes one header row carrying the point count, then one ReferencePoint row per point.
        /// The point pose fills the reference columns, and arc length and speed go into Detail with
        /// invariant formatting.
        /// </summary>
        internal void RecordTrajectory(Trajectory2D trajectory, string phase,
            string eventName = "ReferenceStarted")
        {
            Record(phase, 0.0, null, null, null, "",
                $"Points={trajectory.Count}", "Body", null, eventName);
            foreach (TrajectoryPoint point in trajectory.Points)
            {
                Record(phase, 0.0, null, null, point.PoseInWorld, "",
                    FormattableString.Invariant($"s={point.ArcLengthMeters}; speed={point.ReferenceSpeedMetersPerSecond}"),
                    "Body", null, "ReferencePoint");
            }
        }

        /// <summary>
        /// During terminal approach the displayed reference is the trajectory end pose. Otherwise
        /// it is the last projection's point, or null before any projection exists, which leaves
        /// the reference and error cells empty.
        /// </summary>
        internal void RecordTracking(string phase, double dt, Pose2D pose, Twist2D actualVelocity,
            Twist2D command, PoseTrackingController controller, Trajectory2D trajectory, string wheelStatus = "",
            string velocityFrame = "Body")
        {
            Pose2D? displayedReference = controller.IsInTerminalApproach
                ? trajectory.EndPoint.PoseInWorld : controller.LastProjection?.ReferencePoint.PoseInWorld;
            Record(phase, dt, pose, command, displayedReference, wheelStatus,
                controller.IsGoalReached ? "GoalReached" : "", velocityFrame, actualVelocity);
        }

        /// <summary>
        /// Does nothing after Dispose or after any write error. An exception while reading state
        /// sets _writeError, which stops all further rows. RotationRemaining is target minus
        /// actual, and it is empty if either value is null.
        /// </summary>
        internal void Record(string phase, double dt = 0.0, Pose2D? pose = null, Twist2D? command = null,
            Pose2D? reference = null, string wheelStatus = "", string detail = "", string velocityFrame = "Body",
            Twist2D? actualVelocity = null, string eventName = "Sample", double? rotationTarget = null,
            double? rotationActual = null, double? leftArmTarget = null, double? rightArmTarget = null,
            double? detectionDurationSeconds = null, bool recordFleetManual = false, DateTime? detectionCapturedAtUtc = null,
            double? detectionAgeSeconds = null, bool? detectionTimestampChanged = null)
        {
            lock (_sync)
            {
                if (_disposed || _writeError != null) return;
                try
                {
                    FleetRuntime fleet = _pilot?.Fleet;
                    // Re-points the trace writer at the current fleet's trace on every row, so the
                    // trace file follows whichever runtime is active.
                    _communicationWriter.Follow(fleet?.CommunicationTrace);
                    // Wraps the yaw difference into the range (-π, π]. For example, reference 3.1
                    // and pose -3.1 give a raw difference of 6.2, which becomes atan2(sin 6.2, cos
                    // 6.2) ≈ -0.083.
                    double? headingError = pose is null || reference is null ? null :
                        Math.Atan2(Math.Sin(reference.Value.YawRadians - pose.Value.YawRadians),
                                   Math.Cos(reference.Value.YawRadians - pose.Value.YawRadians));
                    DateTime now = DateTime.UtcNow;
                    // The actual velocity cells fall back to the pilot's body velocity when the
                    // caller passes none.
                    var values = new List<object>
                    {
                        now.ToString("O"), new DateTimeOffset(now).ToUnixTimeMilliseconds(),
                        _clock.Elapsed.TotalSeconds, ++_sequence, _testName, _pilot?.CarNum,
                        eventName, phase, StepIndex, dt,
                        rotationTarget, rotationActual, rotationTarget - rotationActual,
                        leftArmTarget, rightArmTarget,
                        pose?.XMeters, pose?.YMeters, pose?.YawRadians,
                        reference?.XMeters, reference?.YMeters, reference?.YawRadians,
                        reference?.XMeters - pose?.XMeters, reference?.YMeters - pose?.YMeters, headingError,
                        velocityFrame,
                        command?.VxMetersPerSecond, command?.VyMetersPerSecond,
                        command?.OmegaRadiansPerSecond,
                        actualVelocity?.VxMetersPerSecond ?? _pilot?.ActualBodyVx,
                        actualVelocity?.VyMetersPerSecond ?? _pilot?.ActualBodyVy,
                        actualVelocity?.OmegaRadiansPerSecond ?? _pilot?.ActualBodyOmega,
                        _pilot?.ActualBodyVelocityValid, wheelStatus,
                        fleet?.State.ToString(), fleet?.CapturedSampleCount, fleet?.LastError,
                        _pilot?.ClampMotionAllowedFromC,
                        _pilot?.LeftArmActualPos, _pilot?.RightArmActualPos,
                        _pilot?.SpeedLArm, _pilot?.SpeedRArm, _dropped, detail, detectionDurationSeconds
                    };
                    // Without recordFleetManual, six empty cells keep the later columns aligned
                    // with the header.
                    values.AddRange(recordFleetManual
                        ? new object[]
                        {
                            _pilot?.MultiVehicleManualMode, _pilot?.MultiVehicleManualVx,
                            _pilot?.MultiVehicleManualVy, _pilot?.MultiVehicleManualVth,
                            fleet != null, fleet?.Setup != null
                        }
                        : new object[6]);
                    // Sixteen wheel cells, or sixteen empty cells to keep the same width.
                    values.AddRange(recordFleetManual
                        ? ReadWheelSamples(_pilot)
                        : new object[16]);
                    values.Add(detectionCapturedAtUtc?.ToString("O"));
                    values.Add(detectionAgeSeconds);
                    values.Add(detectionTimestampChanged);
                    FleetReport report = fleet?.LastFollowerReport;
                    values.Add(report?.ObservationCapturedAtUtc?.ToString("O"));
                    values.Add(report?.ObservationAgeSeconds);
                    values.Add(report?.ObservationHeld);
                    FleetTransport.ReportDiagnostics? transportReport = fleet?.ReadReportDiagnostics();
                    FleetRuntime.FaultDiagnostic lastFault = fleet?.LastFault;
                    values.Add(transportReport?.IsRunning);
                    values.Add(transportReport?.Sequence);
                    values.Add(transportReport?.SessionId?.ToString());
                    values.Add(transportReport?.AgeSeconds);
                    // IsFresh is written only when the transport reports it is the leader;
                    // otherwise the cell stays empty.
                    values.Add((transportReport?.IsLeader ?? false) ? transportReport?.IsFresh : null);
                    values.Add(transportReport?.CommandRoundTripSeconds);
                    values.Add(transportReport?.LastFailure?.OccurredAtUtc.ToString("O"));
                    values.Add(transportReport?.LastFailure?.Message);
                    values.Add(fleet?.ManualRestartNeedsRelease);
                    values.Add(fleet?.ManualArmed);
                    values.Add(lastFault?.OccurredAtUtc.ToString("O"));
                    values.Add(lastFault?.Reason);
                    FleetRuntime.RejectedObservationDiagnostic lastRejected = fleet?.LastRejectedObservation;
                    values.Add(lastRejected?.CapturedAtUtc.ToString("O"));
                    values.Add(lastRejected?.PositionDeltaMeters);
                    values.Add(lastRejected?.YawDeltaDegrees);
                    values.Add(lastRejected?.Reason);
                    FleetRuntime.FaultDiagnostic lastPause = fleet?.LastObservationPause;
                    values.Add(fleet?.ObservationPauseReason);
                    values.Add(lastPause?.OccurredAtUtc.ToString("O"));
                    values.Add(lastPause?.Reason);
                    values.Add(fleet?.IsObservationOpenLoop);
                    values.Add(fleet?.CorrectionSource);
                    values.Add(report?.LeaderObservationAgeSeconds);
                    values.Add(report?.LeaderObservationHeld);
                    values.Add(fleet?.LocalObservationValid);
                    values.Add(fleet?.LocalObservationAgeSeconds);
                    values.Add(fleet?.LocalObservationHeld);
                    values.Add(fleet?.LocalObservationFailure);
                    values.Add(fleet?.LocalObservationCurrent);
                    FleetRuntime.CorrectionDiagnostic correction = fleet?.LastCorrectionDiagnostic;
                    Twist2D? correctedVelocity = correction?.Correction;
                    values.Add(correction?.CalculatedAtUtc.ToString("O"));
                    values.Add(correction?.Kind);
                    values.Add(correction?.CommandSequence);
                    values.Add(correction?.Source);
                    values.Add(correction?.Error?.XMeters);
                    values.Add(correction?.Error?.YMeters);
                    values.Add(correction?.Error?.YawRadians);
                    values.Add(correction?.Scale);
                    values.Add(correction?.BaseVelocity.VxMetersPerSecond);
                    values.Add(correction?.BaseVelocity.VyMetersPerSecond);
                    values.Add(correction?.BaseVelocity.OmegaRadiansPerSecond);
                    values.Add(correctedVelocity?.VxMetersPerSecond);
                    values.Add(correctedVelocity?.VyMetersPerSecond);
                    values.Add(correctedVelocity?.OmegaRadiansPerSecond);
                    values.Add(correction?.CorrectedVelocity.VxMetersPerSecond);
                    values.Add(correction?.CorrectedVelocity.VyMetersPerSecond);
                    values.Add(correction?.CorrectedVelocity.OmegaRadiansPerSecond);
                    values.Add(correction?.MotionAllowed);
                    values.Add(correction?.WheelStatus);
                    FleetRuntime.GeometryDiagnostic geometry = fleet?.LastGeometryDiagnostic;
                    Pose2D? observedPeerPose = geometry?.ObservedPeerPose;
                    // The distance is the hypotenuse of the peer position: a peer at (0.3, 0.4)
                    // gives 0.5. The change cell is that distance minus the layout distance.
                    double? observedCenterDistance = observedPeerPose is null
                        ? null : double.Hypot(observedPeerPose.Value.XMeters, observedPeerPose.Value.YMeters);
                    values.Add(geometry?.LayoutCenterDistanceMeters);
                    values.Add(observedCenterDistance);
                    values.Add(observedCenterDistance - geometry?.LayoutCenterDistanceMeters);
                    values.Add(observedPeerPose?.XMeters);
                    values.Add(observedPeerPose?.YMeters);
                    values.Add(observedPeerPose?.YawRadians);
                    values.Add(geometry?.CapturedAtUtc?.ToString("O"));
                    values.Add(geometry?.TrustedAgeSeconds);
                    values.Add(geometry?.Held);
                    values.Add(geometry?.Source);
                    values.AddRange(FleetCommunicationDiagnostics.CsvCells(
                        fleet?.ReadSerialDiagnostics(), fleet?.ReadCommandDiagnostics(),
                        fleet?.CommunicationTrace, fleet?.StatusDiagnostic));
                    // TryAdd without a timeout never blocks the control loop. When 4096 rows are
                    // already queued, the row is discarded and counted.
                    if (!_rows.TryAdd(string.Join(",", values.Select(FormatCell))))
                        _dropped++;
                }
                catch (Exception exception)
                {
                    _writeError = "采集失败：" + exception.Message;
                }
            }
        }

        /// <summary>
        /// Fills four cells per wheel: target angle, actual angle, target speed, actual speed. For
        /// example, RR fills indices 12 to 15. A wheel that is not reported stays null, a repeated
        /// name overwrites its earlier cells, and an unknown name throws, which Record turns into a
        /// write error.
        /// </summary>
        private static object[] ReadWheelSamples(PilotDefinition pilot)
        {
            // Fixed LF, RF, LR, RR order.
            var values = new object[16];
            MultiWheelChassisAdapter chassis = pilot?.MotionChassis;
            if (chassis == null) return values;
            foreach ((string wheel, float targetAngle, float actualAngle,
                     float targetSpeed, float actualSpeed) in chassis.ReadWheelDiagnostics())
            {
                int index = wheel switch
                {
                    "LF" => 0,
                    "RF" => 1,
                    "LR" => 2,
                    "RR" => 3,
                    _ => throw new InvalidOperationException("未知轮组：" + wheel)
                };
                values[index * 4] = targetAngle;
                values[index * 4 + 1] = actualAngle;
                values[index * 4 + 2] = targetSpeed;
                values[index * 4 + 3] = actualSpeed;
            }
            return values;
        }
        public void Dispose()
        {
            lock (_sync)
            {
                // A second Dispose returns here. While the queue is full, rows are evicted and
                // counted so the final outcome row has room.
                if (_disposed) return;
                while (_rows.Count >= QueueCapacity && _rows.TryTake(out _)) _dropped++;
                // This Record must run before _disposed is set, because Record returns early once
                // the logger is disposed. Detail holds the not-started reason, or the failure
                // text, which is empty unless the run faulted.
                Record("Test", 0.0, null, null, null, "",
                    _outcome == "NotStarted" ? _notStartedReason : _failure, "Body", null, _outcome);
                _disposed = true;
                ShowOutcome(saved: false);
                // After CompleteAdding the writer loop ends as soon as the remaining rows are
                // drained.
                _rows.CompleteAdding();
            }
            // The wait happens outside the lock because WriteLoop's finally block takes _sync. On
            // a timeout the writer carries on and shows the saved outcome itself.
            if (!_writer.Wait(5000)) Report("CSV仍在后台保存：" + FilePath);
            else ShowOutcome(saved: true);
        }

        /// <summary>
        /// The header is written and flushed before any row. TryTake waits at most 100 ms, so the
        /// flush check still runs while the queue is idle. Every 500 ms or more, pending
        /// communication events are appended and both files are flushed. IsCompleted turns true
        /// only after CompleteAdding and an empty queue, so every queued row is written. An
        /// exception sets _writeError, which makes Record stop.
        /// </summary>
        private void WriteLoop()
        {
            using (_communicationWriter)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    using (var stream = new FileStream(FilePath, FileMode.CreateNew,
                        FileAccess.Write, FileShare.Read))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(true), 64 * 1024))
                    {
                        writer.WriteLine(Header);
                        writer.Flush();
                        var stopwatch = Stopwatch.StartNew();
                        while (!_rows.IsCompleted)
                        {
                            if (_rows.TryTake(out string line, 100)) writer.WriteLine(line);
                            if (stopwatch.ElapsedMilliseconds >= 500)
                            {
                                _communicationWriter.AppendPending();
                                writer.Flush(); _communicationWriter.Flush(); stopwatch.Restart();
                            }
                        }
                        _communicationWriter.AppendPending();
                        _communicationWriter.Flush();
                        writer.Flush();
                    }
                }
                catch (Exception exception)
                {
                    _writeError = "写入失败：" + exception.Message;
                }
                finally
                {
                    _communicationWriter.Dispose();
                    if (_communicationWriter.Error != null)
                        Report("通信事件CSV记录失败：" + _communicationWriter.Error);
                    // The saved outcome is shown here only if Dispose has already run; otherwise
                    // Dispose shows it after its wait.
                    lock (_sync) { if (_disposed) ShowOutcome(saved: true); }
                    Report(_writeError == null
                        ? $"CSV已保存：{FilePath}（丢弃{_dropped}条）"
                        : "CSV记录失败：" + _writeError + "；" + FilePath);
                }
            }
        }

        /// <summary>
        /// Null becomes an empty cell and bool becomes 1 or 0. Strings are quoted, with line breaks
        /// turned into spaces and quotes doubled, so a"b becomes "a""b". Numbers use round-trip
        /// invariant formatting, so the decimal separator is always a point.
        /// </summary>
        private static string FormatCell(object value) => value switch
        {
            null => "",
            bool boolean => boolean ? "1" : "0",
            string text => "\"" + text.Replace("\r", " ").Replace("\n", " ").Replace("\"", "\"\"") + "\"",
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            float number => number.ToString("R", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Console failures are swallowed so that reporting cannot throw from Dispose or from the
        /// writer's finally block.
        /// </summary>
        private static void Report(string message)
        {
            try { Console.WriteLine(message); } catch { }
        }
    }

    /// <summary>
    /// The named-argument form of Record used by the scheduler and car-access callers. It is an
    /// extension so that positional calls keep binding to the instance Record: source fills the
    /// Phase column, the first of state, diagnosticEvent, phase and disposition the Event column,
    /// and the remaining texts the Detail column.
    /// </summary>
    internal static class MotionDiagnosticLoggerRecordExtensions
    {
        /// <summary>
        /// Only Detail and the event name reach the instance Record, so pose, command and the
        /// fleet-manual cells stay empty. The phase and disposition texts are skipped only when
        /// they are the same string instance chosen as the event. For example, with state "Run" and
        /// phase "Hold", Event is Run and Detail starts with phase=Hold. Texts are joined with ';'
        /// in this order: phase, disposition, firmwareStatus, arrival, detail, extra.
        /// </summary>
        internal static void Record(this MotionDiagnosticLogger logger, string source, double dt = 0.0,
            string state = null, string firmwareStatus = null, string diagnosticEvent = null, string extra = null,
            string phase = null, string detail = null, string arrival = null, string disposition = null)
        {
            string eventName = state ?? diagnosticEvent ?? phase ?? disposition ?? "Sample";
            // Labels the event texts that did not become the Event column.
            var texts = new List<string>();
            if (phase != null && !ReferenceEquals(phase, eventName)) texts.Add("phase=" + phase);
            if (disposition != null && !ReferenceEquals(disposition, eventName)) texts.Add("disposition=" + disposition);
            foreach (string text in new[] { firmwareStatus, arrival, detail, extra })
                if (!string.IsNullOrEmpty(text)) texts.Add(text);
            logger.Record(source, dt, detail: string.Join(";", texts), eventName: eventName);
        }
    }
}
