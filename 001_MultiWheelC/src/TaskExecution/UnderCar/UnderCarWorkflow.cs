/*
 * Drives the vehicle under a car as a state machine that reports progress as a bool sequence. Run
 * wraps RunCore so that, however enumeration ends, it cancels pending work, cleans up perception
 * and runtime, records a final state and failure, and completes Completion. RunCore waits for the
 * runtime to be ready, checks that the vehicle is stopped at the dispatch start, and then for each
 * of mode stages (front, or front then rear) asks for a perception observation, collects
 * obstacles, plans from the current pose to the observed goal, checks the pose has not drifted,
 * executes the plan and confirms a stop at the goal. Perception and planning run as tasks that
 * WaitForResult polls while requiring the vehicle to stay stopped. Every vehicle reading passes
 * through ReadState, which validates it and refuses a pose sequence that goes backwards.
 */
using System.Runtime.ExceptionServices;

namespace MultiWheelC.TaskExecution.UnderCar;

/// <summary>
/// 钻车阶段状态机；<see cref="Run"/> 的每个 true 仅表示进度，不能替代成功。
/// </summary>
public sealed class UnderCarWorkflow
{
    /// <summary>
    /// Cancelled by Cancel and linked into the token Run hands to RunCore.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Collects obstacles across stages within one run and is cleared in Run's finally.
    /// </summary>
    private readonly List<UnderCarObstacle> obstacles = [];
    /// <summary>
    /// Continuations run asynchronously, so awaiters of Completion do not execute inline inside
    /// Run's finally or AbortBeforeStart.
    /// </summary>
    private readonly TaskCompletionSource<UnderCarResult> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly PilotConfig configuration;
    private readonly IUnderCarPerception perception;
    private readonly IUnderCarRuntime runtime;
    private readonly TimeProvider clock;
    private readonly double srcX;
    private readonly double srcY;
    private readonly double speed;
    private readonly int mode;
    /// <summary>
    /// Shared claim between Run and AbortBeforeStart; whichever sets it from 0 to 1 first owns the
    /// workflow's completion.
    /// </summary>
    private int started;
    private UnderCarState state = UnderCarState.Created;
    /// <summary>
    /// Highest pose sequence seen so far; equal readings are allowed, lower ones are rejected.
    /// </summary>
    private long lastPoseSequence;
    /// <summary>
    /// Set only after EndOperation returns normally, so a failed release is attempted again on the
    /// next cleanup.
    /// </summary>
    private bool perceptionCleanupCompleted;

    public Guid OperationId { get; } = Guid.NewGuid();
    public UnderCarStage? CurrentStage { get; private set; }
    /// <summary>
    /// Terminal states leave LastActiveState untouched, so after a failure in Planning, State is
    /// Failed while LastActiveState still reads Planning.
    /// </summary>
    public UnderCarState State { get => state; private set { if (value is not (UnderCarState.Succeeded or UnderCarState.Aborted or UnderCarState.Failed)) LastActiveState = value; state = value; } }
    public UnderCarState LastActiveState { get; private set; } = UnderCarState.Created;
    public Exception? FailureException { get; private set; }
    public bool CleanupCompleted => runtime.CleanupCompleted && perceptionCleanupCompleted;
    public Task<UnderCarResult> Completion => completion.Task;

    public UnderCarWorkflow(PilotConfig configuration, IUnderCarPerception perception,
        IUnderCarRuntime runtime, float srcX, float srcY, float speed,
        int mode, TimeProvider? clock = null)
    {
        // Every argument is checked before any field is assigned, so an invalid call leaves no
        // partly built workflow.
        this.configuration = (configuration ?? throw new ArgumentNullException(nameof(configuration))).FreezeUnderCar();
        this.perception = perception ?? throw new InvalidOperationException("钻车感知 API 尚未接入；禁止使用测试目标启动车辆。");
        this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        this.clock = clock ?? TimeProvider.System;
        if (!float.IsFinite(srcX) || !float.IsFinite(srcY)) throw new ArgumentOutOfRangeException(nameof(srcX));
        // Speed must be finite and above zero before it is clamped; for example 1.5 requested with
        // a 0.8 maximum becomes 0.8.
        if (!float.IsFinite(speed) || speed <= 0f) throw new ArgumentOutOfRangeException(nameof(speed));
        if (mode is not 1 and not 2) throw new ArgumentOutOfRangeException(nameof(mode), "mode 仅允许 1（前轮）或 2（前轮后到后轮）。");
        this.srcX = srcX; this.srcY = srcY; this.mode = mode;
        // 动作上限优先于调度给出的速度。
        this.speed = Math.Min(speed, this.configuration.UnderCarMaximumSpeedMetersPerSecond);
    }

    public void Cancel() => cancellation.Cancel();

    /// <summary>
    /// Each cleanup step is attempted even if the first throws; both errors are kept together, and
    /// the return value reports whether both sides now confirm completion.
    /// </summary>
    public bool RetryCleanup()
    {
        if (!completion.Task.IsCompleted) throw new InvalidOperationException("请先取消并等待动作退出，再重试清理。");
        Exception? error = null;
        try { CleanupPerception(); }
        catch (Exception exception) { error = exception; }
        try { runtime.Cleanup(); }
        catch (Exception exception) { error = Combine(error, exception); }
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        return CleanupCompleted;
    }

    /// <summary>
    /// As an iterator, this body, including the started check, runs only at the first MoveNext.
    /// That is why AbortBeforeStart can still claim the workflow after Run has been called but
    /// before it is enumerated.
    /// </summary>
    public IEnumerable<bool> Run(CancellationToken token = default)
    {
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("同一钻车动作不能重复启动；恢复需重新检查并创建新动作。");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation.Token);
        var iterator = RunCore(linked.Token).GetEnumerator();
        var finished = false;
        Exception? error = null;
        try
        {
            while (true)
            {
                bool next;
                // RunCore's exception is recorded for the finally block and then allowed to
                // propagate.
                try { next = iterator.MoveNext(); }
                catch (Exception exception) { error = exception; throw; }
                // Only running RunCore to its end counts as finished; everything else leads to a
                // failed or aborted state.
                if (!next) { finished = true; break; }
                yield return iterator.Current;
            }
        }
        finally
        {
            // The consumer stopped enumerating early, for example by disposing, so the run is
            // treated as a cancellation and ends Aborted.
            if (!finished && error is null) error = new OperationCanceledException("钻车枚举提前退出，未确认任务完成。");
            Exception? cleanupError = null;
            // Order matters: cancelling first makes outstanding perception or planning tasks see
            // cancellation, disposing the iterator runs RunCore's using blocks, and then
            // perception and runtime are released. Each step is caught so later steps still run.
            try { linked.Cancel(); } catch (Exception exception) { cleanupError = exception; }
            try { iterator.Dispose(); } catch (Exception exception) { cleanupError = Combine(cleanupError, exception); }
            try { CleanupPerception(); } catch (Exception exception) { cleanupError = Combine(cleanupError, exception); }
            // A Cleanup that returns without confirming completion counts as a cleanup failure.
            try { runtime.Cleanup(); if (!runtime.CleanupCompleted) throw new InvalidOperationException("钻车输出清理尚未确认，禁止启动下一动作。"); }
            catch (Exception exception) { cleanupError = Combine(cleanupError, exception); }
            obstacles.Clear();
            FailureException = Combine(error, cleanupError);
            // A cleanup error always gives Failed; without one, a cancellation gives Aborted,
            // another error gives Failed and no error gives Succeeded.
            State = cleanupError is not null ? UnderCarState.Failed :
                error is OperationCanceledException ? UnderCarState.Aborted :
                error is not null ? UnderCarState.Failed : UnderCarState.Succeeded;
            completion.TrySetResult(new UnderCarResult(State, FailureException));
            // A cleanup error is thrown only when the enumeration otherwise ended normally. With a
            // business error or an early exit it is only recorded, and any business error keeps
            // propagating.
            if (error is null && cleanupError is not null) ExceptionDispatchInfo.Capture(cleanupError).Throw();
        }
    }

    private IEnumerable<bool> RunCore(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        State = UnderCarState.Initializing;
        // BeginWorkflow comes before the ready wait, which is bounded by the arrival timeout.
        runtime.BeginWorkflow();
        var readyBegan = clock.GetTimestamp();
        foreach (var next in runtime.WaitForReady(token))
        {
            token.ThrowIfCancellationRequested();
            if (clock.GetElapsedTime(readyBegan).TotalSeconds >= configuration.UnderCarArrivalTimeoutSeconds)
                throw new TimeoutException("等待新的电机反馈超时。");
            yield return next;
        }
        // The start position is checked before and after the initial stop confirmation, which has
        // no target, so the vehicle must settle while still within the start tolerance.
        var initial = ReadState();
        CheckDispatchStart(initial.Pose);
        foreach (var next in WaitForStopped(null, token)) yield return next;
        CheckDispatchStart(ReadState().Pose);
        // The loop counter is cast to UnderCarStage; stage 1 is compared against Front, and any
        // other stage uses the rear states.
        for (var number = 1; number <= mode; number++)
        {
            token.ThrowIfCancellationRequested();
            var stage = (UnderCarStage)number; CurrentStage = stage;
            State = stage == UnderCarStage.Front ? UnderCarState.Detecting : UnderCarState.RearDetecting;
            var current = ReadState();
            RequireStopped(current);
            var request = new UnderCarPerceptionRequest(OperationId, Guid.NewGuid(), stage, current.Pose);
            // A per-request source, so a perception timeout cancels only this request while the
            // run token stays untouched.
            using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Task.Run keeps any synchronous part of ObserveAsync off the iterator's thread.
            var observationTask = Task.Run(() => perception.ObserveAsync(request, requestCancellation.Token), requestCancellation.Token);
            foreach (var next in WaitForResult(observationTask, configuration.UnderCarPerceptionTimeoutSeconds,
                requestCancellation, "感知", token)) yield return next;
            token.ThrowIfCancellationRequested();
            // WaitForResult has already completed and observed this task, so this only unwraps the
            // result.
            var observation = observationTask.GetAwaiter().GetResult();
            var goal = AcceptObservation(observation); // 障碍或主目标失败视为硬失败，绝不降级。
            State = stage == UnderCarStage.Front ? UnderCarState.Planning : UnderCarState.RearPlanning;
            current = ReadState();
            RequireStopped(current);
            // The vehicle must still be where it was when the request was sent, within the
            // plan-start position and heading tolerances.
            if (DistanceMeters(current.Pose, request.RobotPose) > configuration.UnderCarPlanStartPositionToleranceMeters ||
                HeadingDifference(current.Pose, request.RobotPose) > Radians(configuration.UnderCarPlanStartHeadingToleranceDegrees))
                throw new InvalidOperationException("等待感知期间车辆位姿发生变化，需重新建立当前阶段观测。");
            // The obstacle snapshot holds this stage's obstacles together with those from earlier
            // stages.
            var input = new UnderCarPlanningInput(OperationId, stage, current, goal,
                Array.AsReadOnly(obstacles.ToArray()), speed, configuration.FreezeUnderCar());
            using var planningCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            var planningTask = Task.Run(() => runtime.PlanAsync(input, planningCancellation.Token), planningCancellation.Token);
            // The planning wait is bootstrap + solver + 1 s; for example 2 + 3 + 1 = 6 s.
            foreach (var next in WaitForResult(planningTask, configuration.UnderCarBootstrapTimeoutSeconds +
                configuration.UnderCarSolverTimeoutSeconds + 1d, planningCancellation, "规划", token)) yield return next;
            token.ThrowIfCancellationRequested();
            var plan = planningTask.GetAwaiter().GetResult() ?? throw new InvalidOperationException("规划未返回轨迹。");
            ValidatePose(plan.Start); ValidatePose(plan.Goal);
            // The plan must echo the exact start and goal: a 1e-6 limit means 1 µm in position and
            // 1e-6 rad in heading.
            if (DistanceMeters(plan.Start, input.Start.Pose) > 1e-6 || HeadingDifference(plan.Start, input.Start.Pose) > 1e-6 ||
                DistanceMeters(plan.Goal, input.Goal) > 1e-6 || HeadingDifference(plan.Goal, input.Goal) > 1e-6)
                throw new InvalidOperationException("规划结果不属于当前阶段的起终点。");
            current = ReadState();
            RequireStopped(current);
            // Re-checked after planning so that a plan computed from an old start pose is never
            // executed.
            if (DistanceMeters(current.Pose, input.Start.Pose) > configuration.UnderCarPlanStartPositionToleranceMeters ||
                HeadingDifference(current.Pose, input.Start.Pose) > Radians(configuration.UnderCarPlanStartHeadingToleranceDegrees))
                throw new InvalidOperationException("规划期间车辆位姿发生变化，拒绝执行旧起点轨迹。");
            State = stage == UnderCarStage.Front ? UnderCarState.Executing : UnderCarState.RearExecuting;
            var executionBegan = clock.GetTimestamp();
            // Execution is bounded by the execution timeout plus the wheel-alignment timeout.
            foreach (var next in runtime.Execute(plan, speed, token))
            {
                token.ThrowIfCancellationRequested();
                if (clock.GetElapsedTime(executionBegan).TotalSeconds >=
                    configuration.UnderCarExecutionTimeoutSeconds + configuration.UnderCarWheelAlignmentTimeoutSeconds)
                    throw new TimeoutException("钻车阶段执行与摆轮准备超时。");
                yield return next;
            }
            token.ThrowIfCancellationRequested();
            // The reached state is set before the stop is confirmed; WaitForStopped with the goal
            // then applies the arrival tolerances.
            State = stage == UnderCarStage.Front ? UnderCarState.FrontReached : UnderCarState.RearReached;
            foreach (var next in WaitForStopped(goal, token)) yield return next;
        }
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Yields true on each poll while the task is pending. A timeout cancels only the operation's
    /// own source, and a faulted or cancelled task rethrows at the final GetResult.
    /// </summary>
    private IEnumerable<bool> WaitForResult(Task task, double timeoutSeconds,
        CancellationTokenSource operationCancellation, string operation, CancellationToken token)
    {
        // 异步观察失败，避免只观察 wrapper task 时留下沿已取消原任务传播的未观察异常。
        task.ContinueWith(static failed => _ = failed.Exception,
            CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
            TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        var began = clock.GetTimestamp();
        while (!task.IsCompleted)
        {
            token.ThrowIfCancellationRequested();
            if (clock.GetElapsedTime(began).TotalSeconds >= timeoutSeconds)
            {
                operationCancellation.Cancel();
                throw new TimeoutException($"钻车{operation}超时。");
            }
            // The vehicle must stay stopped during every poll.
            RequireStopped(ReadState());
            yield return true;
        }
        token.ThrowIfCancellationRequested();
        // A result that completes but is first seen after the limit is still rejected as late.
        if (clock.GetElapsedTime(began).TotalSeconds >= timeoutSeconds)
            throw new TimeoutException($"钻车{operation}结果到达时已超过等待期限。");
        task.GetAwaiter().GetResult();
    }

    // 周期百分比不能证明 AGV 已停止；仅当达标点附近的位置、航向及停车证据持续更新时才返回。
    private IEnumerable<bool> WaitForStopped(UnderCarPose? target, CancellationToken token)
    {
        var began = clock.GetTimestamp();
        long? stableSince = null;
        var previous = ReadState();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (clock.GetElapsedTime(began).TotalSeconds >= configuration.UnderCarArrivalTimeoutSeconds)
                throw new TimeoutException("未在期限内取得持续更新的位置、航向及停稳证据。");
            var state = ReadState();
            var atGoal = target is null || (DistanceMeters(state.Pose, target.Value) <= configuration.UnderCarArrivalPositionToleranceMeters &&
                HeadingDifference(state.Pose, target.Value) <= Radians(configuration.UnderCarArrivalHeadingToleranceDegrees));
            // Motion or leaving the goal resets the window. Only readings where both PoseSequence
            // and VelocitySequence differ from the last accepted reading advance it, and repeated
            // frames neither reset nor advance it. With a 0.5 s confirmation and the first fresh
            // stopped reading at 1.0 s, the method returns on a fresh reading at 1.5 s or later.
            if (!IsStopped(state) || !atGoal) stableSince = null;
            else if (state.PoseSequence != previous.PoseSequence && state.VelocitySequence != previous.VelocitySequence)
            {
                stableSince ??= clock.GetTimestamp();
                previous = state;
                if (clock.GetElapsedTime(stableSince.Value).TotalSeconds >= configuration.UnderCarStoppedConfirmationSeconds) yield break;
            }
            yield return true;
        }
    }

    /// <summary>
    /// The goal is converted before any obstacle is accepted. The count limit is cumulative over
    /// the run: with a maximum of 10 and 7 already held, 4 new obstacles fail because 4 &gt; 3, and
    /// this check runs before any of them is added.
    /// </summary>
    private UnderCarPose AcceptObservation(UnderCarObservation observation)
    {
        if (observation is null) throw new InvalidOperationException("感知未返回当前阶段的目标及边界。");
        var goal = ConvertPerceptionTarget(observation.Target);
        // Detour 的空障碍列表逐阶段代表确定无障碍；null 禁止被解释为无障碍。
        if (observation.Obstacles is null)
            throw new InvalidOperationException("感知成功必须显式返回障碍列表；null 不等于无障碍。");
        if (observation.Obstacles.Count > configuration.UnderCarMaximumObstacleCount - obstacles.Count)
            throw new InvalidOperationException("当前任务累计障碍物数量超出配置上限。");
        foreach (var obstacle in observation.Obstacles)
        {
            if (obstacle is null || obstacle.Vertices.Count < 3 ||
                obstacle.Vertices.Count > configuration.UnderCarMaximumPolygonVertices)
                throw new InvalidOperationException("感知障碍物轮廓顶点数无效。");
            foreach (var vertex in obstacle.Vertices)
                if (!double.IsFinite(vertex.XMillimeters) || !double.IsFinite(vertex.YMillimeters))
                    throw new InvalidOperationException("感知障碍物坐标必须有限。");
            obstacles.Add(new UnderCarObstacle(obstacle.Vertices));
        }
        return goal;
    }

    /// <summary>
    /// Degrees are converted to radians, so 90 becomes π/2.
    /// </summary>
    private static UnderCarPose ConvertPerceptionTarget(UnderCarDetourPose target)
    {
        // 反馈角度单位固定为度；内部业务位姿统一归一化为弧度。
        if (!double.IsFinite(target.XMillimeters) || !double.IsFinite(target.YMillimeters) ||
            !double.IsFinite(target.HeadingDegrees))
            throw new InvalidOperationException("感知 Detour 目标坐标和航向必须为有限数值。");
        var pose = new UnderCarPose(target.XMillimeters, target.YMillimeters,
            target.HeadingDegrees * Math.PI / 180d);
        ValidatePose(pose);
        return pose;
    }

    /// <summary>
    /// Requires PoseSequence &gt; 0, a nonzero VelocitySequence and finite velocities; the pose
    /// sequence may repeat but must never decrease.
    /// </summary>
    private UnderCarVehicleState ReadState()
    {
        var state = runtime.ReadState() ?? throw new InvalidOperationException("缺少车辆实测状态。");
        ValidatePose(state.Pose);
        if (state.PoseSequence <= 0 || state.VelocitySequence == 0 || !double.IsFinite(state.VxMetersPerSecond) ||
            !double.IsFinite(state.VyMetersPerSecond) || !double.IsFinite(state.OmegaRadiansPerSecond))
            throw new InvalidOperationException("车辆实测反馈无效。");
        if (state.PoseSequence < lastPoseSequence) throw new InvalidOperationException("Detour定位时间戳回退，拒绝将旧帧当成新的到位证据。");
        lastPoseSequence = state.PoseSequence;
        return state;
    }

    private void CheckDispatchStart(UnderCarPose pose)
    {
        // The vehicle's own yaw is passed in, so only position is compared with the dispatch
        // start.
        if (DistanceMeters(pose, new UnderCarPose(srcX, srcY, pose.YawRadians)) > configuration.UnderCarStartPositionToleranceMeters)
            throw new InvalidOperationException("AGV 实际位置不在调度钻车起点容差内；动作不负责导航到起点。");
    }

    /// <summary>
    /// Compares the planar speed magnitude and the absolute angular rate with their limits; vx 0.03
    /// and vy 0.04 give 0.05 m/s.
    /// </summary>
    private bool IsStopped(UnderCarVehicleState state) =>
        Math.Sqrt(state.VxMetersPerSecond * state.VxMetersPerSecond +
        state.VyMetersPerSecond * state.VyMetersPerSecond) <= configuration.UnderCarStoppedSpeedMetersPerSecond &&
        Math.Abs(state.OmegaRadiansPerSecond) <= configuration.UnderCarStoppedAngularSpeedRadiansPerSecond;

    private void RequireStopped(UnderCarVehicleState state)
    {
        if (!IsStopped(state)) throw new InvalidOperationException("等待感知或规划期间车辆未保持停止。");
    }

    internal static void ValidatePose(UnderCarPose pose)
    {
        if (!double.IsFinite(pose.XMillimeters) || !double.IsFinite(pose.YMillimeters) ||
            !double.IsFinite(pose.YawRadians)) throw new InvalidOperationException("目标或定位位姿含无效数值。");
    }

    /// <summary>
    /// Poses are in millimeters; the result is in meters.
    /// </summary>
    internal static double DistanceMeters(UnderCarPose a, UnderCarPose b) =>
        Math.Sqrt(Math.Pow((a.XMillimeters - b.XMillimeters) / 1000d, 2) +
        Math.Pow((a.YMillimeters - b.YMillimeters) / 1000d, 2));

    /// <summary>
    /// Wraps the difference into [0, π]: 350° against 10° gives 20°, about 0.349 rad.
    /// </summary>
    internal static double HeadingDifference(UnderCarPose a, UnderCarPose b) =>
        Math.Abs(Math.Atan2(Math.Sin(a.YawRadians - b.YawRadians), Math.Cos(a.YawRadians - b.YawRadians)));

    private static double Radians(double degrees) => degrees * Math.PI / 180d;
    /// <summary>
    /// Keeps both exceptions when both exist and returns null only when both are null.
    /// </summary>
    private static Exception? Combine(Exception? first, Exception? second) =>
        first is null ? second : second is null ? first : new AggregateException("钻车业务与清理错误均已保留。", first, second);

    /// <summary>
    /// Claims started only if it is still 0; if Run or an earlier abort already claimed it, this
    /// returns without changing anything. Because failure is never null, Combine cannot return null
    /// here.
    /// </summary>
    internal void AbortBeforeStart(Exception failure)
    {
        if (Interlocked.CompareExchange(ref started, 1, 0) != 0) return;
        try { CleanupPerception(); }
        catch (Exception exception) { failure = Combine(failure, exception) ?? failure; }
        try { runtime.Cleanup(); }
        catch (Exception exception) { failure = Combine(failure, exception) ?? failure; }
        FailureException = failure;
        State = failure is OperationCanceledException ? UnderCarState.Aborted : UnderCarState.Failed;
        completion.TrySetResult(new UnderCarResult(State, failure));
    }

    private void CleanupPerception()
    {
        // 视觉会话释放失败时必须允许重试；只有成功确认后才永久置为完成。
        if (perceptionCleanupCompleted) return;
        // If EndOperation throws, the flag stays false so RetryCleanup or a later cleanup tries
        // again.
        perception.EndOperation(OperationId);
        perceptionCleanupCompleted = true;
    }
}
