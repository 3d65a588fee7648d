/*
 * Drives a multi-wheel chassis out from under a car as a lazily built sequence of flags, where
 * true means keep running and false means the exit has finished. RunBeforeReset checks the
 * configuration and zeroes a temporary world odometer. It then runs one of two phases: camera
 * tracking with a rear travel direction for tire count 2, or a pure blind walk for tire count 1.
 * Both phases end in RunWorldGoalTracking. Every phase method, the command-filter callback and the
 * finally block share one RunState object, and the finally block restores the ultrasonic and
 * avoidance-area settings and stops motion. When a destination was given, the motion is handed to
 * a CarAccGo step at the measured body velocity, and RunBlocking turns the DriveTask's end state
 * into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using Foundation;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.CarAccess;

/// <summary>
/// 离车：
/// <para><c>TireNum=2</c>：主摄跟踪车下目标，到切盲距离后沿车体方向延伸盲走。</para>
/// <para><c>TireNum=1</c>：远离纯盲走。</para>
/// 带终点坐标构造时，车下阶段结束后再在世界系下驶向 DstX/DstY。
/// </summary>
public sealed class CarOut : ClumsyCore.Pilot.MovementDefinition
{
    /// <summary>
    /// Seconds that missing or rejected poses may last before NoteNoTargetTick stops tracking. The
    /// same limit drives NoTargetHoldElapsed, whose result is fed to the pose conditioner on each
    /// tick.
    /// </summary>
    private const float NoTargetHoldSeconds = 0.15f;
    /// <summary>
    /// After business arrival, the ultrasonic and saved avoidance area are restored once the
    /// remaining distance has dropped by at least this much. For example, an arrival recorded at
    /// 550 mm remaining reopens at 50 mm or less.
    /// </summary>
    private const float PostArrivalAvoidanceSwitchDistanceMm = 500f;
    /// <summary>
    /// Value forced onto the base pilot's AreaChoose for the whole camera-tracking phase.
    /// </summary>
    private const int UnderCarAvoidArea = 1;
    /// <summary>
    /// GaAreaChoose value written at the moment the under-car phase switches from camera tracking
    /// to blind continuation.
    /// </summary>
    private const int BlindWalkGaAvoidArea = 2;

    private readonly int _tireNum;
    private readonly float _dstX;
    private readonly float _dstY;
    /// <summary>
    /// True only through the destination constructor. It decides whether the run goes on to the
    /// world-frame exit and whether the final tracking ends with a soft handoff instead of waiting
    /// for the controller to reach its goal.
    /// </summary>
    private readonly bool _continueWorldExit;

    /// <summary>
    /// Optional. Every Record call goes through a null-conditional, so a null logger just disables
    /// logging, and RunBlocking wraps the sequence with Track only when a logger is set.
    /// </summary>
    internal CarAccessDiagnosticLogger? Diagnostics { get; set; }

    /// <summary>
    /// 仅车下阶段（测试用），不继续世界系出场。
    /// </summary>
    public CarOut(int tireNum) : this(tireNum, false, 0f, 0f)
    {
    }

    /// <summary>
    /// 车下阶段结束后继续在世界系下驶向终点 (dstX, dstY)。
    /// </summary>
    public CarOut(int tireNum, float dstX, float dstY) : this(tireNum, true, dstX, dstY)
    {
    }

    /// <summary>
    /// Checks before storing: a tire count other than 1 or 2 throws. The destination coordinates
    /// are checked for finiteness only when a world exit is requested, so the zeros passed by the
    /// test constructor are never checked.
    /// </summary>
    private CarOut(int tireNum, bool continueWorldExit, float dstX, float dstY)
    {
        if (tireNum is not (1 or 2))
        {
            throw new System.ArgumentOutOfRangeException(nameof(tireNum), "TireNum 必须是 1 或 2。");
        }
        if (continueWorldExit && (!float.IsFinite(dstX) || !float.IsFinite(dstY)))
        {
            throw new System.ArgumentOutOfRangeException(nameof(dstX), "调度离车终点坐标无效。");
        }

        _tireNum = tireNum;
        _dstX = dstX;
        _dstY = dstY;
        _continueWorldExit = continueWorldExit;
    }

    /// <summary>
    /// The raw phase sequence is wrapped first by the pilot singleton's WithCarAccessGa and then by
    /// RunResettableMotion before it reaches the caller.
    /// </summary>
    public override IEnumerable<bool> Get() =>
        MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RunResettableMotion(
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.WithCarAccessGa(RunBeforeReset()));

    /// <summary>
    /// Starts the sequence as a DriveTask and blocks until the task leaves the running list, then
    /// sorts the outcome. An exception caught inside the iterator is rethrown as is. A task stopped
    /// by an exception becomes InvalidOperationException. Anything else that is not a completed
    /// sequence with a Manual stop reason becomes OperationCanceledException.
    /// </summary>
    public void RunBlocking(string taskName = "Simple.CarOut")
    {
        // Written by the local iterator Run when it sees a false flag or the sequence ends.
        // Because it is captured by closure, the outer method can read it after the spin wait.
        var completed = false;
        System.Exception? failure = null;
        var task = new DriveTask(Run(), taskName, true);

        // No timeout: the calling thread busy-waits with SpinWait's spin-then-yield pattern for as
        // long as the task is listed as running.
        SpinWait.SpinUntil(() => !DriveTask.GetRunningTasks().Contains(task));

        if (failure != null)
        {
            throw failure;
        }

        if (task.stopped_reason == DriveTask.StopedReason.Exception)
        {
            throw new InvalidOperationException($"{taskName}执行失败，请检查宿主DriveTask日志。");
        }

        if (!completed || task.stopped_reason != DriveTask.StopedReason.Manual)
        {
            throw new OperationCanceledException($"{taskName}已取消或未完成，不能作为调度成功。");
        }

        // Local iterator handed to the DriveTask. It enumerates by hand rather than with foreach
        // so that an exception from MoveNext can be stored in failure before it is rethrown to the
        // task.
        IEnumerable<bool> Run()
        {
            var sequence = Get();
            if (Diagnostics != null)
            {
                sequence = Diagnostics.Track(sequence);
            }

            using var enumerator = sequence.GetEnumerator();
            while (true)
            {
                bool moved;
                try
                {
                    moved = enumerator.MoveNext();
                }
                catch (System.Exception ex)
                {
                    // Stored so RunBlocking rethrows the original exception instead of the generic
                    // message that points to the host log.
                    failure = ex;
                    throw;
                }

                if (!moved)
                {
                    break;
                }

                // A false flag marks completion. It is still passed to the task once before the
                // loop breaks, so the task sees the end signal.
                var flag = enumerator.Current;
                if (!flag)
                {
                    completed = true;
                }
                yield return flag;
                if (completed)
                {
                    break;
                }
            }
            // Also reached when the sequence runs out without ever yielding false, which counts as
            // completed as well.
            completed = true;
        }
    }

    /// <summary>
    /// Per-phase goal data passed by value to ExtendWorldGoalAlongDrive. Auto layout lets the
    /// runtime order the fields freely, since nothing depends on their memory order.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct UnderCarPhaseState
    {
        /// <summary>
        /// World-frame goal pose from the latest accepted camera measurement. It stays at zero
        /// until the first acceptance, which hasGoal tracks separately.
        /// </summary>
        public float goalX;
        public float goalY;
        public float goalTh;
        /// <summary>
        /// Drive direction passed to the geometry helpers. The under-car phase uses 180.
        /// </summary>
        public float carDirection;
        /// <summary>
        /// Filled from awayBlindDistanceMm, so the tracked line runs past the measured goal by that
        /// distance.
        /// </summary>
        public float trackExtendMm;
    }

    /// <summary>
    /// 把当前车下目标沿行驶方向延伸 trackExtendMm，得到跟线终点。
    /// </summary>
    private static (float x, float y, float th) ExtendWorldGoalAlongDrive(
        UnderCarPhaseState phaseState)
    {
        // Thin adapter that unpacks the phase state for the shared geometry helper, so the
        // trajectory, the logs and the blind switch all extend the goal in the same way.
        return RelativeLineGeometry.ExtendWorldGoalAlongDrive(
            (phaseState.goalX, phaseState.goalY, phaseState.goalTh),
            phaseState.carDirection,
            phaseState.trackExtendMm);
    }

    /// <summary>
    /// Mutable state for one run, created fresh by RunBeforeReset. The phase iterators, the filter
    /// callback given to the tracking controller and the finally block all read and write these
    /// fields, so the resets at the start of each phase matter.
    /// </summary>
    private sealed class RunState
    {
        /// <summary>
        /// Null until the first StartOrUpdateTracking call, and set back to null on stop or handoff
        /// so that the next call builds a new controller.
        /// </summary>
        public DynamicRelativeLineTracking? tracking;
        public float maxSpeed;
        public TempWorldOdom? worldOdom;
        public PilotConfig? conf;
        /// <summary>
        /// Reference back to the owning CarOut, used for Diagnostics and _continueWorldExit.
        /// </summary>
        public CarOut? eez;
        /// <summary>
        /// Switch for ApplyYThCommandLimit. It is set only when the under-car phase accepts a pose,
        /// and it is cleared at the blind switch and by each world-goal or blind-walk run.
        /// </summary>
        public bool enableYThCommandLimit;
        /// <summary>
        /// Goal that the limiter measures against. It is copied from the phase goal on each
        /// accepted pose.
        /// </summary>
        public float limitGoalX;
        public float limitGoalY;
        public float limitGoalTh;
        public float limitCarDirection;
        public float yFreeRemainMm;
        public float yTotalLimitMm;
        public float yStepLimitMm;
        public float thTotalLimitDeg;
        public float thStepLimitDeg;
        /// <summary>
        /// Previous limited outputs, passed by ref into UnderCarYLimit so the step limits apply
        /// between calls. The has-flags mark whether a previous value exists, and both are reset at
        /// the start of each under-car phase.
        /// </summary>
        public float lastLimitedY;
        public bool hasLastLimitedY;
        public float lastLimitedTh;
        public bool hasLastLimitedTh;
        /// <summary>
        /// Null while targets are being seen. It is started at the first missing or rejected pose
        /// and cleared by an accepted one.
        /// </summary>
        public Stopwatch? noTargetClock;

        /// <summary>
        /// For tire count 1, the length of the pure blind walk. For tire count 2, the distance the
        /// line is extended past the measured goal. It must be finite and positive.
        /// </summary>
        public float awayBlindDistanceMm;

        /// <summary>
        /// Remaining distance to the measured goal at which the under-car phase stops using the
        /// camera and carries on with its last goal.
        /// </summary>
        public float switchBlind;

        /// <summary>
        /// 码盘估计余量到这个距离时视为到位。
        /// </summary>
        public float goalReachMm;

        public Painter? painter;

        public BlindOdometry? blindOdom;

        /// <summary>
        /// Guard that makes StopSonicAndForceArea1 and OpenSonic act only on a real change of
        /// state, so repeated calls, including those from finally, are no-ops.
        /// </summary>
        public bool sonicStoppedByFlow;
        /// <summary>
        /// AreaChoose value saved when the under-car area is forced. OpenSonic and RestoreGaArea
        /// both write it back.
        /// </summary>
        public int areaChooseBefore;
        /// <summary>
        /// Set whenever this flow has written AreaChoose, so that RestoreGaArea knows there is
        /// something to undo.
        /// </summary>
        public bool areaSwitchedByFlow;

        /// <summary>
        /// Stops and drops the tracking controller, then stops the chassis. It is used at the end
        /// of the test-only run, on a no-target timeout and in the finally block.
        /// </summary>
        public void StopCarAccessMotion()
        {
            tracking?.Stop();
            tracking = null;
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionChassis?.Stop();
        }

        /// <summary>
        /// 读取本车实际速度，并释放跟线控制器但保持底盘当前运动。
        /// </summary>
        public Vector2 HandoffCruiseAndReleaseMotion()
        {
            // The speed stays zero unless fresh motor feedback reports a valid, finite body
            // velocity. Any exception from the feedback read is swallowed, so a zero speed later
            // selects the configured fallback speed and the heading-based entry direction.
            var speed = Vector2.Zero;
            var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            if (pilot != null)
            {
                try
                {
                    pilot.RequireFreshMotorFeedback();
                    if (pilot.ActualBodyVelocityValid
                        && float.IsFinite(pilot.ActualBodyVx)
                        && float.IsFinite(pilot.ActualBodyVy))
                    {
                        speed = new Vector2(pilot.ActualBodyVx, pilot.ActualBodyVy);
                    }
                }
                catch
                {
                    // 读不到反馈时保持零速度。
                }
            }

            if (tracking != null)
            {
                // Unlike StopCarAccessMotion, no chassis stop is issued here, so the robot keeps
                // moving into the world-frame step.
                tracking.ReleaseKeepingMotion();
                tracking = null;
            }
            return speed;
        }

        /// <summary>
        /// 首次调用时创建跟线控制器并运行；已存在时只更新线路。
        /// </summary>
        public IEnumerable<bool> StartOrUpdateTracking(Trajectory2D trajectory)
        {
            // A controller that already exists only has its trajectory replaced, and a refused
            // update is treated as an error because the controller has already ended. A new
            // controller passes on whatever Start yields.
            if (tracking != null)
            {
                if (!tracking.RequestTrajectoryUpdate(trajectory))
                {
                    throw new InvalidOperationException("动态跟线已结束，不能更新线路。");
                }
                yield break;
            }

            // The controller reads its pose from the temporary world odometer and shares this
            // class's goal-reach distance. Every body command it produces passes through
            // ApplyYThCommandLimit.
            tracking = new DynamicRelativeLineTracking(maxSpeed, worldOdom!.ReadPoseMeters, conf!.CarAccGoalReachMm)
            {
                Diagnostics = eez!.Diagnostics,
                FilterCommand = ApplyYThCommandLimit,
            };
            foreach (var flag in tracking.Start(trajectory))
            {
                yield return flag;
            }
        }

        /// <summary>
        /// 车下跟线时对底盘本体速度命令做 Y/Th 限幅。
        /// </summary>
        public Twist2D ApplyYThCommandLimit(Twist2D command)
        {
            // When the limiter is off, commands pass through unchanged. Otherwise it takes the
            // current odometer pose, the remaining distance to the stored goal projected along the
            // drive direction, and the Y and Th parts of the goal relative to the robot.
            // UnderCarYLimit limits the command from these together with the stored previous
            // outputs.
            if (!enableYThCommandLimit)
            {
                return command;
            }

            var (worldX, worldY, worldTh) = worldOdom!.SnapshotMm();
            var remain = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                limitGoalX,
                limitGoalY,
                limitGoalTh,
                worldX,
                worldY,
                worldTh,
                limitCarDirection);
            var transform = LessMath.SolveTransform2D(
                Tuple.Create(worldX, worldY, worldTh),
                Tuple.Create(limitGoalX, limitGoalY, limitGoalTh));
            return UnderCarYLimit.FilterBodyCommand(
                command,
                transform.Item2,
                transform.Item3,
                remain,
                yFreeRemainMm,
                yTotalLimitMm,
                yStepLimitMm,
                thTotalLimitDeg,
                thStepLimitDeg,
                ref lastLimitedY,
                ref hasLastLimitedY,
                ref lastLimitedTh,
                ref hasLastLimitedTh);
        }

        /// <summary>
        /// Called at the top of each phase tick, so a fault in the controller surfaces inside the
        /// enumerating loop.
        /// </summary>
        public void ThrowIfTrackingFaulted()
        {
            tracking?.ThrowIfFaulted();
        }

        /// <summary>
        /// Ticks only a controller that reports IsReady. Before the first start, or after a stop,
        /// it does nothing.
        /// </summary>
        public void TickTracking()
        {
            if (tracking is { IsReady: true })
            {
                tracking.Tick();
            }
        }

        /// <summary>
        /// The first call starts the clock and logs, and later calls return early until 0.15 s have
        /// passed. After that, if a controller exists, motion stops and tracking is set to null, so
        /// later timeout ticks return early. The clock keeps running until an accepted pose clears
        /// it. Example: misses at 0, 0.05, 0.10 and 0.16 s stop the robot on the fourth miss.
        /// </summary>
        public void NoteNoTargetTick(string reason)
        {
            if (noTargetClock == null)
            {
                noTargetClock = Stopwatch.StartNew();
                eez!.Diagnostics?.Record(
                    "CarOut",
                    phase: "NoTargetHoldStart",
                    detail: $"reason={reason};timeout={NoTargetHoldSeconds:F2}");
            }

            if (tracking == null || noTargetClock.Elapsed.TotalSeconds < NoTargetHoldSeconds)
            {
                return;
            }

            var elapsedSeconds = noTargetClock.Elapsed.TotalSeconds;
            eez!.Diagnostics?.Record(
                "CarOut",
                phase: "NoTargetStopping",
                detail: $"reason={reason};elapsed={elapsedSeconds:F3};timeout={NoTargetHoldSeconds:F2}");

            // 超时后释放跟线控制器并停车等待
            var stopClock = Stopwatch.StartNew();
            StopCarAccessMotion();
            Chronicle.Toast($"{reason}超时，停车等待目标", "CarOut");
            eez.Diagnostics?.Record(
                "CarOut",
                phase: "NoTargetStop",
                detail: $"{reason};elapsed={elapsedSeconds:F3};stopMs={stopClock.Elapsed.TotalMilliseconds:F0}");
        }

        /// <summary>
        /// Passed to the pose conditioner each tick. It becomes true 0.15 s after the first missed
        /// pose and stays true until noTargetClock is reset.
        /// </summary>
        public bool NoTargetHoldElapsed()
        {
            return noTargetClock != null && noTargetClock.Elapsed.TotalSeconds >= NoTargetHoldSeconds;
        }

        /// <summary>
        /// 关超声 + 强制避障区1。
        /// 重复调用幂等。
        /// </summary>
        public void StopSonicAndForceArea1(string detail)
        {
            if (sonicStoppedByFlow)
            {
                return;
            }

            // The current AreaChoose is saved before area 1 is forced, and GaAreaChoose is reset
            // to -1. With no pilot, the area is left alone but the ultrasonic is still marked as
            // stopped by this flow.
            AGV.StopSonic();
            var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            if (pilot != null)
            {
                areaChooseBefore = ((BasicPilotBase)pilot).AreaChoose;
                ((BasicPilotBase)pilot).AreaChoose = UnderCarAvoidArea;
                pilot.GaAreaChoose = -1;
                areaSwitchedByFlow = true;
            }
            sonicStoppedByFlow = true;
            eez!.Diagnostics?.Record(
                "CarOut",
                phase: "StopSonic",
                detail: $"{detail};area={UnderCarAvoidArea};areaWas={areaChooseBefore}");
            Chronicle.Toast($"离车关超声/避障区{UnderCarAvoidArea}", "CarOut");
        }

        /// <summary>
        /// 恢复超声，并恢复进入前的避障区。
        /// </summary>
        public void OpenSonic(string detail)
        {
            // No-op unless this flow was the one that stopped the ultrasonic.
            if (!sonicStoppedByFlow)
            {
                return;
            }

            var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            if (pilot != null)
            {
                // Clears the ultrasonic shield flag and writes back the saved area.
                // areaSwitchedByFlow stays set, so a later RestoreGaArea still clears
                // GaAreaChoose.
                pilot.ShieldUltrasonicAvoid = false;
                ((BasicPilotBase)pilot).AreaChoose = areaChooseBefore;
                areaSwitchedByFlow = true;
            }
            sonicStoppedByFlow = false;
            eez!.Diagnostics?.Record(
                "CarOut",
                phase: "OpenSonic",
                detail: $"{detail};radarArea={areaChooseBefore}");
            Chronicle.Toast($"离车开超声/雷达区{areaChooseBefore}", "CarOut");
        }

        /// <summary>
        /// 离车结束前恢复避障区，并清除 GaAreaChoose 临时值。
        /// </summary>
        public void RestoreGaArea(string detail)
        {
            // Runs only if this flow changed the area. It writes the saved area again and resets
            // GaAreaChoose, which the blind switch may have set to 2.
            if (!areaSwitchedByFlow)
            {
                return;
            }

            var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            if (pilot != null)
            {
                ((BasicPilotBase)pilot).AreaChoose = areaChooseBefore;
                pilot.GaAreaChoose = -1;
            }
            areaSwitchedByFlow = false;
            eez!.Diagnostics?.Record(
                "CarOut",
                phase: "RestoreArea",
                detail: $"{detail};area={areaChooseBefore};gaArea=-1");
            Chronicle.Toast($"离车恢复避障区{areaChooseBefore}", "CarOut");
        }

        /// <summary>
        /// 远离纯盲走：从当前里程计位姿沿车头方向走 awayBlindDistanceMm。
        /// </summary>
        public IEnumerable<bool> RunAwayBlindPhase(string moduleName, float carDirection)
        {
            // The limiter is turned off. The goal is the current odometer pose moved along its own
            // X axis: direction 0 drives toward +X and any non-zero direction drives toward -X.
            // Example: with pose (0,0,0) and a distance of 800, direction 0 gives goal (800,0,0).
            // Tracking then runs with no extension and no business-arrival gate.
            enableYThCommandLimit = false;
            var (odomX, odomY, odomTh) = worldOdom!.SnapshotMm();
            var driveSign = carDirection != 0f ? -1f : 1f;
            var goal = LessMath.Transform2D(
                Tuple.Create(odomX, odomY, odomTh),
                Tuple.Create(driveSign * awayBlindDistanceMm, 0f, 0f));
            var goalX = goal.Item1;
            var goalY = goal.Item2;
            var goalTh = goal.Item3;
            eez!.Diagnostics?.Record(
                "CarOut",
                phase: "ModuleStart",
                detail: $"{moduleName};mode=awayBlind;blindDist={awayBlindDistanceMm:F0};goal={goalX:F1},{goalY:F1},{goalTh:F2};odom={odomX:F1},{odomY:F1},{odomTh:F2};scale={blindOdom!.Scale:F3}");
            Chronicle.Toast($"开始{moduleName}(远离纯盲走 {awayBlindDistanceMm:F0}mm)", "CarOut");

            foreach (var flag in RunWorldGoalTracking(
                moduleName,
                carDirection,
                goalX,
                goalY,
                goalTh,
                0f,
                false,
                eez._continueWorldExit,
                null))
            {
                yield return flag;
            }
        }

        /// <summary>
        /// 世界系跟线到 (goalX, goalY, goalTh) 沿行驶方向延伸 trackExtendMm 后的终点。
        /// </summary>
        public IEnumerable<bool> RunWorldGoalTracking(
            string moduleName,
            float carDirection,
            float goalX,
            float goalY,
            float goalTh,
            float trackExtendMm = 0f,
            bool businessArriveThenContinue = false,
            bool cruiseHandoffToWorld = false,
            string? arrivedToast = null)
        {
            enableYThCommandLimit = false;
            // The line is built to the extended goal, while business arrival is judged against the
            // goal without the extension.
            var trackGoal = RelativeLineGeometry.ExtendWorldGoalAlongDrive(
                (goalX, goalY, goalTh),
                carDirection,
                trackExtendMm);
            // Going through StartOrUpdateTracking means a controller left over from the under-car
            // phase is given the new line instead of being rebuilt. The constant 3000 and the
            // handoff flag go straight into the trajectory builder.
            foreach (var flag in StartOrUpdateTracking(RelativeLineGeometry.CreateWorldGoalTrajectory(
                trackGoal,
                carDirection,
                maxSpeed,
                3000f,
                cruiseHandoffToWorld)))
            {
                yield return flag;
            }

            // When businessArriveThenContinue is false, arrival counts as already reached. Only
            // the handoff or goal-reached checks can then end the loop, and the mid-walk reopening
            // of the ultrasonic never triggers.
            var businessArrived = !businessArriveThenContinue;
            float? businessArriveRemain = null;

            while (true)
            {
                ThrowIfTrackingFaulted();
                painter!.Clear();
                var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                    ?? throw new InvalidOperationException("C层尚未初始化。");
                // The odometer is integrated before each snapshot so that the remaining distances
                // use this tick's pose.
                worldOdom!.Integrate(pilot);
                var (odomX, odomY, odomTh) = worldOdom.SnapshotMm();
                // worldRemaining measures to the real goal and trackRemaining to the extended one.
                // With trackExtendMm at 0 the two are equal.
                var worldRemaining = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                    goalX,
                    goalY,
                    goalTh,
                    odomX,
                    odomY,
                    odomTh,
                    carDirection);
                var trackRemaining = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                    trackGoal.Item1,
                    trackGoal.Item2,
                    trackGoal.Item3,
                    odomX,
                    odomY,
                    odomTh,
                    carDirection);
                var worldToTarget = LessMath.SolveTransform2D(
                    Tuple.Create(odomX, odomY, odomTh),
                    Tuple.Create(goalX, goalY, goalTh));
                painter.DrawLine(
                    Color.GreenYellow,
                    new Vector2(0f, 0f),
                    new Vector2(worldToTarget.Item1, worldToTarget.Item2),
                    false,
                    true,
                    1);
                TickTracking();

                // Records the remaining distance at the moment of arrival, so the next check can
                // measure how far the robot has gone since then.
                if (!businessArrived && worldRemaining <= goalReachMm)
                {
                    businessArrived = true;
                    businessArriveRemain = worldRemaining;
                    eez!.Diagnostics?.Record(
                        "CarOut",
                        phase: "BusinessArrived",
                        detail: $"{moduleName};gate={goalReachMm:F0};remain={worldRemaining:F1};extend={trackExtendMm:F0};goal={goalX:F1},{goalY:F1},{goalTh:F2}");
                    Chronicle.Toast($"业务到位，继续盲走 {moduleName}", "CarOut");
                }

                if (businessArriveRemain.HasValue
                    && businessArriveRemain.Value - worldRemaining >= PostArrivalAvoidanceSwitchDistanceMm)
                {
                    var postArrivalBlindMm = businessArriveRemain.Value - worldRemaining;
                    OpenSonic($"postBusinessBlind;blindMm={postArrivalBlindMm:F1};remain={worldRemaining:F1}");
                    // Cleared so the reopening happens only once per run of this method.
                    businessArriveRemain = null;
                }

                // Handoff ends the phase as soon as the extended goal is within reach, without
                // waiting for the controller to settle. The controller is left alive for
                // HandoffCruiseAndReleaseMotion, and the ultrasonic is reopened first, which is a
                // no-op if it is already open.
                if (cruiseHandoffToWorld && businessArrived && trackRemaining <= goalReachMm)
                {
                    OpenSonic("worldHandoff");
                    eez!.Diagnostics?.Record(
                        "CarOut",
                        phase: "WorldHandoffReady",
                        detail: $"{moduleName};gate={goalReachMm:F0};remainTrack={trackRemaining:F1};remainReal={worldRemaining:F1};extend={trackExtendMm:F0};track={trackGoal.Item1:F1},{trackGoal.Item2:F1},{trackGoal.Item3:F2}");
                    Chronicle.Toast(arrivedToast ?? $"软接世界系 {moduleName}", "CarOut");
                    yield break;
                }

                // Without handoff, the phase waits for the controller's own goal-reached flag. The
                // null check covers a controller that a stop has already removed.
                if (!cruiseHandoffToWorld && businessArrived && tracking != null && tracking.IsGoalReached)
                {
                    eez!.Diagnostics?.Record(
                        "CarOut",
                        phase: "GoalReached",
                        detail: $"{moduleName};remain={worldRemaining:F1};extend={trackExtendMm:F0};goal={goalX:F1},{goalY:F1},{goalTh:F2};track={trackGoal.Item1:F1},{trackGoal.Item2:F1},{trackGoal.Item3:F2}");
                    Chronicle.Toast(arrivedToast ?? $"运控到位 {moduleName}", "CarOut");
                    yield break;
                }

                yield return true;
            }
        }

        /// <summary>
        /// 车下跟线：相机读取目标位姿，跟到切盲距离后沿行驶方向延伸盲走。
        /// </summary>
        public IEnumerable<bool> RunUnderCarTrackingPhase(
            string moduleName,
            float carDirection,
            string cameraName)
        {
            // The goal starts empty. hasGoal stays false until the first accepted pose, and no
            // tracking controller is started before then.
            UnderCarPhaseState phaseState = default;
            phaseState.carDirection = carDirection;
            // Bias from the configuration for this camera, added to each raw measurement below.
            // The X bias is multiplied by LookAxisX for the camera.
            var (biasX, biasY, biasTh) = PoseSearchDirection.ResolvePoseBias(conf!, cameraName, false);
            phaseState.trackExtendMm = awayBlindDistanceMm;
            eez!.Diagnostics?.Record(
                "CarOut",
                phase: "ModuleStart",
                detail: $"{moduleName};mode=close+extend;trackExtend={phaseState.trackExtendMm:F0};yThLimit=1;switchBlind={switchBlind:F0};goalReach={goalReachMm:F0}");
            Chronicle.Toast($"开始{moduleName}(靠近+假推{phaseState.trackExtendMm:F0})", "CarOut");
            // Clears any no-target clock left from earlier, so the hold window starts fresh for
            // this phase.
            noTargetClock = null;

            var trackingPhase = true;
            var hasGoal = false;
            phaseState.goalX = 0f;
            phaseState.goalY = 0f;
            phaseState.goalTh = 0f;
            var goalChanged = false;
            // The limiter and its history are reset here. The limiter is turned on only after a
            // goal has been accepted.
            enableYThCommandLimit = false;
            limitCarDirection = phaseState.carDirection;
            lastLimitedY = 0f;
            hasLastLimitedY = false;
            lastLimitedTh = 0f;
            hasLastLimitedTh = false;
            // Search hint for the camera read. It starts from an initial X chosen for the camera
            // and is later moved to the last accepted pose.
            var searchX = PoseSearchDirection.InitialGuessXMm(cameraName);
            var searchY = 0f;
            var hasSearchStartX = false;
            var searchStartX = 0f;
            // Conditioner averaging over CarAccOutYAvgFrames frames. RunBeforeReset has already
            // required this to be at least 1.
            var conditioner = new PoseConditioner(conf!.CarAccOutYAvgFrames);
            var readCount = 0;
            eez.Diagnostics?.Record(
                "CarOut",
                phase: "SenseEnter",
                detail: $"{moduleName};searchX={searchX:F0};searchY={searchY:F0}");
            // The ultrasonic is turned off and area 1 forced for the whole camera phase. If the
            // phase exits early, the finally block in RunBeforeReset reopens it.
            StopSonicAndForceArea1("carOutTrackingStart");

            while (trackingPhase)
            {
                ThrowIfTrackingFaulted();
                painter!.Clear();
                var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                    ?? throw new InvalidOperationException("C层尚未初始化。");
                worldOdom!.Integrate(pilot);
                var (odomX, odomY, odomTh) = worldOdom.SnapshotMm();

                var readClock = Stopwatch.StartNew();
                var pose = TireCameraPose.Read(cameraName, searchX, searchY);
                var readMs = readClock.Elapsed.TotalMilliseconds;
                readCount++;
                // Read time is logged for the first read and for any read that takes 50 ms or
                // more.
                if (readCount == 1 || readMs >= 50d)
                {
                    eez.Diagnostics?.Record(
                        "CarOut",
                        phase: "PoseRead",
                        detail: $"{moduleName};i={readCount};ms={readMs:F1};hit={(pose.HasValue ? 1 : 0)};x={searchX:F0}");
                }

                var measured = false;
                float rawX = 0f, rawY = 0f, rawTh = 0f;
                float measX = 0f, measY = 0f, measTh = 0f;
                long frame = 0L, frameTick = 0L;
                if (pose.HasValue)
                {
                    (rawX, rawY, rawTh, frame, frameTick) = pose.Value;
                    // A non-finite pose is treated as fatal rather than as a missed target.
                    if (!float.IsFinite(rawX) || !float.IsFinite(rawY) || !float.IsFinite(rawTh))
                    {
                        throw new InvalidOperationException("目标位姿包含非有限数值。");
                    }
                    measX = rawX + biasX * PoseSearchDirection.LookAxisX(cameraName);
                    measY = rawY + biasY;
                    measTh = RelativeLineGeometry.NormalizeLineAngle(rawTh + biasTh);
                    measured = true;
                }

                // The conditioner is called even when nothing was measured, with measured false
                // and zeros, and is told whether the no-target hold has run out. stepped reports
                // whether it produced a new command pose, and gate sorts the observation.
                var stepped = conditioner.TryStep(
                    measured,
                    measX,
                    measY,
                    measTh,
                    frame,
                    frameTick,
                    NoTargetHoldElapsed(),
                    out var cmdX,
                    out var cmdY,
                    out var cmdTh,
                    out var gate,
                    out var gateReason,
                    out var jump,
                    out var allow,
                    out var beats);
                var accepted = gate is PoseGateKind.Accepted or PoseGateKind.Relocked;

                // Missing and rejected observations feed the timeout, and accepted or relocked
                // ones clear it. Any other gate kind leaves the clock as it is.
                if (gate is PoseGateKind.NoObservation or PoseGateKind.Rejected)
                {
                    NoteNoTargetTick(!string.IsNullOrEmpty(gateReason) ? gateReason : "无目标");
                }
                else if (accepted)
                {
                    noTargetClock = null;
                }

                if (gate == PoseGateKind.Rejected)
                {
                    eez.Diagnostics?.Record(
                        "CarOut",
                        phase: "PoseHold",
                        detail: $"raw={rawX:F1},{rawY:F1},{rawTh:F2};meas={measX:F1},{measY:F1},{measTh:F2};jump={jump:F0};allow={allow:F0};beats={beats}");
                }
                else if (gate == PoseGateKind.Relocked)
                {
                    eez.Diagnostics?.Record(
                        "CarOut",
                        phase: "PoseRelock",
                        detail: $"from={conditioner.RelockFromX:F1},{conditioner.RelockFromY:F1};to={measX:F1},{measY:F1};n=5;jump={jump:F0}");
                }

                if (accepted)
                {
                    // The first accepted X is kept as a reference, and each later search X passes
                    // through ClampSearchNotFarther against it.
                    if (!hasSearchStartX)
                    {
                        searchStartX = conditioner.LastAcceptedX;
                        hasSearchStartX = true;
                    }
                    searchX = PoseSearchDirection.ClampSearchNotFarther(conditioner.LastAcceptedX, searchStartX, cameraName);
                    searchY = conditioner.LastAcceptedY;
                }

                // With no goal yet and no new step, the loop only ticks, which does nothing
                // without a controller, and waits for the next frame.
                if (!stepped && !hasGoal)
                {
                    TickTracking();
                    yield return true;
                    continue;
                }

                // Infinity before the first goal keeps the blind switch from firing.
                var worldRemain = hasGoal
                    ? RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                        phaseState.goalX,
                        phaseState.goalY,
                        phaseState.goalTh,
                        odomX,
                        odomY,
                        odomTh,
                        phaseState.carDirection)
                    : float.PositiveInfinity;

                if (accepted && stepped)
                {
                    (odomX, odomY, odomTh) = worldOdom.SnapshotMm();
                    // The conditioned pose is relative to the robot, so it is combined with the
                    // odometer pose to give a fixed world goal. The same values become the
                    // limiter's goal, and the limiter is turned on.
                    var worldGoal = LessMath.Transform2D(
                        Tuple.Create(odomX, odomY, odomTh),
                        Tuple.Create(cmdX, cmdY, cmdTh));
                    phaseState.goalX = worldGoal.Item1;
                    phaseState.goalY = worldGoal.Item2;
                    phaseState.goalTh = worldGoal.Item3;
                    hasGoal = true;
                    goalChanged = true;
                    limitGoalX = phaseState.goalX;
                    limitGoalY = phaseState.goalY;
                    limitGoalTh = phaseState.goalTh;
                    enableYThCommandLimit = true;
                    worldRemain = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                        phaseState.goalX,
                        phaseState.goalY,
                        phaseState.goalTh,
                        odomX,
                        odomY,
                        odomTh,
                        phaseState.carDirection);
                    var acceptTrack = ExtendWorldGoalAlongDrive(phaseState);
                    eez.Diagnostics?.Record(
                        "CarOut",
                        phase: "PoseAccept",
                        detail: $"raw={rawX:F1},{rawY:F1},{rawTh:F2};meas={measX:F1},{measY:F1},{measTh:F2};cmd={cmdX:F1},{cmdY:F1},{cmdTh:F2};goal={phaseState.goalX:F1},{phaseState.goalY:F1},{phaseState.goalTh:F2};track={acceptTrack.x:F1},{acceptTrack.y:F1},{acceptTrack.th:F2};extend={phaseState.trackExtendMm:F0};odom={odomX:F1},{odomY:F1},{odomTh:F2};remain={worldRemain:F1};yThLimit=1;frame={frame}");
                }

                // Reached when a step produced no accepted pose and no goal exists yet.
                if (!hasGoal)
                {
                    TickTracking();
                    yield return true;
                    continue;
                }

                (odomX, odomY, odomTh) = worldOdom.SnapshotMm();
                // Recomputed from a fresh snapshot, and used both for drawing and for the
                // blind-switch test.
                worldRemain = RelativeLineGeometry.ProjectRemainToWorldGoalMm(
                    phaseState.goalX,
                    phaseState.goalY,
                    phaseState.goalTh,
                    odomX,
                    odomY,
                    odomTh,
                    phaseState.carDirection);
                var worldToTarget = LessMath.SolveTransform2D(
                    Tuple.Create(odomX, odomY, odomTh),
                    Tuple.Create(phaseState.goalX, phaseState.goalY, phaseState.goalTh));
                painter.DrawLine(
                    Color.GreenYellow,
                    new Vector2(0f, 0f),
                    new Vector2(worldToTarget.Item1, worldToTarget.Item2),
                    false,
                    true,
                    1);

                // The trajectory is rebuilt only on ticks that accepted a new goal. The first such
                // rebuild creates the controller.
                if (goalChanged)
                {
                    var trackGoal = ExtendWorldGoalAlongDrive(phaseState);
                    foreach (var flag in StartOrUpdateTracking(RelativeLineGeometry.CreateWorldGoalTrajectory(
                        trackGoal,
                        phaseState.carDirection,
                        maxSpeed,
                        3000f,
                        false)))
                    {
                        yield return flag;
                    }
                    goalChanged = false;
                }

                // Example: with switchBlind at 300 and 280 mm remaining, camera tracking ends. The
                // last goal and its extension are kept, the limiter is turned off and GaAreaChoose
                // is set to 2. continue skips the yield, so the loop exits and world-goal tracking
                // begins in the same enumeration step.
                if (worldRemain <= switchBlind)
                {
                    enableYThCommandLimit = false;
                    trackingPhase = false;
                    pilot.GaAreaChoose = BlindWalkGaAvoidArea;
                    var switchTrack = ExtendWorldGoalAlongDrive(phaseState);
                    eez.Diagnostics?.Record(
                        "CarOut",
                        phase: "SwitchBlind",
                        detail: $"{moduleName};gaArea={pilot.GaAreaChoose};gate={switchBlind:F0};remain={worldRemain:F1};goal={phaseState.goalX:F1},{phaseState.goalY:F1},{phaseState.goalTh:F2};track={switchTrack.x:F1},{switchTrack.y:F1},{switchTrack.th:F2};extend={phaseState.trackExtendMm:F0};odom={odomX:F1},{odomY:F1},{odomTh:F2};scale={blindOdom!.Scale:F3}");
                    Chronicle.Toast($"切盲 {moduleName}", "CarOut");
                    TickTracking();
                    continue;
                }

                TickTracking();
                yield return true;
            }

            // Carries on toward the final goal with the extension and the business-arrival gate.
            // After reaching the real goal the robot keeps going, reopening the ultrasonic 500 mm
            // later or at the handoff.
            foreach (var flag in RunWorldGoalTracking(
                moduleName,
                phaseState.carDirection,
                phaseState.goalX,
                phaseState.goalY,
                phaseState.goalTh,
                phaseState.trackExtendMm,
                true,
                eez._continueWorldExit,
                null))
            {
                yield return flag;
            }
        }
    }

    /// <summary>
    /// Builds the run state, checks the configuration and then runs one phase and an optional world
    /// exit. Its finally block runs when enumeration ends, throws or is disposed.
    /// </summary>
    private IEnumerable<bool> RunBeforeReset()
    {
        var s = new RunState();
        s.eez = this;
        // A missing configuration throws before any motion or setting change.
        s.conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
            ?? throw new System.InvalidOperationException("C层配置尚未加载。");
        Chronicle.Toast(_continueWorldExit
            ? $"离{_tireNum}对→世界系出场 ({_dstX:F0},{_dstY:F0})"
            : $"离{_tireNum}对→测试仅车下", "CarOut");
        s.maxSpeed = s.conf.CarAccOutMaxSpeed;
        s.switchBlind = s.conf.CarAccOutSwitchBlindMm;
        s.goalReachMm = s.conf.CarAccGoalReachMm;
        s.awayBlindDistanceMm = s.conf.CarAccOutAwayBlindMm;
        // Each distance and speed must be finite and positive. The Y/Th limits are required only
        // for tire count 2 and may be zero, and dstSpeed is required only with a world exit.
        if (!float.IsFinite(s.goalReachMm) || s.goalReachMm <= 0f)
        {
            throw new InvalidOperationException("CarAccGoalReachMm 无效。");
        }
        Diagnostics?.Record(
            "CarOut",
            phase: "Start",
            detail: $"tireNum={_tireNum};worldExit={_continueWorldExit};dst=({_dstX:F1},{_dstY:F1});maxSpeed={s.maxSpeed:F3};switchBlind={s.switchBlind:F0};goalReach={s.goalReachMm:F0};awayOrExtend={s.awayBlindDistanceMm:F0}");
        s.yFreeRemainMm = s.conf.CarAccOutYFreeRemainMm;
        s.yTotalLimitMm = s.conf.CarAccOutYTotalLimitMm;
        s.yStepLimitMm = s.conf.CarAccOutYStepLimitMm;
        s.thTotalLimitDeg = s.conf.CarAccOutThTotalLimitDeg;
        s.thStepLimitDeg = s.conf.CarAccOutThStepLimitDeg;
        if (!float.IsFinite(s.awayBlindDistanceMm) || s.awayBlindDistanceMm <= 0f)
        {
            throw new InvalidOperationException("CarOut 远离纯盲走长度配置无效。");
        }
        if (_tireNum == 2
            && (!float.IsFinite(s.yFreeRemainMm) || s.yFreeRemainMm < 0f
                || !float.IsFinite(s.yTotalLimitMm) || s.yTotalLimitMm < 0f
                || !float.IsFinite(s.yStepLimitMm) || s.yStepLimitMm < 0f
                || !float.IsFinite(s.thTotalLimitDeg) || s.thTotalLimitDeg < 0f
                || !float.IsFinite(s.thStepLimitDeg) || s.thStepLimitDeg < 0f))
        {
            throw new InvalidOperationException("CarOut 靠近段 Y/Th 限幅配置无效。");
        }
        if (s.conf.CarAccOutYAvgFrames < 1)
        {
            throw new InvalidOperationException("CarAccOut Y/Th 平均帧数无效。");
        }

        var dstSpeed = s.conf.CarAccOutDstSpeed;
        if (!float.IsFinite(s.maxSpeed) || s.maxSpeed <= 0f)
        {
            throw new InvalidOperationException("CarOut 速度配置无效。");
        }
        if (_continueWorldExit && (!float.IsFinite(dstSpeed) || dstSpeed <= 0f))
        {
            throw new InvalidOperationException("CarOut DstTracker 速度配置无效。");
        }

        s.painter = UI.GetPainter("GeneralFollowing");
        s.tracking = null;
        s.noTargetClock = null;

        if (!float.IsFinite(s.conf.CarAccOdomScale) || s.conf.CarAccOdomScale <= 0f)
        {
            throw new InvalidOperationException("CarAccOdomScale 无效。");
        }
        // Checked before use: the scale must be finite and positive, and the temporary world
        // odometer is built on top of the blind odometer.
        s.blindOdom = new BlindOdometry { Scale = s.conf.CarAccOdomScale };
        s.worldOdom = new TempWorldOdom(s.blindOdom);
        // Becomes true only after the phase, on the way into the world exit. While it is set, the
        // finally block issues a chassis stop.
        var stopChassisOnExit = false;
        s.enableYThCommandLimit = false;
        s.limitCarDirection = 0f;
        s.limitGoalX = 0f;
        s.limitGoalY = 0f;
        s.limitGoalTh = 0f;
        s.lastLimitedY = 0f;
        s.hasLastLimitedY = false;
        s.lastLimitedTh = 0f;
        s.hasLastLimitedTh = false;
        s.sonicStoppedByFlow = false;
        s.areaSwitchedByFlow = false;
        s.areaChooseBefore = 0;

        try
        {
            var enterWorldOrigin = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                ?? throw new InvalidOperationException("C层尚未初始化。");
            // Captures the current pilot pose as the zero of the temporary world frame. Every
            // phase goal and odometer snapshot after this is expressed in that frame.
            s.worldOdom.CaptureZero(enterWorldOrigin);
            Diagnostics?.Record(
                "CarOut",
                phase: "TempWorldZero",
                detail: $"scale={s.blindOdom.Scale:F3}");

            if (_tireNum == 2)
            {
                // Tire count 2 uses the main camera, travelling in direction 180.
                foreach (var flag in s.RunUnderCarTrackingPhase("段1后相机后退", 180f, "maincam"))
                {
                    yield return flag;
                }
            }
            else
            {
                // Tire count 1 uses a blind walk in direction 0.
                foreach (var flag in s.RunAwayBlindPhase("远离盲走前进", 0f))
                {
                    yield return flag;
                }
            }

            // Test-only run: the robot stops and false is yielded once to end the motion.
            if (!_continueWorldExit)
            {
                s.StopCarAccessMotion();
                Chronicle.Toast("车下盲走结束（测试）", "CarOut");
                Diagnostics?.Record("CarOut", phase: "UnderCarTestStop", detail: "");
                yield return false;
                yield break;
            }

            stopChassisOnExit = true;
            // Reads the body velocity and releases tracking while the robot is still moving.
            // stopChassisOnExit makes sure the chassis stops if the run is abandoned before the
            // next step takes over.
            var handoffVelocity = s.HandoffCruiseAndReleaseMotion();
            var wcPose = DetourPoseReader.Read();
            // The pose is converted from metres to millimetres to match DstX/DstY.
            var worldSrcM = new Vector2((float)(wcPose.XMeters * 1000.0), (float)(wcPose.YMeters * 1000.0));
            var worldDstM = new Vector2(_dstX, _dstY);
            var handoffSpeed = handoffVelocity.Length();
            var worldDistance = Vector2.Distance(worldSrcM, worldDstM);
            // Within 50 mm of the destination, the chassis stops and the world exit is skipped.
            if (worldDistance < 50f)
            {
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionChassis?.Stop();
                stopChassisOnExit = false;
                Chronicle.Toast($"已近站点({worldDistance:F0}mm)，跳过世界系出场", "CarOut");
                Diagnostics?.Record(
                    "CarOut",
                    phase: "SkipWorldExit",
                    detail: $"now=({worldSrcM.X:F1},{worldSrcM.Y:F1});dst=({worldDstM.X:F1},{worldDstM.Y:F1});len={worldDistance:F1};handoffV={handoffSpeed:F3}");
                yield return false;
                yield break;
            }

            // 交接速度过低时兜底到调度常规速度
            var worldMaxV = handoffSpeed >= 0.05f ? handoffSpeed : Math.Min(dstSpeed, s.maxSpeed);
            Chronicle.Toast($"世界系出场 定位→({_dstX:F0},{_dstY:F0}) v={worldMaxV:F2}", "CarOut");
            Diagnostics?.Record(
                "CarOut",
                phase: "StartDstTracker",
                detail: $"now=({worldSrcM.X:F1},{worldSrcM.Y:F1});dst=({worldDstM.X:F1},{worldDstM.Y:F1});yaw={wcPose.YawRadians:F4};handoffV={handoffSpeed:F3};requestedMaxV={worldMaxV:F3};handoffBodyV=({handoffVelocity.X:F3},{handoffVelocity.Y:F3});fallbackCruise={dstSpeed:F3}");

            // 以交接时的实际速度方向作为出场切向；无速度时按车头方向
            var go = new CarAccGo
            {
                Src = worldSrcM,
                Dst = worldDstM,
                BodyYawRadians = wcPose.YawRadians,
                HandoffSpeed = handoffSpeed,
                EntryBodyDirection = handoffSpeed > 0f
                    ? handoffVelocity / handoffSpeed
                    : (_tireNum == 2 ? -Vector2.UnitX : Vector2.UnitX),
                MaxSpeed = worldMaxV,
                SoftStart = true,
                Diagnostics = Diagnostics,
            };
            // stopChassisOnExit is cleared on the first flag from the step, so the finally block
            // stops the chassis only if the step yields nothing. A false flag ends the loop, and
            // the outer sequence then yields false.
            foreach (var flag in go.Get())
            {
                stopChassisOnExit = false;
                if (!flag)
                {
                    break;
                }
                yield return true;
            }
            // Also reached when the step ends without yielding false, so the sequence always
            // finishes with a false flag.
            yield return false;
        }
        finally
        {
            // Cleanup runs in this order: chassis stop if a handoff is pending, ultrasonic
            // reopened and area restored, tracking stopped, then the painters cleared.
            if (stopChassisOnExit)
            {
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionChassis?.Stop();
            }
            s.OpenSonic("carOutFinally");
            s.RestoreGaArea("carOutFinally");
            s.StopCarAccessMotion();
            s.painter.Clear();
            s.painter.Clear();
            if (_tireNum == 2)
            {
                // Camera visuals are drawn only in the tire-count-2 phase, so they are cleared
                // only there.
                TireCameraDetect.ClearVisuals("maincam");
            }
            UI.GetPainter("CarAccGo", true).Clear();
        }
    }
}
