/*
 * Provides scheduling commands for a multi-wheel vehicle: car entry and exit, rotations, clamping,
 * charging, fleet layout, Ackermann and fleet path segments, and temporary avoidance switches. Car
 * access, rotation, clamp, charge, fleet-layout and side-sonic commands go through QueueMotion.
 * QueueMotion records the pilot's MotionResetVersion at call time and hands one or two phases to
 * the inherited Queue, and each phase is checked against that version again when it runs.
 * Movements built as enumerators are driven by RunMovement, which waits for the DriveTask to leave
 * the running list and turns its result into a normal return or an exception. Ackermann and
 * FleetGo segments share runtimeGate, which guards runtimes that are created on first use and
 * replaced when the reset version changes.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyDance;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Log;
using MultiWheelC.CarAccess;
using MultiWheelC.TaskExecution;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using VehicleMotionControl.Geometry;
using VehicleMotionControl.Primitives;
using static Foundation.Chronicle;
namespace MultiWheelC
{
    public sealed class AGV : SimpleAgvInterface
    {
        /// <summary>
        /// Shortest source-to-destination distance that ComputeCarInTargetYawDegrees accepts. A
        /// shorter line throws in the execute phase, after the destination is locked but before the
        /// align rotation starts.
        /// </summary>
        private const float MinCarInLineLengthMm = 100f;
        /// <summary>
        /// True only when a pilot exists, it has a fleet runtime, and that runtime's Setup is
        /// non-null; any missing link yields false rather than an exception.
        /// </summary>
        public bool IsInFleetFormation => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.Fleet?.Setup is not null;
        /// <summary>
        /// Handed to each queued phase. Validate rechecks the pilot and reset version captured by
        /// QueueMotion, and Cancellation is the token that RunScheduledMotion supplies, which the
        /// fleet layout calls pass to their async work.
        /// </summary>
        private readonly record struct QueuePhase(Action Validate, CancellationToken Cancellation)
        {
            public Action Validate { get; init; } = Validate;

            public CancellationToken Cancellation { get; init; } = Cancellation;
        }

        /// <summary>
        /// Checks once at once so a stale command fails at the call site, then queues first alone
        /// or first plus execute. Each phase runs inside pilot.RunScheduledMotion with the captured
        /// version and is validated again just before its callback, so a pilot replacement or reset
        /// between queueing and running cancels it.
        /// </summary>
        private void QueueMotion(Action<QueuePhase> first, Action<QueuePhase>? execute = null)
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            long version = pilot.MotionResetVersion;
            void Validate()
            {
                // The reference check catches a replaced pilot singleton, and MotionResetPending
                // catches a reset still under way; both throw OperationCanceledException.
                if (!ReferenceEquals(pilot, MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self) || pilot.MotionResetPending)
                    throw new OperationCanceledException("C层已更换或M正在复位，请重新下发调度命令。");
                // Then lets the pilot compare the version captured at queue time with its current
                // state.
                pilot.ValidateMotionReset(version);
            }
            // Turns a phase callback into the parameterless Action that Queue takes, bound to the
            // captured version, and passes the scheduled token on as QueuePhase.Cancellation.
            Action Dispose(Action<QueuePhase> callback) =>
                () => pilot.RunScheduledMotion(version, protectedToken =>
                {
                    Validate();
                    callback(new QueuePhase(Validate, protectedToken));
                });
            Validate();
            if (execute is null)
                base.Queue(Dispose(first));
            else
                base.Queue(Dispose(first), Dispose(execute));
        }
        /// <summary>
        /// Blocks the prepare phase until TryLock(id) returns true, retrying every 50 ms with no
        /// timeout. Validating before, between and after the tries lets a reset or pilot change end
        /// the wait with an exception.
        /// </summary>
        private void WaitForStation(int id, QueuePhase phase)
        {
            phase.Validate();
            while (!TryLock(id))
            {
                Thread.Sleep(50);
                phase.Validate();
            }
            // One more check after the lock succeeds, so a reset arriving at that moment still
            // stops the phase before the caller goes on.
            phase.Validate();
        }
        /// <summary>
        /// Unscheduled entry: the prepare phase is empty, no station is locked or left, and only
        /// the CarIn movement runs in the execute phase.
        /// </summary>
        public void CarIn(int tireNum)
        {
            QueueMotion(_ => { }, _ => RunCarInBlocking(tireNum));
        }
        public void CarIn(float srcX, float srcY, int srcId,
                          float dstX, float dstY, int dstId,
                          int tireNum)
        {
            // A negative station id on either side falls back to the unscheduled overload, so the
            // coordinates are ignored and not validated, and no station is locked or left.
            if (srcId < 0 || dstId < 0)
            {
                CarIn(tireNum);
                return;
            }
            // Checks the tire count and coordinates at call time so bad input throws before
            // anything is queued; the yaw computation repeats the check when the execute phase
            // runs.
            EnsureCarInScheduleInputs(srcX, srcY, dstX, dstY, tireNum);
            // The prepare phase holds the queue until the destination station is locked, and the
            // execute phase relies on that lock, which is why the records log held=true.
            QueueMotion(phase =>
            {
                WaitForStation(dstId, phase);
                Toast($"CarIn调度 prepare已锁{dstId} N={tireNum}", "CarIn");
            }, phase => RunScheduledCarIn(d =>
            {
                d.Record("Schedule", 0.0, firmwareStatus: string.Format(CultureInfo.InvariantCulture,
                    "dst={0};src={1};N={2};held=true", dstId, srcId, tireNum), diagnosticEvent: "ScheduleStarted");
                d.Record("Schedule", 0.0, firmwareStatus: string.Format(CultureInfo.InvariantCulture,
                    "dst={0};N={1};held=true", dstId, tireNum), diagnosticEvent: "Locked");
                Toast($"CarIn调度 execute持锁{dstId} N={tireNum}", "CarIn");
                (double ThetaLine, double ThetaTarget) = ComputeCarInTargetYawDegrees(srcX, srcY, dstX, dstY, tireNum);
                // Stays NaN in the record and toast if the pose read fails; the reading is only
                // logged and never stops the schedule.
                double actualBefore = double.NaN;
                try { actualBefore = DetourPoseReader.Read().YawRadians * 180.0 / Math.PI; }
                catch (Exception ex) { Toast("CarIn调度 读实际航向失败：" + ex.Message, "CarIn"); }
                d.Record("Schedule", 0.0, firmwareStatus: string.Format(CultureInfo.InvariantCulture,
                    "θ_line={0:F1};θ_target={1:F1};actual={2:F1};src={3}",
                    ThetaLine, ThetaTarget, actualBefore, srcId), diagnosticEvent: "AlignRequested");
                Toast($"CarIn调度 转正 θ_line={ThetaLine:F1}° θ_target={ThetaTarget:F1}° 实际={actualBefore:F1}°，首对到位后放{srcId}", "CarIn");
                phase.Validate();
                // Rotates to the absolute target heading with no timeout before entering.
                // RunMovement throws if the rotation fails or is cancelled, so CarIn does not
                // start and the source stays held.
                RunMovement(new SingleRotate(useAbsoluteHeading: true, angleDegrees: ThetaTarget).Get(), "Simple.CarIn.Align", Timeout.InfiniteTimeSpan);
                d.Record("Schedule", 0.0, diagnosticEvent: "AlignDone");
                phase.Validate();
                // The source station is left only when CarIn reports its first pair reached, after
                // another Validate; if the movement fails before that, the source stays held.
                new CarIn(tireNum) { Diagnostics = d, FirstPairReached = () =>
                {
                    phase.Validate();
                    Leave(srcId);
                    d.Record("Schedule", 0.0, firmwareStatus: $"src={srcId}", diagnosticEvent: "LeftSrc");
                    Toast($"CarIn调度 首对到位，已放{srcId}", "CarIn");
                } }.RunBlocking("Simple.CarIn");
            }));
        }

        /// <summary>
        /// Unscheduled path: logging only, with no rotation and no station handling.
        /// </summary>
        private static void RunCarInBlocking(int tireNum) =>
            RunScheduledCarIn(d => new CarIn(tireNum) { Diagnostics = d }.RunBlocking("Simple.CarIn"));

        private static void RunScheduledCarIn(Action<CarAccessDiagnosticLogger> run) =>
            CarAccessDiagnosticLogger.RunScheduled("Simple.CarIn", "carin_simple", run);

        /// <summary>
        /// Accepts only tire counts 1 and 2; NaN or infinite coordinates are rejected because they
        /// would make the heading computation meaningless.
        /// </summary>
        private static void EnsureCarInScheduleInputs(float srcX, float srcY, float dstX, float dstY, int tireNum)
        {
            if (tireNum != 1 && tireNum != 2)
                throw new ArgumentOutOfRangeException(nameof(tireNum), "TireNum 必须是 1 或 2。");
            if (!float.IsFinite(srcX) || !float.IsFinite(srcY) || !float.IsFinite(dstX) || !float.IsFinite(dstY))
                throw new ArgumentException("CarIn 站点坐标须为有限值。");
        }

        /// <summary>
        /// Returns the source-to-destination line heading in degrees from Atan2, between -180 and
        /// 180, and the target yaw. The target is that heading for tireNum 2 and the opposite
        /// direction for tireNum 1, so it can reach up to 360. Example: src (0,0) and dst (0,1000)
        /// give len 1000, ThetaLine 90, and a target of 90 for N=2 or 270 for N=1.
        /// </summary>
        private static (double ThetaLine, double ThetaTarget) ComputeCarInTargetYawDegrees(float srcX, float srcY, float dstX, float dstY, int tireNum)
        {
            EnsureCarInScheduleInputs(srcX, srcY, dstX, dstY, tireNum);
            double dx = (double)dstX - srcX, dy = (double)dstY - srcY;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < MinCarInLineLengthMm)
                throw new InvalidOperationException(
                    $"CarIn 连线过短 {len:F1}mm（阈值 {MinCarInLineLengthMm:F0}mm），禁止转正与开钻。");
            double thetaLine = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            double target = tireNum == 2 ? thetaLine : thetaLine + 180.0;
            return (thetaLine, target);
        }

        /// <summary>
        /// Unscheduled exit: queues only the CarOut movement toward (dstX, dstY), with no station
        /// lock or release.
        /// </summary>
        public void CarOut(int tireNum, float dstX, float dstY)
        {
            QueueMotion(_ => { }, _ => RunCarOutBlocking(tireNum, dstX, dstY));
        }

        public void CarOut(float srcX, float srcY, int srcId,
                           float dstX, float dstY, int dstId,
                           int tireNum)
        {
            // A negative station id on either side falls back to the unscheduled overload, with no
            // station handling at all.
            if (srcId < 0 || dstId < 0)
            {
                CarOut(tireNum, dstX, dstY);
                return;
            }
            // Unlike CarIn, no rotation comes first, and the source station is left before CarOut
            // starts, as soon as the destination lock is held.
            QueueMotion(phase =>
            {
                WaitForStation(dstId, phase);
                Toast($"CarOut调度 prepare已锁{dstId} N={tireNum}", "CarOut");
            }, phase => RunScheduledCarOut(d =>
            {
                d.Record("Schedule", 0.0, firmwareStatus: string.Format(CultureInfo.InvariantCulture,
                    "dst={0};src={1};N={2};held=true", dstId, srcId, tireNum), diagnosticEvent: "ScheduleStarted");
                d.Record("Schedule", 0.0, firmwareStatus: string.Format(CultureInfo.InvariantCulture,
                    "dst={0};N={1};held=true", dstId, tireNum), diagnosticEvent: "Locked");
                Toast($"CarOut调度 execute持锁{dstId} N={tireNum}", "CarOut");
                phase.Validate();
                // The source is released here, so a later failure in CarOut leaves it released.
                Leave(srcId);
                d.Record("Schedule", 0.0, firmwareStatus: $"src={srcId}", diagnosticEvent: "LeftSrc");
                Toast($"CarOut调度 已放{srcId}，开始车下/出场 →({dstX:F0},{dstY:F0})", "CarOut");
                phase.Validate();
                new CarOut(tireNum, dstX, dstY) { Diagnostics = d }.RunBlocking("Simple.CarOut");
            }));
        }

        private static void RunCarOutBlocking(int tireNum, float dstX, float dstY) => RunScheduledCarOut(d =>
            new CarOut(tireNum, dstX, dstY) { Diagnostics = d }.RunBlocking("Simple.CarOut"));

        private static void RunScheduledCarOut(Action<CarAccessDiagnosticLogger> run) =>
            CarAccessDiagnosticLogger.RunScheduled("Simple.CarOut", "carout_simple", run);
        /// <summary>
        /// Both fleet commands queue a single phase with no execute phase.
        /// </summary>
        public void EstablishFleet() => QueueMotion(EstablishFleetCore);

        public void ReleaseFleet() => QueueMotion(ReleaseFleetCore);

        /// <summary>
        /// Checks in order that the pilot exists, its config is loaded and CarNum is positive, and
        /// throws InvalidOperationException at the first check that fails.
        /// </summary>
        private static PilotDefinition RequirePilot()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            if (MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf is null)
                throw new InvalidOperationException("C层配置尚未加载。");
            if (pilot.CarNum <= 0)
                throw new InvalidOperationException("请等待M层车号同步完成后再操作编队。");
            return pilot;
        }

        private static void EstablishFleetCore(QueuePhase phase)
        {
            PilotDefinition pilot = RequirePilot();
            // Reads the flag with Volatile.Read so the most recently written value is seen.
            if (!Volatile.Read(in MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.EnableAprilTagPerception))
                throw new InvalidOperationException("请先在两车开启EnableAprilTagPerception，再建立编队。");
            if (pilot.TagPerception is null)
                throw new InvalidOperationException("相机感知实例尚未启动，请等待相机就绪并检查配置。");
            // Starts the fleet runtime and then reads pilot.Fleet; a null result after starting is
            // reported as a startup failure.
            pilot.StartFleetRuntime();
            Fleet.FleetRuntime runtime = pilot.Fleet ??
                throw new InvalidOperationException("车队通信待命启动失败。");
            phase.Validate();
            // Blocks the queue thread until the layout is established, passing the phase token so
            // cancellation of the scheduled motion reaches the async call.
            runtime.EstablishLayoutAsync(phase.Cancellation).GetAwaiter().GetResult();
        }

        private static void ReleaseFleetCore(QueuePhase phase)
        {
            PilotDefinition pilot = RequirePilot();
            Fleet.FleetRuntime? runtime = pilot.Fleet;
            // With no fleet runtime there is nothing to release, so the command returns quietly.
            if (runtime is null)
                return;
            // The release is attempted only after RequireLeader returns; if it throws, the phase
            // fails.
            runtime.RequireLeader();
            phase.Validate();
            runtime.ReleaseLayoutAsync(phase.Cancellation).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Clamping runs in the first phase handed to QueueMotion, with no execute phase.
        /// </summary>
        public void ClamptoTarget(bool close) => QueueMotion(_ => ClampCore(close));

        /// <summary>
        /// Turning the request off skips all checks. Turning it on first waits up to 2 s for the
        /// vehicle to be still: fresh motor feedback, a valid body velocity, planar speed of at
        /// most 0.02 (compared squared) and angular speed of at most 0.01. The chassis adapter must
        /// also report stationary. Example: Vx = Vy = 0.015 gives 0.00045, which is above 0.0004
        /// and fails. Validate inside the predicate ends the wait early on a reset.
        /// </summary>
        public void SetChargeRequest(bool enabled) => QueueMotion(_ => { }, phase =>
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            if (enabled && !SpinWait.SpinUntil(() =>
            {
                phase.Validate();
                return pilot.IsMotorFeedbackFresh && pilot.ActualBodyVelocityValid &&
                    pilot.ActualBodyVx * pilot.ActualBodyVx + pilot.ActualBodyVy * pilot.ActualBodyVy <= 0.02f * 0.02f &&
                    Math.Abs(pilot.ActualBodyOmega) <= 0.01f &&
                    pilot.MotionChassis is MultiWheelChassisAdapter c && c.IsStationary;
            }, TimeSpan.FromSeconds(2)))
                throw new TimeoutException("2秒内未确认本车停稳，未发出充电请求。请检查M层速度反馈及车轮状态。");
            // Validated once more after the wait so a reset during it stops the flag write, which
            // goes through the BasicPilotBase property.
            phase.Validate();
            ((MDCSToolBox.Clumsy.Pilot.BasicPilotBase)pilot).OpenChargeByClumsy = enabled;
        });

        /// <summary>
        /// Builds the movement at call time but enumerates it through RunMovement only in the
        /// execute phase, waiting with no timeout.
        /// </summary>
        public void SingleRotate(bool useAbsoluteHeading, double angleDegrees)
        {
            SingleRotate movement = new(useAbsoluteHeading, angleDegrees);
            QueueMotion(_ => { },
                _ => RunMovement(movement.Get(), "Simple.SingleRotate", Timeout.InfiniteTimeSpan));
        }

        /// <summary>
        /// Same shape as SingleRotate, using the FleetRotate movement.
        /// </summary>
        public void FleetRotate(bool useAbsoluteHeading, double angleDegrees)
        {
            FleetRotate movement = new(useAbsoluteHeading, angleDegrees);
            QueueMotion(_ => { },
                _ => RunMovement(movement.Get(), "Simple.FleetRotate", Timeout.InfiniteTimeSpan));
        }

        /// <summary>
        /// Closing selects each arm's upper position and opening the lower one. The wait limit is
        /// the configured clamp timeout plus 5 s, or 5 s alone when that value is zero, negative or
        /// not finite: 10 gives 15 s, and NaN gives 5 s.
        /// </summary>
        private static void ClampCore(bool close)
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            PilotConfig config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf ??
                throw new InvalidOperationException("C层配置尚未加载。");
            ClampArm arm = new() { LeftClampTarget = close ? pilot.LeftArmUpperPos : pilot.LeftArmLowerPos, RightClampTarget = close ? pilot.RightArmUpperPos : pilot.RightArmLowerPos };
            float armTimeout = config.ClampTimeoutSeconds;
            float wrapTimeout = (float.IsFinite(armTimeout) && armTimeout > 0f ? armTimeout : 0f) + 5f;
            RunMovement(arm.Get(), close ? "Simple.ClampClose" : "Simple.ClampOpen", TimeSpan.FromSeconds(wrapTimeout));
        }

        /// <summary>
        /// Runs an enumerator-based movement as a DriveTask and blocks until the task leaves
        /// DriveTask.GetRunningTasks or the timeout elapses.
        /// </summary>
        private static void RunMovement(IEnumerable<bool> movement, string taskName, TimeSpan timeout)
        {
            bool completed = false;
            System.Runtime.ExceptionServices.ExceptionDispatchInfo? failure = null;
            // Passes each step through while recording two facts for after the wait. A MoveNext
            // exception is captured and then rethrown into the task. completed is set only when
            // the enumerator ends by itself, so a task stopped early leaves it false.
            IEnumerable<bool> Observe()
            {
                IEnumerator<bool> enumerator = movement.GetEnumerator();
                bool finished = false;
                try
                {
                    while (true)
                    {
                        try { finished = enumerator.MoveNext(); }
                        catch (Exception ex) { failure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); throw; }
                        if (!finished)
                            break;
                        yield return enumerator.Current;
                    }
                    completed = true;
                }
                finally { enumerator.Dispose(); }
            }
            // The DriveTask enumerates Observe rather than movement, so the captured failure and
            // the completion flag reflect the real steps.
            DriveTask task = new(Observe(), taskName, true);
            bool stillRunning()
            {
                return DriveTask.GetRunningTasks().Contains(task);
            }

            // On timeout the task is asked to stop through stopToken, and the caller gets
            // TimeoutException without waiting for the task to end. Timeout.InfiniteTimeSpan waits
            // with no limit.
            if (!SpinWait.SpinUntil(() => !stillRunning(), timeout))
            {
                task.stopToken = true;
                throw new TimeoutException(taskName + "未正常结束，请检查宿主DriveTask日志。");
            }
            // Results are checked in order. A captured movement exception is rethrown with its
            // original stack, stopped_reason -1 is treated as a failure, and any other nonzero
            // reason or an unfinished enumeration counts as a cancellation. Only a finished
            // enumeration with reason 0 returns normally.
            failure?.Throw();
            if (task.stopped_reason == -1)
                throw new InvalidOperationException(taskName + "执行失败，请检查宿主DriveTask日志。");
            if (!completed || task.stopped_reason != 0)
                throw new OperationCanceledException(taskName + "已取消或未完成，不能作为调度成功。");
        }



        // ---- Ackermann ----
        private AckermannQueueRuntime? ackermannRuntime;
        /// <summary>
        /// Each runtime field is created on first use and kept together with the MotionResetVersion
        /// it was made under. Each log field is set before setup can fail, so failures can still be
        /// reported.
        /// </summary>
        private AckermannDiagnosticLog? ackermannLog;
        /// <summary>
        /// Station ids where an early finish may stop, set by SetEarlyFinishStations and read by
        /// RequestAckermannEarlyFinish.
        /// </summary>
        private HashSet<int>? earlyFinishStations;
        /// <summary>
        /// The current early-finish task; while it is pending, station updates are ignored and only
        /// its outcome is reported.
        /// </summary>
        private Task<AckermannEarlyFinishResult>? earlyFinishRequest;
        /// <summary>
        /// Pilot bound to this script on the first successful AckermannGo; early-finish reports go
        /// to it.
        /// </summary>
        private PilotDefinition? ackermannPilot;
        private FleetQueueRuntime? fleetRuntime;
        private AckermannDiagnosticLog? fleetLog;
        private long ackermannResetVersion;
        private long fleetResetVersion;
        /// <summary>
        /// Guards the runtime, log, version, station and early-finish fields. RequestEarlyFinish
        /// and the version-change Stop run under it, while Enqueue and the explicit Stop calls run
        /// outside it.
        /// </summary>
        private readonly object runtimeGate = new();
        public float baseSpeed = 0f;

        /// <summary>
        /// Builds the segment, makes sure a runtime matching the current reset version exists, and
        /// lets that runtime enqueue its prepare and execute phases. phase names the stage reached,
        /// so ReportFailure can tell rejected input, host setup and enqueue failures apart.
        /// </summary>
        public void AckermannGo(float srcX, float srcY, int srcId,
            float dstX, float dstY, int dstId, int trackId,
            float speed, bool reverse, float carDirectionBias,
            bool enableCarAbsoluteDirection, float carAbsoluteDirection,
            bool lateralControl, int lateralMin, int lateralMax, params float[] typeInfo)
        {
            AckermannDiagnosticLog log;
            // Gets the log before anything can fail, reusing the log kept in the field or the
            // current runtime's, or creating a new one, so even invalid input is reported.
            lock (runtimeGate) log = ackermannLog ??= ackermannRuntime?.Diagnostics ?? AckermannHostRuntime.CreateDiagnostics();
            string phase = "InputRejected";
            try
            {
                var segment = AckermannSegment.Create(
                    srcX, srcY, srcId, dstX, dstY, dstId, trackId, speed,
                    reverse, carDirectionBias,
                    enableCarAbsoluteDirection, carAbsoluteDirection,
                    lateralControl, lateralMin, lateralMax, typeInfo);
                phase = "HostSetupFailed";
                AckermannQueueRuntime runtime;
                lock (runtimeGate)
                {
                    PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
                    long resetVersion = pilot.MotionResetVersion;
                    pilot.ValidateMotionReset(resetVersion);
                    // A runtime made under an older reset version is stopped and replaced, along
                    // with a new diagnostics log; with an unchanged version the same runtime and
                    // log are reused. Example: a runtime tagged 3 while the pilot is now at 4 is
                    // stopped, and the new one is tagged 4.
                    if (ackermannRuntime is not null && ackermannResetVersion != resetVersion)
                    {
                        ackermannRuntime.Stop();
                        ackermannRuntime = null;
                        log = AckermannHostRuntime.CreateDiagnostics();
                    }
                    // The runtime is given TryLock and Leave and handles station locking itself,
                    // unlike CarIn and CarOut, where this class does it.
                    runtime = ackermannRuntime ??= AckermannHostRuntime.Create(TryLock, Leave, diagnosticLog: log);
                    ackermannResetVersion = resetVersion;
                    ackermannLog = log = runtime.Diagnostics;
                }
                phase = "EnqueueFailed";
                // The enqueue callback calls Queue directly rather than QueueMotion, so these
                // phases are not wrapped by this class's version check.
                runtime.Enqueue(segment, (prepare, execute) => Queue(prepare, execute));
                lock (runtimeGate)
                {
                    // Bound only once, to the pilot seen after the first successful enqueue.
                    if (ackermannPilot is null && MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self is PilotDefinition self)
                    {
                        ackermannPilot = self;
                        self.BindAckermannScript(this);
                    }
                }
            }
            catch (Exception ex)
            {
                log.ReportFailure(ex, phase, $"{srcId}→{dstId}");
                // If no runtime survived, a log created for this call is dropped so the next call
                // starts a new one; a log that belongs to a live runtime is kept.
                lock (runtimeGate) { if (ackermannRuntime is null && ReferenceEquals(ackermannLog, log)) ackermannLog = null; }
                throw;
            }
        }
        /// <summary>
        /// Parses a comma-separated id list with invariant culture. Empty entries are skipped,
        /// surrounding spaces are allowed and duplicates collapse, so "3, ,5,3" gives {3, 5}. A bad
        /// entry throws FormatException before any state changes, and a new set is ignored while an
        /// early-finish request is still pending.
        /// </summary>
        internal void SetEarlyFinishStations(string stationIds)
        {
            var stations = stationIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)).ToHashSet();
            lock (runtimeGate)
                if (earlyFinishRequest is null || earlyFinishRequest.IsCompleted)
                    earlyFinishStations = stations;
        }
        /// <summary>
        /// Needs a bound pilot and a station set, and the runtime decides where it may stop through
        /// earlyFinishStations.Contains. If the runtime returns the request already being tracked,
        /// nothing new is reported or observed.
        /// </summary>
        public void RequestAckermannEarlyFinish()
        {
            lock (runtimeGate)
            {
                if (ackermannPilot is null || earlyFinishStations is null)
                    throw new InvalidOperationException("提前结束需要当前单车脚本及 S 已确认的可停站。");
                Task<AckermannEarlyFinishResult> request = ackermannRuntime!.RequestEarlyFinish(earlyFinishStations.Contains);
                if (ReferenceEquals(request, earlyFinishRequest))
                    return;
                earlyFinishRequest = request;
                ackermannPilot.ReportAckermannEarlyFinish(this, "requested", null, null);
                _ = ObservEarlyFinish(request);
            }
        }
        /// <summary>
        /// Maps the outcome to stopped, unavailable or faulted, and reports it only if this request
        /// is still the current one, so a replaced request stays silent.
        /// </summary>
        private async Task ObservEarlyFinish(Task<AckermannEarlyFinishResult> request)
        {
            AckermannEarlyFinishResult? result = null;
            string? reason = null;
            string state;
            try { result = await request.ConfigureAwait(false); state = "stopped"; }
            catch (Exception ex)
            {
                state = ex is AckermannEarlyFinishUnavailableException ? "unavailable" : "faulted";
                reason = ex.Message;
            }
            lock (runtimeGate)
                if (ReferenceEquals(request, earlyFinishRequest))
                    ackermannPilot!.ReportAckermannEarlyFinish(this, state, result, reason);
        }
        /// <summary>
        /// Throws when no runtime has been created or configured; otherwise stops it outside the
        /// lock.
        /// </summary>
        public void StopAckermann()
        {
            AckermannQueueRuntime runtime;
            lock (runtimeGate) runtime = ackermannRuntime ?? throw new InvalidOperationException("No Ackermann runtime exists.");
            runtime.Stop();
        }
        /// <summary>
        /// Accepts a runtime only once. It is tagged with the current reset version, or 0 when
        /// there is no pilot, so the next AckermannGo keeps it only if the pilot's version still
        /// matches.
        /// </summary>
        public void ConfigureAckermannRuntime(AckermannQueueRuntime runtime)
        {
            if (runtime is null) throw new ArgumentNullException(nameof(runtime));
            lock (runtimeGate)
            {
                if (ackermannRuntime is not null) throw new InvalidOperationException("An Ackermann runtime is already configured.");
                ackermannRuntime = runtime;
                ackermannResetVersion = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionResetVersion ?? 0L;
                ackermannLog = runtime.Diagnostics;
            }
        }

        // ---- FleetGo ----
        public void FleetGo(float srcX, float srcY, int srcId, float dstX, float dstY, int dstId,
            int trackId, float speed, bool reverse, float carDirectionBias,
            bool enableCarAbsoluteDirection, float carAbsoluteDirection,
            bool lateralControl, int lateralMin, int lateralMax, params float[] typeInfo)
        {
            // Follows the same flow as AckermannGo over a separate runtime, log and reset version,
            // without pilot binding or early finish.
            AckermannDiagnosticLog log;
            lock (runtimeGate) log = fleetLog ??= fleetRuntime?.Diagnostics ?? AckermannHostRuntime.CreateDiagnostics();
            string phase = "InputRejected";
            try
            {
                var segment = AckermannSegment.Create(srcX, srcY, srcId, dstX, dstY, dstId, trackId, speed,
                    reverse, carDirectionBias, enableCarAbsoluteDirection, carAbsoluteDirection,
                    lateralControl, lateralMin, lateralMax, typeInfo);
                phase = "HostSetupFailed";
                FleetQueueRuntime runtime;
                lock (runtimeGate)
                {
                    PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
                    long resetVersion = pilot.MotionResetVersion;
                    pilot.ValidateMotionReset(resetVersion);
                    if (fleetRuntime is not null && fleetResetVersion != resetVersion)
                    {
                        fleetRuntime.Stop();
                        fleetRuntime = null;
                        log = AckermannHostRuntime.CreateDiagnostics();
                    }
                    runtime = fleetRuntime ??= FleetHostRuntime.Create(TryLock, Leave, diagnosticLog: log);
                    fleetResetVersion = resetVersion;
                    fleetLog = log = runtime.Diagnostics;
                }
                phase = "EnqueueFailed";
                runtime.Enqueue(segment, (prepare, execute) => Queue(prepare, execute));
            }
            catch (Exception ex)
            {
                // The route label carries a Fleet prefix to set these failures apart from
                // single-vehicle segments.
                log.ReportFailure(ex, phase, $"Fleet {srcId}→{dstId}");
                lock (runtimeGate) { if (fleetRuntime is null && ReferenceEquals(fleetLog, log)) fleetLog = null; }
                throw;
            }
        }
        /// <summary>
        /// Throws when no fleet runtime exists; otherwise stops it outside the lock.
        /// </summary>
        public void StopFleetGo()
        {
            FleetQueueRuntime runtime;
            lock (runtimeGate) runtime = fleetRuntime ?? throw new InvalidOperationException("No FleetGo runtime exists.");
            runtime.Stop();
        }
        /// <summary>
        /// Accepts a fleet runtime only once, tagged like ConfigureAckermannRuntime so a later
        /// version change replaces it.
        /// </summary>
        public void ConfigureFleetRuntime(FleetQueueRuntime runtime)
        {
            if (runtime is null) throw new ArgumentNullException(nameof(runtime));
            lock (runtimeGate)
            {
                if (fleetRuntime is not null) throw new InvalidOperationException("A FleetGo runtime is already configured.");
                fleetRuntime = runtime;
                fleetResetVersion = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionResetVersion ?? 0L;
                fleetLog = runtime.Diagnostics;
            }
        }
        /// <summary>
        /// The sonic and GA open and stop commands write pilot flags at once on the caller's
        /// thread, not through the queue. Opening needs the matching config master switch to be on.
        /// </summary>
        public static void OpenSonic()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            if (MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf is null || !MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.UseUltrasonicAvoidance)
                throw new InvalidOperationException("超声避障总开关已关（PilotConfig.UseUltrasonicAvoidance），无法临时打开。");
            pilot.ShieldUltrasonicAvoid = false;
            pilot.ReportTestOperation("OpenSonic：临时开（Shield=false）");
        }
        /// <summary>
        /// Unlike the other sonic toggles, masking the side probes is queued, so it takes effect in
        /// order after earlier motions; the pilot is captured at call time.
        /// </summary>
        public void SetSonicSide(bool enabled)
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            QueueMotion(_ => { }, _ =>
            {
                pilot.MaskSonicSideProbes = enabled;
                pilot.ReportTestOperation($"SetSonicSide({enabled})");
            });
        }
        /// <summary>
        /// Shielding needs no config check and always applies.
        /// </summary>
        public static void StopSonic()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            pilot.ShieldUltrasonicAvoid = true;
            pilot.ReportTestOperation("StopSonic：临时关（Shield=true）");
        }
        /// <summary>
        /// Reopens only the tire source, and only while UseGeneralAvoidance is on.
        /// </summary>
        public static void OpenGaTire()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            if (MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf is null || !MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.UseGeneralAvoidance)
                throw new InvalidOperationException("GA总开关已关（PilotConfig.UseGeneralAvoidance），无法临时打开轮胎源。");
            pilot.ShieldGaTire = false;
            pilot.ReportTestOperation("OpenGaTire：轮胎源临时开（ShieldGaTire=false）");
        }
        /// <summary>
        /// Shielding the tire source has no config check.
        /// </summary>
        public static void StopGaTire()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            pilot.ShieldGaTire = true;
            pilot.ReportTestOperation("StopGaTire：轮胎源临时关（ShieldGaTire=true）");
        }
        /// <summary>
        /// Reopens only the main camera source, and only while UseGeneralAvoidance is on.
        /// </summary>
        public static void OpenGaMain()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            if (MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf is null || !MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.UseGeneralAvoidance)
                throw new InvalidOperationException("GA总开关已关（PilotConfig.UseGeneralAvoidance），无法临时打开主相机源。");
            pilot.ShieldGaMain = false;
            pilot.ReportTestOperation("OpenGaMain：主相机源临时开（ShieldGaMain=false）");
        }
        /// <summary>
        /// Shielding the main camera source has no config check.
        /// </summary>
        public static void StopGaMain()
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            pilot.ShieldGaMain = true;
            pilot.ReportTestOperation("StopGaMain：主相机源临时关（ShieldGaMain=true）");
        }
}
}
