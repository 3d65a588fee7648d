/*
 * Records a trajectory-tracking trial into CSV files. Start takes a first sample and launches a
 * background thread that calls CaptureSample after each sleep interval. Each sample reads the cart
 * location from DetourInterface, copies the latest values the control loop pushed through the
 * Update and Clear methods, may pull extra diagnostics from a state provider and a steering
 * chassis, and appends one TrackingSample. The control loop separately hands in per-cycle timing
 * records through RecordControlCycleTiming. StopAndSave ends the thread, takes a last sample,
 * writes the samples CSV and then a timing CSV named after it. Nothing is saved unless Start ran
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Threading;
using ClumsyCore.Interfaces;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot;
using MultiWheelC.Control.Allocation;
using MultiWheelC.Control.Execution;
using MultiWheelC.StateEstimation;
using GallaZa.Shared;

namespace MultiWheelC
{
    /// <summary>
    /// 记录轨迹追踪实验数据
    /// </summary>
    public sealed class TrackingExperimentRecorder
    {
        /// <summary>
        /// GCP 指令比较容差，弧度。
        /// 仅用于判断 requested 与 sent 是否存在限速差异。
        /// </summary>
        private const double GcpAngleComparisonToleranceRadians = 1e-9;

        /// <summary>
        /// Validated as non-blank in the constructor. It is written, CSV-escaped, into every row of
        /// both files, and with invalid file-name characters replaced it becomes part of the output
        /// file name.
        /// </summary>
        private readonly string _controllerName;
        private readonly string _trajectoryName;
        /// <summary>
        /// Not validated, so any integer is accepted, including negative ones. It appears in the
        /// file name as TrialN and in the TrialNumber column of both files.
        /// </summary>
        private readonly int _trialNumber;
        /// <summary>
        /// The reference start, end, speeds, yaw and accelerations take part in no calculation
        /// here. SaveCsv repeats them as constant columns on every row, so each row carries the
        /// trial's reference settings with it.
        /// </summary>
        private readonly Vector2 _referenceStart;
        private readonly Vector2 _referenceEnd;
        private readonly float _referenceSpeed;
        private readonly float _referenceAngularSpeed;
        private readonly float _referenceMotionFrameYawDegrees;
        private readonly float _referenceAccelerationMetersPerSecondSquared;
        private readonly float _referenceDecelerationMetersPerSecondSquared;
        /// <summary>
        /// Milliseconds the worker sleeps before each capture. It also sets the join timeout in
        /// StopAndSave. The constructor rejects zero and negative values.
        /// </summary>
        private readonly int _sampleIntervalMs;
        /// <summary>
        /// Optional. When null, CaptureSteeringDiagnostics returns at once and every steering
        /// column is written blank.
        /// </summary>
        private readonly MultiWheelChassis _diagnosticChassis;
        /// <summary>
        /// Optional. When present it supplies the Detour state diagnostics, and it supplies
        /// velocity diagnostics that override the values pushed through UpdateVelocityDiagnostics.
        /// When null, those columns fall back to defaults or to the pushed values.
        /// </summary>
        private readonly WheelFeedbackVehicleStateProvider _diagnosticStateProvider;
        /// <summary>
        /// Gains at most one entry per CaptureSample call, from Start, the worker or StopAndSave.
        /// Every add and the copy in SaveCsv happen under _sampleSyncRoot.
        /// </summary>
        private readonly List<TrackingSample> _samples = new List<TrackingSample>();
        /// <summary>
        /// Appended by RecordControlCycleTiming on the control thread and copied out once by
        /// SaveControlCycleTimingCsv. Both happen under _controlCycleTimingSyncRoot.
        /// </summary>
        private readonly List<ControlCycleTimingRecord> _controlCycleTimings =
            new List<ControlCycleTimingRecord>();
        /// <summary>
        /// Each lock guards one group of data, so the control thread pushing commands never waits
        /// on the sample list or on the timing list.
        /// </summary>
        private readonly object _sampleSyncRoot = new object();
        private readonly object _controlCycleTimingSyncRoot = new object();
        /// <summary>
        /// Guards the five external-command fields together, so a sample never combines Vx from one
        /// update with Vy or angular speed from another.
        /// </summary>
        private readonly object _commandSyncRoot = new object();
        /// <summary>
        /// One lock covers the processed state, the control reference, the velocity diagnostics and
        /// the GCP fields, so CaptureSample copies all of them as one consistent snapshot. The
        /// command fields sit under a separate lock and are copied in a separate step.
        /// </summary>
        private readonly object _stateSyncRoot = new object();
        /// <summary>
        /// The shared experiment clock. It is restarted in Start, read for every sample and every
        /// timing record, and stopped in StopAndSave only after the final sample has been taken.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();
        // 线程承担轨迹、命令、控制参考、速度与短指令 sent/requested 机制采样。
        // 此处不做长状态机、PID 求解、角度限幅或底层硬件反馈。
        private Thread _worker;
        /// <summary>
        /// Written by whichever thread calls StopAndSave and polled by the worker without a lock.
        /// It is volatile so the worker sees the change.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Held as ints so Interlocked.Exchange can flip them from 0 to 1 atomically. Only the
        /// caller that reads back the old value 0 goes ahead.
        /// </summary>
        private int _started;
        private int _saved;
        /// <summary>
        /// Stays false until the first UpdateCommand or UpdateBodyCommand call. While it is false,
        /// CaptureSample uses the chassis path-frame speed instead. Nothing sets it back to false,
        /// so the fallback is only seen at the start of a trial.
        /// </summary>
        private bool _hasExternalCommand;
        private float _externalCommandSpeed;
        private float _externalCommandVx;
        private float _externalCommandVy;
        private float _externalCommandAngularSpeed;
        /// <summary>
        /// Null until UpdateProcessedState is first called. While it is null, HasProcessedState is
        /// 0 and every state column is written blank.
        /// </summary>
        private VehicleState? _latestProcessedState;

        // 时间、坐标与角度统一在 TrackingExperimentRecorder.CaptureSample 完成。
        // 这些字段只承载已经在控制主循环算出的中间量。
        private bool _hasControlReference;
        private double _controlReferenceArcLengthMeters;
        private double _controlReferenceSpeedMetersPerSecond;
        private double _controlLateralErrorMeters;
        private double _controlHeadingErrorRadians;
        private double _controlDistanceToTrajectoryMeters;
        private double _controlRemainingDistanceMeters;
        private double _curvaturePreviewDistanceMeters;
        private double _feedforwardCurvaturePerMeter;
        /// <summary>
        /// Set only by UpdateVelocityDiagnostics. CaptureSample's local copy can still turn true
        /// from the state provider, so the velocity columns may be filled even when this field
        /// stays false.
        /// </summary>
        private bool _hasVelocityDiagnostics;
        private double _detourEstimatedBodyVxMetersPerSecond;
        private bool _detourVelocityEstimateValid;
        private double _wheelFeedbackRawBodyVxMetersPerSecond;
        private double _wheelFeedbackFilteredBodyVxMetersPerSecond;
        private double _wheelFeedbackRawBodyVyMetersPerSecond;
        private double _wheelFeedbackFilteredBodyVyMetersPerSecond;
        private bool _wheelFeedbackVelocityEstimateValid;

        // GCP 指令诊断只保存控制主循环已经求得的短指令。
        // sent 指限速后的值；requested 保持 GCP 映射后的原始指令。
        private bool _hasGcpCommand;
        /// <summary>
        /// Left in place by ClearGcpCommand, which clears only _hasGcpCommand. The CSV writer must
        /// check that flag before printing these angles.
        /// </summary>
        private double _requestedFrontGcpAngleRadians;
        private double _requestedRearGcpAngleRadians;
        private double _sentFrontGcpAngleRadians;
        private double _sentRearGcpAngleRadians;
        /// <summary>
        /// True when requested and sent differ by more than the 1e-9 rad tolerance on that axis.
        /// The value is worked out once in UpdateGcpCommand, not when the row is written.
        /// </summary>
        private bool _frontGcpRateLimitActive;
        private bool _rearGcpRateLimitActive;

        // 记录器只采样控制循环生成的 GCP 转角参考量；车辆底层并不直接接收四轮转角。
        private double _commandFrontGcpAngleRadians;
        private double _commandRearGcpAngleRadians;

        /// <summary>
        /// 创建轨迹实验记录器
        /// </summary>
        /// <param name="controllerName">控制算法名称</param>
        /// <param name="trajectoryName">轨迹名称</param>
        /// <param name="trialNumber">实验序号</param>
        /// <param name="referenceStart">参考起点</param>
        /// <param name="referenceEnd">参考终点</param>
        /// <param name="referenceSpeed">参考速度</param>
        /// <param name="referenceAngularSpeed">参考角速度</param>
        /// <param name="sampleIntervalMs">采样周期</param>
        /// <param name="referenceMotionFrameYawDegrees">参考运动方向固定偏航角（度）</param>
        /// <param name="referenceAccelerationMetersPerSecondSquared">参考加速度</param>
        /// <param name="referenceDecelerationMetersPerSecondSquared">参考减速度</param>
        /// <param name="diagnosticChassis">四轮转角诊断底盘</param>
        /// <param name="diagnosticStateProvider">请求状态与速度诊断来源</param>
        public TrackingExperimentRecorder(
            string controllerName,
            string trajectoryName,
            int trialNumber,
            Vector2 referenceStart,
            Vector2 referenceEnd,
            float referenceSpeed,
            float referenceAngularSpeed = 0.0f,
            int sampleIntervalMs = 50,
            float referenceMotionFrameYawDegrees = 0.0f,
            float referenceAccelerationMetersPerSecondSquared = 0.0f,
            float referenceDecelerationMetersPerSecondSquared = 0.0f,
            MultiWheelChassis diagnosticChassis = null,
            WheelFeedbackVehicleStateProvider diagnosticStateProvider = null)
        {
            // Blank or whitespace-only names are rejected. Both names go into the file name and
            // into every row.
            if (string.IsNullOrWhiteSpace(controllerName))
            {
                throw new ArgumentException("控制器名称不能为空。", nameof(controllerName));
            }

            if (string.IsNullOrWhiteSpace(trajectoryName))
            {
                throw new ArgumentException("轨迹名称不能为空。", nameof(trajectoryName));
            }

            // Zero would make the worker loop with no pause, and a negative value is not a finite
            // sleep. Both are rejected before any thread exists.
            if (sampleIntervalMs <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(sampleIntervalMs),
                    "采样周期必须大于零。");
            }

            // The optional collaborators may stay null. Every use of them checks for null first.
            _controllerName = controllerName;
            _trajectoryName = trajectoryName;
            _trialNumber = trialNumber;
            _referenceStart = referenceStart;
            _referenceEnd = referenceEnd;
            _referenceSpeed = referenceSpeed;
            _referenceAngularSpeed = referenceAngularSpeed;
            _referenceMotionFrameYawDegrees = referenceMotionFrameYawDegrees;
            _referenceAccelerationMetersPerSecondSquared =
                referenceAccelerationMetersPerSecondSquared;
            _referenceDecelerationMetersPerSecondSquared =
                referenceDecelerationMetersPerSecondSquared;
            _sampleIntervalMs = sampleIntervalMs;
            _diagnosticChassis = diagnosticChassis;
            _diagnosticStateProvider = diagnosticStateProvider;
        }

        /// <summary>
        /// 保存后的文件路径
        /// </summary>
        public string SavedFilePath { get; private set; }

        /// <summary>
        /// 单独保存的控制周期计时文件路径。
        /// null 表示还没有保存计时诊断。
        /// </summary>
        public string SavedTimingFilePath { get; private set; }

        /// <summary>
        /// 默认数据保存目录
        /// </summary>
        public static string DefaultOutputDirectory
        {
            get
            {
                // Evaluated on each access, so files go to a TrackingExperiments folder beside the
                // application binaries. SaveCsv creates the folder if it is missing.
                return Path.Combine(AppContext.BaseDirectory, "TrackingExperiments");
            }
        }

        /// <summary>
        /// 开始记录
        /// </summary>
        public void Start()
        {
            // Only the first call goes ahead. Later calls return without restarting the stopwatch
            // or creating a second thread, and this includes calls made after StopAndSave.
            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                return;
            }

            // The clock is restarted before the first sample, so the first row has ElapsedSeconds
            // near zero. Timing records logged from then on share the same origin.
            _stopwatch.Restart();
            _running = true;

            // This synchronous sample adds a row near time zero before the worker's first sleep
            // ends. If the capture fails, the failure is only logged and the row is missing.
            CaptureSample();

            // A background thread does not keep the process alive. A program that exits without
            // calling StopAndSave ends the sampler and writes no file.
            _worker = new Thread(SamplingLoop)
            {
                IsBackground = true,
                Name = "TrackingExperimentRecorder"
            };

            _worker.Start();
        }

        /// <summary>
        /// 更新当前控制器实际发送的指令
        /// </summary>
        /// <param name="commandSpeed">线速度指令</param>
        /// <param name="commandAngularSpeed">角速度指令</param>
        public void UpdateCommand(float commandSpeed, float commandAngularSpeed)
        {
            // Scalar form. The speed is stored as pure forward Vx with Vy set to zero, and its
            // sign is kept, so a negative speed shows as negative CommandSpeed and CommandVx.
            lock (_commandSyncRoot)
            {
                _externalCommandSpeed = commandSpeed;
                _externalCommandVx = commandSpeed;
                _externalCommandVy = 0f;
                _externalCommandAngularSpeed = commandAngularSpeed;
                _hasExternalCommand = true;
            }
        }

        /// <summary>
        /// 更新当前车体坐标系下真正发出的速度指令。
        /// </summary>
        /// <param name="commandVx">前向速度指令，正值为车头方向。</param>
        /// <param name="commandVy">横向速度指令，正值为当前实验定义左侧。</param>
        /// <param name="commandAngularSpeed">车体角速度指令，弧度/秒。</param>
        public void UpdateBodyCommand(
            float commandVx,
            float commandVy,
            float commandAngularSpeed)
        {
            // Body form. CommandSpeed is the magnitude of (Vx, Vy): for example, Vx 0.3 and Vy 0.4
            // give 0.5. It is therefore never negative here, even for backward motion, and the
            // signs survive only in CommandVx and CommandVy.
            lock (_commandSyncRoot)
            {
                _externalCommandVx = commandVx;
                _externalCommandVy = commandVy;
                _externalCommandSpeed = (float)Math.Sqrt(
                    commandVx * commandVx + commandVy * commandVy);
                _externalCommandAngularSpeed = commandAngularSpeed;
                _hasExternalCommand = true;
            }
        }

        /// <summary>
        /// 把控制主循环已经用完整控制周期边界测出的状态读取、投影、
        /// 控制器计算与命令发送耗时交给记录器落盘。
        ///
        /// 记录器不重新计时，也不做控制周期统计；只在实际发送指令之后，
        /// 记录器内部共用的实验秒数作为事后附加时间戳（此时算法 tick 已结束）。
        /// </summary>
        public void RecordControlCycleTiming(ParkingControlCycleTiming timing, int motionSegmentIndex = -1,
                                             GcpMotionCommand? requestedCommand = null,
                                             GcpMotionCommand? sentCommand = null)
        {
            // The timestamp is read from the shared stopwatch when this is called, after the
            // cycle's command was sent. It marks the cycle's end on the same time axis as
            // ElapsedSeconds in the samples file, and it is zero if Start has not run.
            ControlCycleTimingRecord record = new ControlCycleTimingRecord(
                _stopwatch.Elapsed.TotalSeconds, motionSegmentIndex, timing, requestedCommand, sentCommand);

            // Records are only appended, never aggregated. The list grows for the whole trial
            // until StopAndSave copies it.
            lock (_controlCycleTimingSyncRoot)
            {
                _controlCycleTimings.Add(record);
            }
        }

        /// <summary>
        /// 控制主循环每次处理新的 RTLocation 状态后，把 VehicleStateEstimator 输出
        /// 直接传入记录器。数据流向：状态估计器 -> VehicleState -> CSV，
        /// 不调用 AbstractParkingPilot，也不使用控制算法预测状态。
        /// </summary>
        public void UpdateProcessedState(VehicleState state)
        {
            // Only the latest state is kept. States pushed faster than the sample interval
            // overwrite each other and are never recorded, while a state pushed more slowly
            // repeats in consecutive rows.
            lock (_stateSyncRoot)
            {
                _latestProcessedState = state;
            }
        }

        /// <summary>
        /// 更新速度对比诊断量。
        /// </summary>
        public void UpdateVelocityDiagnostics(
            double detourEstimatedBodyVxMetersPerSecond,
            bool detourVelocityEstimateValid,
            double wheelFeedbackRawBodyVxMetersPerSecond,
            double wheelFeedbackFilteredBodyVxMetersPerSecond,
            double wheelFeedbackRawBodyVyMetersPerSecond,
            double wheelFeedbackFilteredBodyVyMetersPerSecond,
            bool wheelFeedbackVelocityEstimateValid)
        {
            // These pushed values are only a fallback. CaptureSample replaces them with the state
            // provider's own velocity diagnostics whenever a provider exists and reports them. The
            // angular-velocity columns come only from the provider, never from here.
            lock (_stateSyncRoot)
            {
                _detourEstimatedBodyVxMetersPerSecond =
                    detourEstimatedBodyVxMetersPerSecond;
                _detourVelocityEstimateValid = detourVelocityEstimateValid;
                _wheelFeedbackRawBodyVxMetersPerSecond =
                    wheelFeedbackRawBodyVxMetersPerSecond;
                _wheelFeedbackFilteredBodyVxMetersPerSecond =
                    wheelFeedbackFilteredBodyVxMetersPerSecond;
                _wheelFeedbackRawBodyVyMetersPerSecond =
                    wheelFeedbackRawBodyVyMetersPerSecond;
                _wheelFeedbackFilteredBodyVyMetersPerSecond =
                    wheelFeedbackFilteredBodyVyMetersPerSecond;
                _wheelFeedbackVelocityEstimateValid = wheelFeedbackVelocityEstimateValid;
                _hasVelocityDiagnostics = true;
            }
        }

        /// <summary>
        /// 更新四轮转角指令，包括控制算法请求与限角器实际发送。
        /// </summary>
        public void UpdateGcpCommand(
            double requestedFrontGcpAngleRadians, double requestedRearGcpAngleRadians,
            double sentFrontGcpAngleRadians, double sentRearGcpAngleRadians)
        {
            lock (_stateSyncRoot)
            {
                _requestedFrontGcpAngleRadians = requestedFrontGcpAngleRadians;
                _requestedRearGcpAngleRadians = requestedRearGcpAngleRadians;
                _sentFrontGcpAngleRadians = sentFrontGcpAngleRadians;
                _sentRearGcpAngleRadians = sentRearGcpAngleRadians;
                // Each axis is flagged on its own. For example, requested front 0.10 rad and sent
                // front 0.08 rad differ by 0.02 rad, which exceeds 1e-9, so the front flag is
                // true, while equal rear angles leave the rear flag false.
                _frontGcpRateLimitActive = IsGcpRateLimitActive(
                    requestedFrontGcpAngleRadians, sentFrontGcpAngleRadians);
                _rearGcpRateLimitActive = IsGcpRateLimitActive(
                    requestedRearGcpAngleRadians, sentRearGcpAngleRadians);

                // The command angles copy the sent angles and fill the compatibility columns,
                // which therefore always match the Sent columns.
                _commandFrontGcpAngleRadians = sentFrontGcpAngleRadians;
                _commandRearGcpAngleRadians = sentRearGcpAngleRadians;
                _hasGcpCommand = true;
            }
        }

        /// <summary>
        /// 当前周期没有微动 GCP 命令时清除旧诊断，避免保存过期转角。
        /// </summary>
        public void ClearGcpCommand()
        {
            lock (_stateSyncRoot)
            {
                // Only the flag is cleared. The last angles stay in the fields but are written as
                // blank cells until the next UpdateGcpCommand overwrites them and sets the flag
                // again.
                _hasGcpCommand = false;
            }
        }

        /// <summary>
        /// 更新控制 tick 中的轨迹状态与参考值。
        /// </summary>
        /// <param name="arcLengthMeters">轨迹弧长。</param>
        /// <param name="referenceSpeedMetersPerSecond">参考速度。</param>
        /// <param name="lateralErrorMeters">横向误差。</param>
        /// <param name="headingErrorRadians">航向误差。</param>
        /// <param name="distanceToTrajectoryMeters">到轨迹的距离。</param>
        /// <param name="remainingDistanceMeters">剩余距离。</param>
        /// <param name="curvaturePreviewDistanceMeters">曲率预瞄距离。</param>
        /// <param name="feedforwardCurvaturePerMeter">前馈曲率。</param>
        public void UpdateControlReference(
            double arcLengthMeters,
            double referenceSpeedMetersPerSecond,
            double lateralErrorMeters,
            double headingErrorRadians,
            double distanceToTrajectoryMeters,
            double remainingDistanceMeters,
            double curvaturePreviewDistanceMeters,
            double feedforwardCurvaturePerMeter)
        {
            // The CSV shows only the values present when a sample is taken. If two updates arrive
            // between samples, only the second reaches the file.
            lock (_stateSyncRoot)
            {
                _controlReferenceArcLengthMeters = arcLengthMeters;
                _controlReferenceSpeedMetersPerSecond = referenceSpeedMetersPerSecond;
                _controlLateralErrorMeters = lateralErrorMeters;
                _controlHeadingErrorRadians = headingErrorRadians;
                _controlDistanceToTrajectoryMeters = distanceToTrajectoryMeters;
                _controlRemainingDistanceMeters = remainingDistanceMeters;
                _curvaturePreviewDistanceMeters = curvaturePreviewDistanceMeters;
                _feedforwardCurvaturePerMeter = feedforwardCurvaturePerMeter;
                _hasControlReference = true;
            }
        }

        /// <summary>
        /// 暂时没有新的控制 tick 参考值时清除旧诊断量。
        /// </summary>
        public void ClearControlReference()
        {
            lock (_stateSyncRoot)
            {
                // Same pattern as ClearGcpCommand: the stored values stay, and only the flag that
                // lets the CSV writer print them is reset.
                _hasControlReference = false;
            }
        }

        /// <summary>
        /// 停止记录并保存CSV
        /// </summary>
        public void StopAndSave()
        {
            // Calling this before Start does nothing: no thread is stopped, no file is written and
            // SavedFilePath stays null.
            if (Volatile.Read(ref _started) == 0)
            {
                return;
            }

            // Only one save runs at a time. A concurrent or repeated call returns at once, even
            // while the first is still writing.
            if (Interlocked.Exchange(ref _saved, 1) != 0)
            {
                return;
            }

            try
            {
                // Clearing the flag first lets the worker leave its loop at its next check, which
                // is at most one sleep interval away.
                _running = false;

                // The join is skipped when this runs on the worker thread itself, since a thread
                // cannot wait for its own exit. The timeout is the larger of one second and four
                // intervals: 50 ms gives 1000 ms and 400 ms gives 1600 ms. The result of Join is
                // not checked.
                if (_worker != null &&
                    !ReferenceEquals(_worker, Thread.CurrentThread))
                {
                    _worker.Join(Math.Max(1000, _sampleIntervalMs * 4));
                }

                // This final sample, taken after the worker has been told to stop, records the
                // state at stop time as the last row.
                CaptureSample();

                // The stopwatch is stopped only after that sample, so the sample's timestamp is
                // still advancing. Any timing record added later would get this frozen time.
                _stopwatch.Stop();

                // The samples file must be written first, because the timing file takes its folder
                // and base name from SavedFilePath.
                SaveCsv();
                SaveControlCycleTimingCsv();

                Console.WriteLine(
                    "轨迹实验数据已保存：" + SavedFilePath);

                if (!string.IsNullOrWhiteSpace(SavedTimingFilePath))
                {
                    Console.WriteLine(
                        "控制周期计时数据已保存：" + SavedTimingFilePath);
                }
            }
            catch
            {
                // On any failure the saved flag is reset so a later StopAndSave can retry, and
                // then the exception propagates. The worker stays stopped, and a retry appends one
                // more final sample before writing again.
                Interlocked.Exchange(ref _saved, 0);
                throw;
            }
        }

        /// <summary>
        /// 固定频率采样线程
        /// </summary>
        private void SamplingLoop()
        {
            // 采样线程只读取状态估计器最近一次已经写入的 VehicleState。
            // 如果尚未有状态，对应的状态列留空。
            while (_running)
            {
                // Sleeping before each capture makes the spacing the interval plus the capture
                // time, not a fixed rate. For example, 50 ms of sleep plus 3 ms of capture puts
                // rows about 53 ms apart, so analysis should use ElapsedSeconds rather than row
                // counts.
                Thread.Sleep(_sampleIntervalMs);

                // Checking again after the sleep skips a capture once StopAndSave has cleared the
                // flag. In the usual case this leaves StopAndSave's own sample as the last row.
                if (!_running)
                {
                    return;
                }

                CaptureSample();
            }
        }

        /// <summary>
        /// 采样一次当前状态
        /// </summary>
        private void CaptureSample()
        {
            try
            {
                // The cart location is read first and outside any lock. If this read or any later
                // step throws, the catch logs the message and no row is added.
                Location currentLocation = DetourInterface.getCartLocation();
                // Defaults used when no state provider is configured. They reach the file only as
                // blank cells, because HasDetourStateDiagnostics then stays false.
                bool hasDetourStateDiagnostics = false;
                bool detourHasJumpCandidate = false;
                int detourJumpCandidateConsistentFrameCount = 0;
                double detourEstimatedShiftDistanceMeters = 0.0;
                double detourEstimatedShiftHeadingRadians = 0.0;
                int detourAutomaticFrameShiftCount = 0;
                string detourStateStatusReason = string.Empty;
                double detourDataAgeMilliseconds = 0.0;
                double detourLastJumpSourceFrameIntervalSeconds = 0.0;
                double detourMotionPredictionTimestampSeconds = 0.0;
                bool detourHasInnovationDiagnostics = false;
                double detourPositionInnovationMeters = 0.0;
                double detourAllowedPositionInnovationMeters = 0.0;
                double detourHeadingInnovationRadians = 0.0;
                double detourAllowedHeadingInnovationRadians = 0.0;
                string detourLastJumpTriggerReason = string.Empty;
                string detourStateStatus = string.Empty;
                if (_diagnosticStateProvider != null)
                {
                    // The provider's return value alone decides whether the Detour diagnostic
                    // columns are filled. The out values are copied into the sample either way,
                    // and the CSV writer blanks them when the return value is false.
                    hasDetourStateDiagnostics = _diagnosticStateProvider.TryGetLatestDetourDiagnostics(
                        out detourHasJumpCandidate,
                        out detourJumpCandidateConsistentFrameCount,
                        out detourEstimatedShiftDistanceMeters,
                        out detourEstimatedShiftHeadingRadians,
                        out detourAutomaticFrameShiftCount,
                        out detourLastJumpSourceFrameIntervalSeconds,
                        out detourMotionPredictionTimestampSeconds,
                        out detourHasInnovationDiagnostics,
                        out detourPositionInnovationMeters,
                        out detourAllowedPositionInnovationMeters,
                        out detourHeadingInnovationRadians,
                        out detourAllowedHeadingInnovationRadians,
                        out detourLastJumpTriggerReason,
                        out detourStateStatus,
                        out detourStateStatusReason,
                        out detourDataAgeMilliseconds);
                }
                // Each lock is held only to copy fields into these locals. The sample is built,
                // and the provider and chassis are called, with no lock held.
                float commandSpeed;
                float commandVx;
                float commandVy;
                float commandAngularSpeed;
                VehicleState? processedState;
                bool hasControlReference;
                double controlReferenceArcLengthMeters;
                double controlReferenceSpeedMetersPerSecond;
                double controlLateralErrorMeters;
                double controlHeadingErrorRadians;
                double controlDistanceToTrajectoryMeters;
                double controlRemainingDistanceMeters;
                double curvaturePreviewDistanceMeters;
                double feedforwardCurvaturePerMeter;
                bool hasVelocityDiagnostics;
                double detourEstimatedBodyVxMetersPerSecond;
                bool detourVelocityEstimateValid;
                double wheelFeedbackRawBodyVxMetersPerSecond;
                double wheelFeedbackFilteredBodyVxMetersPerSecond;
                double wheelFeedbackRawBodyVyMetersPerSecond;
                double wheelFeedbackFilteredBodyVyMetersPerSecond;
                bool wheelFeedbackVelocityEstimateValid;
                // Angular-velocity diagnostics can only come from the state provider, so they
                // start out absent for every sample.
                bool hasClumsyWheelFeedbackAngularVelocityDiagnostics = false;
                double clumsyWheelFeedbackRawBodyOmegaRadiansPerSecond = 0.0;
                double clumsyWheelFeedbackFilteredBodyOmegaRadiansPerSecond = 0.0;
                double clumsyWheelFeedbackSampleTimestampSeconds = 0.0;
                bool hasGcpCommand;
                double requestedFrontGcpAngleRadians;
                double requestedRearGcpAngleRadians;
                double sentFrontGcpAngleRadians;
                double sentRearGcpAngleRadians;
                bool frontGcpRateLimitActive;
                bool rearGcpRateLimitActive;
                double commandFrontGcpAngleRadians;
                double commandRearGcpAngleRadians;

                lock (_commandSyncRoot)
                {
                    // A pushed command wins. The chassis speed is used only until the control loop
                    // first calls UpdateCommand or UpdateBodyCommand.
                    if (_hasExternalCommand)
                    {
                        commandSpeed = _externalCommandSpeed;
                        commandVx = _externalCommandVx;
                        commandVy = _externalCommandVy;
                        commandAngularSpeed = _externalCommandAngularSpeed;
                    }
                    else
                    {
                        // MDCSToolBox 的 GetCarSpeed(false) 返回路径车坐标系速度：
                        // X 为路径当前前进方向，Y 为路径当前左侧。
                        AbstractChassis.CarSpeed pathSpeed =
                            BasicPilotBase.Chassis.GetCarSpeed(false);

                        commandVx = pathSpeed.Vx;
                        commandVy = pathSpeed.Vy;
                        // Vw is treated as degrees per second and converted, so this fallback
                        // stores radians per second, the unit UpdateBodyCommand documents for its
                        // angular speed.
                        commandAngularSpeed =
                            (float)AngleMath.DegreesToRadians(pathSpeed.Vw);
                        // The speed is the magnitude of the path-frame components, the same rule
                        // UpdateBodyCommand uses, so it is never negative.
                        commandSpeed = (float)Math.Sqrt(
                            commandVx * commandVx + commandVy * commandVy);
                    }
                }

                // All pushed fields are read under one lock, so the state, control reference and
                // GCP command in a row cannot come from half-applied updates.
                lock (_stateSyncRoot)
                {
                    processedState = _latestProcessedState;
                    hasControlReference = _hasControlReference;
                    controlReferenceArcLengthMeters = _controlReferenceArcLengthMeters;
                    controlReferenceSpeedMetersPerSecond = _controlReferenceSpeedMetersPerSecond;
                    controlLateralErrorMeters = _controlLateralErrorMeters;
                    controlHeadingErrorRadians = _controlHeadingErrorRadians;
                    controlDistanceToTrajectoryMeters = _controlDistanceToTrajectoryMeters;
                    controlRemainingDistanceMeters = _controlRemainingDistanceMeters;
                    curvaturePreviewDistanceMeters = _curvaturePreviewDistanceMeters;
                    feedforwardCurvaturePerMeter = _feedforwardCurvaturePerMeter;
                    hasVelocityDiagnostics = _hasVelocityDiagnostics;
                    detourEstimatedBodyVxMetersPerSecond =
                        _detourEstimatedBodyVxMetersPerSecond;
                    detourVelocityEstimateValid = _detourVelocityEstimateValid;
                    wheelFeedbackRawBodyVxMetersPerSecond =
                        _wheelFeedbackRawBodyVxMetersPerSecond;
                    wheelFeedbackFilteredBodyVxMetersPerSecond =
                        _wheelFeedbackFilteredBodyVxMetersPerSecond;
                    wheelFeedbackRawBodyVyMetersPerSecond =
                        _wheelFeedbackRawBodyVyMetersPerSecond;
                    wheelFeedbackFilteredBodyVyMetersPerSecond =
                        _wheelFeedbackFilteredBodyVyMetersPerSecond;
                    wheelFeedbackVelocityEstimateValid =
                        _wheelFeedbackVelocityEstimateValid;
                    hasGcpCommand = _hasGcpCommand;
                    requestedFrontGcpAngleRadians = _requestedFrontGcpAngleRadians;
                    requestedRearGcpAngleRadians = _requestedRearGcpAngleRadians;
                    sentFrontGcpAngleRadians = _sentFrontGcpAngleRadians;
                    sentRearGcpAngleRadians = _sentRearGcpAngleRadians;
                    frontGcpRateLimitActive = _frontGcpRateLimitActive;
                    rearGcpRateLimitActive = _rearGcpRateLimitActive;
                    commandFrontGcpAngleRadians = _commandFrontGcpAngleRadians;
                    commandRearGcpAngleRadians = _commandRearGcpAngleRadians;
                }

                // When the provider returns true, its data overwrite the pushed velocity
                // diagnostics and set HasVelocityDiagnostics even if nothing was pushed. It is
                // also the only source of the wheel angular-velocity and timestamp columns. When
                // it returns false, the pushed values stand.
                if (_diagnosticStateProvider != null &&
                    _diagnosticStateProvider.TryGetLatestVelocityDiagnostics(
                        out double diagnosticDetourVx,
                        out bool diagnosticDetourValid,
                        out double diagnosticRawVx,
                        out double diagnosticFilteredVx,
                        out double diagnosticRawVy,
                        out double diagnosticFilteredVy,
                        out double diagnosticRawOmega,
                        out double diagnosticFilteredOmega,
                        out double diagnosticWheelTimestamp,
                        out bool diagnosticWheelValid))
                {
                    hasVelocityDiagnostics = true;
                    detourEstimatedBodyVxMetersPerSecond = diagnosticDetourVx;
                    detourVelocityEstimateValid = diagnosticDetourValid;
                    wheelFeedbackRawBodyVxMetersPerSecond = diagnosticRawVx;
                    wheelFeedbackFilteredBodyVxMetersPerSecond = diagnosticFilteredVx;
                    wheelFeedbackRawBodyVyMetersPerSecond = diagnosticRawVy;
                    wheelFeedbackFilteredBodyVyMetersPerSecond = diagnosticFilteredVy;
                    hasClumsyWheelFeedbackAngularVelocityDiagnostics = true;
                    clumsyWheelFeedbackRawBodyOmegaRadiansPerSecond = diagnosticRawOmega;
                    clumsyWheelFeedbackFilteredBodyOmegaRadiansPerSecond = diagnosticFilteredOmega;
                    clumsyWheelFeedbackSampleTimestampSeconds = diagnosticWheelTimestamp;
                    wheelFeedbackVelocityEstimateValid = diagnosticWheelValid;
                }

                // ElapsedSeconds is read here, after the location read, the locks and the provider
                // calls, so it trails the location by the time those steps took. DetourTickRaw and
                // DetourLStep go through Convert with the invariant culture, so a value that
                // cannot be converted throws and drops the sample. The source frame interval goes
                // from seconds to milliseconds: 0.05 s gives 50.
                TrackingSample sample = new TrackingSample
                {
                    ElapsedSeconds = _stopwatch.Elapsed.TotalSeconds,
                    DetourX = currentLocation.x,
                    DetourY = currentLocation.y,
                    DetourTheta = currentLocation.th,
                    DetourTickRaw = Convert.ToInt64(
                        currentLocation.tick,
                        CultureInfo.InvariantCulture),
                    DetourLStep = Convert.ToDouble(
                        currentLocation.l_step,
                        CultureInfo.InvariantCulture),
                    HasDetourStateDiagnostics = hasDetourStateDiagnostics,
                    DetourJumpCandidateActive = detourHasJumpCandidate,
                    DetourJumpCandidateConsistentFrameCount = detourJumpCandidateConsistentFrameCount,
                    DetourEstimatedShiftDistanceMeters = detourEstimatedShiftDistanceMeters,
                    DetourEstimatedShiftHeadingRadians = detourEstimatedShiftHeadingRadians,
                    DetourAutomaticFrameShiftCount = detourAutomaticFrameShiftCount,
                    DetourStateStatusReason = detourStateStatusReason,
                    DetourDataAgeMilliseconds = detourDataAgeMilliseconds,
                    DetourSourceFrameIntervalMilliseconds = detourLastJumpSourceFrameIntervalSeconds * 1000.0,
                    DetourMotionPredictionTimestampSeconds = detourMotionPredictionTimestampSeconds,
                    HasDetourInnovationDiagnostics = detourHasInnovationDiagnostics,
                    DetourPositionInnovationMeters = detourPositionInnovationMeters,
                    DetourAllowedPositionInnovationMeters = detourAllowedPositionInnovationMeters,
                    DetourHeadingInnovationRadians = detourHeadingInnovationRadians,
                    DetourAllowedHeadingInnovationRadians = detourAllowedHeadingInnovationRadians,
                    DetourLastJumpTriggerReason = detourLastJumpTriggerReason,
                    DetourStateStatus = detourStateStatus,

                    CommandSpeed = commandSpeed,
                    CommandVx = commandVx,
                    CommandVy = commandVy,
                    CommandAngularSpeed = commandAngularSpeed,

                    HasProcessedState = processedState.HasValue,
                    HasControlReference = hasControlReference,
                    ControlReferenceArcLengthMeters = controlReferenceArcLengthMeters,
                    ControlReferenceSpeedMetersPerSecond = controlReferenceSpeedMetersPerSecond,
                    ControlLateralErrorMeters = controlLateralErrorMeters,
                    ControlHeadingErrorRadians = controlHeadingErrorRadians,
                    ControlDistanceToTrajectoryMeters = controlDistanceToTrajectoryMeters,
                    ControlRemainingDistanceMeters = controlRemainingDistanceMeters,
                    CurvaturePreviewDistanceMeters = curvaturePreviewDistanceMeters,
                    FeedforwardCurvaturePerMeter = feedforwardCurvaturePerMeter,

                    HasVelocityDiagnostics = hasVelocityDiagnostics,
                    DetourEstimatedBodyVxMetersPerSecond =
                        detourEstimatedBodyVxMetersPerSecond,
                    DetourVelocityEstimateValid = detourVelocityEstimateValid,
                    WheelFeedbackRawBodyVxMetersPerSecond =
                        wheelFeedbackRawBodyVxMetersPerSecond,
                    WheelFeedbackFilteredBodyVxMetersPerSecond =
                        wheelFeedbackFilteredBodyVxMetersPerSecond,
                    WheelFeedbackRawBodyVyMetersPerSecond =
                        wheelFeedbackRawBodyVyMetersPerSecond,
                    WheelFeedbackFilteredBodyVyMetersPerSecond =
                        wheelFeedbackFilteredBodyVyMetersPerSecond,
                    WheelFeedbackVelocityEstimateValid =
                        wheelFeedbackVelocityEstimateValid,
                    HasWheelFeedbackAngularVelocityDiagnostics =
                        hasClumsyWheelFeedbackAngularVelocityDiagnostics,
                    WheelFeedbackRawBodyOmegaRadiansPerSecond =
                        clumsyWheelFeedbackRawBodyOmegaRadiansPerSecond,
                    WheelFeedbackFilteredBodyOmegaRadiansPerSecond =
                        clumsyWheelFeedbackFilteredBodyOmegaRadiansPerSecond,
                    WheelFeedbackSampleTimestampSeconds =
                        clumsyWheelFeedbackSampleTimestampSeconds,
                    HasGcpCommand = hasGcpCommand,
                    RequestedFrontGcpAngleRadians = requestedFrontGcpAngleRadians,
                    RequestedRearGcpAngleRadians = requestedRearGcpAngleRadians,
                    SentFrontGcpAngleRadians = sentFrontGcpAngleRadians,
                    SentRearGcpAngleRadians = sentRearGcpAngleRadians,
                    FrontGcpRateLimitActive = frontGcpRateLimitActive,
                    RearGcpRateLimitActive = rearGcpRateLimitActive,
                    CommandFrontGcpAngleRadians = commandFrontGcpAngleRadians,
                    CommandRearGcpAngleRadians = commandRearGcpAngleRadians
                };

                // The helper writes straight into the sample, so it runs after the object exists.
                // With no chassis, or with any of the four corners missing, HasSteeringDiagnostics
                // stays false.
                CaptureSteeringDiagnostics(sample);

                // State columns are filled only when a processed state exists. Otherwise they keep
                // their defaults and are written blank.
                if (processedState.HasValue)
                {
                    // The nullable struct is read once into a local, so every state column in this
                    // row comes from the same snapshot.
                    VehicleState state = processedState.Value;
                    sample.StateTimestampSeconds = state.SampleTimestampSeconds;
                    sample.StateXmeters = state.PoseInWorld.XMeters;
                    sample.StateYMeters = state.PoseInWorld.YMeters;
                    sample.StateYawRadians = state.PoseInWorld.YawRadians;
                    sample.StateWorldVxMetersPerSecond = state.TwistInWorld.VxMetersPerSecond;
                    sample.StateWorldVyMetersPerSecond = state.TwistInWorld.VyMetersPerSecond;
                    sample.StateBodyVxMetersPerSecond = state.TwistInBody.VxMetersPerSecond;
                    sample.StateBodyVyMetersPerSecond = state.TwistInBody.VyMetersPerSecond;
                    sample.StateAngularSpeedRadiansPerSecond =
                        state.TwistInBody.OmegaRadiansPerSecond;
                    sample.StateVelocityEstimateValid = state.HasValidVelocityEstimate;
                }

                // The sample is added under the same lock SaveCsv uses for its copy, so nothing is
                // added while the list is being copied.
                lock (_sampleSyncRoot)
                {
                    _samples.Add(sample);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so one bad reading neither ends the worker
                // thread nor aborts StopAndSave. The cost is a missing row at that time.
                Console.WriteLine("轨迹实验采样失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 读取诊断底盘四个转向轮的目标角与实际角
        /// </summary>
        private void CaptureSteeringDiagnostics(TrackingSample sample)
        {
            if (_diagnosticChassis == null)
            {
                return;
            }

            // Wheels are matched by mounting position, so their order in the list decides only
            // which wheel wins when two share a quadrant.
            List<SteerWheel> wheels = _diagnosticChassis.GetSteerWheels();
            SteerWheel leftFront = FindWheel(wheels, true, true);
            SteerWheel leftRear = FindWheel(wheels, false, true);
            SteerWheel rightFront = FindWheel(wheels, true, false);
            SteerWheel rightRear = FindWheel(wheels, false, false);

            // All four corners are required. With only some of them found, the sample gets no
            // steering data at all rather than partly filled columns.
            if (leftFront == null ||
                leftRear == null ||
                rightFront == null ||
                rightRear == null)
            {
                return;
            }

            // Target columns come from GetSendAngle and actual columns from ReadAngle, in degrees
            // as the column names state.
            sample.HasSteeringDiagnostics = true;
            sample.TargetSteerLeftFrontDegrees = leftFront.GetSendAngle();
            sample.TargetSteerLeftRearDegrees = leftRear.GetSendAngle();
            sample.TargetSteerRightFrontDegrees = rightFront.GetSendAngle();
            sample.TargetSteerRightRearDegrees = rightRear.GetSendAngle();
            sample.ActualSteerLeftFrontDegrees = leftFront.ReadAngle();
            sample.ActualSteerLeftRearDegrees = leftRear.ReadAngle();
            sample.ActualSteerRightFrontDegrees = rightFront.ReadAngle();
            sample.ActualSteerRightRearDegrees = rightRear.ReadAngle();
        }

        /// <summary>
        /// 按安装位置查找转向轮：X≥0 为前，Y≥0 为左
        /// </summary>
        private static SteerWheel FindWheel(
            IReadOnlyList<SteerWheel> wheels,
            bool requireFront,
            bool requireLeft)
        {
            // Returns the first wheel in list order whose quadrant matches. A wheel at (0.6, -0.4)
            // counts as right front. A wheel with X exactly 0 counts as front, and one with Y
            // exactly 0 counts as left. A second wheel in the same quadrant is never returned.
            foreach (SteerWheel wheel in wheels)
            {
                bool isFront = wheel.PhysicalPosition.X >= 0f;
                bool isLeft = wheel.PhysicalPosition.Y >= 0f;

                if (isFront == requireFront && isLeft == requireLeft)
                {
                    return wheel;
                }
            }

            // A null result tells the caller this quadrant has no wheel, which turns off the
            // steering columns for the sample.
            return null;
        }

        /// <summary>
        /// 保存 CSV 文件
        /// </summary>
        private void SaveCsv()
        {
            List<TrackingSample> samplesToSave;

            // The list is copied under the lock so the file is written without blocking a late
            // capture. After a normal stop the worker has already ended.
            lock (_sampleSyncRoot)
            {
                samplesToSave = new List<TrackingSample>(_samples);
            }

            string directory = DefaultOutputDirectory;
            Directory.CreateDirectory(directory);

            // The name starts with the local time down to milliseconds, in the pattern
            // yyyyMMdd_HHmmss_fff. Files therefore sort by save time, and repeated trials with the
            // same names get separate files unless they are saved in the same millisecond.
            string timestamp = DateTime.Now.ToString(
                "yyyyMMdd_HHmmss_fff");

            // For example, controller "PID/v2", trajectory "Lane" and trial 3 give
            // <timestamp>_PID_v2_Lane_Trial3.csv, because '/' is an invalid file-name character
            // and becomes '_'.
            string fileName =
                timestamp +
                "_" +
                SanitizeFileName(_controllerName) +
                "_" +
                SanitizeFileName(_trajectoryName) +
                "_" +
                "Trial" + _trialNumber + ".csv";

            // SavedFilePath is set before the file is opened, so it holds the target path even if
            // writing then fails.
            SavedFilePath = Path.Combine(directory, fileName);

            // Passing false overwrites any file with the same name, and UTF8Encoding(true) writes
            // a byte order mark at the start of the file.
            using (StreamWriter writer = new StreamWriter(
                SavedFilePath,
                false,
                new UTF8Encoding(true)))
            {
                // Columns are positional, so this header must list names in exactly the order of
                // the values array in the loop below. CommandAngularSpeed holds degrees per
                // second, converted on write, and CommandAngularSpeedRadPerSecond holds the same
                // value in radians per second.
                writer.WriteLine(
                    "ElapsedSeconds," +
                    "ControllerName," +
                    "TrajectoryName," +
                    "TrialNumber," +
                    "DetourX," +
                    "DetourY," +
                    "DetourTheta," +
                    "DetourTickRaw," +
                    "DetourLStep," +
                    "HasDetourStateDiagnostics," +
                    "DetourJumpCandidateActive," +
                    "DetourJumpCandidateConsistentFrameCount," +
                    "DetourEstimatedShiftDistanceMeters," +
                    "DetourEstimatedShiftHeadingRadians," +
                    "DetourAutomaticFrameShiftCount," +
                    "DetourStateStatusReason," +
                    "DetourDataAgeMilliseconds," +
                    "DetourSourceFrameIntervalMilliseconds," +
                    "DetourMotionPredictionTimestampSeconds," +
                    "HasDetourInnovationDiagnostics," +
                    "DetourPositionInnovationMeters," +
                    "DetourAllowedPositionInnovationMeters," +
                    "DetourHeadingInnovationRadians," +
                    "DetourAllowedHeadingInnovationRadians," +
                    "DetourLastJumpTriggerReason," +
                    "DetourStateStatus," +
                    "CommandSpeed," +
                    "CommandAngularSpeed," +
                    "CommandAngularSpeedRadPerSecond," +
                    "CommandVx," +
                    "CommandVy," +
                    "ReferenceStartX," +
                    "ReferenceStartY," +
                    "ReferenceEndX," +
                    "ReferenceEndY," +
                    "ReferenceSpeed," +
                    "ReferenceAngularSpeedRadPerSecond," +
                    "ReferenceMotionFrameYawDegrees," +
                    "ReferenceAccelerationMetersPerSecondSquared," +
                    "ReferenceDecelerationMetersPerSecondSquared," +
                    "HasProcessedState," +
                    "StateTimestampSeconds," +
                    "StateXMeters," +
                    "StateYMeters," +
                    "StateYawRadians," +
                    "StateWorldVxMetersPerSecond," +
                    "StateWorldVyMetersPerSecond," +
                    "StateBodyVxMetersPerSecond," +
                    "StateBodyVyMetersPerSecond," +
                    "StateAngularSpeedRadiansPerSecond," +
                    "StateVelocityEstimateValid," +
                    "HasControlReference," +
                    "ControlReferenceArcLengthMeters," +
                    "ControlReferenceSpeedMetersPerSecond," +
                    "ControlLateralErrorMeters," +
                    "ControlHeadingErrorRadians," +
                    "ControlDistanceToTrajectoryMeters," +
                    "ControlRemainingDistanceMeters," +
                    "CurvaturePreviewDistanceMeters," +
                    "FeedforwardCurvaturePerMeter," +
                    "HasVelocityDiagnostics," +
                    "DetourEstimatedBodyVxMetersPerSecond," +
                    "DetourVelocityEstimateValid," +
                    "WheelFeedbackRawBodyVxMetersPerSecond," +
                    "WheelFeedbackFilteredBodyVxMetersPerSecond," +
                    "WheelFeedbackRawBodyVyMetersPerSecond," +
                    "WheelFeedbackFilteredBodyVyMetersPerSecond," +
                    "WheelFeedbackVelocityEstimateValid," +
                    "HasWheelFeedbackAngularVelocityDiagnostics," +
                    "WheelFeedbackRawBodyOmegaRadiansPerSecond," +
                    "WheelFeedbackFilteredBodyOmegaRadiansPerSecond," +
                    "WheelFeedbackSampleTimestampSeconds," +
                    "HasSteeringDiagnostics," +
                    "TargetSteerLeftFrontDegrees,TargetSteerLeftRearDegrees," +
                    "TargetSteerRightFrontDegrees,TargetSteerRightRearDegrees," +
                    "ActualSteerLeftFrontDegrees,ActualSteerLeftRearDegrees," +
                    "ActualSteerRightFrontDegrees,ActualSteerRightRearDegrees," +
                    // CommandFrontGcpAngleRadians 与 SentFrontGcpAngleRadians 相同，只保留兼容字段。
                    "HasGcpCommand,CommandFrontGcpAngleRadians,CommandRearGcpAngleRadians," +
                    "RequestedFrontGcpAngleRadians,RequestedRearGcpAngleRadians," +
                    // Requested 可能大于 Sent；这些字段不是硬件真实闭环反馈。
                    "SentFrontGcpAngleRadians,SentRearGcpAngleRadians," +
                    "FrontGcpRateLimitActive,RearGcpRateLimitActive");

                // One row per sample. Optional groups are written blank, not as zero, when their
                // flag is false. The Detour shift columns also need an active jump candidate, and
                // the innovation columns also need innovation diagnostics.
                foreach (TrackingSample sample in samplesToSave)
                {
                    writer.WriteLine(
                        string.Join(
                            ",",
                            new string[]
                            {
                                Format(sample.ElapsedSeconds),
                                EscapeCsv(_controllerName),
                                EscapeCsv(_trajectoryName),
                                _trialNumber.ToString(CultureInfo.InvariantCulture),
                                Format(sample.DetourX),
                                Format(sample.DetourY),
                                Format(sample.DetourTheta),
                                sample.DetourTickRaw.ToString(
                                    CultureInfo.InvariantCulture),
                                Format(sample.DetourLStep),
                                sample.HasDetourStateDiagnostics ? "1" : "0",
                                FormatOptionalBoolean(
                                    sample.HasDetourStateDiagnostics,
                                    sample.DetourJumpCandidateActive),
                                sample.HasDetourStateDiagnostics
                                    ? sample.DetourJumpCandidateConsistentFrameCount.ToString(
                                        CultureInfo.InvariantCulture)
                                    : string.Empty,
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics && sample.DetourJumpCandidateActive,
                                    sample.DetourEstimatedShiftDistanceMeters),
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics && sample.DetourJumpCandidateActive,
                                    sample.DetourEstimatedShiftHeadingRadians),
                                sample.HasDetourStateDiagnostics
                                    ? sample.DetourAutomaticFrameShiftCount.ToString(
                                        CultureInfo.InvariantCulture)
                                    : string.Empty,
                                sample.HasDetourStateDiagnostics
                                    ? EscapeCsv(sample.DetourStateStatusReason)
                                    : string.Empty,
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics,
                                    sample.DetourDataAgeMilliseconds),
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics,
                                    sample.DetourSourceFrameIntervalMilliseconds),
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics,
                                    sample.DetourMotionPredictionTimestampSeconds),
                                FormatOptionalBoolean(
                                    sample.HasDetourStateDiagnostics,
                                    sample.HasDetourInnovationDiagnostics),
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics && sample.HasDetourInnovationDiagnostics,
                                    sample.DetourPositionInnovationMeters),
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics && sample.HasDetourInnovationDiagnostics,
                                    sample.DetourAllowedPositionInnovationMeters),
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics && sample.HasDetourInnovationDiagnostics,
                                    sample.DetourHeadingInnovationRadians),
                                FormatOptional(
                                    sample.HasDetourStateDiagnostics && sample.HasDetourInnovationDiagnostics,
                                    sample.DetourAllowedHeadingInnovationRadians),
                                sample.HasDetourStateDiagnostics
                                    ? EscapeCsv(sample.DetourLastJumpTriggerReason)
                                    : string.Empty,
                                sample.HasDetourStateDiagnostics
                                    ? EscapeCsv(sample.DetourStateStatus)
                                    : string.Empty,
                                Format(sample.CommandSpeed),
                                Format(AngleMath.RadiansToDegrees(sample.CommandAngularSpeed)),
                                Format(sample.CommandAngularSpeed),
                                Format(sample.CommandVx),
                                Format(sample.CommandVy),
                                Format(_referenceStart.X),
                                Format(_referenceStart.Y),
                                Format(_referenceEnd.X),
                                Format(_referenceEnd.Y),
                                Format(_referenceSpeed),
                                Format(_referenceAngularSpeed),
                                Format(_referenceMotionFrameYawDegrees),
                                Format(_referenceAccelerationMetersPerSecondSquared),
                                Format(_referenceDecelerationMetersPerSecondSquared),
                                sample.HasProcessedState ? "1" : "0",
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateTimestampSeconds),
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateXmeters),
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateYMeters),
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateYawRadians),
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateWorldVxMetersPerSecond),
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateWorldVyMetersPerSecond),
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateBodyVxMetersPerSecond),
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateBodyVyMetersPerSecond),
                                FormatOptional(
                                    sample.HasProcessedState,
                                    sample.StateAngularSpeedRadiansPerSecond),
                                sample.HasProcessedState
                                    ? (sample.StateVelocityEstimateValid ? "1" : "0")
                                    : string.Empty,
                                sample.HasControlReference ? "1" : "0",
                                FormatOptional(
                                    sample.HasControlReference,
                                    sample.ControlReferenceArcLengthMeters),
                                FormatOptional(
                                    sample.HasControlReference,
                                    sample.ControlReferenceSpeedMetersPerSecond),
                                FormatOptional(
                                    sample.HasControlReference,
                                    sample.ControlLateralErrorMeters),
                                FormatOptional(
                                    sample.HasControlReference,
                                    sample.ControlHeadingErrorRadians),
                                FormatOptional(
                                    sample.HasControlReference,
                                    sample.ControlDistanceToTrajectoryMeters),
                                FormatOptional(
                                    sample.HasControlReference,
                                    sample.ControlRemainingDistanceMeters),
                                FormatOptional(
                                    sample.HasControlReference,
                                    sample.CurvaturePreviewDistanceMeters),
                                FormatOptional(
                                    sample.HasControlReference,
                                    sample.FeedforwardCurvaturePerMeter),
                                sample.HasVelocityDiagnostics ? "1" : "0",
                                FormatOptional(
                                    sample.HasVelocityDiagnostics,
                                    sample.DetourEstimatedBodyVxMetersPerSecond),
                                sample.HasVelocityDiagnostics
                                    ? (sample.DetourVelocityEstimateValid ? "1" : "0")
                                    : string.Empty,
                                FormatOptional(
                                    sample.HasVelocityDiagnostics,
                                    sample.WheelFeedbackRawBodyVxMetersPerSecond),
                                FormatOptional(
                                    sample.HasVelocityDiagnostics,
                                    sample.WheelFeedbackFilteredBodyVxMetersPerSecond),
                                FormatOptional(
                                    sample.HasVelocityDiagnostics,
                                    sample.WheelFeedbackRawBodyVyMetersPerSecond),
                                FormatOptional(
                                    sample.HasVelocityDiagnostics,
                                    sample.WheelFeedbackFilteredBodyVyMetersPerSecond),
                                sample.HasVelocityDiagnostics
                                    ? (sample.WheelFeedbackVelocityEstimateValid ? "1" : "0")
                                    : string.Empty,
                                FormatOptionalBoolean(
                                    sample.HasVelocityDiagnostics,
                                    sample.HasWheelFeedbackAngularVelocityDiagnostics),
                                FormatOptional(
                                    sample.HasVelocityDiagnostics &&
                                    sample.HasWheelFeedbackAngularVelocityDiagnostics,
                                    sample.WheelFeedbackRawBodyOmegaRadiansPerSecond),
                                FormatOptional(
                                    sample.HasVelocityDiagnostics &&
                                    sample.HasWheelFeedbackAngularVelocityDiagnostics,
                                    sample.WheelFeedbackFilteredBodyOmegaRadiansPerSecond),
                                FormatOptional(
                                    sample.HasVelocityDiagnostics &&
                                    sample.HasWheelFeedbackAngularVelocityDiagnostics,
                                    sample.WheelFeedbackSampleTimestampSeconds),
                                // 这些角度不是 GCP 转角控制量，
                                // 而是诊断底盘各转向轮的目标/实际角度。
                                sample.HasSteeringDiagnostics ? "1" : "0",
                                FormatOptional(sample.HasSteeringDiagnostics, sample.TargetSteerLeftFrontDegrees),
                                FormatOptional(sample.HasSteeringDiagnostics, sample.TargetSteerLeftRearDegrees),
                                FormatOptional(sample.HasSteeringDiagnostics, sample.TargetSteerRightFrontDegrees),
                                FormatOptional(sample.HasSteeringDiagnostics, sample.TargetSteerRightRearDegrees),
                                FormatOptional(sample.HasSteeringDiagnostics, sample.ActualSteerLeftFrontDegrees),
                                FormatOptional(sample.HasSteeringDiagnostics, sample.ActualSteerLeftRearDegrees),
                                FormatOptional(sample.HasSteeringDiagnostics, sample.ActualSteerRightFrontDegrees),
                                FormatOptional(sample.HasSteeringDiagnostics, sample.ActualSteerRightRearDegrees),
                                // 未发送 GCP 的采样把本次 tick 的三组 GCP 诊断量一起留空。
                                sample.HasGcpCommand ? "1" : "0",
                                FormatOptional(sample.HasGcpCommand, sample.CommandFrontGcpAngleRadians),
                                FormatOptional(sample.HasGcpCommand, sample.CommandRearGcpAngleRadians),
                                FormatOptional(sample.HasGcpCommand, sample.RequestedFrontGcpAngleRadians),
                                FormatOptional(sample.HasGcpCommand, sample.RequestedRearGcpAngleRadians),
                                FormatOptional(sample.HasGcpCommand, sample.SentFrontGcpAngleRadians),
                                FormatOptional(sample.HasGcpCommand, sample.SentRearGcpAngleRadians),
                                FormatOptionalBoolean(sample.HasGcpCommand, sample.FrontGcpRateLimitActive),
                                FormatOptionalBoolean(sample.HasGcpCommand, sample.RearGcpRateLimitActive)
                            }));
                }
            }
        }

        /// <summary>
        /// 单独落盘的控制周期计时 CSV。
        /// 若停止前没有任何计时记录（例如控制循环从未执行），
        /// 不创建只有表头的空文件。
        /// </summary>
        private void SaveControlCycleTimingCsv()
        {
            // Copied under the lock so the control thread can keep adding records while the file
            // is written.
            List<ControlCycleTimingRecord> timingsToSave;

            lock (_controlCycleTimingSyncRoot)
            {
                timingsToSave = new List<ControlCycleTimingRecord>(
                    _controlCycleTimings);
            }

            // With no records, no timing file is written and SavedTimingFilePath is null.
            // StopAndSave checks that null to skip its second console message.
            if (timingsToSave.Count == 0)
            {
                SavedTimingFilePath = null;
                return;
            }

            // The timing file sits beside the samples file with _timing added to its name, so
            // X_Trial3.csv pairs with X_Trial3_timing.csv.
            string directory =
                Path.GetDirectoryName(SavedFilePath) ?? DefaultOutputDirectory;
            string baseName =
                Path.GetFileNameWithoutExtension(SavedFilePath);

            SavedTimingFilePath = Path.Combine(
                directory, baseName + "_timing.csv");

            using (StreamWriter writer = new StreamWriter(
                SavedTimingFilePath,
                false,
                new UTF8Encoding(true)))
            {
                writer.WriteLine(
                    "ControlCycleEndElapsedSeconds," +
                    "ControllerName," +
                    "TrajectoryName," +
                    "TrialNumber," +
                    "MotionSegmentIndex," +
                    "ControlCycleIndex," +
                    "ControlCycleIntervalMs," +
                    "StateReadMs," +
                    "ProjectionMs,ControllerComputeMs,CommandSendMs,OtherMs,TotalCycleMs," +
                    "HasStateTimestamp,StateTimestampSeconds," +
                    "StateTimestampChanged,CycleResult," +
                    "HasGcpCommand,RequestedFrontGcpAngleRadians,RequestedRearGcpAngleRadians," +
                    "SentFrontGcpAngleRadians,SentRearGcpAngleRadians," +
                    "FrontGcpRateLimitActive,RearGcpRateLimitActive");

                // Rows follow the order in which RecordControlCycleTiming was called.
                foreach (ControlCycleTimingRecord record in timingsToSave)
                {
                    ParkingControlCycleTiming t = record.Timing;
                    // OtherMs is the time not covered by the four measured stages. For example, a
                    // total of 20 ms with read 2, projection 1, compute 8 and send 3 leaves 6 ms.
                    double stateReadAndProjectMilliseconds =
                        t.StateReadMilliseconds + t.ProjectionMilliseconds;

                    double otherMilliseconds =
                        t.TotalCycleMilliseconds -
                        (stateReadAndProjectMilliseconds +
                         t.ControllerComputeMilliseconds +
                         t.CommandSendMilliseconds);

                    // If the stages add up to more than the total, for example 21 ms against 20
                    // ms, the negative remainder of -1 is clamped to 0.
                    if (otherMilliseconds < 0.0)
                    {
                        otherMilliseconds = 0.0;
                    }

                    // The GCP group counts as present only when both the requested and the sent
                    // command were passed. If either is missing, GetValueOrDefault yields default
                    // values that are never printed, because every GCP cell is then blank.
                    bool hasGcpCommand =
                        record.RequestedCommand.HasValue && record.SentCommand.HasValue;
                    GcpMotionCommand requested =
                        record.RequestedCommand.GetValueOrDefault();
                    GcpMotionCommand sent = record.SentCommand.GetValueOrDefault();
                    // The limit flags are worked out here from the recorded commands, with the
                    // same tolerance UpdateGcpCommand uses. The timing file therefore does not
                    // depend on the GCP fields pushed for sampling.
                    bool frontLimitActive = hasGcpCommand &&
                        IsGcpRateLimitActive(
                            requested.FrontAngleRadians, sent.FrontAngleRadians);
                    bool rearLimitActive = hasGcpCommand &&
                        IsGcpRateLimitActive(
                            requested.RearAngleRadians, sent.RearAngleRadians);

                    // Column order matches the timing header. The state timestamp and changed
                    // columns are blank when the cycle had no state timestamp, and CycleResult is
                    // the Result's ToString text, escaped.
                    writer.WriteLine(
                        string.Join(
                            ",",
                            new string[]
                            {
                                Format(record.RecorderElapsedSeconds),
                                EscapeCsv(_controllerName),
                                EscapeCsv(_trajectoryName),
                                _trialNumber.ToString(CultureInfo.InvariantCulture),
                                record.MotionSegmentIndex.ToString(
                                    CultureInfo.InvariantCulture),
                                t.CycleIndex.ToString(CultureInfo.InvariantCulture),
                                Format(t.CycleIntervalMilliseconds),
                                Format(t.StateReadMilliseconds),
                                Format(t.ProjectionMilliseconds),
                                Format(t.ControllerComputeMilliseconds),
                                Format(t.CommandSendMilliseconds),
                                Format(otherMilliseconds),
                                Format(t.TotalCycleMilliseconds),
                                    t.HasStateTimestamp ? "1" : "0",
                                    FormatOptional(
                                        t.HasStateTimestamp,
                                        t.StateTimestampSeconds),
                                    t.HasStateTimestamp
                                        ? (t.StateTimestampChanged ? "1" : "0")
                                        : string.Empty,
                                EscapeCsv(t.Result.ToString()),
                                hasGcpCommand ? "1" : "0",
                                FormatOptional(hasGcpCommand, requested.FrontAngleRadians),
                                FormatOptional(hasGcpCommand, requested.RearAngleRadians),
                                FormatOptional(hasGcpCommand, sent.FrontAngleRadians),
                                FormatOptional(hasGcpCommand, sent.RearAngleRadians),
                                FormatOptionalBoolean(hasGcpCommand, frontLimitActive),
                                FormatOptionalBoolean(hasGcpCommand, rearLimitActive)
                            }));
                }
            }
        }

        /// <summary>
        /// 清理文件名
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            // Each character the current platform reports as invalid in a file name is replaced
            // with '_'. The set differs between operating systems, so the same name can produce
            // different file names on different systems.
            string result = value;

            foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalidCharacter, '_');
            }

            return result;
        }

        /// <summary>
        /// 采样诊断字段一律使用不会受本机区域设置影响的小数点写法。
        /// </summary>
        private static string Format(double value)
        {
            // Up to six decimals, trailing zeros dropped, and '.' as the separator whatever the
            // machine's locale. For example, 1.23456789 gives "1.234568", 2.0 gives "2" and
            // 0.0000004 gives "0". float values widen to double first, and 0.1f still prints "0.1"
            // because rounding to six places hides the widening error.
            return value.ToString(
                "0.######",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 诊断列缺省时留空而不是沿用最近一次来自上个周期的旧值，避免
        /// 跨周期滞留数据默默混进对比。
        /// </summary>
        private static string FormatOptional(bool hasValue, double value)
        {
            return hasValue ? Format(value) : string.Empty;
        }

        private static string FormatOptionalBoolean(bool hasValue, bool value)
        {
            // A flag is written as 1 or 0 when present and blank when absent, the same three-way
            // coding used for every optional flag column.
            return hasValue ? (value ? "1" : "0") : string.Empty;
        }

        private static bool IsGcpRateLimitActive(
            double requestedAngleRadians,
            double sentAngleRadians)
        {
            // The test is strictly greater than, so a difference of exactly 1e-9 rad counts as not
            // limited. A NaN angle makes the comparison false and leaves the flag off.
            return Math.Abs(requestedAngleRadians - sentAngleRadians) >
                   GcpAngleComparisonToleranceRadians;
        }

        /// <summary>
        /// CSV escape
        /// </summary>
        private static string EscapeCsv(string value)
        {
            // A null value becomes an empty cell rather than throwing.
            if (value == null)
            {
                return string.Empty;
            }

            // Only values containing a comma, a quote, CR or LF need quoting. Anything else is
            // returned unchanged.
            if (!value.Contains(",") &&
                !value.Contains("\"") &&
                !value.Contains("\r") &&
                !value.Contains("\n"))
            {
                return value;
            }

            // Inner quotes are doubled and the whole value is wrapped in quotes, so a"b,c becomes
            // "a""b,c".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// 记录 Parking control 主循环在一个控制周期内的各段耗时，以及对应
        /// 的 MotionSegmentIndex。记录器用自己的实验秒数作为时间戳，
        /// 保持控制计时与数据记录通过结构化对象对齐。
        /// </summary>
        private readonly struct ControlCycleTimingRecord
        {
            /// <summary>
            /// An immutable snapshot of one control cycle. The timing and the optional requested
            /// and sent commands are stored as given, and null means that command was not supplied
            /// for the cycle.
            /// </summary>
            public ControlCycleTimingRecord(
                double recorderElapsedSeconds,
                int motionSegmentIndex,
                ParkingControlCycleTiming timing,
                GcpMotionCommand? requestedCommand,
                GcpMotionCommand? sentCommand)
            {
                RecorderElapsedSeconds = recorderElapsedSeconds;
                MotionSegmentIndex = motionSegmentIndex;
                Timing = timing;
                RequestedCommand = requestedCommand;
                SentCommand = sentCommand;
            }

            public double RecorderElapsedSeconds { get; }

            public int MotionSegmentIndex { get; }

            public ParkingControlCycleTiming Timing { get; }

            public GcpMotionCommand? RequestedCommand { get; }

            public GcpMotionCommand? SentCommand { get; }
        }
    }
}
