/*
 * Drives a two-vehicle fleet as one center vehicle for a task executor, either tracking a center
 * trajectory through a VehicleControlSession or turning in place to a heading through a
 * FleetRotationAction. A caller first acquires a task reservation, which resets per-task state and
 * starts a background wait for the fleet to report rest; StartAsync and AlignAtRestAsync await
 * that confirmation before building a phase and launching it. Motion runs as an IEnumerable<bool>
 * stepped by a movement runner, a DriveTask by default; each step, under the shared lock, advances
 * the session or action, records cycles and route progress, and settles pending reference updates.
 * CaptureAsync and ApplyAsync let a caller splice a new plan onto a running trajectory through a
 * handoff. Stop requests and failures latch, and a phase's cleanup completes only once output is
 * stopped and the fleet reports rest.
 */
using ClumsyCore;
using MultiWheelC.ControllerIntegration;
using MultiWheelC.Fleet;
using ParkingRobot.Planning.FleetPlanning;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.TaskExecution;

/// <summary>
/// Mutable state below is shared by caller threads, the movement enumeration and background waits,
/// and is read and written under the sync lock.
/// </summary>
public sealed class FleetMotionExecutor:IAckermannMotionExecutor,IAckermannRecordingMotionLifetime
{
	readonly FleetExecutionBinding binding;
	readonly Action<Trajectory2D> publishPath;
	readonly AckermannDiagnosticLog diagnostics;
	readonly AckermannMotionRecording recording;
	readonly Action<IEnumerable<bool>,string> runMovement;
	/// <summary>
	/// The angular values are stored in radians, converted from the configured degrees in the
	/// constructor.
	/// </summary>
	readonly double maxLinear,maxAngular,deceleration,rotationWheelSpeed;
	readonly bool legacyRotation;
	readonly double rotationCruiseSpeed,rotationAcceleration,rotationDeceleration;
	readonly PoseTrackingOptions trackingOptions;
	readonly AckermannContinuationOptions continuationOptions;
	VehicleControlSession session;
	VehicleControlAction action;
	FleetExecutionBinding.FleetPhase phase;
	AckermannMotionPlan activePlan;
	AckermannRouteProgressMap progress=new();
	AckermannHandoff lastCapture;
	PendingUpdate pending;
	TaskCompletionSource<bool> completion,cleanup;
	Task initialStopConfirmation;
	readonly object sync=new();
	CancellationTokenSource motionCancellation;
	readonly CancellationTokenSource stopSource=new();
	/// <summary>
	/// generation rises by one in each Begin; enumerations and drive watchers compare their
	/// captured id with it to ignore a superseded phase. observedCycleAt is the Stopwatch timestamp
	/// of the last execution cycle, where 0 means none has been seen in this phase.
	/// </summary>
	long generation,requestSequence,lastCycle,observedCycleAt,observationSequence,hostStep,trackingDiagnosticAt,trackingDiagnosticCycle;
	string trackingDiagnosticState;
	int lastMotorSequence;
	/// <summary>
	/// Position along the center route, mapped from the session's projected arc length through
	/// progress.
	/// </summary>
	double routeS;
	bool running,rotating,stopRequested,cleanupRecoveryRunning,recordingActionOpen;
	Exception failure;

	/// <summary>
	/// Only the rotation parameters of the selected mode are checked. The cruise-speed floor
	/// applies after conversion: 3 deg/s becomes about 0.0524 rad/s and passes, while 2.8 deg/s
	/// becomes about 0.0489 rad/s and throws.
	/// </summary>
	public FleetMotionExecutor(FleetExecutionBinding binding,PilotConfig config,AckermannDiagnosticLog diagnostics=null,Action<IEnumerable<bool>,string> runMovement=null,MotionRecording recording=null)
	{
		this.binding=binding??throw new ArgumentNullException(nameof(binding));
		publishPath=binding.Pilot.UpdateOptimizedPath;
		if(config is null) throw new ArgumentNullException(nameof(config));
		this.diagnostics=diagnostics;
		this.recording=recording is null?null:new AckermannMotionRecording(recording,"FleetGo","fleet-center");
		this.runMovement=runMovement??RunWithDriveTask;
		maxLinear=config.FleetTaskMaximumCommandSpeedMetersPerSecond;
		maxAngular=config.FleetTaskMaximumAngularSpeedDegreesPerSecond*Math.PI/180d;
		deceleration=config.FleetTaskBrakeDecelerationMetersPerSecondSquared;
		rotationWheelSpeed=config.FleetRotationMaximumWheelSpeedMetersPerSecond;
		legacyRotation=config.FleetRotationUseLegacyWheelConstraints;
		rotationCruiseSpeed=config.FleetRotationCruiseAngularSpeedDegreesPerSecond*Math.PI/180d;
		rotationAcceleration=config.FleetRotationAngularAccelerationDegreesPerSecondSquared*Math.PI/180d;
		rotationDeceleration=config.FleetRotationAngularDecelerationDegreesPerSecondSquared*Math.PI/180d;
		trackingOptions=binding.Pilot.CreateSingleVehicleTrackingOptions();
		foreach(double value in new[] { maxLinear,maxAngular,deceleration })
			if(!double.IsFinite(value)||value<=0) throw new ArgumentOutOfRangeException(nameof(config));
		if(legacyRotation)
		{
			if(!double.IsFinite(rotationWheelSpeed)||rotationWheelSpeed<=0) throw new ArgumentOutOfRangeException(nameof(config.FleetRotationMaximumWheelSpeedMetersPerSecond));
		}
		else
		{
			foreach(var item in new[]
			{
				(rotationCruiseSpeed,nameof(config.FleetRotationCruiseAngularSpeedDegreesPerSecond)),
				(rotationAcceleration,nameof(config.FleetRotationAngularAccelerationDegreesPerSecondSquared)),
				(rotationDeceleration,nameof(config.FleetRotationAngularDecelerationDegreesPerSecondSquared))
			})
				if(!double.IsFinite(item.Item1)||item.Item1<=0) throw new ArgumentOutOfRangeException(item.Item2);
			if(rotationCruiseSpeed<0.05)
				throw new ArgumentOutOfRangeException(nameof(config.FleetRotationCruiseAngularSpeedDegreesPerSecond),
					"Fleet rotation cruise speed must be at least 0.05 rad/s after conversion from deg/s.");
		}
		// These continuation options, built from the brake deceleration and the configured preview
		// and terminal distances, are what CaptureExtensionAsync uses to decide whether a handoff
		// can be taken.
		continuationOptions=new AckermannContinuationOptions(deceleration,1d,.1,.25,config.FleetTaskContinuationPreviewSeconds,config.FleetTaskContinuationMaximumPreviewMeters,config.FleetTaskTerminalApproachDistanceMeters,config.FleetTaskStopEquivalentDelaySeconds,config.FleetTaskTerminalBrakingPreviewMeters);
	}

	/// <summary>
	/// Refuses once stop or failure has latched. If the binding refuses, the exception gets
	/// before-and-after state snapshots attached and is rethrown unchanged. On success, per-task
	/// references are cleared, and both cleanup and initialStopConfirmation point at a fresh task
	/// that completes only when the binding reports rest. Until then, RecordingCleanupCompletion
	/// and any start call wait on it.
	/// </summary>
	public IDisposable AcquireTaskReservation()
	{
		lock(sync)
		{
			if(stopRequested||failure!=null) throw new InvalidOperationException("The Fleet executor is stop-latched.");
			string before=DescribeReservationState();
			diagnostics?.Info("FleetReservationAttempt","FleetGo取得TaskExecution任务预约；"+before);
			IDisposable reservation;
			try { reservation=binding.AcquireTaskReservation(); }
			catch(Exception error)
			{
				AckermannDiagnosticLog.Attach(error,null,"发生环节=FleetGo取得TaskExecution任务预约","申请前："+before,"异常后："+DescribeReservationState());
				throw;
			}
			session=null;
			action=null;
			phase=null;
			lastCapture=null;
			pending=null;
			cleanup=NewCompletion();
			initialStopConfirmation=cleanup.Task;
			// The returned task is not awaited; it polls in the background and settles the shared
			// completion source.
			ConfirmInitialStop(cleanup);
			return reservation;
		}
	}

	/// <summary>
	/// Never throws: it returns either a field-by-field snapshot of the runtime or the type name of
	/// the exception raised while reading it.
	/// </summary>
	string DescribeReservationState()
	{
		try
		{
			var runtime=binding.Runtime;
			if(runtime==null) return "FleetRuntime不可用";
			return $"State={runtime.State}，HasSetup={runtime.Setup!=null}，HasTaskReservation={binding.HasTaskReservation}，"+
				$"IsCommunicationRunning={runtime.IsCommunicationRunning}；"+
				$"LastError={runtime.LastError}；快照=分项读取，未采集内部会话及停稳确认";
		}
		catch(Exception failure) { return "编队状态诊断采集失败="+failure.GetType().Name; }
	}

	Task IAckermannRecordingMotionLifetime.RecordingCleanupCompletion
	{
		// Before any reservation there is nothing to wait for, so a completed task is returned.
		get { lock(sync) return cleanup?.Task??Task.CompletedTask; }
	}

	/// <summary>
	/// Polls every 10 ms. A failure while polling latches the first error for the executor and
	/// faults the confirmation, which blocks any later start.
	/// </summary>
	async Task ConfirmInitialStop(TaskCompletionSource<bool> target)
	{
		try
		{
			while(!binding.IsStopped) await Task.Delay(10).ConfigureAwait(false);
			target.TrySetResult(true);
		}
		catch(Exception error)
		{
			lock(sync) { failure??=error; }
			target.TrySetException(error);
		}
	}

	/// <summary>
	/// Returns one of three states. A latched failure reports Unavailable with that error. A
	/// finished phase maps its completion to Completed, Cancelled or Faulted, and gives a final yaw
	/// only for a completed trajectory phase; rotation phases have no session, so the yaw is null.
	/// Otherwise it returns live wheel feedback.
	/// </summary>
	public Task<AckermannExecutionState> ReadAsync(CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		lock(sync)
		{
			if(failure!=null) return Task.FromResult(AckermannExecutionState.Unavailable(running,routeS,activePlan?.Id??"","",failure));
			if(!running&&completion?.Task.IsCompleted==true)
			{
				var sessionState=completion.Task.IsCompletedSuccessfully?VehicleControlSessionState.Completed:
					completion.Task.IsCanceled?VehicleControlSessionState.Cancelled:VehicleControlSessionState.Faulted;
				return Task.FromResult(AckermannExecutionState.Unavailable(false,routeS,activePlan?.Id??"","MotionFinished").WithMotionResult(
					sessionState,sessionState==VehicleControlSessionState.Completed?session?.LatestCycle?.Feedback.Pose.YawRadians:null));
			}
			try
			{
				var actualVelocity=binding.ReadVelocity();
				// observationSequence advances only when the motor's source sequence changes, so
				// reading sequence 7 twice bumps it once.
				if(actualVelocity.SourceSequence!=lastMotorSequence)
				{
					lastMotorSequence=actualVelocity.SourceSequence;observationSequence++;
				}
				return Task.FromResult(AckermannExecutionState.FromWheelFeedback(actualVelocity.Velocity,
					observationSequence,actualVelocity.ObservedAtUtc,running,binding.IsStopped,routeS,activePlan?.Id??""));
			}
			catch(Exception error)
			{
				// A read failure latches as the executor failure and stops the fleet. Errors from
				// stopping are swallowed so that the failure state can still be returned.
				failure??=error;
				try { RequestStop(); }catch { }
				return Task.FromResult(AckermannExecutionState.Unavailable(running,routeS,activePlan?.Id??"",error.Message,failure));
			}
		}
	}

	/// <summary>
	/// Waits for the reservation's initial rest outside the lock, then re-checks everything under
	/// it. The call returns once the phase is launched, not when motion ends.
	/// </summary>
	public async Task StartAsync(AckermannMotionPlan plan,CancellationToken token)
	{
		if(plan is null) throw new ArgumentNullException(nameof(plan));
		var confirmation=await WaitForInitialStopAsync(token).ConfigureAwait(false);
		lock(sync)
		{
			EnsureCanStart(token,confirmation);
			// The new progress map is built and validated before any field changes, so a plan that
			// fails validation leaves the previous state untouched.
			var nextMap=new AckermannRouteProgressMap();ResetProgress(nextMap,plan);
			phase=binding.CreatePhase();
			session=new(binding.Pilot,plan.Id,plan.Control.ToVehicleTrajectory(),
				maxLinear,maxAngular,deceleration,trackingOptions,
				phase.Submit,phase.Stop,.3,null,null,phase.AcquireOutput,phase.Begin,phase.ReadMode);
			action=null;activePlan=plan;progress=nextMap;routeS=plan.OriginRouteS;
			// Begin must run before the recording starts, because the recording is tagged with the
			// generation that Begin has just incremented.
			Begin(token,false);recording?.Begin(generation,"track",plan,null,null);recording?.Bind(session);Launch();
		}
	}

	/// <summary>
	/// Plans from the current center pose. Legacy mode uses FleetRotationPlanner with both
	/// vehicles' wheel capabilities and the wheel-speed limit; otherwise a whole-vehicle goal uses
	/// the cruise, acceleration and deceleration limits. Unlike StartAsync, it awaits the phase's
	/// completion and then rethrows caller cancellation.
	/// </summary>
	public async Task AlignAtRestAsync(double targetHeadingRadians,CancellationToken token)
	{
		var confirmation=await WaitForInitialStopAsync(token).ConfigureAwait(false);
		Task result;
		lock(sync)
		{
			EnsureCanStart(token,confirmation);
			var center=binding.ReadFeedback().Pose;FleetRotationGoal rotationGoal=null;FleetRotationReference legacyReference=null;
			if(legacyRotation)
			{
				var reference=legacyReference=FleetRotationPlanner.Plan(new ParkingRobot.Planning.CoarsePath.Pose2D(
					center.XMeters,center.YMeters,center.YawRadians),targetHeadingRadians,
					FleetPlanningCapabilitiesAdapter.Capture(binding.Capabilities),rotationWheelSpeed);
				phase=binding.CreatePhase();
				action=FleetRotationAction.Create(binding,phase,reference,recording);
				diagnostics?.Info("FleetRotationPlanned","旋转方案=原双车底盘约束；已读取双方轮组能力");
			}
			else
			{
				var goal=rotationGoal=new FleetRotationGoal(center.YawRadians,targetHeadingRadians,
					rotationCruiseSpeed,rotationAcceleration,rotationDeceleration);
				phase=binding.CreatePhase();
				action=FleetRotationAction.CreateWholeVehicle(binding,phase,goal,diagnostics,recording);
				diagnostics?.Info("FleetRotationPlanned",
					$"旋转方案=整车剩余角度闭环；目标转角={goal.SignedDeltaYawRadians*180/Math.PI:F3} deg；"+
					$"最低非零角速度={0.05:F3} rad/s；"+
					$"巡航角速度={rotationCruiseSpeed*180/Math.PI:F3} deg/s；角加速度={rotationAcceleration*180/Math.PI:F3} deg/s²；"+
					$"角减速度={rotationDeceleration*180/Math.PI:F3} deg/s²；旋转总时限=无；时间参考=不使用；摆轮准备分支=无；轮组能力=不读取");
			}
			// A null session marks a rotation phase; RunPhase, CleanupOutput and ReadAsync then
			// work through action.
			session=null;Begin(token,true);result=completion.Task;
			recording?.Begin(generation,"rotate",null,targetHeadingRadians,
				rotationGoal?.SignedDeltaYawRadians??legacyReference!.SignedDeltaYawRadians);
			recording?.BindVelocitySource();
			if(rotationGoal!=null) recording?.BeginFleetAngleRotation(rotationGoal);
			else recording?.BeginLegacyFleetRotation(legacyReference);
			Launch();
		}
		await result.ConfigureAwait(false);token.ThrowIfCancellationRequested();
	}

	/// <summary>
	/// Returns the very task it waited on so that EnsureCanStart can detect a reservation replaced
	/// during the wait. Linking stopSource lets RequestStop abort the wait.
	/// </summary>
	async Task<Task> WaitForInitialStopAsync(CancellationToken token)
	{
		token.ThrowIfCancellationRequested();Task confirmation;
		lock(sync)
		{
			confirmation=initialStopConfirmation??throw new InvalidOperationException(
				"A Fleet task reservation is required before starting motion.");
		}
		using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(token,stopSource.Token);
		await confirmation.WaitAsync(cancellation.Token).ConfigureAwait(false);
		return confirmation;
	}

	/// <summary>
	/// Must run under sync. Starting requires the same reservation, no latched failure or stop, no
	/// running phase, and the binding reporting rest.
	/// </summary>
	void EnsureCanStart(CancellationToken token,Task confirmation)
	{
		token.ThrowIfCancellationRequested();
		if(!ReferenceEquals(confirmation,initialStopConfirmation))
			throw new InvalidOperationException("The Fleet task reservation changed while waiting for its initial stop.");
		if(failure!=null) throw new InvalidOperationException("Fleet execution failed.",failure);
		if(stopRequested||running||!binding.IsStopped)
			throw new InvalidOperationException("Fleet motion requires the task's confirmed rest and idle output.");
	}

	/// <summary>
	/// Either the caller's token or stopSource cancels the new phase. Fresh completion and cleanup
	/// sources replace the previous ones, and per-phase cycle and diagnostic state restarts from
	/// zero.
	/// </summary>
	void Begin(CancellationToken token,bool rotation)
	{
		motionCancellation?.Dispose();
		motionCancellation=CancellationTokenSource.CreateLinkedTokenSource(token,stopSource.Token);
		completion=NewCompletion();cleanup=NewCompletion();running=true;rotating=rotation;generation++;
		lastCycle=observedCycleAt=0;lastCapture=null;trackingDiagnosticState=null;trackingDiagnosticAt=trackingDiagnosticCycle=0;hostStep=0;
		recordingActionOpen=recording!=null;
	}

	void Launch()
	{
		// If the runner throws synchronously, the phase is failed and cleanup recovery starts
		// before the error is rethrown.
		try { runMovement(RunPhase(generation),rotating?"Fleet heading alignment":"Fleet center trajectory"); }
		catch(Exception error) { FailOutside(error); throw; }
	}

	/// <summary>
	/// Watches the DriveTask on the thread pool. It reacts only while its captured generation is
	/// still current and running: a faulted drive fails the phase, and a drive that ends before the
	/// enumeration has completed cleanup is treated as a failure too, unless recovery is already
	/// handling it.
	/// </summary>
	void RunWithDriveTask(IEnumerable<bool> movement,string name)
	{
		long id=generation;
		var drive=new DriveTask(binding.Pilot.RunResettableMotion(movement),name,true);
		Task.Run(()=>
		{
			try { drive.Wait(); }
			catch(Exception error)
			{
				lock(sync) { if(generation==id&&running) FailOutside(error); }
			}
			lock(sync)
			{
				if(generation==id&&running&&cleanup?.Task.IsCompleted!=true&&!cleanupRecoveryRunning)
					FailOutside(new InvalidOperationException("DriveTask ended before cooperative Fleet cleanup."));
			}
		});
	}

	/// <summary>
	/// Tries each of the three steps even if an earlier one throws, keeping only the first error in
	/// error. Exactly one of session or action is disposed, depending on the phase kind.
	/// </summary>
	void CleanupOutput(IEnumerator<bool> iterator,ref Exception error)
	{
		try { iterator?.Dispose(); } catch(Exception failure) { error??=failure; }
		try { if(session is null) action?.Dispose(); else session.Dispose(); } catch(Exception failure) { error??=failure; }
		try { phase?.Stop(); } catch(Exception failure) { error??=failure; }
	}

	/// <summary>
	/// The stop latches and is never cleared here. Cancelling stopSource aborts initial-stop waits
	/// and the motion token; the handoff is discarded and any pending update is cancelled. If the
	/// previous cleanup has faulted, a fresh one is created and recovery restarts, so cleanup
	/// completion can still succeed once the fleet is at rest.
	/// </summary>
	public void RequestStop()
	{
		lock(sync)
		{
			stopRequested=true;
			stopSource.Cancel();lastCapture=null;pending?.Completion.TrySetCanceled();binding.RequestStop();
			if(cleanup?.Task.IsFaulted==true) { cleanup=NewCompletion();StartCleanupRecovery(); }
		}
	}

	/// <summary>
	/// Clears the published path, keeps the first failure, stops, faults the phase completion and
	/// starts output recovery.
	/// </summary>
	void FailOutside(Exception error)
	{
		lock(sync)
		{
			publishPath(null);
			failure??=error;RequestStop();completion?.TrySetException(error);StartCleanupRecovery();
		}
	}

	void StartCleanupRecovery()
	{
		// Prevents concurrent recoveries; the flag is cleared in FinishAbandonedPhase's finally
		// block.
		if(cleanupRecoveryRunning)return;
		// Not awaited; recovery completes through the cleanup source.
		cleanupRecoveryRunning=true;FinishAbandonedPhase();
	}

	/// <summary>
	/// Disposes output and stops the phase, then polls every 10 ms until the binding reports rest
	/// before completing the phase and cleanup. An error during recovery faults cleanup, which
	/// RequestStop can later retry.
	/// </summary>
	async Task FinishAbandonedPhase()
	{
		try
		{
			var error=failure;CleanupOutput(null,ref error);
			while(!binding.IsStopped) await Task.Delay(10).ConfigureAwait(false);
			lock(sync)
			{
				phase?.Complete();running=rotating=false;EndRecording(error);cleanup?.TrySetResult(true);
			}
		}
		catch(Exception error)
		{
			lock(sync){ failure??=error;EndRecording(failure);cleanup?.TrySetException(error); }
		}
		finally { lock(sync) cleanupRecoveryRunning=false; }
	}

	void EndRecording(Exception error)
	{
		// recordingActionOpen ensures each phase's recording action ends at most once, whichever
		// path finishes it first.
		if(!recordingActionOpen)return;recordingActionOpen=false;recording.End(error);
	}

	public Task<AckermannHandoff> CaptureAsync(double budget,CancellationToken token)
		=> CaptureExtensionAsync(budget,null,null,token);

	/// <summary>
	/// Returns null instead of throwing when the phase cannot continue, an update is pending, or no
	/// execution cycle has been seen yet. measurementAge is the time since the last execution
	/// cycle, so timestamps 30 ms apart give 0.03 s. The stored handoff is the only one ApplyAsync
	/// will accept.
	/// </summary>
	internal Task<AckermannHandoff> CaptureExtensionAsync(double budget,double? preparationSeconds,
		double? previousArc,CancellationToken token)
	{
		if(!double.IsFinite(budget)||budget<=0) throw new ArgumentOutOfRangeException(nameof(budget));
		token.ThrowIfCancellationRequested();
		lock(sync)
		{
			if(!CanContinue()||pending!=null||observedCycleAt==0) return Task.FromResult<AckermannHandoff>(null);
			double measurementAge=(Stopwatch.GetTimestamp()-observedCycleAt)/(double)Stopwatch.Frequency;
			if(!AckermannVehicleContinuation.TryCaptureExtension(session,budget,preparationSeconds,
				measurementAge,progress,continuationOptions,previousArc,out var handoffToken,out var reason))
			{
				diagnostics?.Write("FleetCaptureUnavailable",()=>reason);
				return Task.FromResult<AckermannHandoff>(null);
			}
			// The handoff shares the observation counter with ReadAsync.
			lastCapture=progress.CreateHandoff(handoffToken,activePlan.Id,++observationSequence);
			return Task.FromResult<AckermannHandoff>(lastCapture);
		}
	}

	/// <summary>
	/// Stale or mismatched input returns false rather than throwing. This covers a handoff that is
	/// not the last captured object, a plan id or session the token does not match, or a plan whose
	/// origin differs from the handoff's route position by more than 1e-6 m. The new plan and map
	/// are held as pending until an execution cycle confirms them. Cancellation while waiting stops
	/// the whole fleet.
	/// </summary>
	public async Task<bool> ApplyAsync(AckermannMotionPlan plan,AckermannHandoff handoff,CancellationToken token)
	{
		if(plan is null) throw new ArgumentNullException(nameof(plan));
		if(handoff is null) throw new ArgumentNullException(nameof(handoff));
		Task<bool> result;
		lock(sync)
		{
			token.ThrowIfCancellationRequested();
			if(!CanContinue()||pending!=null||lastCapture!=handoff||
				handoff.ExpectedPlanId!=activePlan.Id||!handoff.VehicleToken.CanApply(session))return false;
			if(Math.Abs(plan.OriginRouteS-handoff.RouteS)>1e-6)return false;
			ValidatePlanProgress(plan);var map=progress.WithSuffix(plan,
				handoff.VehicleToken.ReferencePoint.ArcLengthMeters);var request=unchecked(++requestSequence);
			recording?.SubmitFuture(plan,handoff);
			var applied=session.RequestReferenceUpdate(request,
				handoff.VehicleToken.ReferenceId,
				handoff.VehicleToken.TrajectoryRevision,plan.Id,
				handoff.VehicleToken.ReferencePoint.ArcLengthMeters,
				plan.Control.ToVehicleTrajectory(),token);
			pending=new PendingUpdate(plan,map,request,applied);
			recording?.Update(request,"Pending");
			// Settles the update immediately if the session has already resolved the request;
			// otherwise ConsumeCycle settles it on a later execution cycle.
			result=pending.Completion.Task;ObserveApplication(null);
		}
		try { return await result.WaitAsync(token).ConfigureAwait(false); }
		catch(OperationCanceledException) { RequestStop();throw; }
	}

	/// <summary>
	/// True only during a running trajectory phase whose latest cycle is an execution cycle and
	/// whose phase mode reads Executing, with no stop or failure latched.
	/// </summary>
	bool CanContinue()=>running&&!rotating&&!stopRequested&&failure is null&&session?.State==VehicleControlSessionState.Running&&
		(session.LatestCycle?.IsExecutionCycle??false)&&phase.ReadMode()==VehicleControlCycleMode.Executing;

	void ConsumeCycle()
	{
		// The path is published while the session runs and cleared otherwise, on every step, even
		// when no new cycle exists.
		publishPath(session.State==VehicleControlSessionState.Running?session.ReferenceTrajectory:null);
		var cycle=session.LatestCycle;
		// Each cycle id is processed once, even though the method runs every step.
		if(cycle is null||cycle.CycleId==lastCycle)return;lastCycle=cycle.CycleId;
		if(cycle.IsExecutionCycle)
		{
			observedCycleAt=Stopwatch.GetTimestamp();
			if(cycle.Projection.HasValue)routeS=progress.ToRouteS(cycle.Projection.Value.ArcLengthMeters);
		}
		// The recording receives every new cycle, but only execution cycles update the timestamp
		// and route position or settle pending updates.
		recording?.Cycle(cycle,routeS,activePlan?.TargetRouteS,hostStep,progress,true);
		if(!cycle.IsExecutionCycle)return;
		ObserveApplication(cycle);
	}

	/// <summary>
	/// Logs when the state key changes. An unchanged state is repeated only while abnormal, meaning
	/// the session runs but the controller is not Tracking, and then at most every 5 s: an
	/// unchanged WheelPreparation state 3 s after the last entry is skipped, and 6 s after it is
	/// logged again.
	/// </summary>
	void ReportTrackingState()
	{
		if(diagnostics is null)return;
		var cycle=session.LatestCycle;
		var observed=phase.LastObservedRuntimeState;
		string controllerState=observed==FleetRuntimeState.ObservationPaused?"ObservationPaused":cycle?.CompletionReason??"AwaitingExecution";
		string stateKey=$"{observed}/{session.State}/{controllerState}/{cycle?.ControllerGoalReached}/{cycle?.HasExecutedReference}";
		long now=Stopwatch.GetTimestamp();
		bool abnormal=session.State==VehicleControlSessionState.Running&&controllerState!="Tracking";
		if(stateKey==trackingDiagnosticState&&(!abnormal||(now-trackingDiagnosticAt)/(double)Stopwatch.Frequency<5))return;
		string reason=controllerState switch
		{
			"CompletedAtReady"=>"控制器判定当前参考已到达；Fleet Ready结束本段，无需历史行驶状态",
			"Completed"=>"控制器判定到达；结束本段",
			"AwaitingExecution"=>"尚未确认有效行驶；控制器尚未判定当前参考到达",
			"WheelPreparation"=>"正在准备轮向；等待控制器到达或进入有效行驶，不确认H接续",
			"ObservationPaused"=>"Fleet观察暂停；发送零速心跳并冻结计时",
			"AwaitingTerminalStop"=>"已进入过有效行驶；等待控制器判定到达，Ready等待时长仅作记录",
			"ReadyAwaitingExecution"=>"本参考已执行过，当前Fleet Ready等待恢复行驶；等待时长仅作记录",
			"Tracking"=>"正在跟踪轨迹",
			_=>"本周期执行未获确认；不推进进度或H接续"
		};
		bool fresh=cycle is not null&&cycle.CycleId!=trackingDiagnosticCycle;
		diagnostics.Info("FleetTrackingState",FormattableString.Invariant(
			$"阶段={generation}；参考={cycle?.ReferenceId}/{cycle?.ReferenceRevision}；最近模式检查读取FleetRuntime.State={observed}；控制会话={session.State}；判断={reason}；控制周期={cycle?.CycleId}；本次新周期={fresh}；周期模式={cycle?.Mode}；复核模式={cycle?.ConfirmedMode}；本参考已有有效执行={cycle?.HasExecutedReference}；控制器到达锁存={cycle?.ControllerGoalReached}；TaskExecution确认完成={cycle?.GoalReached}；投影剩余={cycle?.Projection?.RemainingDistanceMeters:F6} m；已计执行时间={cycle?.ExecutionElapsedSeconds:F3} s；终端等待={cycle?.TerminalElapsedSeconds:F3} s"));
		trackingDiagnosticState=stateKey;trackingDiagnosticAt=now;trackingDiagnosticCycle=cycle?.CycleId??0;
	}

	void ObserveApplication(VehicleControlCycle cycle)
	{
		// Does nothing until the session has resolved the request.
		if(pending is null||!pending.Applied.IsCompleted)return;var item=pending;
		if(item.Applied.IsCanceled) { recording?.Update(item.RequestId,"Cancelled");item.Completion.TrySetCanceled(); }
		else if(item.Applied.IsFaulted) item.Completion.TrySetException(item.Applied.Exception.InnerExceptions);
		else
		{
			bool accepted=item.Applied.Result;
			if(accepted)
			{
				// An accepted update is committed only with the cycle that reports its request id;
				// ConsumeCycle supplies that cycle.
				if(cycle?.AppliedRequestId!=item.RequestId)
					throw new InvalidOperationException("Fleet reference changed without its matching Applied cycle.");
				recording?.Update(item.RequestId,"Applied");
				// Committing swaps the progress map and plan together and invalidates the handoff,
				// since it refers to the replaced reference.
				progress=item.Progress;activePlan=item.Plan;lastCapture=null;
			}
			else recording?.Update(item.RequestId,"Rejected");
			item.Completion.TrySetResult(accepted);
		}
		pending=null;
	}

	static void ResetProgress(AckermannRouteProgressMap map,AckermannMotionPlan plan)
	{
		ValidatePlanProgress(plan);
		// Route progress is the offset of SegmentLocalS from its value at control arc length 0:
		// with 12 at s=0 and 15 at s=3, s=3 maps to 3 m past OriginRouteS.
		double origin=plan.Control.SampleAtControlArcLength(0).SegmentLocalS;
		map.Reset(plan,plan.OriginRouteS,plan.Control.ControlTrajectory.TotalLengthMeters,
			s=>plan.Control.SampleAtControlArcLength(s).SegmentLocalS-origin);
	}

	/// <summary>
	/// The span of SegmentLocalS across the whole control trajectory must equal TargetRouteS minus
	/// OriginRouteS within 1e-6: with origin 10 and target 14, a local span from 2 to 6 passes,
	/// while one from 2 to 5.5 throws.
	/// </summary>
	static void ValidatePlanProgress(AckermannMotionPlan plan)
	{
		double first=plan.Control.SampleAtControlArcLength(0).SegmentLocalS,
			last=plan.Control.SampleAtControlArcLength(plan.Control.ControlTrajectory.TotalLengthMeters).SegmentLocalS;
		if(Math.Abs(last-first-plan.TargetRouteS+plan.OriginRouteS)>1e-6)
			throw new ArgumentException("Fleet reference does not cover its declared center-route interval.",nameof(plan));
	}

	/// <summary>
	/// Asynchronous continuations keep awaiting code from running inline while sync is held by the
	/// code completing the source.
	/// </summary>
	static TaskCompletionSource<bool> NewCompletion()=>new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Completion is what ApplyAsync awaits; ObserveApplication or the phase end settles it.
	/// </summary>
	sealed record PendingUpdate(AckermannMotionPlan Plan,AckermannRouteProgressMap Progress,long RequestId,Task<bool> Applied)
	{ internal TaskCompletionSource<bool> Completion{ get; } = NewCompletion(); }

	/// <summary>
	/// Works in four stages. It first steps the session or action under the lock until it stops
	/// yielding true, then disposes output and classifies the result. It then keeps yielding while
	/// the phase is not yet stopped, and finally verifies cleanup and settles cleanup and
	/// completion. If the consumer abandons the enumeration or an error escapes before that,
	/// finally disposes output and fails the executor.
	/// </summary>
	IEnumerable<bool> RunPhase(long id)
	{
		Exception error=null;IEnumerator<bool> iterator=null;bool cleanedUp=false;
		try
		{
			try
			{
				iterator=(session is null?action.Run(motionCancellation.Token):session.Run(binding.ReadFeedback,motionCancellation.Token)).GetEnumerator();
			}
			catch(Exception failure) { error=failure; }
			while(error is null)
			{
				bool next=false;
				lock(sync)
				{
					try
					{
						// A newer generation or a cancelled motion token ends the phase as a
						// cancellation, not a failure.
						if(id!=generation||motionCancellation.IsCancellationRequested)
							throw new OperationCanceledException(motionCancellation.Token);
						recording?.Step(++hostStep);
						// Stepping ends when the iterator finishes or yields false.
						next=iterator.MoveNext()&&iterator.Current;
						if(session is not null) { ConsumeCycle();ReportTrackingState(); }
					}
					catch(Exception failure) { error=failure; }
				}
				if(!next||error is not null) break;
				yield return true;
			}
			// Nulling the iterator prevents the finally block from disposing it again.
			CleanupOutput(iterator,ref error);iterator=null;
			lock(sync)
			{
				publishPath(null);
				// A phase that stops without error but short of Completed is treated as cancelled.
				if(error is null&&(session is null?action.State:session.State)!=VehicleControlSessionState.Completed)
					error=new OperationCanceledException("Fleet phase did not complete normally.");
				// Only non-cancellation errors latch as the executor failure.
				if(error is not OperationCanceledException&&failure is null) failure=error;
			}
			// Keeps the runner stepping until the phase reports its output stopped.
			while(true)
			{
				bool stopped;
				lock(sync)
				{
					try { stopped=phase.IsStopped; }
					catch(Exception failure) { error??=failure;break; }
				}
				if(stopped) break;
				yield return true;
			}
			lock(sync)
			{
				try
				{
					// Incomplete cleanup throws here and is handled by the catch below as a phase
					// failure.
					if(session is null?!action.CleanupCompleted:!session.CleanupCompleted)
						throw new InvalidOperationException("Fleet output cleanup is incomplete.");
					phase.Complete();
					// Any still-pending update resolves as not applied, because its phase has
					// ended.
					running=rotating=false;pending?.Completion.TrySetResult(false);pending=null;lastCapture=null;EndRecording(error);cleanup.TrySetResult(true);
					// A cancelled completion makes AlignAtRestAsync throw and ReadAsync report
					// Cancelled.
					if(error is OperationCanceledException) completion.TrySetCanceled();
					else if(error is not null) { failure??=error;completion.TrySetException(error); }
					else completion.TrySetResult(true);
					diagnostics?.Write("FleetPhaseFinished",()=>error?.Message??"StoppedConfirmed");
					cleanedUp=true;
				}
				catch(Exception cleanupError)
				{
					// Prefers the phase error over the cleanup error, unless an earlier failure
					// has already latched.
					failure??=error??cleanupError;EndRecording(failure);cleanup.TrySetException(failure);completion.TrySetException(failure);
					cleanedUp=true;
				}
			}
		}
		finally
		{
			// Reached with cleanedUp false only if the enumeration was disposed early or an error
			// escaped before the final block ran.
			if(!cleanedUp) CleanupOutput(iterator,ref error);
			if(!cleanedUp) FailOutside(error??new OperationCanceledException("Fleet movement enumeration was abandoned."));
		}
	}
}
