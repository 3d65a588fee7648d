using System.Diagnostics;

namespace MultiWheelC.TaskExecution;

public sealed partial class AckermannQueueRuntime
{
 /// <summary>
 /// Captures a handoff point H on the running motion and starts planning a continuation from H to
 /// the end of segment <paramref name="target"/>. An early-finish continuation also marks the
 /// target as the landing candidate. Without a capture source, or when the executor cannot capture
 /// yet, nothing is started and the old stopping reference stays in force.
 /// </summary>
 private async Task BeginContinuation(int target,bool early=false)
 {
  AckermannSegmentHandle h=Item(target);
  // The target counts as attempted at once, so a failed capture is not repeated for it.
  if(!early) lastAttemptTarget=target;
  if(captureAdaptive is null||active is null) { Trace("ContinuationNotCaptured",h,()=>"原因=无可用的H捕获","no-capture-"+target); return; }
  AckermannPlanningDeadline deadline=new(continuationBudget,stop.Token,"Continuation");
  bool started=false;
  try
  {
   Trace("ContinuationCaptureBegin",h,()=>FormattableString.Invariant($"活动计划={active.Id}；准备时间={preparationSeconds:F3} s；提前收尾={early}"));
   AckermannHandoff? handoff=await deadline.WaitAsync(captureAdaptive(preparationSeconds,null,deadline.Token)).ConfigureAwait(false);
   if(handoff is null||handoff.ExpectedPlanId!=active?.Id) { Trace("ContinuationNotCaptured",h,()=>handoff is null?"原因=执行器尚不可捕获":"原因=捕获计划已非活动计划"); return; }
   capturedAt=Stopwatch.GetTimestamp();
   if(early) earlyPlanTarget=h;
   StartCandidate(handoff,target,deadline); started=true;
  }
  catch(TimeoutException error)
  {
   h.LastDiagnostic=error.Message+" Old stopping reference retained before submission.";
   Trace("ContinuationExpired",h,()=>"已开始提交=False 原始原因="+AckermannDiagnosticLog.Text(error.Message));
  }
  finally { if(!started) deadline.Dispose(); }
 }

 /// <summary>
 /// Plans from the source station of <paramref name="h"/> to the end of segment
 /// <paramref name="target"/> within <paramref name="budget"/>. When a fallback plan is given, a
 /// failed or late attempt returns it instead, unless the runtime is stopping.
 /// </summary>
 private async Task<AckermannMotionPlan> PlanStationWithBudget(AckermannSegmentHandle h,int target,bool optimizeStationStartHeading,bool allowApproach,bool validateStartDistance,TimeSpan budget,AckermannMotionPlan? fallback=null)
 {
  IReadOnlyList<AckermannSegment> route=RouteSnapshot(); double end=Item(target).EndRouteS;
  AckermannStationPlanObservation observation=new(Item(target).Input.TargetStationId,budget);
  Stopwatch dispatchClock=Stopwatch.StartNew();
  using AckermannPlanningDeadline deadline=new(budget,stop.Token,"Station planning");
  try
  {
   return await deadline.WaitAsync(Task.Run(()=>PlanStation(h,route,end,deadline,dispatchClock,observation,optimizeStationStartHeading,allowApproach,validateStartDistance),deadline.Token)).ConfigureAwait(false);
  }
  catch(Exception error) when(fallback is not null&&!stop.IsCancellationRequested)
  {
   Trace("StationPlanFallback",h,()=>$"保留候选计划={fallback.Id}；原始原因={AckermannDiagnosticLog.Text(error.Message)}");
   return fallback;
  }
  catch(Exception error) when(error is not OperationCanceledException||!stop.IsCancellationRequested)
  {
   AckermannDiagnosticLog.Attach(error,"StationPlanFailed",observation.Snapshot());
   throw;
  }
 }
}
