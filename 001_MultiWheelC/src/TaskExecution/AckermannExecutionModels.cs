/*
 * Defines the values a route executor passes between planning, motion control and localization.
 * Segment handles carry per-segment flags and completion signals. IAckermannPlanner turns a route
 * window into an AckermannMotionPlan, which maps its control arc length back onto route arc
 * length. AckermannExecutionState is an immutable feedback snapshot that is rebuilt through its
 * With methods, and AckermannBusinessPoseReader stamps it with the latest Detour pose.
 * AckermannPlanningDeadline bounds planning work by a budget: running out becomes a
 * TimeoutException, while the caller's own cancellation stays a cancellation.
 */
using ClumsyCore.Interfaces;
using CommonUsage.Enum;
using CommonUsage.Model;
using ParkingRobot.Planning.EMPlanner;
using VehicleMotionControl.Primitives;


namespace MultiWheelC.TaskExecution;

/// <summary>
/// Limits on heading and curvature mismatch where one road piece ends and the next begins. Strict
/// allows 1e-6 radians and 1e-6 per meter.
/// </summary>
public sealed class AckermannRoadJoinTolerance
{
    public static AckermannRoadJoinTolerance Strict { get; } = new AckermannRoadJoinTolerance(1e-6, 1e-6);

    public AckermannRoadJoinTolerance(double maximumHeadingDifferenceRadians,double maximumCurvatureDifferencePerMeter)
    {
        // Heading limits above π are refused, because the wrapped difference that Accepts compares
        // can never exceed π.
        if (!Nonnegative(maximumHeadingDifferenceRadians) || maximumHeadingDifferenceRadians > Math.PI)
            throw new ArgumentOutOfRangeException(nameof(maximumHeadingDifferenceRadians));
        if (!Nonnegative(maximumCurvatureDifferencePerMeter)) throw new ArgumentOutOfRangeException(nameof(maximumCurvatureDifferencePerMeter));
        MaximumHeadingDifferenceRadians=maximumHeadingDifferenceRadians;
        MaximumCurvatureDifferencePerMeter=maximumCurvatureDifferencePerMeter;
    }
    public double MaximumHeadingDifferenceRadians { get; }
    public double MaximumCurvatureDifferencePerMeter { get; }

    /// <summary>
    /// The heading difference is wrapped through atan2 into 0..π before comparing. For example,
    /// arrival at 179° and departure at -179° give a raw 358°, which wraps to 2° (about 0.0349
    /// rad). Both limits are inclusive. On success reason is empty; on failure it reports both
    /// measured values and both limits.
    /// </summary>
    internal bool Accepts(AckermannPathPoint arrival,AckermannPathPoint departure,out string reason)
    {
        double headingDifference=arrival.PathHeadingRadians-departure.PathHeadingRadians;
        double normalizedHeading=Math.Abs(Math.Atan2(Math.Sin(headingDifference),Math.Cos(headingDifference)));
        double curvatureDifference=Math.Abs(arrival.CurvaturePerMeter-departure.CurvaturePerMeter);
        if(normalizedHeading<=MaximumHeadingDifferenceRadians&&curvatureDifference<=MaximumCurvatureDifferencePerMeter)
        {
            reason="";return true;
        }
        reason=FormattableString.Invariant($"road joint outside tolerance: headingDifferenceDeg={normalizedHeading*180/Math.PI:F6}, headingLimitDeg={MaximumHeadingDifferenceRadians*180/Math.PI:F6}, curvatureDifferencePerMeter={curvatureDifference:F9}, curvatureLimitPerMeter={MaximumCurvatureDifferencePerMeter:F9}");
        return false;
    }
    /// <summary>
    /// Rejects NaN and infinities as well as negatives. Zero is allowed, so a zero limit demands an
    /// exact match.
    /// </summary>
    private static bool Nonnegative(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value>=0;
}

/// <summary>
/// Per-segment bookkeeping for one route segment. The three completion sources use
/// RunContinuationsAsynchronously, so completing one does not run awaiting code inline on the
/// completing thread. The flags are plain mutable fields with no locking here.
/// </summary>
public sealed class AckermannSegmentHandle
{
    internal readonly TaskCompletionSource<bool> Ready=NewSource();
    internal readonly TaskCompletionSource<bool> Done=NewSource();
    internal readonly TaskCompletionSource<bool> Released=NewSource();
    internal Task? PrepareWork;
    internal Task? ExecuteWork;
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any release is submitted returns
    /// at once.
    /// </summary>
    internal Task ArrivalReleaseSubmission=Task.CompletedTask;
    internal bool Authorized;
    internal bool ExecutionRequested;
    internal bool Arrived;
    internal bool PassedIntermediate;
    internal bool SourceVisited;
    internal bool ReleaseInFlight;
    internal bool LockRequestInFlight;
    internal bool TargetLockGranted;
    internal bool Withdrawn;
    public string LastDiagnostic { get; internal set; } = "Queued";
    /// <summary>
    /// The start and end route arc lengths are stored without checks.
    /// </summary>
    internal AckermannSegmentHandle(AckermannSegment input,int index,double start,double end)
    { Input=input;Index=index;StartRouteS=start;EndRouteS=end; }
    internal int Index { get; }
    public AckermannSegment Input { get; }
    public double StartRouteS { get; }
    public double EndRouteS { get; }
    public Task Prepared => Ready.Task;
    public Task Completion => Done.Task;
    public Task ReleaseSubmission => Released.Task;
    private static TaskCompletionSource<bool> NewSource()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>
/// Plan is the only member an implementation must supply. PlanFromStation forwards to Plan by
/// default, and PlanWithApproach throws NotSupportedException unless overridden. As default
/// interface members, both are reachable only through the interface type.
/// </summary>
public interface IAckermannPlanner
{
    AckermannMotionPlan Plan(IReadOnlyList<AckermannSegment> route,double originRouteS,double targetRouteS,VehicleMotionState start,CancellationToken cancellationToken,TimeSpan? planningBudget=null);

    /// <summary>从当前工位发起的规划，默认委托给 Plan。</summary>
    public AckermannMotionPlan PlanFromStation(
        IReadOnlyList<AckermannSegment> route,
        double originRouteS,
        double targetRouteS,
        VehicleMotionState start,
        CancellationToken cancellationToken,
        TimeSpan? planningBudget = null)
        => Plan(route,originRouteS,targetRouteS,start,cancellationToken,planningBudget);

    /// <summary>带起步切入的规划；默认不支持。</summary>
    public AckermannMotionPlan PlanWithApproach(
        IReadOnlyList<AckermannSegment> route,
        double originRouteS,
        double targetRouteS,
        VehicleMotionState start,
        CancellationToken cancellationToken,
        TimeSpan? planningBudget = null)
        => throw new NotSupportedException("This planner does not support a start approach.");
}

/// <summary>
/// An immutable snapshot of execution feedback. Every With method builds a new instance through the
/// private constructor and copies the init-only pose and route-entry values across by hand.
/// </summary>
public sealed class AckermannExecutionState
{
    /// <summary>
    /// All public constructors pass hasMeasurement as true. In this overload and the next,
    /// bodyVelocity is also null, so a null state throws.
    /// </summary>
    public AckermannExecutionState(VehicleMotionState state,bool isRunning,bool stopped,double routeS,string activePlanId,string failureReason="")
        : this(state,isRunning,stopped,routeS,activePlanId,failureReason,null) { }
    public AckermannExecutionState(VehicleMotionState state,bool isRunning,bool stopped,double routeS,string activePlanId,string failureReason,Exception? failureException)
        : this(state,isRunning,stopped,routeS,activePlanId,failureReason,failureException,true,"",null,0,default,null,null) { }
    public AckermannExecutionState(VehicleMotionState state,bool isRunning,bool stopped,double routeS,string activePlanId,string failureReason,Exception? failureException,Twist2D bodyVelocity)
        : this(state,isRunning,stopped,routeS,activePlanId,failureReason,failureException,true,"",bodyVelocity,0,default,null,null) { }
    private AckermannExecutionState(VehicleMotionState? state,bool isRunning,bool stopped,double routeS,string activePlanId,
        string failureReason,Exception? failureException,
        bool hasMeasurement,string measurementUnavailableReason,
        Twist2D? bodyVelocity = null,long observationSequence = 0,
        DateTimeOffset observedAt = default,
        VehicleControlSessionState? motionResult = null,
        double? completedHeadingRadians = null)
    {
        // A measurement needs either a vehicle state or a body velocity. Unavailable is the only
        // path that may supply neither.
        if(hasMeasurement && state is null && bodyVelocity is null) throw new ArgumentNullException(nameof(state));
        State=state;
        BodyVelocity=bodyVelocity;
        // The sequence id and capture time come from the state when one is present, and otherwise
        // from the wheel-feedback arguments.
        MeasurementSequenceId=state?.SequenceId??observationSequence;
        MeasurementObservedAtUtc=state?.CapturedAtUtc??observedAt;
        HasMeasurement=hasMeasurement;
        MeasurementUnavailableReason=measurementUnavailableReason??"";
        IsRunning=isRunning;
        // Stopped is forced false when there is no measurement, so an unavailable snapshot can
        // never report the vehicle as stopped.
        Stopped=hasMeasurement&&stopped;
        RouteS=routeS;
        ActivePlanId=activePlanId??"";
        FailureReason=failureReason??"";
        FailureException=failureException;
        MotionResult=motionResult;
        CompletedHeadingRadians=completedHeadingRadians;
    }
    /// <summary>
    /// The reason argument goes into MeasurementUnavailableReason. FailureReason is the exception
    /// message, or empty when there is no exception.
    /// </summary>
    public static AckermannExecutionState Unavailable(bool isRunning,double routeS,string activePlanId,string reason="",Exception? failureException=null)
        => new(null,isRunning,false,routeS,activePlanId,failureException?.Message??"",failureException,false,reason);
    /// <summary>
    /// Carries no vehicle state, only a body velocity, so signed speed is taken from its Vx.
    /// </summary>
    public static AckermannExecutionState FromWheelFeedback(Twist2D bodyVelocity,long observationSequence,DateTimeOffset observedAt,bool isRunning,bool stopped,double routeS,string activePlanId,string failureReason="",Exception? failureException=null)=>new(null,isRunning,stopped,routeS,activePlanId,failureReason,failureException,true,"",bodyVelocity,observationSequence,observedAt);
    public bool HasMeasurement { get; }
    public Twist2D? BodyVelocity { get; }
    /// <summary>
    /// Body velocity wins over the state's speed when both are present. The result is null when
    /// neither exists.
    /// </summary>
    public double? SignedLongitudinalSpeedMetersPerSecond => BodyVelocity?.VxMetersPerSecond ?? State?.SignedLongitudinalSpeedMetersPerSecond;
    public long MeasurementSequenceId { get; }
    public DateTimeOffset MeasurementObservedAtUtc { get; }
    public string MeasurementUnavailableReason { get; }
    /// <summary>
    /// These three are set only in the object initializers of the With methods. Any new copy path
    /// must carry them over, or they fall back to null, default and false.
    /// </summary>
    public AckermannDetourPose? BusinessPose { get; private set; }
    public DateTimeOffset BusinessPoseObservedAtUtc { get; private set; }
    public bool HasEnteredRoute { get; private set; }

    public AckermannExecutionState WithBusinessPose(AckermannDetourPose pose,DateTimeOffset observedAt)
        => new(State,IsRunning,Stopped,RouteS,ActivePlanId,FailureReason,FailureException,
            HasMeasurement,MeasurementUnavailableReason,BodyVelocity,MeasurementSequenceId,
            MeasurementObservedAtUtc,MotionResult,CompletedHeadingRadians)
        { BusinessPose=pose,BusinessPoseObservedAtUtc=observedAt,
          HasEnteredRoute=HasEnteredRoute };

    /// <summary>
    /// The motion result and completed heading survive only while the plan id is unchanged.
    /// Switching from plan "A" to "B" clears both, so a result from the old plan is not read as the
    /// new plan's.
    /// </summary>
    internal AckermannExecutionState WithExecutionFlags(bool isRunning,bool stopped,double routeS,string activePlanId,string failureReason,Exception? failureException)
        => new(State,isRunning,stopped,routeS,activePlanId,failureReason,failureException,
            HasMeasurement,MeasurementUnavailableReason,BodyVelocity,MeasurementSequenceId,
            MeasurementObservedAtUtc,
            activePlanId==ActivePlanId?MotionResult:null,
            activePlanId==ActivePlanId?CompletedHeadingRadians:null)
        { BusinessPose=BusinessPose,BusinessPoseObservedAtUtc=BusinessPoseObservedAtUtc,
          HasEnteredRoute=HasEnteredRoute };
    public AckermannExecutionState WithRouteEntry(bool hasEnteredRoute)
        => new(State,IsRunning,Stopped,RouteS,ActivePlanId,FailureReason,FailureException,
            HasMeasurement,MeasurementUnavailableReason,BodyVelocity,MeasurementSequenceId,
            MeasurementObservedAtUtc,MotionResult,CompletedHeadingRadians)
        { BusinessPose=BusinessPose,BusinessPoseObservedAtUtc=BusinessPoseObservedAtUtc,
          HasEnteredRoute=hasEnteredRoute };
    public VehicleMotionState? State { get; }
    public bool IsRunning { get; }
    public bool Stopped { get; }
    public VehicleControlSessionState? MotionResult { get; }
    public double? CompletedHeadingRadians { get; }
    public AckermannExecutionState WithMotionResult(VehicleControlSessionState? result,double? completedHeadingRadians=null)
    {
        // Only Completed, ToleranceUnmet and StoppedDeadline, or null, are accepted as a result. A
        // heading, when given, must be finite.
        if(result is not null and not (VehicleControlSessionState.Completed or VehicleControlSessionState.ToleranceUnmet or VehicleControlSessionState.StoppedDeadline)) throw new ArgumentOutOfRangeException(nameof(result));
        if(completedHeadingRadians is {} headingResult && !double.IsFinite(headingResult)) throw new ArgumentOutOfRangeException(nameof(completedHeadingRadians));
        return new(State,IsRunning,Stopped,RouteS,ActivePlanId,FailureReason,FailureException,
            HasMeasurement,MeasurementUnavailableReason,BodyVelocity,MeasurementSequenceId,
            MeasurementObservedAtUtc,result,completedHeadingRadians)
        { BusinessPose=BusinessPose,BusinessPoseObservedAtUtc=BusinessPoseObservedAtUtc,
          HasEnteredRoute=HasEnteredRoute };
    }
    /// <summary>路线弧长，单位为米。</summary>
    public double RouteS { get; }
    public string ActivePlanId { get; }
    public string FailureReason { get; }
    public Exception? FailureException { get; }
}

/// <summary>起步切入的模式及其终点位置。</summary>
public sealed class AckermannStartApproach
{
    public AckermannStartApproach(
        AckermannStartApproachMode mode,
        double endReferenceS,
        double endPathS)
    {
        // Both end positions must be finite and strictly positive. A bad endPathS is also reported
        // under the endReferenceS parameter name.
        if(!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        if(!double.IsFinite(endReferenceS)||endReferenceS<=0
            ||!double.IsFinite(endPathS)||endPathS<=0)
            throw new ArgumentOutOfRangeException(nameof(endReferenceS));
        Mode=mode;
        EndReferenceS=endReferenceS;
        EndPathS=endPathS;
    }
    public AckermannStartApproachMode Mode { get; }
    /// <summary>切入终点的参考路线弧长。</summary>
    public double EndReferenceS { get; }
    /// <summary>切入终点的规划弧长。</summary>
    public double EndPathS { get; }
}

/// <summary>
/// A plan ties an id and a route window to a trajectory and its derived control trajectory.
/// </summary>
public sealed class AckermannMotionPlan
{
    public AckermannMotionPlan(string id,double originRouteS,double targetRouteS,EmTrajectory trajectory,
        AckermannHeadingPolicy? headingPolicy=null,AckermannStartApproach? approach=null)
    {
        if(string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A motion plan identity is required.",nameof(id));
        // With a StopAtSource approach the target must equal the origin. Otherwise it must lie
        // strictly beyond the origin, which is itself finite and non-negative.
        var stopApproach=approach?.Mode==AckermannStartApproachMode.StopAtSource;
        if(double.IsNaN(originRouteS)||double.IsInfinity(originRouteS)||originRouteS<0
            ||double.IsNaN(targetRouteS)||double.IsInfinity(targetRouteS)
            ||(stopApproach?targetRouteS!=originRouteS:targetRouteS<=originRouteS))
            throw new ArgumentException("Motion route progress must be finite and ordered.");
        Id=id;OriginRouteS=originRouteS;TargetRouteS=targetRouteS;
        Trajectory=trajectory??throw new ArgumentNullException(nameof(trajectory));
        Control=AckermannControlTrajectory.Create(trajectory,headingPolicy);
        Approach=approach;
        // Converts the approach end from planned path arc length into the control arc-length
        // domain, so controllers can compare it with their own progress.
        ApproachEndControlS=approach is null?null:Control.ToControlArcLength(approach.EndPathS);
    }
    public string Id { get; }
    public double OriginRouteS { get; }
    public double TargetRouteS { get; }
    public EmTrajectory Trajectory { get; }
    public AckermannControlTrajectory Control { get; }
    internal IReadOnlyList<TrustedRouteSection>? RoadSections { get; init; }
    /// <summary>起步切入；未指定时为 null。</summary>
    public AckermannStartApproach? Approach { get; }
    /// <summary>局部切入终点在控制轨迹弧长域中的位置。</summary>
    public double? ApproachEndControlS { get; }

    /// <summary>
    /// 把控制轨迹弧长换算为路线弧长。有切入时以切入终点为基准，
    /// 停在原工位时恒为起点弧长。
    /// </summary>
    public double ToRouteS(double localControlS)
    {
        // Takes the segment-local arc length at the requested control position. For example, with
        // no approach, origin 10, local s 2.0 at control 0 and 5.5 here, the result is 10 + (5.5 -
        // 2.0) = 13.5. With an approach ending at reference 4.0, a sample of 3.0 clamps to 0 and
        // yields the origin.
        var routeS=Control.SampleAtControlArcLength(localControlS).SegmentLocalS;
        if(Approach?.Mode==AckermannStartApproachMode.StopAtSource) return OriginRouteS;
        var approachStartS=Approach?.EndReferenceS??
            Control.SampleAtControlArcLength(0).SegmentLocalS;
        return OriginRouteS+(Approach is null?routeS-approachStartS:Math.Max(0,routeS-approachStartS));
    }
}

public sealed class AckermannHandoff
{
    /// <summary>
    /// Token, state and plan id must be non-null, and route arc length finite and non-negative. An
    /// empty plan id passes.
    /// </summary>
    public AckermannHandoff(AckermannHandoffToken token,VehicleMotionState state,double routeS,string expectedPlanId)
    {
        VehicleToken=token??throw new ArgumentNullException(nameof(token));
        State=state??throw new ArgumentNullException(nameof(state));
        if(double.IsNaN(routeS)||double.IsInfinity(routeS)||routeS<0)
            throw new ArgumentOutOfRangeException(nameof(routeS));
        RouteS=routeS;ExpectedPlanId=expectedPlanId??throw new ArgumentNullException(nameof(expectedPlanId));
    }
    public AckermannHandoffToken VehicleToken { get; }
    public VehicleMotionState State { get; }
    public double RouteS { get; }
    public string ExpectedPlanId { get; }
}

/// <summary>
/// Reads the Detour cart location and attaches it to execution feedback. It keeps the last tick and
/// the time that tick was first seen.
/// </summary>
internal sealed class AckermannBusinessPoseReader
{
    private long lastTick;
    private DateTimeOffset observedAtUtc;
    internal AckermannDetourPose? LastObservedPose { get; private set; }
    internal long PreviousTick { get; private set; }

    internal static AckermannDetourPose Read()
    {
        // DetourPoseReader.Read runs before getCartLocation on every read. Each field is converted
        // with invariant culture, and the pose constructor then rejects non-finite values or a
        // tick of zero or less.
        DetourPoseReader.Read();
        var location=DetourInterface.getCartLocation();
        return new AckermannDetourPose(Convert.ToDouble(location.x,System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToDouble(location.y,System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToDouble(location.th,System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToInt64(location.tick,System.Globalization.CultureInfo.InvariantCulture));
    }

    internal AckermannExecutionState Observe(AckermannExecutionState feedback)
    {
        var pose=Read();
        return Observe(feedback,pose,DateTimeOffset.UtcNow);
    }

    internal AckermannExecutionState Observe(AckermannExecutionState feedback,AckermannDetourPose pose,DateTimeOffset observedAt)
    {
        // A tick lower than the last one throws. An equal tick keeps the earlier observation time:
        // ticks 5 at t1 and 5 again at t2 both report t1, so the timestamp shows when that fix
        // first arrived. PreviousTick is updated on every call, even for a repeated tick.
        if(pose.Tick<lastTick) throw new InvalidOperationException("业务定位 Detour tick 倒退。");
        PreviousTick=lastTick;LastObservedPose=pose;
        if(pose.Tick==lastTick) return feedback.WithBusinessPose(pose,observedAtUtc);
        lastTick=pose.Tick;observedAtUtc=observedAt;
        return feedback.WithBusinessPose(pose,observedAtUtc);
    }
}

/// <summary>
/// A planning budget. The linked token cancels when the parent cancels, when the timer fires, or on
/// Dispose, and the stopwatch runs from construction.
/// </summary>
internal sealed class AckermannPlanningDeadline:IDisposable
{
    private readonly TimeSpan duration;private readonly string operation;
    private readonly CancellationToken parent;private readonly CancellationTokenSource cancellation;
    private int disposed;
    private readonly System.Diagnostics.Stopwatch clock=System.Diagnostics.Stopwatch.StartNew();
    internal AckermannPlanningDeadline(TimeSpan duration,CancellationToken parent,string operation)
    {
        this.duration=duration;this.parent=parent;this.operation=operation;
        cancellation=CancellationTokenSource.CreateLinkedTokenSource(parent);
        Token=cancellation.Token;cancellation.CancelAfter(duration);
    }
    internal static TimeSpan ValidateSeconds(double seconds,string name)
    {
        // Refuses budgets whose milliseconds exceed int.MaxValue (about 24.8 days), which the
        // cancellation timer cannot hold. It also refuses values so small that they convert to a
        // zero TimeSpan.
        if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<=0
            ||seconds*1000>int.MaxValue||TimeSpan.FromSeconds(seconds)<=TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(name,"Planning budget must be positive, finite and supported by the cancellation timer.");
        return TimeSpan.FromSeconds(seconds);
    }
    internal CancellationToken Token { get; }
    /// <summary>
    /// Reports expiry by the stopwatch even before the timer has cancelled the token.
    /// </summary>
    internal bool IsExpired => clock.Elapsed>=duration||Token.IsCancellationRequested;
    internal TimeSpan Remaining
    {
        get
        {
            // Parent cancellation is checked first, so a caller's cancel surfaces as
            // OperationCanceledException rather than a timeout.
            parent.ThrowIfCancellationRequested();
            var value=duration-clock.Elapsed;
            if(value<=TimeSpan.Zero||Token.IsCancellationRequested) throw Timeout();
            return value;
        }
    }
    private TimeoutException Timeout()=>new(FormattableString.Invariant($"{operation} budget expired: allowed={duration.TotalSeconds:F3}s, elapsed={clock.Elapsed.TotalSeconds:F3}s."));
    /// <summary>
    /// Races the work against the token. If the token wins, any later fault of the work is observed
    /// and Remaining throws either cancellation or timeout. A result that arrives after the budget
    /// ran out is also discarded by the second Remaining check. An OperationCanceledException from
    /// the work becomes a TimeoutException when the deadline, not the parent, caused it.
    /// </summary>
    internal async Task<T> WaitAsync<T>(Task<T> work)
    {
        var cancelled=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            using var registration=Token.Register(()=>cancelled.TrySetResult(true));
            if(await Task.WhenAny(work,cancelled.Task).ConfigureAwait(false)!=work)
            {
                ObserveLateFault(work);
                _=Remaining;
            }
            var result=await work.ConfigureAwait(false);
            _=Remaining;
            return result;
        }
        catch(OperationCanceledException) when(!parent.IsCancellationRequested&&IsExpired) { throw Timeout(); }
    }
    /// <summary>
    /// Reads the exception of a faulted, abandoned task so it does not go unobserved.
    /// </summary>
    internal static void ObserveLateFault(Task work) => _=work.ContinueWith(static t=>_=t.Exception,
        CancellationToken.None,TaskContinuationOptions.OnlyOnFaulted,TaskScheduler.Default);
    /// <summary>
    /// Interlocked makes Dispose run once. It cancels before disposing, so anyone still holding
    /// Token sees a cancellation.
    /// </summary>
    public void Dispose() { if(Interlocked.Exchange(ref disposed,1)!=0)return;cancellation.Cancel();cancellation.Dispose(); }
}
