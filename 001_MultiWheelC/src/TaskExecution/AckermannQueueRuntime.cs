/*
 * Runs an ordered queue of connected Ackermann road segments. Enqueue checks each segment against
 * the previous tail and hands prepare and execute callbacks to the caller's scheduler; Prepare
 * acquires station locks in route order; Execute starts one shared polling Pump once a segment is
 * ready. The Pump reads motion feedback, confirms arrivals, submits source-station releases one at
 * a time, starts motion from rest at a station, and lengthens a running plan by planning a
 * continuation from a captured handoff. One lock object guards all queue state. Stop or failure
 * cancels the shared token and faults every segment without releasing held stations.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using VehicleMotionControl;

namespace MultiWheelC.TaskExecution;

public sealed partial class AckermannQueueRuntime
{
 /// <summary>
 /// gate guards every mutable queue field below. Methods that call out to authorization, planner or
 /// motion take it only around reads and updates and release it before awaiting. sourceCleared is
 /// one of the kinds of evidence that lets a segment's source station be released.
 /// </summary>
 private readonly object gate = new(); private readonly IAckermannAuthorization authorization; private readonly IAckermannMotionExecutor motion; private readonly IAckermannPlanner planner; private readonly Func<AckermannSegment,AckermannExecutionState,bool> sourceCleared;
 /// <summary>
 /// EarlyReleaseDepartureMeters is the route progress past a segment's StartRouteS that
 /// FindEarlyReleaseSuccessor requires before it considers an early release. poll paces the pump
 /// and rotation loops. retry paces repeated lock requests.
 /// </summary>
 private const double EarlyReleaseDepartureMeters=.8; private readonly CancellationTokenSource stop=new(); private readonly Func<bool> hostCancellationRequested; private readonly Func<IDisposable>? acquireMotionReservation; private readonly QueueReferencePolicy referencePolicy; private IDisposable? motionReservation; private readonly TimeSpan poll,retry; private readonly double headingTolerance,startAlignmentHeadingTolerance,roadTurningRadiusWarning,planningMinimumTurningRadius,maximumTransitionHeadingDifference; private readonly TimeSpan stationPlanningBudget,continuationBudget; private readonly double planningStartDistance; private readonly AckermannRoadJoinTolerance roadJoinTolerance; private readonly Func<double,double,double,bool>? wouldMissContinuationAfterRelease; private readonly Func<double,double?,CancellationToken,Task<AckermannHandoff>>? captureAdaptive;
    /// <summary>
    /// Seconds between finishing station planning and the vehicle reporting running with a
    /// measurement. It is later used as the capture age for early release and as the preparation
    /// time passed to adaptive capture.
    /// </summary>
    private double preparationSeconds;
    /// <summary>
    /// A non-zero startupAt is a Stopwatch timestamp taken just before a station start. The pump
    /// adds the elapsed time to preparationSeconds once feedback shows running with a measurement,
    /// then resets startupAt to zero.
    /// </summary>
    private long startupAt,capturedAt;
 /// <summary>
 /// Handle indices are absolute. A handle sits at list position Index-firstSegmentIndex after
 /// history trimming. nextArrival is the first index whose arrival is unconfirmed. activeTarget is
 /// the last index covered by the active plan, or -1. lastAttemptTarget stops the pump from
 /// re-capturing a continuation toward the same target.
 /// </summary>
 private readonly List<AckermannSegmentHandle> segments=[]; private int firstSegmentIndex; private readonly Dictionary<int,(double X,double Y)> stationCoordinates=[]; private readonly HashSet<int> held=[],releasing=[]; private Task? pump; private AckermannMotionPlan? active; private int activeTarget=-1,lastAttemptTarget=-1,nextArrival; private AckermannSegmentHandle? approachingSource; private readonly bool startApproachEnabled;
 private readonly AckermannBusinessPoseReader businessPoseReader=new();
 /// <summary>
 /// Bounded record of once-keys already written to the recording, kept in insertion order so the
 /// oldest key can be evicted.
 /// </summary>
 private readonly HashSet<string> recordedTraceKeys=[]; private readonly Queue<string> recordedTraceOrder=[];
 /// <summary>
 /// planning and continuationDeadline are set together for one in-flight continuation candidate and
 /// cleared together. failure keeps only the first error, which FailureReason and later failures
 /// report.
 /// </summary>
 private Task<Candidate>? planning; private AckermannPlanningDeadline? continuationDeadline; private Exception? failure; private readonly AckermannDiagnosticLog diagnostics; private readonly MotionRecording? recording;
 /// <summary>
 /// Throttle state for ArrivalWaiting messages, plus the index of the most recent segment where
 /// motion came to a terminal stop.
 /// </summary>
 private string? arrivalWaitContext,arrivalWaitReason; private long arrivalWaitLoggedAt; private int lastStoppedIndex=-1;
 /// <summary>
 /// earlySelection is non-null while an early-finish landing is still being chosen, and Acquire
 /// waits on it. earlyStop is the committed landing. lateWithdrawnTail keeps route connectivity
 /// checks working for segments enqueued after the landing was committed.
 /// </summary>
 private TaskCompletionSource<AckermannEarlyFinishResult>? earlyFinish; private TaskCompletionSource<bool>? earlySelection; private AckermannSegmentHandle? earlyStop,earlyPlanTarget,lateWithdrawnTail; private AckermannSegmentHandle[]? earlyCandidates; private int earlyNextCandidate;
 /// <summary>
 /// Returns true when a trace may be recorded. A null key is always admitted. A key already in the
 /// window is rejected. The window holds the latest 256 keys, so when a 257th distinct key arrives
 /// the oldest is evicted and may be recorded again.
 /// </summary>
 private bool AdmitRecordedTrace(string? key)
 {
  if(key is null) return true;
  if(!recordedTraceKeys.Add(key)) return false;
  recordedTraceOrder.Enqueue(key);
  // FIFO eviction keeps the set and the queue the same size, at most 256.
  if(recordedTraceOrder.Count>256) recordedTraceKeys.Remove(recordedTraceOrder.Dequeue());
  return true;
 }
 private string? lastBoundaryKey;
 /// <summary>
 /// Writes a queue_decision record holding the full queue snapshot. With deduplicate set, it skips
 /// a record whose boundary key matches the previous deduplicated one, so repeated polls of an
 /// unchanged boundary write once.
 /// </summary>
 private void RecordDecision(string stage,string reason,AckermannSegmentHandle? context=null,int? continuousTarget=null,bool deduplicate=false,string? attemptPlanId=null,long? attemptCycleId=null)
 {
  if(recording?.IsAccepting!=true) return;
  // Any exception while building or writing the record is swallowed, so a recording problem does
  // not reach queue control.
  try
  {
   lock(gate)
   {
    // newestContiguous starts just before the next arrival and advances over authorized
    // successors. Example: nextArrival=3 with segments 3 and 4 authorized and 5 not gives 4. With
    // 3 unauthorized it stays at 2.
    int newestContiguous=nextArrival-1;
    while(TryItem(newestContiguous+1)?.Authorized==true) newestContiguous++;
    // The key combines plan id, arrival index, list size, authorized frontier, requested boundary
    // and reason. Any change in these produces a new record.
    string boundaryKey=$"{active?.Id}:{nextArrival}:{segments.Count}:{newestContiguous}:{continuousTarget}:{reason}";
    if(deduplicate&&boundaryKey==lastBoundaryKey) return;
    if(deduplicate) lastBoundaryKey=boundaryKey;
    AckermannSegmentHandle? current=TryItem(activeTarget);
    AckermannSegmentHandle? previousTarget=TryItem(newestContiguous);
    AckermannSegmentHandle? continuousHandle=continuousTarget is null?null:TryItem(continuousTarget.Value);
    recording.Write("queue_decision",new
    {
     stage,reason,planId=active?.Id,attemptPlanId,attemptCycleId,activeTargetStationId=active is null?null:current?.Input.TargetStationId,activeTargetRouteS=active?.TargetRouteS,nextArrivalIndex=nextArrival,
     segmentIndex=context?.Index,targetStationId=context?.Input.TargetStationId,
     authorizedTargetStationId=previousTarget?.Input.TargetStationId,continuousTargetStationId=continuousHandle?.Input.TargetStationId,continuousTargetRouteS=continuousHandle?.EndRouteS,
     heldStationIds=held.OrderBy(x=>x).ToArray(),segments=segments.Select(h=>new{index=h.Index,sourceStationId=h.Input.SourceStationId,targetStationId=h.Input.TargetStationId,h.StartRouteS,h.EndRouteS,h.Authorized,h.ExecutionRequested,h.Arrived}).ToArray(),continuationPlanning=planning is not null,
     lastAttemptTarget,evidence="task-execution-decision-not-physical-stop-confirmation"
    },true);
   }
  }
  catch{}
 }
 /// <summary>
 /// Returns the furthest index reachable from index through authorized, non-withdrawn segments
 /// whose joins pass Continuous. It returns index-1 when index is out of range or unauthorized.
 /// Example: 5, 6 and 7 authorized, 5→6 continuous, 6→7 not: n becomes 2, then the loop breaks and
 /// the result is 6.
 /// </summary>
 private int ContinuousTarget(int index)
   {
   AckermannSegment[] route;
   lock(gate)
   {
    int offset=index-firstSegmentIndex;
    if(offset<0||offset>=segments.Count||!segments[offset].Authorized) return index-1;
    // The route is copied under the lock so the slower join checks below run without holding gate.
    // TakeWhile stops at the first unauthorized or withdrawn segment.
    route=[.. segments.Skip(offset).TakeWhile(h=>h.Authorized&&!h.Withdrawn).Select(h=>h.Input)];
   }
   int n=1; string reason="已知且已授权的连续道路末端；后继未收到或尚未授权。";
   while(n<route.Length)
   {
    if(!Continuous(route[n-1],route[n],out string stopReason))
    {
     reason=stopReason;
     // The once-key includes the successor index, so each failing join is recorded at most once
     // while its key stays in the window.
     Trace("StopBoundary",Item(index+n),()=>$"原始原因={AckermannDiagnosticLog.Text(stopReason)}","join-stop-"+(index+n));
     break;
    }
    n++;
   }
   RecordDecision("ContinuousBoundary",reason,Item(index+n-1),index+n-1,true);
   return index+n-1;
  }
  /// <summary>
  /// Walks the requested target back while a segment starts at or beyond the route progress the
  /// plan actually reaches, but not below firstSegmentIndex. Example: segment 4 spans 10–20 and
  /// segment 5 spans 20–30; a plan ending at 20 with target 5 yields 4.
  /// </summary>
  private int PlannedTarget(AckermannMotionPlan plan,int requestedTarget)
  {
   int actual=requestedTarget;
   while(actual>firstSegmentIndex&&Item(actual).StartRouteS>=plan.TargetRouteS-1e-9) actual--;
   if(actual!=requestedTarget) RecordDecision("ContinuousBoundary",$"优化后混合接头不满足道路连续性；保留前段优化结果，在站点{Item(actual).Input.TargetStationId}停车；航向/曲率差见PlanningCorridor。",Item(actual),actual);
   return actual;
  }
  /// <summary>
  /// Decides whether b can follow a without stopping. Checks run in order: same driving direction,
  /// equivalent heading policy, position anchoring, transition heading, arrival and departure
  /// alignment, then road join tolerance. reason is assigned before each check so a false result
  /// carries the failing rule.
  /// </summary>
  private bool Continuous(AckermannSegment a,AckermannSegment b,out string reason)
 {
      reason="direction change";
      if(a.Reverse!=b.Reverse) return false;
      reason="body heading policy change";
      if(!a.HeadingPolicy.IsEquivalentTo(b.HeadingPolicy)) return false;
   // If either segment has position freedom, heading and curvature checks are skipped. Only the
   // same station id and coordinates within 1e-6 m are required.
   if(AckermannEmPlanner.HasPositionFreedom(a)||AckermannEmPlanner.HasPositionFreedom(b))
   {
    reason="position-anchored continuous planning";
    return a.TargetStationId==b.SourceStationId&&Distance(a.TargetXMeters,a.TargetYMeters,b.SourceXMeters,b.SourceYMeters)<=1e-6;
   }
      double transitionDifference=AngleError(a.EndTransitionHeadingRadians,b.StartHeadingRadians);
      if(transitionDifference>maximumTransitionHeadingDifference) { reason=FormattableString.Invariant($"前段终站/后段起站目标朝向差超限：实际={transitionDifference*180/Math.PI:F3} deg，上限={maximumTransitionHeadingDifference*180/Math.PI:F3} deg"); return false; }
      // The geometric arrival heading is flipped by π when reversing, then mapped through a's
      // heading policy to get the body facing at arrival.
      double arrivalFacing=a.HeadingPolicy.Apply(a.GeometryArrivalHeadingRadians+(a.Reverse?Math.PI:0));
      if(AngleError(a.EndTransitionHeadingRadians,arrivalFacing)>headingTolerance||
         AngleError(b.StartHeadingRadians,b.DepartureBodyHeadingRadians)>startAlignmentHeadingTolerance)
      { reason=FormattableString.Invariant($"station heading requires alignment at rest；到站航向差={AngleError(a.EndTransitionHeadingRadians,arrivalFacing):F6} rad，上限={headingTolerance:F6} rad；起步航向差={AngleError(b.StartHeadingRadians,b.DepartureBodyHeadingRadians):F6} rad，上限={startAlignmentHeadingTolerance:F6} rad"); return false; }
      // Both segments are sampled with the same arguments Enqueue uses. Only a's last sample and
      // b's first sample are compared.
      IReadOnlyList<AckermannPathPoint> aEnd=a.Sample(.1,.001), bStart=b.Sample(.1,.001);
   return roadJoinTolerance.Accepts(aEnd[^1],bStart[0],out reason);
 }
 /// <summary>
 /// Only authorization, motion and planner are required. Defaults: 20 ms polling, 1 s lock retry,
 /// 0.05 rad heading tolerance, 5 s station and 1 s continuation planning budgets, and 0.3 m start
 /// distance. The default start-alignment tolerance is π/60 rad, which is 3 degrees.
 /// </summary>
 public AckermannQueueRuntime(IAckermannAuthorization authorization,IAckermannMotionExecutor motion,IAckermannPlanner planner,Func<AckermannSegment,AckermannExecutionState,bool>? sourceCleared=null,Func<bool>? hostCancellationRequested=null,TimeSpan? pollingInterval=null,TimeSpan? lockRetryInterval=null,double headingToleranceRadians=.05,double stationPlanningBudgetSeconds=5,double continuationBudgetSeconds=1,double planningStartMaximumDistanceMeters=.3,AckermannRoadJoinTolerance? roadJoinTolerance=null,Action<string>? diagnosticSink=null,Func<bool>? detailedLoggingEnabled=null,AckermannDiagnosticLog? diagnosticLog=null,double? maximumTransitionHeadingDifferenceRadians=null,MotionRecording? recording=null,double startAlignmentHeadingToleranceRadians=.05235987755982988,double roadTurningRadiusWarningMeters=.5,double planningMinimumTurningRadiusMeters=.5,Func<IDisposable>? acquireMotionReservation=null,QueueReferencePolicy? referencePolicy=null,bool startApproachEnabled=false,Func<double,double,double,bool>? wouldMissContinuationAfterRelease=null,Func<double,double?,CancellationToken,Task<AckermannHandoff>>? captureAdaptive=null)
 {
  this.authorization=authorization??throw new ArgumentNullException(nameof(authorization)); this.motion=motion??throw new ArgumentNullException(nameof(motion)); this.planner=planner??throw new ArgumentNullException(nameof(planner));
  // With the default, sourceCleared never supplies release evidence, so a source is released only
  // on passed-intermediate or early-release evidence.
  this.sourceCleared=sourceCleared??((_,_)=>false);
  this.wouldMissContinuationAfterRelease=wouldMissContinuationAfterRelease;
  this.captureAdaptive=captureAdaptive;
  this.hostCancellationRequested=hostCancellationRequested??(()=>false);
  poll=pollingInterval??TimeSpan.FromMilliseconds(20); retry=lockRetryInterval??TimeSpan.FromSeconds(1);
  if(poll<=TimeSpan.Zero||retry<=TimeSpan.Zero||!Positive(headingToleranceRadians)) throw new ArgumentOutOfRangeException("Runtime tolerances and intervals must be positive and finite.");
  if(!Positive(planningStartMaximumDistanceMeters)) throw new ArgumentOutOfRangeException(nameof(planningStartMaximumDistanceMeters));
  if(!Positive(startAlignmentHeadingToleranceRadians)||startAlignmentHeadingToleranceRadians>Math.PI) throw new ArgumentOutOfRangeException(nameof(startAlignmentHeadingToleranceRadians));
  if(!Positive(roadTurningRadiusWarningMeters)) throw new ArgumentOutOfRangeException(nameof(roadTurningRadiusWarningMeters));
  if(!Positive(planningMinimumTurningRadiusMeters)) throw new ArgumentOutOfRangeException(nameof(planningMinimumTurningRadiusMeters));
  roadTurningRadiusWarning=roadTurningRadiusWarningMeters;
  planningMinimumTurningRadius=planningMinimumTurningRadiusMeters;
  headingTolerance=headingToleranceRadians;
  startAlignmentHeadingTolerance=startAlignmentHeadingToleranceRadians;
  // When not given, the transition heading limit equals headingTolerance, which was already
  // checked to be positive and finite. An explicit value must lie in [0, π].
  maximumTransitionHeadingDifference=maximumTransitionHeadingDifferenceRadians??headingTolerance;
  if(maximumTransitionHeadingDifferenceRadians is not null&&(!Finite(maximumTransitionHeadingDifference)||maximumTransitionHeadingDifference<0||maximumTransitionHeadingDifference>Math.PI)) throw new ArgumentOutOfRangeException(nameof(maximumTransitionHeadingDifferenceRadians));
  stationPlanningBudget=AckermannPlanningDeadline.ValidateSeconds(stationPlanningBudgetSeconds,nameof(stationPlanningBudgetSeconds));
  continuationBudget=AckermannPlanningDeadline.ValidateSeconds(continuationBudgetSeconds,nameof(continuationBudgetSeconds));
  planningStartDistance=planningStartMaximumDistanceMeters;
  this.roadJoinTolerance=roadJoinTolerance??AckermannRoadJoinTolerance.Strict;
  diagnostics=diagnosticLog??new(detailedLoggingEnabled,diagnosticSink);
  this.recording=recording;
  this.acquireMotionReservation=acquireMotionReservation;
  // Without a policy, poses are read with the single-vehicle reference. That is also the mode in
  // which approach starts, heading optimization, passed-intermediate release and early finish are
  // allowed.
  this.referencePolicy=referencePolicy??QueueReferencePolicy.SingleVehicle();
  this.startApproachEnabled=startApproachEnabled;
  Trace(
    "RuntimeOptions",
    h:null,
    details:()=>FormattableString.Invariant($"站点预算={stationPlanningBudget.TotalMilliseconds:F0} ms，H预算={continuationBudget.TotalMilliseconds:F0} ms，起步对齐航向容差={startAlignmentHeadingTolerance*180/Math.PI:F3} deg，道路方向差上限={this.roadJoinTolerance.MaximumHeadingDifferenceRadians*180/Math.PI:F3} deg，道路曲率差上限={this.roadJoinTolerance.MaximumCurvatureDifferencePerMeter:F6} 1/m，前段终站/后段起站目标朝向差上限={maximumTransitionHeadingDifference*180/Math.PI:F3} deg，终点旋转触发容差={headingTolerance*180/Math.PI:F3} deg")
  );
 }
 /// <summary>
 /// FailureReason is an empty string until a failure is recorded. A plain Stop leaves it empty.
 /// </summary>
 public AckermannDiagnosticLog Diagnostics=>diagnostics; public bool StopRequested=>stop.IsCancellationRequested; public string FailureReason { get { lock(gate) return failure?.Message??""; } }
 /// <summary>
 /// Returns a sorted copy taken under the lock, so callers never see the live set.
 /// </summary>
 public IReadOnlyList<int> HeldStationIds { get { lock(gate) return [.. held.OrderBy(x=>x)]; } }
 /// <summary>
 /// Samples the segment outside the lock and takes its length from the last sample's
 /// SegmentSMeters. It then registers the segment and hands the caller's queue delegate a prepare
 /// callback and an execute callback, each run at most once.
 /// </summary>
 public AckermannSegmentHandle Enqueue(AckermannSegment input,Action<Func<Task>,Func<Task>> queue)
 {
  if(input is null) throw new ArgumentNullException(nameof(input)); if(queue is null) throw new ArgumentNullException(nameof(queue));
  IReadOnlyList<AckermannPathPoint> samples=input.Sample(0.1,0.001); double length=samples[^1].SegmentSMeters;
  AckermannSegmentHandle handle;
  lock(gate)
  {
   stop.Token.ThrowIfCancellationRequested();
   // At most 4096 segments may be retained, not counting a head that is ready to retire. The cap
   // is skipped after an early stop, because those segments are withdrawn rather than added.
   CollectCompletedHistory(); int retained=segments.Count-((segments.Count>0&&CanRetireHistory(segments[0]))?1:0); if(earlyStop is null&&retained>=4096) throw new InvalidOperationException("Ackermann pending occurrence limit reached.");
   // After an early stop, later segments chain onto the last withdrawn one, so connectivity is
   // still enforced against what the caller sent.
   AckermannSegmentHandle? last=lateWithdrawnTail??segments.LastOrDefault();
   // Each segment must start at the previous target station, with the same id and coordinates
   // within 1e-6 m.
   if(last is not null&&(last.Input.TargetStationId!=input.SourceStationId||Distance(last.Input.TargetXMeters,last.Input.TargetYMeters,input.SourceXMeters,input.SourceYMeters)>1e-6)) throw new ArgumentException("AckermannGo calls must form a connected ordered route.",nameof(input));
   // The first coordinates registered for a station id stay fixed. A later segment placing that id
   // more than 1e-6 m away is rejected.
   if(stationCoordinates.TryGetValue(input.TargetStationId,out var existing)&&Distance(existing.X,existing.Y,input.TargetXMeters,input.TargetYMeters)>1e-6) throw new ArgumentException("A station identity cannot change coordinates within a session.",nameof(input));
   // Route progress accumulates. Example: previous EndRouteS 12.5 and a length of 3.2 give the
   // span 12.5–15.7 and index previous+1. The first segment starts at 0 with index 0.
   double startS=last?.EndRouteS??0; handle=new(input,last is null?0:last.Index+1,startS,startS+length);
   // Segments arriving after a committed landing are withdrawn at once. Their callbacks still get
   // queued and then end through the withdrawn paths.
   if(earlyStop is not null) { Withdraw(handle); lateWithdrawnTail=handle; }
   else
   {
    // The reservation lease is taken lazily on the first accepted segment. It is disposed when the
    // queue drains, on early finish, or after motion cleanup.
    if(motionReservation is null&&acquireMotionReservation is not null) motionReservation=acquireMotionReservation()??throw new InvalidOperationException("Motion reservation provider returned no lease.");
    stationCoordinates.TryAdd(input.SourceStationId,(input.SourceXMeters,input.SourceYMeters)); stationCoordinates.TryAdd(input.TargetStationId,(input.TargetXMeters,input.TargetYMeters));
    segments.Add(handle);
    RecordDecision("Enqueued","收到道路段；登记不等于授权或执行。",handle);
   }
  }
  // The delegate is called outside the lock. If logging or queuing throws, the session is failed
  // and the exception rethrown.
  try { LogRoadTurningRadius(handle,samples); queue(()=>PrepareOnce(handle),()=>ExecuteOnce(handle)); }
  catch(Exception error) { Fail(error,handle,"enqueue","EnqueueFailed"); throw; }
  return handle;
 }
 /// <summary>
 /// Logs a notice when any sample's absolute curvature exceeds 1/roadTurningRadiusWarning. Example:
 /// a 0.5 m warning radius flags samples above 2 per metre. No notice is written when none qualify.
 /// </summary>
 private void LogRoadTurningRadius(AckermannSegmentHandle handle,IReadOnlyList<AckermannPathPoint> samples)
 {
  int qualifyingSamples=0;
  double maximumCurvature=1/roadTurningRadiusWarning;
  foreach(AckermannPathPoint sample in samples)
   if(Math.Abs(sample.CurvaturePerMeter)>maximumCurvature) qualifyingSamples++;
  if(qualifyingSamples==0) return;
  diagnostics.Info("RoadTurningRadiusNotice",FormattableString.Invariant($"道路={handle.Input.SourceStationId}→{handle.Input.TargetStationId}，提醒阈值={roadTurningRadiusWarning:F3} m；有效采样点={samples.Count}，小半径采样点={qualifyingSamples}；EM允许最小转弯半径={planningMinimumTurningRadius:F3} m；"),Route(handle));
 }
 /// <summary>
 /// Stop is a failure without an error. PrepareOnce and ExecuteOnce store their task in the handle,
 /// so repeated scheduling of the same callback shares one run.
 /// </summary>
 public void Stop()=>Fail(null); private Task PrepareOnce(AckermannSegmentHandle h)=>RunOnce(ref h.PrepareWork,()=>Prepare(h)); private Task ExecuteOnce(AckermannSegmentHandle h)=>RunOnce(ref h.ExecuteWork,()=>Execute(h));
 /// <summary>
 /// Under the lock, returns an already registered task, or registers a new completion task before
 /// starting the work. A concurrent second call therefore gets the same task instead of a duplicate
 /// run. Continuations run asynchronously so completing the task does not run waiters inline.
 /// </summary>
 private Task RunOnce(ref Task? registered,Func<Task> action)
 {
  TaskCompletionSource<bool> completion;
  lock(gate) { if(registered is not null) return registered; completion=new(TaskCreationOptions.RunContinuationsAsynchronously); registered=completion.Task; }
  _=CompleteStage(action,completion);
  return completion.Task;
 }
 /// <summary>
 /// Maps the action's outcome onto the completion: success becomes true, OperationCanceledException
 /// becomes cancelled, and any other exception becomes faulted.
 /// </summary>
 private static async Task CompleteStage(Func<Task> action,TaskCompletionSource<bool> completion)
 {
  try { await action(); completion.TrySetResult(true); }
  catch(OperationCanceledException) { completion.TrySetCanceled(); }
  catch(Exception error) { completion.TrySetException(error); }
 }
 /// <summary>
 /// Authorizes one segment. It waits for the predecessor's Prepared task so stations are locked
 /// strictly in route order. The first segment also locks its source. Every segment locks its
 /// target and then becomes Authorized.
 /// </summary>
 private async Task Prepare(AckermannSegmentHandle h)
 {
  try
  {
   lock(gate) if(h.Withdrawn) return;
   // A cancelled predecessor is tolerated only when this segment is withdrawn and no stop was
   // requested. That is the early-finish path, and it ends quietly.
   if(h.Index>0) { Task predecessor=Item(h.Index-1).Prepared; try { await predecessor.ConfigureAwait(false); } catch(OperationCanceledException) when(predecessor.IsCanceled&&IsWithdrawn(h)&&!stop.IsCancellationRequested) { return; } }
   CheckStop();
   if(h.Index==0) await Acquire(h.Input.SourceStationId,false,h).ConfigureAwait(false);
   await Acquire(h.Input.TargetStationId,true,h).ConfigureAwait(false);
   // Stop and withdrawal are checked again under the lock, because either can change while locks
   // are being acquired.
   lock(gate) { stop.Token.ThrowIfCancellationRequested(); if(h.Withdrawn) return; h.Authorized=true; RecordDecision("Authorized","目标已获批；是否可连续执行由接头与接替结果决定。",h); h.LastDiagnostic="Prepared; target authorized"; h.Ready.TrySetResult(true); }
  }
  catch(OperationCanceledException error) { throw CancellationFailure("prepare",h,error); }
  catch(Exception error) { Fail(error,h,"prepare"); throw; }
 }
 /// <summary>
 /// Loops until the station is held by this queue. It returns early without a lock when the segment
 /// is withdrawn. When waitForPriorRelease is set, a station still held from an earlier occupancy
 /// must first be released, then requested again. Example: on route A→B→A the last segment waits
 /// for A's Leave.
 /// </summary>
 private async Task Acquire(int id,bool waitForPriorRelease,AckermannSegmentHandle context)
 {
  Stopwatch total=Stopwatch.StartNew(); int attempts=0; bool waitingReported=false,priorReleaseReported=false;
  while(true)
  {
   CheckStop();
   Task? selection; bool alreadyHeld;
   // While an early-finish selection is pending, no new request is made; the loop waits for the
   // selection to end. LockRequestInFlight is raised before requesting so TryFinishEarly cannot
   // complete while a withdrawn segment's request is outstanding.
   lock(gate) { if(context.Withdrawn) break; selection=earlySelection?.Task; alreadyHeld=held.Contains(id); if(selection is null&&!alreadyHeld) context.LockRequestInFlight=true; }
   if(selection is not null) await selection.WaitAsync(stop.Token).ConfigureAwait(false);
   else
   {
    if(alreadyHeld&&!waitForPriorRelease) return;
    if(!alreadyHeld)
    {
     Stopwatch requestClock=Stopwatch.StartNew(); attempts++;
     Trace("AuthorizationStarted",context,()=>$"站点={id}，第{attempts}次申请");
     bool granted;
     // Authorization errors are annotated with timing and attempt count and then rethrown into
     // Prepare, which fails the session.
     try { granted=await authorization.TryLockAsync(id,stop.Token).ConfigureAwait(false); }
     catch(Exception error)
     {
      AckermannDiagnosticLog.Attach(error,"AuthorizationFailed",FormattableString.Invariant($"站点={id}；单次耗时={requestClock.Elapsed.TotalMilliseconds:F1} ms；累计等待={total.Elapsed.TotalMilliseconds:F1} ms；尝试={attempts}次"));
      throw;
     }
     // TargetLockGranted records that this segment itself obtained its target. That fact decides
     // early-release eligibility and the witness list of an early finish.
     lock(gate) { if(granted) { held.Add(id); if(waitForPriorRelease) context.TargetLockGranted=true; } context.LockRequestInFlight=false; }
     Trace("AuthorizationAttempt",context,()=>FormattableString.Invariant($"站点={id}，结果={(granted?"获批":"未获批")}，单次耗时={requestClock.Elapsed.TotalMilliseconds:F1} ms"));
     if(granted) diagnostics.Info("AuthorizationGranted",FormattableString.Invariant($"站点{id}获批：累计等待={total.Elapsed.TotalMilliseconds:F1} ms，重试={attempts-1}次"),Route(context));
     else if(!waitingReported) { waitingReported=true; diagnostics.Info("AuthorizationWaiting",$"等待站点{id}授权",Route(context)); }
     CheckStop();
     if(granted) return;
    }
    else if(!priorReleaseReported) { priorReleaseReported=true; diagnostics.Info("AuthorizationPriorRelease",$"站点={id}",Route(context)); }
    // The same delay paces both a denied request and the wait for an earlier occupancy to be
    // released.
    await Task.Delay(retry,stop.Token).ConfigureAwait(false);
   }
  }
 }
 /// <summary>
 /// Waits until this segment is prepared and its predecessor has completed, marks it as requested
 /// for execution, and starts the single pump if none is running. It returns after the segment
 /// completes and the releases captured at its arrival have been submitted.
 /// </summary>
 private async Task Execute(AckermannSegmentHandle h)
 {
  Trace("ExecuteEnter",h);
  try {
   await h.Prepared.ConfigureAwait(false);
   if(h.Index>0) await Item(h.Index-1).Completion.ConfigureAwait(false);
   CheckStop();
   Trace("ExecuteReady",h);
   lock(gate)
   {
    if(h.Withdrawn) throw new OperationCanceledException();
    h.ExecutionRequested=true;
    // pump is null before the first execution and again after the queue drains or finishes early.
    // The next executable segment then starts a new pump.
    if(pump is null) { diagnostics.Info("ExecutionStarted","",Route(h)); RecordEvent("ExecutionStarted",h); pump=Task.Run(Pump); }
   }
   await h.Completion.ConfigureAwait(false); await h.ArrivalReleaseSubmission.ConfigureAwait(false); Trace("ExecuteReturn",h);
  }
  catch(OperationCanceledException) when(IsWithdrawn(h)&&!stop.IsCancellationRequested) { await earlyFinish!.Task.ConfigureAwait(false); }
  catch(OperationCanceledException error) { throw CancellationFailure("execute",h,error); }
  catch(Exception error) { Fail(error,h,"execute"); throw; }
 }
  /// <summary>
  /// Single control loop. Each pass reads feedback, handles arrivals and releases for the active
  /// plan, trims history, checks drain and early finish, then performs at most one planning action.
  /// Any exception fails the session. Unless the loop retired normally, an in-flight candidate is
  /// discarded on exit.
  /// </summary>
  private async Task Pump()
  {
   bool retired=false;
   string phase="read";
   try
   {
    while(true)
    {
     CheckStop(); phase="read";
     AckermannExecutionState feedback=await motion.ReadAsync(stop.Token).ConfigureAwait(false);
      // Feedback that reports a failure, cancellation or fault stops the loop before any state is
      // updated.
      ThrowFeedbackFailure(feedback);
      if(startupAt!=0&&feedback.IsRunning&&feedback.HasMeasurement){ preparationSeconds+=Stopwatch.GetElapsedTime(startupAt).TotalSeconds; startupAt=0; }
      // The business pose is merged into feedback except when an active plan has already reported
      // Completed.
      if(active is null||feedback.MotionResult!=VehicleControlSessionState.Completed)feedback=ObserveBusinessPose(feedback,"pump");
      if(!feedback.HasMeasurement)RecordMeasurementWaiting(feedback,"pump");
     if(!double.IsFinite(feedback.RouteS)) throw new InvalidOperationException("Invalid execution feedback.");
     if(active is not null)
     {
      phase="arrival";
      // Arrival and release logic assumes the executor is still running the plan this queue
      // started or applied. Anything else is treated as a failure.
      if(feedback.ActivePlanId!=active.Id) throw new InvalidOperationException("Execution plan ownership changed unexpectedly.");
      ObserveSourceEntry(feedback);
      SubmitReleases(feedback);
      feedback=await ObserveArrivals(feedback).ConfigureAwait(false);
     }
     if(active is not null&&!feedback.IsRunning) RecordArrivalWaiting(feedback);
     // Called again outside the active branch so releases keep going while stopped, and after
     // arrivals updated flags.
     SubmitReleases(feedback);
     lock(gate)
     {
      CollectCompletedHistory();
      // After an early finish, the pump stops without discarding the candidate or checking drain.
      if(TryFinishEarly()) { retired=true; pump=null; return; }
      // Drains only when nothing is active or pending, every known segment has arrived, and every
      // release submission has completed. The reservation is freed and the pump exits, but station
      // locks stay held.
      if(earlySelection is null&&earlyStop is null&&active is null&&nextArrival==(firstSegmentIndex+segments.Count)&&segments.All(h=>h.ReleaseSubmission.IsCompleted))
      {
       ReleaseMotionReservation();
       retired=true; pump=null;
       diagnostics.Info("QueueDrained",$"累计完成={nextArrival}段；保留={segments.Count}段；终点锁保留",null);
       RecordEvent("QueueDrained",null,"Current known segments completed; later Enqueue is still permitted."); return;
      }
     }
     // Priority order: an early-finish selection, then starting from rest, then finishing a
     // continuation that is ready or past its deadline, then capturing a new continuation while
     // moving.
     if(EarlySelectionPending) { phase="early-finish-selection"; await SelectEarlyStop(feedback).ConfigureAwait(false); }
     else if(active is null)
     {
      phase="station-start";
      AckermannSegmentHandle? next=TryItem(nextArrival);
      // Starting from rest needs the next segment authorized, not withdrawn, and its Execute
      // already waiting.
      if(next is not null&&!IsWithdrawn(next)&&next.Authorized&&next.ExecutionRequested) await StartFromStation(next).ConfigureAwait(false);
     }
     else if(planning is not null&&(planning.IsCompleted||continuationDeadline!.IsExpired)) { phase="continuation-complete"; await CompleteContinuation(feedback).ConfigureAwait(false); }
     else if(planning is null&&feedback.IsRunning)
     {
      phase="continuation-capture";
      int target=ContinuousTarget(nextArrival);
       // A capture is attempted only when the continuous boundary passes both the active target
       // and the last attempted target. This keeps a target that already failed from being retried
       // every poll.
       if(target>activeTarget&&target>lastAttemptTarget) await BeginContinuation(target).ConfigureAwait(false);
     }
     await Task.Delay(poll,stop.Token).ConfigureAwait(false);
    }
   }
   catch(OperationCanceledException error) { CancellationFailure("pump",TryItem(nextArrival),error); }
   catch(Exception error) { Fail(error,TryItem(nextArrival),phase); }
   finally { if(!retired) DiscardCandidate(); }
  }
  /// <summary>
  /// Starts motion from rest at h's source. Optionally aligns heading, plans within the station
  /// budget, runs a stop-at-source approach first when the plan asks for one, then retries a longer
  /// plan in the remaining budget before starting. Approach and heading optimization are disabled
  /// for the fleet-center reference.
  /// </summary>
  private async Task StartFromStation(AckermannSegmentHandle h)
  {
   bool approachStart=startApproachEnabled&&!referencePolicy.IsFleetCenter;
   bool optimizeStationStartHeading=!referencePolicy.IsFleetCenter&&
    AckermannEmPlanner.HasPositionFreedom(h.Input);
   // Without approach or heading optimization, the vehicle turns at rest to the segment's start
   // heading first. This call also enforces the start distance limit.
   if(!approachStart&&!optimizeStationStartHeading) await AlignStartHeading(h,h.Input.StartHeadingRadians,"StationAlignment").ConfigureAwait(false);
   int requestedTarget=ContinuousTarget(h.Index); bool allowApproach=approachStart;
   var planClock=Stopwatch.StartNew();
   // The start distance is validated only when approach starts are disabled, because an approach
   // may begin away from the source.
   Task<AckermannMotionPlan> Plan(int index,TimeSpan budget,AckermannMotionPlan? fallback=null)=>PlanStationWithBudget(h,index,optimizeStationStartHeading,allowApproach,!approachStart,budget,fallback);
   // Trims the target to what the candidate reaches, then turns at rest to the candidate
   // trajectory's first yaw.
   async Task<int> SettleTarget(AckermannMotionPlan candidate,int requested)
   {
    int actual=PlannedTarget(candidate,requested);
    Trace("StationPlanReady",h,()=>$"候选计划={candidate.Id} 规划终点={Item(actual).Input.TargetStationId}");
    await AlignHeading(h,candidate.Control.ControlTrajectory.StartPoint.PoseInWorld.YawRadians,"StartAlignment",!approachStart).ConfigureAwait(false);
    return actual;
   }
   var plan=await Plan(requestedTarget,stationPlanningBudget).ConfigureAwait(false);
   if(plan.Approach?.Mode==AckermannStartApproachMode.StopAtSource)
   {
    // The approach plan is executed to completion while approachingSource blocks release of h's
    // source. Then a new plan is made without approach, using a fresh budget and a recomputed
    // continuous target.
    lock(gate)approachingSource=h; await AlignHeading(h,plan.Control.ControlTrajectory.StartPoint.PoseInWorld.YawRadians,"ApproachAlignment",false).ConfigureAwait(false); await motion.StartAsync(plan,stop.Token).ConfigureAwait(false);
    await WaitForSourceApproach(plan).ConfigureAwait(false); lock(gate){h.SourceVisited=true;approachingSource=null;} Trace("ApproachCompleted",h,()=>"接入源站动作成功；开始原任务规划，不完成业务路段。");
    requestedTarget=ContinuousTarget(h.Index);allowApproach=false;planClock.Restart();plan=await Plan(requestedTarget,stationPlanningBudget).ConfigureAwait(false);
   }
   TimeSpan preparation=planClock.Elapsed;
   CheckStop();
   int target=await SettleTarget(plan,requestedTarget).ConfigureAwait(false);
   int latestTarget=ContinuousTarget(h.Index);
   // The longer attempt only gets the unused budget. Example: a 5 s budget with 3.2 s spent leaves
   // 1.8 s. If no time remains, no second plan is tried.
   TimeSpan remaining=stationPlanningBudget-preparation;
   if(latestTarget>requestedTarget&&remaining>TimeSpan.Zero&&!EarlySelectionPending)
   {
    planClock.Restart();
    var longer=await Plan(latestTarget,remaining,plan).ConfigureAwait(false);
    // The longer plan is adopted only if it reaches strictly further. Otherwise the first plan and
    // its alignment stand.
    if(longer.TargetRouteS>plan.TargetRouteS+1e-9)
    {
     preparation=planClock.Elapsed;
     plan=longer;
     requestedTarget=latestTarget;
     target=await SettleTarget(plan,requestedTarget).ConfigureAwait(false);
    }
   }
   // A pending early-finish selection aborts the start with active still null. The pump then
   // handles the selection on its next pass.
   if(EarlySelectionPending)return;
   Trace("MotionStartBegin",h,()=>"候选计划="+plan.Id);
   // With adaptive capture, the planning time and a startup timestamp are recorded on the first
   // start, or while an earlier startup is still unmeasured.
   if(captureAdaptive is not null&&(preparationSeconds==0||startupAt!=0)){preparationSeconds=preparation.TotalSeconds;startupAt=Stopwatch.GetTimestamp();}
   await motion.StartAsync(plan,stop.Token).ConfigureAwait(false);
   lock(gate)
   {
    // Without an approach, the source counts as visited at start. With one, ObserveSourceEntry
    // marks it once feedback reports route entry.
    if(plan.Approach is null)h.SourceVisited=true;
    else approachingSource=h;
   }
   active=plan; activeTarget=target; lastAttemptTarget=requestedTarget;
   Trace("MotionStartReturn",h);
 }
    /// <summary>
    /// Polls until the approach plan reports Completed. Failure feedback or a change of active plan
    /// id throws.
    /// </summary>
    private async Task WaitForSourceApproach(AckermannMotionPlan plan)
    {
     while(true)
     {
      CheckStop();
      AckermannExecutionState feedback=await motion.ReadAsync(stop.Token).ConfigureAwait(false);
      ThrowFeedbackFailure(feedback);
      if(feedback.ActivePlanId!=plan.Id)throw new InvalidOperationException("Approach execution plan ownership changed unexpectedly.");
      if(feedback.MotionResult==VehicleControlSessionState.Completed)return;
      await Task.Delay(poll,stop.Token).ConfigureAwait(false);
     }
    }
    private Task AlignStartHeading(AckermannSegmentHandle h,double targetHeading,string stage)=>
     AlignHeading(h,targetHeading,stage,true);
    /// <summary>
    /// Reads the current pose and, if asked, rejects a start more than planningStartDistance from
    /// the source station. It rotates at rest only when heading error exceeds
    /// startAlignmentHeadingTolerance. Errors are tagged with the stage name.
    /// </summary>
    private async Task AlignHeading(AckermannSegmentHandle h,double targetHeading,string stage,bool validateStartDistance)
 {
  try
  {
   AckermannDetourPose pose=ReadDetourPose();
   double distance=Distance(pose.XMeters,pose.YMeters,h.Input.SourceXMeters,h.Input.SourceYMeters);
   if(validateStartDistance&&distance>planningStartDistance) throw new InvalidOperationException(FormattableString.Invariant($"起点状态未到位：站点={h.Input.SourceStationId}；位置误差={distance:F6} m，允许≤{planningStartDistance:F6} m。"));
   if(AngleError(pose.HeadingRadians,targetHeading)>startAlignmentHeadingTolerance)
   {
    Trace(stage+"Begin",h,()=>FormattableString.Invariant($"目标航向={targetHeading*180/Math.PI:F3} deg"));
    await motion.AlignAtRestAsync(targetHeading,stop.Token).ConfigureAwait(false);
    Trace(stage+"Return",h);
   }
  }
  catch(Exception error) { AckermannDiagnosticLog.AddStage(error,stage); throw; }
 }
 /// <summary>
 /// Reads fresh feedback under the planning deadline and builds a start state. It then calls the
 /// planner variant chosen by approach need and heading optimization. The observation records queue
 /// time, read time, pose age and the stage reached, and the finally block traces it on every exit.
 /// </summary>
 private async Task<AckermannMotionPlan> PlanStation(AckermannSegmentHandle h,IReadOnlyList<AckermannSegment> route,double end,AckermannPlanningDeadline deadline,Stopwatch dispatchClock,AckermannStationPlanObservation observation,bool optimizeStationStartHeading,bool allowApproach,bool validateStartDistance)
  {
   double queueMilliseconds=dispatchClock.Elapsed.TotalMilliseconds;
   Stopwatch readClock=Stopwatch.StartNew();
   double readMilliseconds=0;
   double? stateAgeMilliseconds=null;
   DateTimeOffset? capturedAt=null;
   long? sequence=null;
   string stage="read";
   observation.Update(stage,queueMilliseconds,readMilliseconds,stateAgeMilliseconds,capturedAt,sequence);
   try
   {
    _=deadline.Remaining;
    AckermannExecutionState feedback=await motion.ReadAsync(deadline.Token).ConfigureAwait(false);
    ThrowFeedbackFailure(feedback);
    feedback=ObserveBusinessPose(feedback,"station-refresh");
    readMilliseconds=readClock.Elapsed.TotalMilliseconds;
    _=deadline.Remaining;
    stage="start-check";
    if(!double.IsFinite(feedback.RouteS)) throw new InvalidOperationException("Invalid execution feedback.");
    capturedAt=feedback.BusinessPoseObservedAtUtc;
    sequence=feedback.BusinessPose.Tick;
    stateAgeMilliseconds=(DateTimeOffset.UtcNow-capturedAt.Value).TotalMilliseconds;
    observation.Update(stage,queueMilliseconds,readMilliseconds,stateAgeMilliseconds,capturedAt,sequence);
    // An approach is needed only when it is allowed and the business pose is farther from the
    // source than planningStartDistance.
    bool needsApproach=allowApproach&&Distance(feedback.BusinessPose.XMeters,feedback.BusinessPose.YMeters,h.Input.SourceXMeters,h.Input.SourceYMeters)>planningStartDistance;
    // An approach starts from the measured pose at zero speed. Otherwise the start is the source
    // station reference pose.
    ParkingRobot.Planning.EMPlanner.VehicleMotionState state=needsApproach?
     new ParkingRobot.Planning.EMPlanner.VehicleMotionState(
      new ParkingRobot.Planning.CoarsePath.Pose2D(
       feedback.BusinessPose.XMeters,
       feedback.BusinessPose.YMeters,
       feedback.BusinessPose.HeadingRadians),
      0.0,
      0.0,
      feedback.BusinessPoseObservedAtUtc,
      feedback.BusinessPose.Tick):
     CreateStationReferenceStart(h.Input,feedback,validateStartDistance);
    TimeSpan remaining=deadline.Remaining;
    stateAgeMilliseconds=(DateTimeOffset.UtcNow-state.CapturedAtUtc).TotalMilliseconds;
    stage="plan";
    observation.Update(stage,queueMilliseconds,readMilliseconds,stateAgeMilliseconds,capturedAt,sequence);
    AckermannMotionPlan planned=needsApproach?
     planner.PlanWithApproach(route,h.StartRouteS,end,state,deadline.Token,remaining):
     optimizeStationStartHeading?
      planner.PlanFromStation(route,h.StartRouteS,end,state,deadline.Token,remaining):
      planner.Plan(route,h.StartRouteS,end,state,deadline.Token,remaining);
    _=deadline.Remaining;
    stage="complete";
    observation.Update(stage,queueMilliseconds,readMilliseconds,stateAgeMilliseconds,capturedAt,sequence);
    return planned;
   }
   finally
   {
    // If the read itself threw, the time spent reading is captured here so the timing trace still
    // shows it.
    if(stage=="read") readMilliseconds=readClock.Elapsed.TotalMilliseconds;
    observation.Update(stage,queueMilliseconds,readMilliseconds,stateAgeMilliseconds,capturedAt,sequence);
    Trace("StationPlanTiming",h,observation.Snapshot);
   }
  }
 /// <summary>
 /// Builds a zero-speed start state at the source station's coordinates, not the measured ones. Its
 /// heading is the departure body heading wrapped into (-π, π]; for example 3π/2 becomes -π/2. A
 /// non-finite distance, or one beyond the limit while validating, throws with annotated details.
 /// </summary>
 private ParkingRobot.Planning.EMPlanner.VehicleMotionState CreateStationReferenceStart(
    AckermannSegment input,AckermannExecutionState measured,bool validateStartDistance)
  {
   double startHeading=input.DepartureBodyHeadingRadians;
   startHeading=Math.Atan2(Math.Sin(startHeading),Math.Cos(startHeading));
   double startDistance=Distance(
    measured.BusinessPose.XMeters,measured.BusinessPose.YMeters,
    input.SourceXMeters,input.SourceYMeters);
   if(!double.IsFinite(startDistance)||(validateStartDistance&&startDistance>planningStartDistance))
   {
    InvalidOperationException error=new(FormattableString.Invariant($"不能启动规划：起点站 {input.SourceStationId}，位置偏差 {startDistance:F6} m（允许 <= {planningStartDistance:F6} m）。"));
    AckermannDiagnosticLog.Attach(error,"StartPoseRejected",FormattableString.Invariant($"来源=Detour；tick={measured.BusinessPose.Tick}；位置偏差={startDistance:F3} m，允许≤{planningStartDistance:F3} m"));
    throw error;
   }
   return new(new(input.SourceXMeters,input.SourceYMeters,startHeading),0,0,
    measured.BusinessPoseObservedAtUtc,measured.BusinessPose.Tick);
  }

 /// <summary>
 /// Once feedback reports route entry, the segment waiting on an approach is marked as having
 /// visited its source, which lets that source be released.
 /// </summary>
 private void ObserveSourceEntry(AckermannExecutionState feedback)
 {
  if(!feedback.HasEnteredRoute) return;
  lock(gate)
  {
   if(approachingSource is null) return;
   approachingSource.SourceVisited=true;
   approachingSource=null;
  }
 }

 /// <summary>
 /// Snapshots the route and the target's end progress, then plans on the thread pool so the pump
 /// keeps polling. planning and continuationDeadline are set together here.
 /// </summary>
 private void StartCandidate(AckermannHandoff h,int target,AckermannPlanningDeadline deadline)
 {
  IReadOnlyList<AckermannSegment> route=RouteSnapshot(); double end=Item(target).EndRouteS;
  continuationDeadline=deadline;
  planning=Task.Run(()=>BuildCandidate(route,h,end,target,deadline),stop.Token);
 }
 /// <summary>
 /// Consumes a finished or expired continuation. Fields are cleared first so a new capture can
 /// start on the next pass. A candidate is applied only if it is still current and motion is
 /// running. A timeout before submission keeps the old stopping reference. A timeout after
 /// submission starts is rethrown as an unconfirmed outcome, which fails the session.
 /// </summary>
 private async Task CompleteContinuation(AckermannExecutionState feedback)
 {
  Task<Candidate> work=planning!; AckermannPlanningDeadline deadline=continuationDeadline!;
  AckermannSegmentHandle? earlyTarget=earlyPlanTarget; earlyPlanTarget=null;
  planning=null; continuationDeadline=null; bool submissionStarted=false;
  try
  {
   Candidate candidate=await deadline.WaitAsync(work).ConfigureAwait(false);
   // A failed candidate flagged RetryCloser gets one adaptive recapture of a closer handoff, under
   // the same deadline. That is done only for a normal continuation while the captured plan is
   // still active and no early selection is pending.
   if(candidate.RetryCloser&&captureAdaptive is not null&&earlyTarget is null&&feedback.IsRunning&&candidate.Handoff.ExpectedPlanId==active!.Id&&!EarlySelectionPending)
   {
    // Time left of the measured preparation since capture, floored at zero. Example: 0.9 s of
    // preparation and 0.4 s since capture gives 0.5 s.
    double remainingPreparation=Math.Max(0,preparationSeconds-Stopwatch.GetElapsedTime(capturedAt).TotalSeconds);
    AckermannHandoff? closer=await deadline.WaitAsync(captureAdaptive(remainingPreparation,candidate.Handoff.VehicleToken.ReferencePoint.ArcLengthMeters,deadline.Token)).ConfigureAwait(false);
    if(closer is not null&&closer.ExpectedPlanId==active.Id)
    {
     Trace("ContinuationRetryCloser",Item(candidate.Target),()=>$"较近 H 的路线进度={closer.RouteS:F3} m");
     // The deadline is reused by the new candidate, and the finally block sees it in
     // continuationDeadline, so it is not disposed.
     StartCandidate(closer,candidate.Target,deadline); return;
    }
   }
   if(candidate.Plan is null||candidate.Handoff.ExpectedPlanId!=active!.Id||!feedback.IsRunning)
   {
    Trace("ContinuationNotSubmitted",Item(candidate.Target),()=>$"原因={(candidate.Plan is null?"候选规划失败，详见ContinuationPlanFailed":candidate.Handoff.ExpectedPlanId!=active.Id?"捕获计划已非活动计划":"运动已退出")}；存在候选={candidate.Plan is not null}，运动中={feedback.IsRunning}，捕获计划={candidate.Handoff.ExpectedPlanId}，活动计划={active?.Id}");
    return;
   }
   // An early-finish candidate must end exactly at the landing's EndRouteS, within 1e-6 m, and its
   // control trajectory after H must be longer than the required stopping distance. Otherwise the
   // old reference stays.
   if(earlyTarget is not null&&(candidate.Target!=earlyTarget.Index||Math.Abs(candidate.Plan.TargetRouteS-earlyTarget.EndRouteS)>1e-6||candidate.Plan.Control.ControlTrajectory.TotalLengthMeters<=candidate.Handoff.VehicleToken.RequiredStopDistanceAfterHMeters))
   {
    Trace("EarlyFinishCandidateRejected",earlyTarget,()=>FormattableString.Invariant($"目标进度={earlyTarget.EndRouteS:F3} m，实际终点={candidate.Plan.TargetRouteS:F3} m，H 后控制弧长={candidate.Plan.Control.ControlTrajectory.TotalLengthMeters:F3} m，所需制动余量={candidate.Handoff.VehicleToken.RequiredStopDistanceAfterHMeters:F3} m。"));
    return;
   }
   bool applied=false; _=deadline.Remaining;
   lock(gate)
   {
    // A normal candidate is dropped once an early selection has begun. Resetting lastAttemptTarget
    // to activeTarget allows later captures to try again.
    if(earlyTarget is null&&earlySelection is not null) { lastAttemptTarget=activeTarget; return; }
    submissionStarted=true;
   }
   Trace("ContinuationSubmitBegin",Item(candidate.Target),()=>"候选计划="+candidate.Plan.Id);
   applied=await deadline.WaitAsync(motion.ApplyAsync(candidate.Plan,candidate.Handoff,deadline.Token)).ConfigureAwait(false);
   if(applied)
   {
    // After a normal continuation is applied, preparationSeconds is re-measured as the time
    // elapsed since capture.
    if(earlyTarget is null&&captureAdaptive is not null) preparationSeconds=Stopwatch.GetElapsedTime(capturedAt).TotalSeconds;
    active=candidate.Plan; activeTarget=candidate.Target;
    if(earlyTarget is not null) CommitEarlyStop(earlyTarget);
    Item(candidate.Target).LastDiagnostic="Reference Applied; awaiting physical arrival";
   }
    else Item(candidate.Target).LastDiagnostic="Continuation rejected; old stopping reference retained";
    Trace(applied?"ContinuationApplied":"ContinuationRejected",Item(candidate.Target),()=>"候选计划="+candidate.Plan.Id);
  }
  catch(TimeoutException e)
  {
   // For a normal continuation, the attempt is attributed to lastAttemptTarget.
   AckermannSegmentHandle attempted=earlyTarget??Item(lastAttemptTarget);
   Trace("ContinuationExpired",attempted,()=>FormattableString.Invariant($"已开始提交={submissionStarted} 原始原因={AckermannDiagnosticLog.Text(e.Message)}"));
   if(submissionStarted)
   {
    TimeoutException error=new("Continuation submission/Applied outcome is unconfirmed; stopping and retaining resources. "+e.Message,e);
    AckermannDiagnosticLog.Attach(error,"HOutcomeUnconfirmed","H提交已开始；Applied结果=未知");
    throw error;
   }
   attempted.LastDiagnostic=e.Message+" Old stopping reference retained before submission.";
  }
  finally { if(!ReferenceEquals(continuationDeadline,deadline)) deadline.Dispose(); }
 }
 /// <summary>
 /// Runs on the thread pool. It plans from the handoff state to end and trims the target to the
 /// plan's reach. A cancellation caused by stop propagates. Any other error becomes a candidate
 /// with no plan, leaving the current reference in force.
 /// </summary>
 private Candidate BuildCandidate(IReadOnlyList<AckermannSegment> route,AckermannHandoff h,double end,int target,AckermannPlanningDeadline deadline)
 {
  Stopwatch clock=Stopwatch.StartNew();
  Trace("ContinuationPlanBegin",Item(target),()=>FormattableString.Invariant($"捕获计划={h.ExpectedPlanId} H进度={h.RouteS:F3} m 目标进度={end:F3} m"),attemptPlanId:h.ExpectedPlanId,attemptCycleId:h.VehicleToken?.CycleId);
  try
  {
   AckermannMotionPlan plan=planner.Plan(route,h.RouteS,end,h.State,deadline.Token,deadline.Remaining);
   _=deadline.Remaining;
   target=PlannedTarget(plan,target);
   Trace("ContinuationPlanReady",Item(target),()=>FormattableString.Invariant($"候选计划={plan.Id} 耗时={clock.Elapsed.TotalMilliseconds:F1} ms"),attemptPlanId:h.ExpectedPlanId,attemptCycleId:h.VehicleToken?.CycleId);
   return new(plan,h,target);
  }
  catch(OperationCanceledException) when(stop.IsCancellationRequested) { throw; }
  catch(Exception error)
  {
   Item(target).LastDiagnostic="Candidate failed; old stopping reference retained: "+error.Message;
   Trace("ContinuationPlanFailed",Item(target),()=>FormattableString.Invariant($"耗时={clock.Elapsed.TotalMilliseconds:F1} ms 原始原因={AckermannDiagnosticLog.Text(error.ToString())}"),attemptPlanId:h.ExpectedPlanId,attemptCycleId:h.VehicleToken?.CycleId);
   // RetryCloser is set for a longitudinally infeasible plan, or a candidate-infeasible one whose
   // handoff already used its full budget.
   return new(null,h,target,error is AckermannLongitudinalInfeasibleException||(error is AckermannCandidateInfeasibleException&&h.VehicleToken!.UsesFullBudget));
  }
 }
 /// <summary>
 /// Clears any in-flight continuation and disposes its deadline. The abandoned planning task is
 /// passed to ObserveLateFault.
 /// </summary>
 private void DiscardCandidate()
 {
  Task<Candidate>? work=planning; planning=null;
  earlyPlanTarget=null;
  AckermannPlanningDeadline? deadline=continuationDeadline; continuationDeadline=null;
  deadline?.Dispose();
  if(work is not null) AckermannPlanningDeadline.ObserveLateFault(work);
 }
 /// <summary>
 /// Confirms arrivals from nextArrival through activeTarget in order. An intermediate segment
 /// arrives on Completed or once RouteS reaches its EndRouteS. The terminal one arrives only on
 /// Completed. Example: active 3..5 at RouteS 24 with segment 3 ending at 20 and segment 4 at 30
 /// confirms 3 only.
 /// </summary>
 private async Task<AckermannExecutionState> ObserveArrivals(AckermannExecutionState feedback)
 {
  ThrowFeedbackFailure(feedback);
  while(nextArrival<=activeTarget)
  {
   AckermannSegmentHandle h=Item(nextArrival); bool terminal=nextArrival==activeTarget;
   bool completed=feedback.MotionResult==VehicleControlSessionState.Completed;
   if(terminal?!completed:(!completed&&feedback.RouteS<h.EndRouteS)) break;
   bool freeHeading=AckermannEmPlanner.HasPositionFreedom(h.Input)&&
    !h.Input.EnableCarAbsoluteDirection;
   // At a terminal stop, the vehicle turns at rest to the segment's end transition heading when
   // the completed heading differs by more than headingTolerance. Position-free segments without
   // absolute car direction skip this.
   bool realign=terminal&&!freeHeading&&feedback.CompletedHeadingRadians is double heading&&
    AngleError(heading,h.Input.EndTransitionHeadingRadians)>headingTolerance;
   if(realign)
   {
    Trace("ArrivalAlignmentBegin",h,()=>FormattableString.Invariant($"完成周期航向={feedback.CompletedHeadingRadians!.Value*180/Math.PI:F3} deg；目标航向={h.Input.EndTransitionHeadingRadians*180/Math.PI:F3} deg"));
    Stopwatch rotationElapsed=Stopwatch.StartNew();
    try
    {
     SubmitReleases(feedback);
     Task rotation=motion.AlignAtRestAsync(h.Input.EndTransitionHeadingRadians,stop.Token);
     AckermannPlanningDeadline.ObserveLateFault(rotation);
     while(!rotation.IsCompleted)
     {
      CheckStop();
      // While rotating, releases keep being submitted using fresh business poses, so a waiting
      // source is not blocked for the whole rotation.
      if(NextSourceToRelease() is not null) SubmitReleases(ObserveBusinessPose(feedback,"arrival-alignment"));
      await Task.WhenAny(rotation,Task.Delay(poll,stop.Token)).ConfigureAwait(false);
     }
     await rotation.ConfigureAwait(false);
    }
    catch(Exception error) { AckermannDiagnosticLog.AddStage(error,"arrival-alignment"); throw; }
    diagnostics.Info("ArrivalRotationCompleted",FormattableString.Invariant($"站点={h.Input.TargetStationId}，旋转耗时={rotationElapsed.Elapsed.TotalMilliseconds:F0} ms；旋转完成判定=执行层"),Route(h));
    Trace("ArrivalAlignmentReturn",h);
   }
   // PassedIntermediate, which counts as release evidence, is set only for non-terminal segments
   // physically passed under the single-vehicle reference.
   lock(gate) { h.Arrived=true; h.PassedIntermediate=!referencePolicy.IsFleetCenter&&!terminal&&feedback.RouteS>=h.EndRouteS; }
   Trace("ArrivalConfirmed",h,()=>$"平移终端={terminal}；依据={(terminal?"执行成功回执":"执行进度")}；路线进度={feedback.RouteS:F6} m；动作结果={feedback.MotionResult}");
   SubmitReleases(feedback);
   // Execute for this segment waits on the releases in flight at arrival time. Setting Done and
   // advancing nextArrival happen together under the lock.
   lock(gate) { h.ArrivalReleaseSubmission=Task.WhenAll(segments.Where(s=>s.ReleaseInFlight).Select(s=>s.ReleaseSubmission)); h.Done.TrySetResult(true); nextArrival++; if(terminal)lastStoppedIndex=h.Index; }
   // A terminal arrival ends the active plan and drops any candidate, so the pump next starts
   // again from rest.
   if(terminal) { active=null;activeTarget=-1; DiscardCandidate(); break; }
  }
  return feedback;
 }
 /// <summary>
 /// Submits at most one release per call. Repeated calls across pump passes release sources in
 /// queue order.
 /// </summary>
 private void SubmitReleases(AckermannExecutionState feedback)
 {
  AckermannSegmentHandle? h=NextSourceToRelease();
  if(h is not null) TrySubmitRelease(h,feedback);
 }
 /// <summary>
 /// Only the first segment whose release has not been submitted or finished is considered. If that
 /// one cannot be released yet, null is returned and later segments wait behind it.
 /// </summary>
 private AckermannSegmentHandle? NextSourceToRelease()
 {
  lock(gate)
  {
   AckermannSegmentHandle? h=segments.FirstOrDefault(s=>!s.ReleaseInFlight&&!s.ReleaseSubmission.IsCompleted);
   return h is not null&&CanReleaseSource(h)?h:null;
  }
 }
 /// <summary>
 /// Chooses release evidence in this order: physically passed intermediate, then sourceCleared on
 /// the business pose, then an early release needed so a pending successor is not missed. With no
 /// evidence it returns false. The Leave call is started without awaiting it.
 /// </summary>
 private bool TrySubmitRelease(AckermannSegmentHandle h,AckermannExecutionState feedback)
 {
  AckermannSegmentHandle? earlyPending=null;
  string? evidence;
  if(h.PassedIntermediate) evidence="实测进度已通过中间站";
  else if(feedback.BusinessPose is not null&&sourceCleared(h.Input,feedback)) evidence="业务定位已进入目标站位置容差";
  else if((earlyPending=FindEarlyReleaseSuccessor(h,feedback))is not null) evidence=FormattableString.Invariant($"正常退锁预计错过H；实测离站={feedback.RouteS-h.StartRouteS:F3} m；待授权站点={earlyPending.Input.TargetStationId}");
  else
  {
   if(feedback.BusinessPose is null) return false;
   h.LastDiagnostic="Waiting for target position before releasing source";
   Trace("SourceClearancePending",h,()=>"原始原因=业务定位尚未进入目标站的锁点释放位置容差","clearance-"+h.Index);
   return false;
  }
  lock(gate)
  {
   stop.Token.ThrowIfCancellationRequested();
   // Eligibility is checked again under the lock, because feedback was evaluated outside it.
   if(!CanReleaseSource(h)||(earlyPending is not null&&!CanReleaseEarlyFor(earlyPending))) return false;
   releasing.Add(h.Input.SourceStationId); h.ReleaseInFlight=true;
   h.LastDiagnostic="Submitting source Leave: "+evidence;
  }
  Release(h,evidence);
  return true;
 }
 /// <summary>
 /// Early release applies only while running on the route, at least 0.8 m past the segment start,
 /// for a segment not yet arrived and within the active plan. It also needs a successor beyond
 /// activeTarget that is still waiting for its target, whose join is continuous, and for which the
 /// predicate says a normal release would miss the continuation.
 /// </summary>
 private AckermannSegmentHandle? FindEarlyReleaseSuccessor(AckermannSegmentHandle h,AckermannExecutionState feedback)
 {
  if(wouldMissContinuationAfterRelease is null||h.Arrived||!feedback.IsRunning||!feedback.HasEnteredRoute||h.Index>activeTarget||feedback.RouteS<h.StartRouteS+EarlyReleaseDepartureMeters) return null;
  AckermannSegmentHandle? successor=TryItem(activeTarget+1);
  lock(gate) if(successor is null||!CanReleaseEarlyFor(successor)) return null;
  // The predicate's capture age is the continuation budget without adaptive capture, otherwise the
  // measured preparation seconds.
  double captureAge=captureAdaptive is null?continuationBudget.TotalSeconds:preparationSeconds;
  return wouldMissContinuationAfterRelease(h.EndRouteS,retry.TotalSeconds,captureAge)&&Continuous(Item(activeTarget).Input,successor.Input,out _)?successor:null;
 }
 /// <summary>
 /// Early release is not used during early finish, and only for a successor whose own target lock
 /// was not yet granted.
 /// </summary>
 private bool CanReleaseEarlyFor(AckermannSegmentHandle pending)=>earlySelection is null&&earlyStop is null&&!pending.TargetLockGranted&&!pending.Withdrawn;
 /// <summary>
 /// A source may be released only when it is held, not already being released, not blocking an
 /// approach, and visited (or the predecessor has arrived). At least one other station must stay
 /// held. Example: held {A,B} allows releasing A; held {A} alone does not.
 /// </summary>
 private bool CanReleaseSource(AckermannSegmentHandle h)=>!h.Withdrawn&&!h.ReleaseInFlight&&!h.Released.Task.IsCompleted&&!ReferenceEquals(h,approachingSource)&&(h.SourceVisited||(h.Index>firstSegmentIndex&&Item(h.Index-1).Arrived))&&held.Contains(h.Input.SourceStationId)&&!releasing.Contains(h.Input.SourceStationId)&&held.Count-releasing.Count>1;
 /// <summary>
 /// Submits Leave for the source station and then drops it from held and releasing. Errors are not
 /// rethrown: a failed Leave fails the session with the station still in held.
 /// </summary>
 private async Task Release(AckermannSegmentHandle h,string evidence)
 {
  Stopwatch clock=Stopwatch.StartNew();
  try
  {
   CheckStop();
   Trace("LeaveBegin",h,()=>$"释放站点={h.Input.SourceStationId}；目标站={h.Input.TargetStationId}；依据={evidence}");
   await authorization.LeaveAsync(h.Input.SourceStationId,stop.Token).ConfigureAwait(false);
   lock(gate)
   {
    held.Remove(h.Input.SourceStationId); releasing.Remove(h.Input.SourceStationId);
       h.LastDiagnostic="Source Leave submitted; remote acknowledgement unavailable";
       Trace("LeaveSubmitted",h,()=>FormattableString.Invariant($"站点={h.Input.SourceStationId}，耗时={clock.Elapsed.TotalMilliseconds:F1} ms，远端确认=未知"));
    h.Released.TrySetResult(true);
   }
  }
  catch(OperationCanceledException error) { CancellationFailure("release",h,error); }
  catch(Exception error) { h.LastDiagnostic="Leave submission failed; resource retained: "+error.Message; AckermannDiagnosticLog.Attach(error,"LeaveFailed",FormattableString.Invariant($"站点={h.Input.SourceStationId}；耗时={clock.Elapsed.TotalMilliseconds:F1} ms；远端确认=未知")); Fail(error,h,"release"); }
 }
 /// <summary>
 /// The first call records the error, cancels the stop token, ends any early selection, and cancels
 /// or faults every segment's Ready, Done and Released. Stations are never released here. Motion is
 /// then asked to stop, and cleanup continues asynchronously.
 /// </summary>
 private void Fail(Exception? error,AckermannSegmentHandle? context=null,string? phase=null,string eventName="ExecutionFailed")
 {
  bool requestStop; string reason;
  lock(gate)
  {
   // Once stopped, only a plain Stop with a reservation provider and a lease still held passes. It
   // re-requests the motion stop and cleanup, and leaves nothing else changed.
   if(stop.IsCancellationRequested&&(error is not null||acquireMotionReservation is null||motionReservation is null)) return;
   if(!stop.IsCancellationRequested)
   {
    if(error is not null&&failure is null) failure=error;
    RecordEvent(error is null?"StopRequested":eventName,context,error?.ToString());
    RecordDecision(error is null?"StopRequested":"ExecutionFailed",error?.ToString()??"业务请求停止；保留资源。",context);
    if(error is null) diagnostics.Info("StopRequested","",null); else diagnostics.ReportFailure(error,eventName,Route(context),"运行阶段="+AckermannDiagnosticLog.Phase(phase)+"；处理=请求停止，保留资源");
    stop.Cancel();
    // A pending early finish is cancelled by Stop and faulted with the error on failure.
    if(error is null) earlyFinish?.TrySetCanceled(); else earlyFinish?.TrySetException(error);
    EndEarlySelection();
    foreach(AckermannSegmentHandle h in segments)
    {
     h.LastDiagnostic=error is null?"Cancelled; resources retained":"Failed: "+error.Message;
     if(error is null) { h.Ready.TrySetCanceled(); h.Done.TrySetCanceled(); h.Released.TrySetCanceled(); }
     else { h.Ready.TrySetException(error); h.Done.TrySetException(error); h.Released.TrySetException(error); }
    }
   }
   // Without a reservation provider a stop is always requested. With one, only while a lease is
   // held.
   requestStop=acquireMotionReservation is null||motionReservation is not null;
   reason=failure is null?"business-stop":"business-failure";
  }
  // Revoke business authority immediately, but keep the queue reservation until the
  // motion adapter confirms its active cycle has been retired.
  if(requestStop) motion.RequestStop();
  _=CompleteAfterMotionCleanup(reason);
 }
 /// <summary>
 /// When the motion executor exposes a recording lifetime, the reservation is released only after
 /// its cleanup completes. If that wait throws, the reservation is kept and a warning is logged.
 /// The recording is completed with the reason in every case.
 /// </summary>
 private async Task CompleteAfterMotionCleanup(string reason)
 {
  try
  {
   var lifetime=motion as IAckermannRecordingMotionLifetime;
   if(lifetime is not null) await lifetime.RecordingCleanupCompletion.ConfigureAwait(false);
   lock(gate) ReleaseMotionReservation();
  }
  catch(Exception error)
  {
   diagnostics.Warn("MotionCleanupPending","运动清理尚未完成，保留单车模式预约："+error.Message);
   recording?.Write("recording_error",new{stage="cleanup-observation",error=error.ToString()},true);
  }
  finally
  {
   recording?.Complete(reason);
  }
 }
 private void ReleaseMotionReservation()
 {
  motionReservation?.Dispose();
  motionReservation=null;
 }
 /// <summary>
 /// Cancellation during an active stop returns the recorded failure, or else the cancellation
 /// itself. A cancellation arriving without a stop is wrapped as an unexpected failure and fails
 /// the session.
 /// </summary>
 private Exception CancellationFailure(string stage,AckermannSegmentHandle? h,OperationCanceledException error)
 {
  lock(gate) if(stop.IsCancellationRequested) return failure??error;
  string subject=h is null?"session":$"{h.Input.SourceStationId}->{h.Input.TargetStationId}";
  InvalidOperationException cancellationError=new($"Ackermann {stage} cancelled unexpectedly ({subject}): {error.Message}",error);
  Fail(cancellationError,h,stage,"UnexpectedCancellation");
  return cancellationError;
 }
 /// <summary>
 /// Host cancellation is turned into Stop before the token is checked, so it follows the same
 /// shutdown path.
 /// </summary>
 private void CheckStop(){if(hostCancellationRequested()) Stop(); stop.Token.ThrowIfCancellationRequested();}
 /// <summary>
 /// Maps an absolute index into the trimmed list. A retired or unknown index makes the list indexer
 /// throw.
 /// </summary>
 private AckermannSegmentHandle Item(int i){lock(gate) return segments[i-firstSegmentIndex];}
 private static string? Route(AckermannSegmentHandle? h)=>h is null?null:$"{h.Input.SourceStationId}→{h.Input.TargetStationId}";
 /// <summary>
 /// Checks run in order: executor exception (rethrown with its original stack), failure text,
 /// Cancelled, Faulted. The first one present throws.
 /// </summary>
 private static void ThrowFeedbackFailure(AckermannExecutionState feedback)
 {
  if(feedback.FailureException is not null) ExceptionDispatchInfo.Capture(feedback.FailureException).Throw();
  if(!string.IsNullOrEmpty(feedback.FailureReason)) throw new InvalidOperationException(feedback.FailureReason);
  if(feedback.MotionResult==VehicleControlSessionState.Cancelled) throw new OperationCanceledException("The current motion was cancelled.");
  if(feedback.MotionResult==VehicleControlSessionState.Faulted) throw new InvalidOperationException("The current motion failed.");
 }
 /// <summary>
 /// Logs that the vehicle is waiting for a motion result at the next arrival. The same plan,
 /// segment and reason are logged at most once every 2 seconds.
 /// </summary>
 private void RecordArrivalWaiting(AckermannExecutionState feedback)
 {
  AckermannSegmentHandle? waiting=TryItem(nextArrival);
  if(waiting is null||nextArrival>activeTarget) return;
  string context=active!.Id+":"+waiting.Index;
  string reason=feedback.MotionResult?.ToString()??"AwaitingMotionResult";
  long now=Stopwatch.GetTimestamp();
  if(context==arrivalWaitContext&&reason==arrivalWaitReason&&(double)(now-arrivalWaitLoggedAt)/Stopwatch.Frequency<2) return;
  arrivalWaitContext=context; arrivalWaitReason=reason; arrivalWaitLoggedAt=now;
  diagnostics.Info("ArrivalWaiting",$"计划={active.Id}，站点={waiting.Input.TargetStationId}；等待当前动作成功回执；动作结果={reason}",Route(waiting));
 }
 private void RecordMeasurementWaiting(AckermannExecutionState feedback,string stage)
 {
  AckermannSegmentHandle? context=TryItem(nextArrival);
  Trace("MeasurementWaiting",context,()=>"阶段="+stage+"，原因="+feedback.MeasurementUnavailableReason,"measurement-waiting-"+nextArrival+"-"+stage);
 }
 /// <summary>
 /// Details are built only when recording or detailed logging is on. onceKey limits recording and
 /// the diagnostic write to first occurrences. Continuation events, MotionStartReturn and
 /// LeaveSubmitted also write a queue_decision record. All exceptions are swallowed.
 /// </summary>
 private void Trace(string name,AckermannSegmentHandle? h,Func<string>? details=null,string? onceKey=null,string? attemptPlanId=null,long? attemptCycleId=null)
 {
  try
  {
   string? text=recording?.IsAccepting==true||diagnostics.DetailedEnabled?details?.Invoke():null;
   bool record;
   lock(gate) record=recording?.IsAccepting==true&&AdmitRecordedTrace(onceKey);
   if(record)
   {
    RecordEvent(name,h,text);
    if(name.StartsWith("Continuation",StringComparison.Ordinal)||name=="MotionStartReturn"||name=="LeaveSubmitted")
     RecordDecision(name,text!,h,attemptPlanId:attemptPlanId,attemptCycleId:attemptCycleId);
   }
   diagnostics.Write(name,()=>(h is null?"":$"段序号={h.Index}，计划={active?.Id??"无"}，")+text,onceKey,Route(h));
  }
  catch{}
 }
 private void RecordEvent(string name,AckermannSegmentHandle? h,string? details=null)
 {
  if(recording?.IsAccepting!=true) return;
  recording.Write("event",new{name,details,route=Route(h),planId=active?.Id,segmentIndex=h?.Index,sourceStationId=h?.Input.SourceStationId,targetStationId=h?.Input.TargetStationId},true);
 }
 /// <summary>
 /// Merges the reference policy's current pose into feedback. isNewFrame is true when its tick
 /// differs from the reader's previous tick.
 /// </summary>
 private AckermannExecutionState ObserveBusinessPose(AckermannExecutionState feedback,string stage)
 {
  AckermannExecutionState observed=businessPoseReader.Observe(feedback,referencePolicy.ReadPose(),DateTimeOffset.UtcNow);
  RecordBusinessPose(businessPoseReader.LastObservedPose,stage,businessPoseReader.LastObservedPose.Tick!=businessPoseReader.PreviousTick);
  return observed;
 }
 private void RecordBusinessPose(AckermannDetourPose? pose,string stage,bool? isNewFrame=null)
 {
  if(recording?.IsAccepting!=true||pose is null) return;
  recording.Write("business_pose",new{x=pose.XMeters,y=pose.YMeters,yaw=pose.HeadingRadians,tick=pose.Tick,stage,isNewFrame,planId=active?.Id,referencePoint=referencePolicy.IsFleetCenter?"fleet-center":"vehicle-center",provenance="existing-business-read-not-estimator-input-or-synchronized-control-sample"},false);
 }
 /// <summary>
 /// Returns null for an index before firstSegmentIndex or past the list end, instead of throwing
 /// like Item.
 /// </summary>
 private AckermannSegmentHandle? TryItem(int i){lock(gate) return i<firstSegmentIndex||i-firstSegmentIndex>=segments.Count?null:segments[i-firstSegmentIndex];}
 /// <summary>
 /// The snapshot covers only retained segments. Its base is the first retained segment's
 /// StartRouteS, so route progress stays absolute after trimming.
 /// </summary>
 private IReadOnlyList<AckermannSegment> RouteSnapshot(){lock(gate) return new AckermannRouteSnapshot(segments.Select(s=>s.Input),segments.Count==0?0:segments[0].StartRouteS);}
 /// <summary>
 /// Counts the leading arrived segments that can retire and removes all of them except the last.
 /// Example: three retireable segments starting at index 0 remove 0 and 1, and firstSegmentIndex
 /// becomes 2.
 /// </summary>
 private void CollectCompletedHistory()
 {
  int completedPrefix = 0;
  while (completedPrefix < segments.Count && segments[completedPrefix].Index < nextArrival && CanRetireHistory(segments[completedPrefix])) completedPrefix++;
  int retire = completedPrefix - 1; // Keep one terminal predecessor for its successor's Ready dependency.
  if (retire <= 0) return;
  segments.RemoveRange(0, retire); firstSegmentIndex += retire;
 }
 /// <summary>
 /// Retirement needs arrival plus successful completion of preparation, completion, release
 /// submission, arrival releases and both callback tasks.
 /// </summary>
 private static bool CanRetireHistory(AckermannSegmentHandle h) => h.Arrived && h.Prepared.IsCompletedSuccessfully && h.Completion.IsCompletedSuccessfully && h.ReleaseSubmission.IsCompletedSuccessfully && h.ArrivalReleaseSubmission.IsCompletedSuccessfully && (h.PrepareWork?.IsCompletedSuccessfully ?? false) && (h.ExecuteWork?.IsCompletedSuccessfully ?? false);
 private AckermannDetourPose ReadDetourPose()
 {
  AckermannDetourPose pose=referencePolicy.ReadPose();
  RecordBusinessPose(pose,"rotation-boundary");
  return pose;
 }
 private static bool Finite(double v)=>!double.IsNaN(v)&&!double.IsInfinity(v); private static bool Positive(double v)=>Finite(v)&&v>0;
 private static double Distance(double ax,double ay,double bx,double by)=>Math.Sqrt((ax-bx)*(ax-bx)+(ay-by)*(ay-by));
 /// <summary>
 /// Wraps the difference into (-π, π] and returns its magnitude. Example: 179° against -179° gives
 /// 2°.
 /// </summary>
 private static double AngleError(double a,double b){double d=Math.Atan2(Math.Sin(a-b),Math.Cos(a-b));return Math.Abs(d);}

 /// <summary>
 /// Begins an early finish. It repeats an in-flight request's task, fails when already failed or
 /// stopped, and otherwise chooses among the next two unarrived segments. When no pump is running,
 /// the first candidate is committed at once.
 /// </summary>
 public Task<AckermannEarlyFinishResult> RequestEarlyFinish(Func<int,bool> isStopAllowed)
 {
  ArgumentNullException.ThrowIfNull(isStopAllowed);
  lock(gate)
  {
   if(earlyFinish is not null) return earlyFinish.Task;
   if(failure is not null) return Task.FromException<AckermannEarlyFinishResult>(failure);
   if(stop.IsCancellationRequested) return Task.FromCanceled<AckermannEarlyFinishResult>(stop.Token);
   // Take(2) runs before the filters, so only the next two unarrived segments are examined. The
   // queue's last segment is never a candidate.
   var candidates=segments.Skip(nextArrival-firstSegmentIndex).Where(h=>!h.Arrived).Take(2).Where(h=>h.Authorized&&!ReferenceEquals(h,segments[^1])&&isStopAllowed(h.Input.TargetStationId)).ToArray();
   if(referencePolicy.IsFleetCenter||candidates.Length==0) return Task.FromException<AckermannEarlyFinishResult>(new AckermannEarlyFinishUnavailableException("下两站中没有可供单车提前收尾的已授权中间站。"));
   earlyFinish=new(TaskCreationOptions.RunContinuationsAsynchronously); earlySelection=new(TaskCreationOptions.RunContinuationsAsynchronously); earlyCandidates=candidates; earlyNextCandidate=nextArrival;
   RecordEvent("EarlyFinishRequested",null);
   if(pump is null) CommitEarlyStop(candidates[0]);
   return earlyFinish.Task;
  }
 }
 private bool EarlySelectionPending { get { lock(gate) return earlySelection is not null; } }
 private bool IsWithdrawn(AckermannSegmentHandle h) { lock(gate) return h.Withdrawn; }
 /// <summary>
 /// Finishes any early continuation already in flight, or discards a normal one. It then tries
 /// unused candidates in order: commit directly when idle or when the active plan already ends at
 /// or before the candidate, otherwise plan an early continuation if the vehicle has not passed it.
 /// If none qualify, the request fails and earlyFinish is cleared for a later request.
 /// </summary>
 private async Task SelectEarlyStop(AckermannExecutionState feedback)
 {
  if(planning is not null)
  {
   if(earlyPlanTarget!=null){if(planning.IsCompleted||continuationDeadline!.IsExpired) await CompleteContinuation(feedback).ConfigureAwait(false); return;}
   DiscardCandidate();lastAttemptTarget=activeTarget;
  }
  AckermannSegmentHandle[] candidates;
  // Eligible candidates have not been tried, lie ahead (or are the station just stopped at while
  // idle), are authorized, and have their target still held and not being released.
  lock(gate) { if(earlySelection is null) return; candidates=earlyCandidates!.Where(h=>h.Index>=earlyNextCandidate&&(h.Index>=nextArrival||(active is null&&h.Index==lastStoppedIndex&&h.Index==nextArrival-1))&&h.Authorized&&held.Contains(h.Input.TargetStationId)&&!releasing.Contains(h.Input.TargetStationId)).ToArray(); }
  foreach(AckermannSegmentHandle h in candidates)
  {
   earlyNextCandidate=h.Index+1;
   if(active is null||h.Index>=activeTarget) { CommitEarlyStop(h); return; }
   if(feedback.IsRunning&&feedback.RouteS<h.EndRouteS) { await BeginContinuation(h.Index,true).ConfigureAwait(false); return; }
  }
  lock(gate) { EndEarlySelection(); earlyFinish!.TrySetException(new AckermannEarlyFinishUnavailableException("本次请求的候选站均无法确认提前停车，原任务继续执行。")); earlyFinish=null; RecordEvent("EarlyFinishUnavailable",null); }
 }
 /// <summary>
 /// Makes landing the early stop and withdraws every later segment. This also ends the selection,
 /// so waiting Acquire loops resume and see their segments withdrawn.
 /// </summary>
 private void CommitEarlyStop(AckermannSegmentHandle landing)
 {
  lock(gate)
  {
   stop.Token.ThrowIfCancellationRequested(); earlyStop=landing;
   foreach(AckermannSegmentHandle h in segments.Where(h=>h.Index>landing.Index)) Withdraw(h);
   EndEarlySelection(); RecordEvent("EarlyFinishLandingSelected",landing);
  }
 }
 /// <summary>
 /// Cancels the segment's waits so its callbacks end through the withdrawn paths rather than
 /// waiting forever.
 /// </summary>
 private static void Withdraw(AckermannSegmentHandle h)
 {
  h.Withdrawn=true; h.LastDiagnostic="Withdrawn after early finish"; h.Ready.TrySetCanceled(); h.Done.TrySetCanceled(); h.Released.TrySetCanceled();
 }
 private void EndEarlySelection() { earlySelection?.TrySetResult(true); earlySelection=null; earlyCandidates=null; }
 /// <summary>
 /// Completes an early finish once the vehicle has stopped at the landing and no plan is active.
 /// Every withdrawn segment must have no lock request in flight, and every other segment must have
 /// finished release submission. The landing station must still be held, or this throws.
 /// </summary>
 private bool TryFinishEarly()
 {
  if(earlyStop is null||!earlyStop.Arrived||active is not null||lastStoppedIndex!=earlyStop.Index) return false;
  if(segments.Any(h=>h.Withdrawn?h.LockRequestInFlight:!h.ReleaseSubmission.IsCompletedSuccessfully)) return false;
  int station=earlyStop.Input.TargetStationId;
  if(!held.Contains(station)||releasing.Contains(station)) throw new InvalidOperationException("提前收尾停车站的占用已丢失。");
  // Witnesses are other stations still held because withdrawn segments were granted them. They are
  // reported with the landing in the result.
  int[] witnesses=[.. segments.Where(h=>h.Withdrawn&&h.TargetLockGranted).Select(h=>h.Input.TargetStationId).Distinct().Where(id=>id!=station&&held.Contains(id))];
  ReleaseMotionReservation();
  RecordEvent("EarlyFinishCompleted",earlyStop);
  recording?.Complete("early-finish");
  earlyFinish!.TrySetResult(new(station,witnesses));
  return true;
 }
 /// <summary>
 /// Result of one continuation attempt. Plan is null on failure, Target is already trimmed to the
 /// plan's reach, and RetryCloser requests one recapture closer to the vehicle.
 /// </summary>
 private sealed class Candidate
 {
  public Candidate(AckermannMotionPlan? plan,AckermannHandoff handoff,int target,bool retryCloser=false){Plan=plan;Handoff=handoff;Target=target;RetryCloser=retryCloser;}
  public bool RetryCloser{get;}
  public AckermannMotionPlan? Plan{get;}public AckermannHandoff Handoff{get;}public int Target{get;}
 }
}
