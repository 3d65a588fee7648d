/*
 * Drives the vehicle under a car in one or two camera-guided modules, each split into a sensing
 * phase and a blind odometry phase. RunBeforeReset owns one FlowContext that holds the temporary
 * world odometry, the single tracker, the no-target timer and the saved avoidance settings, and
 * its helpers read and change that shared state. While sensing, camera poses pass through a
 * PoseConditioner, and each accepted pose becomes a world goal and a new or updated trajectory.
 * Once the projected remain falls within the blind threshold, the module finishes on odometry
 * alone. After the last module the flow stops, restores avoidance, waits up to 5 s to settle and
 * yields false, which RunBlocking takes as completion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using Foundation;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.CarAccess
{
    /// <summary>
    /// 钻车总流程。1 表示“钻第 1 组车”，2 表示“钻第 1、2 组车”。
    /// </summary>
    public sealed class CarIn : MovementDefinition
    {
        /// <summary>
        /// Default wait before a lost target stops tracking. Module 2 may start with a longer
        /// configured grace, and its first accepted pose drops the hold back to this value.
        /// </summary>
        private const float NoTargetHoldSeconds = 0.15f;
        /// <summary>
        /// Avoidance area written to the pilot's AreaChoose while the flow holds ultrasonic off.
        /// The previous area is saved in areaChooseBefore and put back on restore.
        /// </summary>
        private const int UnderCarAvoidArea = 1;
        /// <summary>
        /// Number of modules to run, checked in the constructor to be 1 or 2. It also picks the
        /// camera and the drive direction.
        /// </summary>
        private readonly int _tireNum;

        /// <summary>
        /// Invoked after module 1 arrives, before any next module or the final stop.
        /// </summary>
        internal Action FirstPairReached { get; init; }

        /// <summary>
        /// Optional. Every Record call and the Track wrap are skipped when it is null, and the same
        /// logger is handed to the pre-alignment and the tracker.
        /// </summary>
        internal CarAccessDiagnosticLogger Diagnostics { get; set; }

        /// <summary>
        /// Mutable state shared by every phase of one run. RunBeforeReset creates a fresh instance
        /// each time, and the methods below read and change these fields instead of passing values
        /// along.
        /// </summary>
        private sealed class FlowContext
        {
            /// <summary>
            /// Created by the first FollowTrajectory call and kept across modules, so module 2
            /// updates the same line. Null after StopTracking.
            /// </summary>
            public DynamicRelativeLineTracking tracking;
            public float maxSpeed;
            public TempWorldOdom worldOdom;
            public PilotConfig conf;
            public CarIn owner;

            // 第 2 组车底残差限幅；Th 为度单位。
            public bool enableYThCommandLimit;
            /// <summary>
            /// World goal used by LimitCommand. It is copied from the real goal on each accepted
            /// pose, not from the extended track goal.
            /// </summary>
            public float limitGoalX;
            public float limitGoalY;
            public float limitGoalTh;
            /// <summary>
            /// 0 means forward with the tire camera (two modules) and 180 means backward with the
            /// main camera (one module). Used for the remain projection, goal extension and
            /// trajectory building.
            /// </summary>
            public float carDirection;
            public float yFreeRemainMm;
            public float yTotalLimitMm;
            public float yStepLimitMm;
            public float thTotalLimitDeg;
            public float thStepLimitDeg;
            /// <summary>
            /// Previous filtered Y and Th with their valid flags, passed by ref so
            /// FilterBodyCommand can work against the last cycle's output. Cleared at each module
            /// start.
            /// </summary>
            public float lastLimitedY;
            public bool hasLastLimitedY;
            public float lastLimitedTh;
            public bool hasLastLimitedTh;

            // 无目标最长保持。
            public Stopwatch noTargetClock;
            /// <summary>
            /// Timeout compared against noTargetClock. It is reset to the default at each module
            /// start and raised for module 2 by CarAccInModule2SenseGraceSeconds when that value is
            /// finite and positive.
            /// </summary>
            public float noTargetHoldSeconds;

            // 钻车流程独占超声/避障区。
            public bool sonicStoppedByFlow;
            /// <summary>
            /// AreaChoose value taken before StopSonicForFlow overwrote it. It stays 0 if no pilot
            /// instance existed at that moment.
            /// </summary>
            public int areaChooseBefore;
            /// <summary>
            /// Camera pose bias resolved once per run. ApplyPoseBias multiplies X by the camera's
            /// look-axis factor and adds Y and Th directly.
            /// </summary>
            public float poseBiasX;
            public string cameraName;
            public float poseBiasY;
            public float poseBiasTh;

            /// <summary>
            /// Stops the tracker and the chassis and forgets the tracker, so a later
            /// FollowTrajectory would build a new one. It is called on no-target timeout, after all
            /// modules, and again in finally, so it can run more than once per run.
            /// </summary>
            internal void StopTracking()
            {
                tracking?.Stop();
                tracking = null;
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionChassis?.Stop();
            }

            internal Twist2D LimitCommand(Twist2D command)
            {
                // Enabled only in module 2, between an accepted pose and the blind switch.
                // Otherwise commands pass through unchanged.
                if (!enableYThCommandLimit) return command;

                // Takes a fresh odometry snapshot on every call. From it, the code measures remain
                // and the Y and Th error against limitGoal, and FilterBodyCommand combines these
                // with the configured free-remain, total and step limits.
                var (x, y, th) = worldOdom.SnapshotMm();
                float remain = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                    limitGoalX, limitGoalY, limitGoalTh, x, y, th, carDirection);
                var (_, byError, thError) = LessMath.SolveTransform2D(
                    Tuple.Create(x, y, th), Tuple.Create(limitGoalX, limitGoalY, limitGoalTh));
                return UnderCarYLimit.FilterBodyCommand(
                    command, byError, thError, remain,
                    yFreeRemainMm, yTotalLimitMm, yStepLimitMm,
                    thTotalLimitDeg, thStepLimitDeg,
                    ref lastLimitedY, ref hasLastLimitedY,
                    ref lastLimitedTh, ref hasLastLimitedTh);
            }

            internal void ThrowIfTrackingFaulted()
            {
                tracking?.ThrowIfFaulted();
            }

            internal void TickTracking()
            {
                // Ticks only once the tracker reports ready. Before the first trajectory, or after
                // a stop, this does nothing.
                if (tracking != null && tracking.IsReady) tracking.Tick();
            }

            /// <summary>
            /// Called in every cycle where the conditioner reports no observation or a rejected
            /// pose. The first call starts the clock; later calls stop tracking once the hold has
            /// run out.
            /// </summary>
            internal void HoldNoTarget(string reason)
            {
                if (noTargetClock == null)
                {
                    noTargetClock = Stopwatch.StartNew();
                    owner.Diagnostics?.Record("CarIn",
                        state: "NoTargetHoldStart",
                        arrival: $"reason={reason};timeout={noTargetHoldSeconds:F2}");
                }

                // With no tracker there is nothing to stop, and before the timeout tracking keeps
                // running. Example: with a 0.15 s hold, a call at 0.10 s returns here. At 0.16 s
                // tracking stops, and later calls return here because tracking is then null.
                if (tracking == null || noTargetClock.Elapsed.TotalSeconds < noTargetHoldSeconds) return;

                double elapsed = noTargetClock.Elapsed.TotalSeconds;
                owner.Diagnostics?.Record("CarIn", state: "NoTargetStopping",
                    arrival: $"reason={reason};elapsed={elapsed:F3};timeout={noTargetHoldSeconds:F2}");
                var stop = Stopwatch.StartNew();
                StopTracking();
                Chronicle.Toast(reason + "超时，停车等待目标", "CarIn");
                owner.Diagnostics?.Record("CarIn", state: "NoTargetStop",
                    arrival: $"{reason};elapsed={elapsed:F3};stopMs={stop.Elapsed.TotalMilliseconds:F0}");
            }

            /// <summary>
            /// Passed to the conditioner each cycle. True once the clock has run past the hold;
            /// false while no loss has begun or the hold is still running.
            /// </summary>
            internal bool NoTargetExpired() => noTargetClock != null &&
                noTargetClock.Elapsed.TotalSeconds >= noTargetHoldSeconds;

            internal void StopSonicForFlow(string detail)
            {
                // The flag stops a second call from overwriting the saved area, which would lose
                // the original value.
                if (sonicStoppedByFlow) return;
                AGV.StopSonic();
                var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
                if (pilot != null)
                {
                    areaChooseBefore = pilot.AreaChoose;
                    pilot.AreaChoose = UnderCarAvoidArea;
                }

                sonicStoppedByFlow = true;
                owner.Diagnostics?.Record("CarIn", state: "StopSonic",
                    arrival: $"{detail};area={UnderCarAvoidArea};areaWas={areaChooseBefore}");
                Chronicle.Toast($"钻车关超声/避障区{UnderCarAvoidArea}", "CarIn");
            }

            internal void RestoreSonic(string detail)
            {
                // Does nothing unless this flow turned avoidance off, so the call in finally after
                // a normal restore has no effect.
                if (!sonicStoppedByFlow) return;
                var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
                if (pilot != null)
                {
                    // Clears the ultrasonic shield and puts back the saved area. The flag is reset
                    // even when no pilot instance exists.
                    pilot.ShieldUltrasonicAvoid = false;
                    pilot.AreaChoose = areaChooseBefore;
                }

                sonicStoppedByFlow = false;
                owner.Diagnostics?.Record("CarIn", state: "OpenSonic",
                    arrival: $"{detail};area={areaChooseBefore}");
                Chronicle.Toast($"钻车开超声/避障区{areaChooseBefore}", "CarIn");
            }

            // 仅扩展控制目标，图与到位判定继续用真实目标。
            internal System.ValueTuple<float, float, float> TrackGoal(ref ModuleGoal goal)
            {
                // Offsets the goal along carDirection by trackExtendMm. Only module 1 of a
                // two-module run has a nonzero extend. The ref goal is only read here.
                return RelativeLineGeometry.ExtendWorldGoalAlongDrive(
                    (goal.goalX, goal.goalY, goal.goalTh),
                    carDirection, goal.trackExtendMm);
            }

            /// <summary>
            /// Example: with poseBiasY 5, a raw Y of 12 becomes 17. X gets poseBiasX times the
            /// look-axis factor, and the angle is normalised after Th bias is added.
            /// </summary>
            internal System.ValueTuple<float, float, float> ApplyPoseBias(float x, float y, float th) =>
                new System.ValueTuple<float, float, float>(
                    x + poseBiasX * PoseSearchDirection.LookAxisX(cameraName),
                    y + poseBiasY,
                    RelativeLineGeometry.NormalizeLineAngle(th + poseBiasTh));

            internal IEnumerable<bool> FollowTrajectory(Trajectory2D trajectory)
            {
                // Once a tracker exists, a new trajectory replaces its line without yielding. A
                // refused update means the tracker has ended, and the flow throws.
                if (tracking != null)
                {
                    if (!tracking.RequestTrajectoryUpdate(trajectory))
                    {
                        throw new InvalidOperationException("动态跟线已结束，不能更新线路。");
                    }
                    yield break;
                }

                // The first trajectory builds the tracker from the max speed, the temporary
                // odometry as pose source and CarAccGoalReachMm, and hooks LimitCommand as the
                // command filter.
                tracking = new DynamicRelativeLineTracking(
                    maxSpeed,
                    worldOdom.ReadPoseMeters,
                    conf.CarAccGoalReachMm)
                {
                    Diagnostics = owner.Diagnostics,
                    FilterCommand = LimitCommand,
                };
                // Passes the tracker's start sequence through, so the caller keeps yielding while
                // the tracker starts.
                foreach (bool each in tracking.Start(trajectory))
                {
                    yield return each;
                }
            }
        }

        public CarIn(int tireNum)
        {
            // Anything other than 1 or 2 modules fails at construction rather than mid-run.
            if (tireNum != 1 && tireNum != 2)
                throw new ArgumentOutOfRangeException(nameof(tireNum), "TireNum 必须是 1 或 2。");
            _tireNum = tireNum;
        }

        /// <summary>
        /// Wraps the flow in the pilot's car-access and resettable motion helpers. The movement
        /// itself is in RunBeforeReset.
        /// </summary>
        public override IEnumerable<bool> Get() =>
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                .RunResettableMotion(
                    MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                        .WithCarAccessGa(RunBeforeReset()));

        /// <summary>
        /// 把协程动作作为单一完整会话阻塞执行。外层任务只负责等待和传递成功/失败；
        /// 取消、异常或非完成停止都会抛出异常。
        /// </summary>
        public void RunBlocking(string taskName = "Simple.CarIn")
        {
            // Both are written by the local iterator Run as the DriveTask enumerates it, and read
            // here after the task leaves the running list.
            Exception failure = null;
            bool completed = false;
            var task = new DriveTask(Run(), taskName);
            // Busy-waits until the host no longer lists the task. There is no timeout, so this
            // blocks for as long as the motion runs.
            SpinWait.SpinUntil(() => !DriveTask.GetRunningTasks().Contains(task));
            // An exception from the flow is rethrown first, ahead of any check on the host's stop
            // reason.
            if (failure != null) throw failure;
            // A stop reason of -1 is reported as a failure.
            if (task.stopped_reason == -1)
                throw new InvalidOperationException(taskName + "执行失败，请检查宿主DriveTask日志。");
            // Success needs both the completion flag and stop reason 0. For example, reason 0 with
            // completed false, from a stop before the final false, still throws.
            if (!completed || task.stopped_reason != 0)
                throw new OperationCanceledException(taskName + "已取消或未完成，不能作为调度成功。");

            IEnumerable<bool> Run()
            {
                IEnumerable<bool> source = Get();
                if (Diagnostics != null) source = Diagnostics.Track(source);
                using (var enumerator = source.GetEnumerator())
                {
                    while (true)
                    {
                        bool hasNext;
                        // Keeps the exception for RunBlocking and rethrows it so the host task
                        // also sees it.
                        try { hasNext = enumerator.MoveNext(); }
                        catch (Exception exception)
                        {
                            failure = exception;
                            throw;
                        }
                        if (!hasNext) break;
                        bool next = enumerator.Current;
                        // false is the flow's completion step. completed is set before yielding
                        // it, so it is true even if the host never resumes the iterator, and the
                        // loop stops right after.
                        if (!next) completed = true;
                        yield return next;
                        if (completed) break;
                    }
                }

                // Reached both after the false step and when the sequence simply runs out; both
                // count as completed.
                completed = true;
            }
        }

        private IEnumerable<bool> RunBeforeReset()
        {
            var cfg = new FlowContext { owner = this };
            cfg.conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
                ?? throw new InvalidOperationException("C层配置尚未加载。");
            // Two modules run forward on the tire camera at heading 0; one module runs backward on
            // the main camera at heading 180.
            bool second = _tireNum == 2;
            cfg.carDirection = second ? 0f : 180f;
            cfg.cameraName = second ? "tirecam" : "maincam";
            Chronicle.Toast($"{(second ? "前相机前进" : "后相机后退")}钻{_tireNum}对", "CarIn");
            cfg.maxSpeed = cfg.conf.CarAccInMaxSpeed;
            // switchBlind is the remain at which sensing ends and the module finishes on odometry.
            // goalReach is the remain that counts as arrival for a non-final module.
            float switchBlind = cfg.conf.CarAccInSwitchBlindMm;
            float goalReach = cfg.conf.CarAccGoalReachMm;
            float segmentExtend = cfg.conf.CarAccInSegmentExtendMm;
            if (!float.IsFinite(goalReach) || goalReach <= 0f)
                throw new InvalidOperationException("CarAccGoalReachMm 无效。");
            // Only a two-module run extends module 1's track, so only that case needs a positive
            // extend.
            if (_tireNum == 2 && (!float.IsFinite(segmentExtend) || segmentExtend <= 0f))
                throw new InvalidOperationException("CarAccInSegmentExtendMm 无效。");
            Diagnostics?.Record("CarIn", state: "Start",
                arrival: $"tireNum={_tireNum};camera={cfg.cameraName};dir={cfg.carDirection};maxSpeed={cfg.maxSpeed:F3};switchBlind={switchBlind:F0};goalReach={goalReach:F0};segmentExtend={(_tireNum == 2 ? segmentExtend : 0f):F0}");
            cfg.yFreeRemainMm = cfg.conf.CarAccInYFreeRemainMm;
            cfg.yTotalLimitMm = cfg.conf.CarAccInYTotalLimitMm;
            cfg.yStepLimitMm = cfg.conf.CarAccInYStepLimitMm;
            cfg.thTotalLimitDeg = cfg.conf.CarAccInThTotalLimitDeg;
            cfg.thStepLimitDeg = cfg.conf.CarAccInThStepLimitDeg;
            // The Y/Th limits apply only in module 2, so they are validated only for two-module
            // runs. Zero is allowed; negative or non-finite values are refused.
            if (_tireNum == 2 &&
                (!float.IsFinite(cfg.yFreeRemainMm) || cfg.yFreeRemainMm < 0f ||
                 !float.IsFinite(cfg.yTotalLimitMm) || cfg.yTotalLimitMm < 0f ||
                 !float.IsFinite(cfg.yStepLimitMm) || cfg.yStepLimitMm < 0f ||
                 !float.IsFinite(cfg.thTotalLimitDeg) || cfg.thTotalLimitDeg < 0f ||
                 !float.IsFinite(cfg.thStepLimitDeg) || cfg.thStepLimitDeg < 0f))
            {
                throw new InvalidOperationException("CarIn 车底第二段 Y/Th 限幅配置无效。");
            }
            // Resolved for the active camera once, then applied to every pose read in every
            // module.
            var bias = PoseSearchDirection.ResolvePoseBias(cfg.conf, cfg.cameraName, true);
            cfg.poseBiasX = bias.Item1;
            cfg.poseBiasY = bias.Item2;
            cfg.poseBiasTh = bias.Item3;
            // Each module builds its PoseConditioner with this frame count, and values below 1 are
            // refused.
            if (cfg.conf.CarAccInYAvgFrames < 1)
            {
                throw new InvalidOperationException("CarAccIn Y/Th 平均帧数无效。");
            }

            if (!float.IsFinite(cfg.maxSpeed) || cfg.maxSpeed <= 0f)
                throw new InvalidOperationException("CarIn 速度配置无效。");
            var painter = UI.GetPainter("GeneralFollowing");
            // Cleared before the try, so finally and the helpers see no stale tracker or clock.
            cfg.tracking = null;
            cfg.noTargetClock = null;
            if (!float.IsFinite(cfg.conf.CarAccOdomScale) || cfg.conf.CarAccOdomScale <= 0f)
                throw new InvalidOperationException("CarAccOdomScale 无效。");
            // The scale must be finite and positive. TempWorldOdom builds the temporary world
            // frame from this BlindOdometry.
            var blind = new BlindOdometry { Scale = cfg.conf.CarAccOdomScale };
            cfg.worldOdom = new TempWorldOdom(blind);
            cfg.enableYThCommandLimit = false;
            cfg.limitGoalX = 0f; cfg.limitGoalY = 0f; cfg.limitGoalTh = 0f;
            cfg.lastLimitedY = 0f; cfg.hasLastLimitedY = false;
            cfg.lastLimitedTh = 0f; cfg.hasLastLimitedTh = false;
            cfg.noTargetHoldSeconds = NoTargetHoldSeconds;
            cfg.sonicStoppedByFlow = false; cfg.areaChooseBefore = 0;
            // The try covers the whole motion, so finally restores avoidance, stops tracking and
            // clears drawings on completion, on an exception or on early disposal of the iterator.
            try
            {
                var pilotForOdom = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                    ?? throw new InvalidOperationException("C层尚未初始化。");
                // Zeroes the temporary world frame at the start pose. Every goal and remain below
                // lives in this frame.
                cfg.worldOdom.CaptureZero(pilotForOdom);
                Diagnostics?.Record("CarIn", state: "TempWorldZero", arrival: $"scale={blind.Scale:F3}");

                // Reused across modules; its fields are reset at each module start.
                ModuleGoal goal = default;
                // isFinal is true only on the last step, and it decides how arrival is judged in
                // the blind loop.
                for (int step = 1; step <= _tireNum; step++)
                {
                    cfg.noTargetClock = null;
                    cfg.noTargetHoldSeconds = NoTargetHoldSeconds;
                    if (step == 2)
                    {
                        // Example: a grace of 0.8 keeps tracking for 0.8 s without a pose, until
                        // the first accepted pose returns the hold to 0.15 s.
                        float grace = cfg.conf.CarAccInModule2SenseGraceSeconds;
                        if (float.IsFinite(grace) && grace > 0f)
                        {
                            cfg.noTargetHoldSeconds = grace;
                        }
                    }
                    bool sensing = true;
                    bool hasGoal = false;
                    goal.goalX = 0f; goal.goalY = 0f; goal.goalTh = 0f;
                    bool needTrajectory = false;
                    // Only module 1 of a two-module run gets an extended track, so the line runs
                    // past the first goal while arrival is still judged against the real goal by
                    // goalReach.
                    goal.trackExtendMm = step == 1 && _tireNum == 2 ? segmentExtend : 0f;
                    bool isFinal = step >= _tireNum;
                    Diagnostics?.Record("CarIn", state: "ModuleStart",
                        arrival: $"module={step};final={(isFinal ? 1 : 0)};" +
                                 $"trackExtend={goal.trackExtendMm:F0};" +
                                 $"yThLimit={(step == 2 ? 1 : 0)};" +
                                 $"noTargetHold={cfg.noTargetHoldSeconds:F2}");
                    // Limiting stays off until a pose is accepted in this module, then follows
                    // this flag.
                    bool limitThisModule = step == 2;
                    cfg.enableYThCommandLimit = false;
                    cfg.lastLimitedY = 0f; cfg.hasLastLimitedY = false;
                    cfg.lastLimitedTh = 0f; cfg.hasLastLimitedTh = false;
                    // The search starts at the camera's default X guess and Y 0; both follow
                    // accepted poses later.
                    float searchX = PoseSearchDirection.InitialGuessXMm(cfg.cameraName);
                    float searchY = 0f;
                    bool searchAnchored = false;
                    float searchAnchorX = 0f;
                    // A new conditioner per module keeps gating history from module 1 out of
                    // module 2.
                    var conditioner = new PoseConditioner(cfg.conf.CarAccInYAvgFrames);
                    int readCount = 0;
                    Diagnostics?.Record("CarIn", state: "SenseEnter",
                        arrival: $"module={step};searchX={searchX:F0};searchY={searchY:F0}");

                    (float, float, float, long, long)? pending = null;
                    // Only module 1 runs pre-alignment. Its InitialPose, if any, replaces the
                    // first camera read in the loop below.
                    if (step == 1)
                    {
                        var pre = new CarAccPreAlignment(cfg.conf, cfg.worldOdom, cfg.cameraName, searchX, Diagnostics, "CarIn");
                        foreach (bool each in pre.Run(pilotForOdom))
                        {
                            yield return each;
                        }
                        pending = pre.InitialPose;
                    }

                    while (sensing)
                    {
                        // Surfaces any fault raised inside the tracker before this cycle does more
                        // work.
                        cfg.ThrowIfTrackingFaulted();
                        painter.Clear();
                        var sensePilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                            ?? throw new InvalidOperationException("C层尚未初始化。");
                        // Odometry is integrated once per cycle, before the snapshot and the pose
                        // read.
                        cfg.worldOdom.Integrate(sensePilot);
                        var (odomX, odomY, odomTh) = cfg.worldOdom.SnapshotMm();
                        var readClock = Stopwatch.StartNew();
                        // pending is used once. The first cycle of module 1 may take the
                        // pre-alignment pose; every other cycle reads the camera at the current
                        // search point.
                        var pose = pending ?? TireCameraPose.Read(cfg.cameraName, searchX, searchY);
                        pending = null;
                        double readMs = readClock.Elapsed.TotalMilliseconds;
                        readCount++;
                        // Logs only the first read of a module and any read that takes 50 ms or
                        // more.
                        if (readCount == 1 || readMs >= 50d) Diagnostics?.Record("CarIn", state: "PoseRead",
                            arrival: $"module={step};i={readCount};ms={readMs:F1};hit={(pose.HasValue ? "1" : "0")};x={searchX:F0}");

                        // 每周期从原始探测取值。
                        bool hasObservation = false;
                        float rawX = 0f, rawY = 0f, rawTh = 0f;
                        float measX = 0f, measY = 0f, measTh = 0f;
                        long refreshCounter = 0, frameCounter = 0;
                        if (pose.HasValue)
                        {
                            var observation = pose.Value;
                            rawX = observation.Item1;
                            rawY = observation.Item2;
                            rawTh = observation.Item3;
                            refreshCounter = observation.Item4;
                            frameCounter = observation.Item5;
                            // A non-finite pose stops the flow with an exception instead of
                            // reaching the conditioner.
                            if (!float.IsFinite(rawX) || !float.IsFinite(rawY) ||
                                !float.IsFinite(rawTh))
                            {
                                throw new InvalidOperationException("目标位姿包含非有限数值。");
                            }
                            (measX, measY, measTh) = cfg.ApplyPoseBias(rawX, rawY, rawTh);
                            hasObservation = true;
                        }
                        // The conditioner gates the measurement and returns the command pose.
                        // accepted says whether that command may become a new goal, and gate says
                        // why or why not.
                        bool accepted = conditioner.TryStep(
                            hasObservation, measX, measY, measTh, refreshCounter, frameCounter,
                            cfg.NoTargetExpired(), out float cmdX, out float cmdY, out float cmdTh,
                            out PoseGateKind gate, out string gateReason, out float jump, out float allowJump, out int beats);

                        switch (gate)
                        {
                            // Missing or rejected poses start or continue the no-target hold; any
                            // goal and trajectory already set stay in use meanwhile.
                            case PoseGateKind.NoObservation:
                            case PoseGateKind.Rejected:
                                cfg.HoldNoTarget(string.IsNullOrEmpty(gateReason) ? "无目标" : gateReason);
                                break;
                            case PoseGateKind.Accepted:
                            case PoseGateKind.Relocked:
                                // A usable pose cancels the hold, and in module 2 it also ends the
                                // longer initial grace.
                                cfg.noTargetClock = null;
                                if (step == 2) cfg.noTargetHoldSeconds = NoTargetHoldSeconds;
                                break;
                        }

                        if (gate == PoseGateKind.Rejected) Diagnostics?.Record("CarIn", state: "PoseHold",
                            arrival: $"raw={rawX:F1},{rawY:F1},{rawTh:F2};meas={measX:F1},{measY:F1},{measTh:F2};" +
                                     $"jump={jump:F0};allow={allowJump:F0};beats={beats}");
                        else if (gate == PoseGateKind.Relocked) Diagnostics?.Record("CarIn", state: "PoseRelock",
                            arrival: $"from={conditioner.RelockFromX:F1},{conditioner.RelockFromY:F1};to={measX:F1},{measY:F1};n=5;jump={jump:F0}");

                        if (gate == PoseGateKind.Accepted || gate == PoseGateKind.Relocked)
                        {
                            // 搜索点只跟随有效观测更新：无目标保持原点，搜索靠近不会改写入口。
                            if (!searchAnchored)
                            {
                                // The first accepted X in a module becomes the anchor. Later
                                // search X values are clamped against it for the active camera.
                                searchAnchorX = conditioner.LastAcceptedX;
                                searchAnchored = true;
                            }
                            searchX = PoseSearchDirection.ClampSearchNotFarther(conditioner.LastAcceptedX, searchAnchorX, cfg.cameraName);
                            searchY = conditioner.LastAcceptedY;
                        }

                        // With no usable pose and no goal yet, the cycle just ticks any existing
                        // tracker and yields.
                        if (!accepted && !hasGoal)
                        {
                            cfg.TickTracking();
                            yield return true;
                            continue;
                        }

                        float remain = hasGoal
                            ? RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                                goal.goalX, goal.goalY, goal.goalTh,
                                odomX, odomY, odomTh, cfg.carDirection)
                            : float.PositiveInfinity;

                        // A new goal is taken only when the gate passed and the conditioner also
                        // returned a command.
                        if ((gate == PoseGateKind.Accepted || gate == PoseGateKind.Relocked) && accepted)
                        {
                            (odomX, odomY, odomTh) = cfg.worldOdom.SnapshotMm();
                            // Composes a fresh odometry snapshot with the camera-relative command
                            // to get a goal in the temporary world frame.
                            var goalWorld = LessMath.Transform2D(Tuple.Create(odomX, odomY, odomTh),
                                Tuple.Create(cmdX, cmdY, cmdTh));
                            goal.goalX = goalWorld.Item1; goal.goalY = goalWorld.Item2; goal.goalTh = goalWorld.Item3;
                            hasGoal = true;
                            // needTrajectory triggers one trajectory build below. The limit goal
                            // follows the real goal, and limiting turns on only in module 2.
                            needTrajectory = true; cfg.limitGoalX = goal.goalX; cfg.limitGoalY = goal.goalY; cfg.limitGoalTh = goal.goalTh;
                            cfg.enableYThCommandLimit = limitThisModule;
                            remain = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                                goal.goalX, goal.goalY, goal.goalTh, odomX, odomY, odomTh, cfg.carDirection);
                            var acceptTrack = cfg.TrackGoal(ref goal);
                            Diagnostics?.Record("CarIn", state: "PoseAccept",
                                arrival: $"raw={rawX:F1},{rawY:F1},{rawTh:F2};meas={measX:F1},{measY:F1},{measTh:F2};cmd={cmdX:F1},{cmdY:F1},{cmdTh:F2};" +
                                         $"goal={goal.goalX:F1},{goal.goalY:F1},{goal.goalTh:F2};track={acceptTrack.Item1:F1},{acceptTrack.Item2:F1},{acceptTrack.Item3:F2};extend={goal.trackExtendMm:F0};" +
                                         $"odom={odomX:F1},{odomY:F1},{odomTh:F2};remain={remain:F1};yThLimit={(cfg.enableYThCommandLimit ? 1 : 0)};frame={refreshCounter}");
                        }

                        if (!hasGoal)
                        {
                            cfg.TickTracking();
                            yield return true;
                            continue;
                        }

                        (odomX, odomY, odomTh) = cfg.worldOdom.SnapshotMm();
                        // Remain and offset use a fresh snapshot against the current goal, whether
                        // or not that goal changed this cycle.
                        remain = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                            goal.goalX, goal.goalY, goal.goalTh,
                            odomX, odomY, odomTh, cfg.carDirection);
                        var offset = LessMath.SolveTransform2D(
                            Tuple.Create(odomX, odomY, odomTh),
                            Tuple.Create(goal.goalX, goal.goalY, goal.goalTh));
                        // Draws the offset returned by SolveTransform2D from the origin on the
                        // GeneralFollowing painter.
                        painter.DrawLine(Color.GreenYellow, new Vector2(0f, 0f), new Vector2(offset.Item1, offset.Item2));

                        // Each accepted pose rebuilds the line from the extended goal. The first
                        // call starts the tracker; later calls update it.
                        if (needTrajectory)
                        {
                            var followTrack = cfg.TrackGoal(ref goal);
                            foreach (bool each in cfg.FollowTrajectory(RelativeLineGeometry.CreateWorldGoalTrajectory(
                                followTrack, cfg.carDirection, cfg.maxSpeed)))
                            {
                                yield return each;
                            }
                            needTrajectory = false;
                        }

                        // Example: with switchBlind 300, a remain of 280 ends sensing, while at
                        // 320 the module keeps reading the camera.
                        if (remain <= switchBlind)
                        {
                            // Y/Th limiting is turned off for the blind part, and one last
                            // trajectory from the current goal is sent before the camera is
                            // dropped.
                            cfg.enableYThCommandLimit = false;
                            var blindTrack = cfg.TrackGoal(ref goal);
                            foreach (bool each in cfg.FollowTrajectory(RelativeLineGeometry.CreateWorldGoalTrajectory(
                                blindTrack, cfg.carDirection, cfg.maxSpeed)))
                            {
                                yield return each;
                            }
                            sensing = false;
                            // Turned off at module 1's blind switch, it stays off through module 2
                            // until all modules arrive or finally runs.
                            if (step == 1)
                                cfg.StopSonicForFlow($"firstSwitchBlind;remain={remain:F1}");
                            var switchTrack = cfg.TrackGoal(ref goal);
                            Diagnostics?.Record("CarIn", state: "SwitchBlind",
                                arrival: $"module={step};gate={switchBlind:F0};remain={remain:F1};" +
                                         $"goal={goal.goalX:F1},{goal.goalY:F1},{goal.goalTh:F2};" +
                                         $"track={switchTrack.Item1:F1},{switchTrack.Item2:F1},{switchTrack.Item3:F2};extend={goal.trackExtendMm:F0};" +
                                         $"odom={odomX:F1},{odomY:F1},{odomTh:F2};scale={blind.Scale:F3}");
                            Chronicle.Toast("切盲 module=" + step, "CarIn");
                            // No yield here; control falls straight into the blind loop below.
                            cfg.TickTracking();
                        }
                        else
                        {
                            cfg.TickTracking();
                            yield return true;
                        }
                    }

                    // Blind phase: no camera reads, so progress is judged only from odometry
                    // against the fixed goal.
                    while (true)
                    {
                        cfg.ThrowIfTrackingFaulted();
                        painter.Clear();
                        var trackPilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                            ?? throw new InvalidOperationException("C层尚未初始化。");
                        cfg.worldOdom.Integrate(trackPilot);
                        var (nowX, nowY, nowTh) = cfg.worldOdom.SnapshotMm();
                        float arriveRemain = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                            goal.goalX, goal.goalY, goal.goalTh,
                            nowX, nowY, nowTh, cfg.carDirection);
                        var arriveOffset = LessMath.SolveTransform2D(
                            Tuple.Create(nowX, nowY, nowTh),
                            Tuple.Create(goal.goalX, goal.goalY, goal.goalTh));
                        painter.DrawLine(Color.GreenYellow,
                            new Vector2(0f, 0f), new Vector2(arriveOffset.Item1, arriveOffset.Item2));
                        cfg.TickTracking();

                        // A non-final module arrives on remain alone, so with an extended track it
                        // hands over while the tracker is still driving. The final module waits
                        // for the tracker's own goal-reached state. Example: with goalReach 50, a
                        // remain of 48 ends module 1.
                        bool businessArrived = !isFinal && arriveRemain <= goalReach;
                        // A null tracker never counts as arrived, so the loop keeps yielding.
                        bool controlArrived = isFinal && cfg.tracking != null && cfg.tracking.IsGoalReached;
                        if (businessArrived)
                        {
                            Diagnostics?.Record("CarIn", state: "BusinessArrived",
                                arrival: $"module={step};gate={goalReach:F0};remain={arriveRemain:F1};extend={goal.trackExtendMm:F0};" +
                                         $"goal={goal.goalX:F1},{goal.goalY:F1},{goal.goalTh:F2}");
                            Chronicle.Toast("业务到位 module=" + step, "CarIn");
                            break;
                        }
                        if (controlArrived)
                        {
                            Diagnostics?.Record("CarIn", state: "GoalReached",
                                arrival: $"module={step};remain={arriveRemain:F1};goal={goal.goalX:F1},{goal.goalY:F1},{goal.goalTh:F2}");
                            Chronicle.Toast("运控到位 module=" + step, "CarIn");
                            break;
                        }
                        yield return true;
                    }

                    // Tracking is not stopped between modules, so module 2's first accepted pose
                    // updates the running line.
                    if (step == 1) FirstPairReached?.Invoke();
                }

                // All modules have arrived: hard stop first, then avoidance is restored before the
                // wait to settle.
                cfg.StopTracking();
                Chronicle.Toast("全部到位 HardStop", "CarIn");
                Diagnostics?.Record("CarIn", state: "AllArrivedHardStop");
                cfg.RestoreSonic("allArrived");
                var settle = Stopwatch.StartNew();
                // Waits until the body is stationary or 5 s have passed. The timeout is only
                // reported, not treated as a failure.
                while (true)
                {
                    var settlePilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                        ?? throw new InvalidOperationException("C层尚未初始化。");
                    if (RelativeLineGeometry.IsBodyStationary(settlePilot))
                    {
                        Diagnostics?.Record("CarIn", state: "AllArrivedSettled",
                            arrival: $"elapsedMs={settle.ElapsedMilliseconds}");
                        break;
                    }
                    if (settle.Elapsed.TotalSeconds >= 5d)
                    {
                        Chronicle.Toast("全部到位后等待停稳超时", "CarIn");
                        Diagnostics?.Record("CarIn", state: "AllArrivedSettleTimeout");
                        break;
                    }
                    yield return true;
                }

                // false marks completion for RunBlocking and the host.
                yield return false;
            }
            finally
            {
                // Runs on every exit. RestoreSonic has no effect if avoidance was already restored
                // or never stopped.
                cfg.RestoreSonic("carInFinally");
                cfg.StopTracking();
                painter.Clear();
                painter.Clear();
                // Clears the active camera's detection drawings.
                TireCameraDetect.ClearVisuals(cfg.cameraName);
            }
        }

        /// <summary>
        /// Goal for one module in the temporary world frame, plus that module's track extend.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ModuleGoal
        {
            public float goalX;
            public float goalY;
            public float goalTh;
            public float trackExtendMm;
        }
    }
}
