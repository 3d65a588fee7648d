/*
 * Runs one drive-under movement by wrapping an UnderCarWorkflow and offering two mutually
 * exclusive ways to drive it. Get passes the workflow's progress sequence, through the pilot's
 * resettable-motion wrapper, to a caller that enumerates it. RunAsync hands that same wrapped
 * sequence to a DriveTask and polls the workflow's Completion every 10 ms until the workflow
 * finishes, the host task disappears or a total time budget runs out. IUnderCarRuntime is the
 * vehicle side the workflow calls to read state, plan, execute and clean up, and the records carry
 * planning input, a plan and the final outcome. State, failure and cleanup status are read
 * straight from the workflow, and cancellation and pre-start aborts are forwarded to it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClumsyCore;
using ClumsyCore.Pilot.Unity.Types;

namespace MultiWheelC.TaskExecution.UnderCar;

/// <summary>
/// Built by the workflow once per stage; Obstacles is a read-only snapshot of every obstacle
/// accepted so far in the run, from earlier stages as well as the current one.
/// </summary>
public sealed record UnderCarPlanningInput(
    Guid OperationId,
    UnderCarStage Stage,
    UnderCarVehicleState Start,
    UnderCarPose Goal,
    System.Collections.Generic.IReadOnlyList<UnderCarObstacle> Obstacles,
    double MaximumSpeedMetersPerSecond,
    PilotConfig Configuration);

/// <summary>
/// The workflow requires Start and Goal to match the planning input within 1e-6 (meters and
/// radians); Payload is never inspected and only passed back to Execute.
/// </summary>
public sealed record UnderCarPlan(
    UnderCarPose Start,
    UnderCarPose Goal,
    object Payload);

/// <summary>
/// Failure may be an AggregateException when both a business error and a cleanup error were kept.
/// </summary>
public sealed record UnderCarResult(UnderCarState State, Exception? Failure);

public interface IUnderCarRuntime
{
    void BeginWorkflow();

    UnderCarVehicleState ReadState();

    Task<UnderCarPlan> PlanAsync(UnderCarPlanningInput input, CancellationToken token);

    /// <summary>
    /// Each yielded value is progress only; the workflow fails the stage if enumeration runs past
    /// the execution timeout plus the wheel-alignment timeout.
    /// </summary>
    System.Collections.Generic.IEnumerable<bool> Execute(
        UnderCarPlan plan,
        double maximumSpeedMetersPerSecond,
        CancellationToken token);

    /// <summary>
    /// The default yields nothing, so the workflow moves straight from BeginWorkflow to reading
    /// vehicle state.
    /// </summary>
    public System.Collections.Generic.IEnumerable<bool> WaitForReady(CancellationToken token) =>
        Array.Empty<bool>();

    void Cleanup();

    /// <summary>
    /// Must be true after Cleanup returns; otherwise the workflow records a cleanup failure.
    /// </summary>
    bool CleanupCompleted { get; }
}

public sealed class UnderCarMovement : ClumsyCore.Pilot.MovementDefinition
{
    private readonly UnderCarWorkflow workflow;
    private readonly PilotDefinition pilot;
    private readonly PilotConfig configuration;
    private readonly int mode;
    /// <summary>
    /// 0 until Get or RunAsync claims the single entry through Interlocked.Exchange in ClaimEntry.
    /// </summary>
    private int entryClaimed;
    public UnderCarState State => workflow.State;
    public UnderCarState LastActiveState => workflow.LastActiveState;
    public UnderCarStage? CurrentStage => workflow.CurrentStage;
    public Guid OperationId => workflow.OperationId;
    public Exception FailureException => workflow.FailureException;
    public bool CleanupCompleted => workflow.CleanupCompleted;
    public Task<UnderCarResult> Completion => workflow.Completion;

    public UnderCarMovement(
        PilotDefinition pilot,
        PilotConfig configuration,
        IUnderCarPerception perception,
        float srcX,
        float srcY,
        float speed,
        int mode)
    {
        ArgumentNullException.ThrowIfNull(pilot);
        this.pilot = pilot;
        // The same frozen configuration feeds the workflow, the runtime and the RunAsync time
        // budget.
        this.configuration = (configuration
            ?? throw new ArgumentNullException(nameof(configuration))).FreezeUnderCar();
        this.mode = mode;
        // The null clock makes the workflow use the system time provider.
        workflow = new UnderCarWorkflow(
            this.configuration,
            perception,
            new UnderCarRuntime(pilot, this.configuration),
            srcX,
            srcY,
            speed,
            mode,
            null);
    }

    /// <summary>
    /// Passes the default token, so the only way to cancel this path is Cancel.
    /// </summary>
    public override System.Collections.Generic.IEnumerable<bool> Get()
    {
        ClaimEntry();
        return pilot.RunResettableMotion(workflow.Run(default));
    }

    /// <summary>
    /// Signals the workflow token first; AbortBeforeStart only takes effect if the workflow
    /// enumeration has not begun, otherwise the running enumeration sees the cancellation and
    /// records Aborted itself.
    /// </summary>
    public void Cancel()
    {
        workflow.Cancel();
        workflow.AbortBeforeStart(new OperationCanceledException("钻车动作在启动前已取消。"));
    }

    public bool RetryCleanup() => workflow.RetryCleanup();

    public async Task RunAsync(CancellationToken token = default)
    {
        ClaimEntry();
        // Covers a Cancel before RunAsync: the recorded failure is rethrown with its original
        // stack, and a finished run with no failure is still refused.
        if (Completion.IsCompleted)
        {
            var prior = await Completion.ConfigureAwait(false);
            if (prior.Failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(prior.Failure).Throw();
            throw new InvalidOperationException("钻车动作已经结束。");
        }
        // When the token is already cancelled, a recorded failure that is not a cancellation (for
        // example an AggregateException holding a cleanup error) is thrown in preference to a
        // plain cancellation.
        if (token.IsCancellationRequested)
        {
            workflow.AbortBeforeStart(new OperationCanceledException(token));
            ThrowRecordedNonCancellationFailure();
            token.ThrowIfCancellationRequested();
        }
        // The wrapper lets this method dispose the enumeration from its own thread and learn
        // whether the host ever called MoveNext.
        var sequence = new OwnedSequence(pilot.RunResettableMotion(workflow.Run(token)).GetEnumerator());
        DriveTask? driveTask = null;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Adds up every wait the workflow can make: two arrival waits before the stages, then per
        // stage the perception, planning (bootstrap + solver + 1), execution plus wheel-alignment
        // and arrival waits, plus 5 s of slack. With arrival 10, perception 5, bootstrap 2, solver
        // 3, wheel 4, execution 30 and mode 2: 20 + 2 × 55 + 5 = 135 s.
        double deadline = 2d * configuration.UnderCarArrivalTimeoutSeconds
            + mode * (configuration.UnderCarPerceptionTimeoutSeconds
                + configuration.UnderCarBootstrapTimeoutSeconds
                + configuration.UnderCarSolverTimeoutSeconds
                + configuration.UnderCarWheelAlignmentTimeoutSeconds
                + configuration.UnderCarExecutionTimeoutSeconds
                + configuration.UnderCarArrivalTimeoutSeconds + 1d) + 5d;
        try
        {
            driveTask = new DriveTask(sequence, "UnderCar." + OperationId.ToString("N"), true);
            while (!Completion.IsCompleted)
            {
                // External cancellation stops the host task and disposes the sequence so later
                // MoveNext calls return false; the loop keeps polling until Completion is set.
                if (token.IsCancellationRequested)
                {
                    Cancel();
                    driveTask.stopToken = true;
                    sequence.Dispose();
                    workflow.AbortBeforeStart(new OperationCanceledException(token));
                }
                // The host task is gone from the running list after it started enumerating, or it
                // never showed up within the arrival timeout; either way the run cannot be
                // reported as reached.
                if (!Completion.IsCompleted && !DriveTask.GetRunningTasks().Contains(driveTask)
                    && (sequence.Started
                        || timer.Elapsed.TotalSeconds >= configuration.UnderCarArrivalTimeoutSeconds))
                {
                    Cancel();
                    sequence.Dispose();
                    var error = new OperationCanceledException("宿主钻车任务提前退出或未启动，不能报告到位成功。");
                    workflow.AbortBeforeStart(error);
                    ThrowRecordedNonCancellationFailure();
                    throw error;
                }
                // Total budget exceeded while the workflow is still unfinished.
                if (!Completion.IsCompleted && timer.Elapsed.TotalSeconds >= deadline)
                {
                    Cancel();
                    driveTask.stopToken = true;
                    sequence.Dispose();
                    var error = new TimeoutException("钻车宿主未在总预算内推进或退出。");
                    workflow.AbortBeforeStart(error);
                    ThrowRecordedNonCancellationFailure();
                    throw error;
                }
                if (!Completion.IsCompleted) await Task.Delay(10).ConfigureAwait(false);
            }
            var result = await Completion.ConfigureAwait(false);
            if (result.Failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(result.Failure).Throw();
            if (result.State != UnderCarState.Completed)
                throw new OperationCanceledException("钻车未完成。");
            // After a successful result, the host task must still leave the running list within
            // the arrival timeout and report a Normal stop reason.
            var exitTimer = System.Diagnostics.Stopwatch.StartNew();
            while (DriveTask.GetRunningTasks().Contains(driveTask))
            {
                if (exitTimer.Elapsed.TotalSeconds >= configuration.UnderCarArrivalTimeoutSeconds)
                    throw new TimeoutException("钻车已完成清理，但宿主 DriveTask 未退出。");
                await Task.Delay(10).ConfigureAwait(false);
            }
            if (driveTask.stopped_reason != StopReasonEnum.Normal)
                throw new InvalidOperationException("钻车宿主未以正常状态退出。");
        }
        catch (Exception error)
        {
            // Any error, including the ones thrown above, is offered to the workflow; this has no
            // effect if the workflow already started, and the original exception is rethrown
            // unchanged.
            workflow.AbortBeforeStart(error);
            throw;
        }
        finally
        {
            // Runs on every exit; Dispose is idempotent, so repeated disposal after the branches
            // above is harmless.
            if (driveTask is not null) driveTask.stopToken = true;
            sequence.Dispose();
        }
    }

    /// <summary>
    /// The first call to Get or RunAsync wins; any later call to either throws, even after
    /// completion.
    /// </summary>
    private void ClaimEntry()
    {
        if (Interlocked.Exchange(ref entryClaimed, 1) != 0)
            throw new InvalidOperationException("钻车动作已取得执行入口；Get 与 RunAsync 不能重复或混用。");
    }

    /// <summary>
    /// Returns without throwing when there is no failure or it is a cancellation, so the caller can
    /// throw its own timeout or cancellation error instead.
    /// </summary>
    private void ThrowRecordedNonCancellationFailure()
    {
        if (FailureException is not null and not OperationCanceledException)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(FailureException).Throw();
    }

    /// <summary>
    /// Single-use enumerable that is its own enumerator; the gate serializes MoveNext on the host
    /// thread against Dispose from RunAsync, so disposal waits for a step already in progress.
    /// </summary>
    private sealed class OwnedSequence : System.Collections.Generic.IEnumerable<bool>,
        System.Collections.Generic.IEnumerator<bool>
    {
        private readonly System.Collections.Generic.IEnumerator<bool> inner;
        private readonly object gate = new();
        private bool disposed;
        private bool started;
        private int enumerated;

        public OwnedSequence(System.Collections.Generic.IEnumerator<bool> inner) => this.inner = inner;

        /// <summary>
        /// Becomes true only if MoveNext ran before disposal, because a disposed sequence returns
        /// before setting the flag.
        /// </summary>
        public bool Started
        {
            get
            {
                lock (gate) return started;
            }
        }

        public bool Current { get; private set; }
        object System.Collections.IEnumerator.Current => Current;

        public System.Collections.Generic.IEnumerator<bool> GetEnumerator()
        {
            // A second enumeration attempt throws instead of sharing the underlying enumerator.
            if (Interlocked.Exchange(ref enumerated, 1) != 0)
                throw new InvalidOperationException("DriveTask 枚举已取得。");
            return this;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public bool MoveNext()
        {
            lock (gate)
            {
                // After Dispose every step returns false, which ends the host's enumeration.
                if (disposed) return false;
                started = true;
                bool c = inner.MoveNext();
                // Current keeps the last value when the inner sequence ends.
                if (c) Current = inner.Current;
                return c;
            }
        }

        public void Reset() => throw new NotSupportedException();

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                inner.Dispose();
            }
        }
    }
}
