/*
 * Runs the parking robot's trajectory tracking one control cycle per ExecuteCycle call. Each cycle
 * reads the vehicle state from the provider and hands pose, twist and period to PathTrackingCore,
 * which projects onto the trajectory and produces a GCP command. GcpCommandExecutor then
 * rate-limits that command and sends it to the chassis. An unavailable state, a completed
 * trajectory, a tracking fault, a rejected send or an exception each stops the chassis instead.
 * Every active cycle leaves a ParkingControlCycleTiming record. Start must load a trajectory
 * first; until then, and after Cancel, cycles return Inactive.
 */
using System;
using System.Diagnostics;
using MultiWheelC.Control.Abstractions;
using MultiWheelC.Control.Allocation;
using MultiWheelC.StateEstimation;
using MultiWheelC.Trajectory;
using GallaZa.Shared;

namespace MultiWheelC.Control.Execution
{
	/// <summary>
	/// 自动泊车机器人每个控制周期的耗时分解。
	/// 时间从当前周期读取位姿开始，到本周期控制命令处理完成为止。
	/// </summary>
	public readonly struct ParkingControlCycleTiming
	{
		/// <summary>
		/// Stores each value as given; ExecuteCycle builds one of these in its finally block for
		/// every active cycle.
		/// </summary>
		public ParkingControlCycleTiming(
			long cycleIndex,
			double cycleIntervalMilliseconds,
			double stateReadMilliseconds,
			double projectionMilliseconds,
			double controllerComputeMilliseconds,
			double commandSendMilliseconds,
			double totalCycleMilliseconds,
			bool hasStateTimestamp,
			double stateTimestampSeconds,
			bool stateTimestampChanged,
			ParkingControlCycleResult result)
		{
			CycleIndex = cycleIndex;
			CycleIntervalMilliseconds = cycleIntervalMilliseconds;
			StateReadMilliseconds = stateReadMilliseconds;
			ProjectionMilliseconds = projectionMilliseconds;
			ControllerComputeMilliseconds = controllerComputeMilliseconds;
			CommandSendMilliseconds = commandSendMilliseconds;
			TotalCycleMilliseconds = totalCycleMilliseconds;
			HasStateTimestamp = hasStateTimestamp;
			StateTimestampSeconds = stateTimestampSeconds;
			StateTimestampChanged = stateTimestampChanged;
			Result = result;
		}

		/// <summary>
		/// 控制周期的序号；第一次活动周期为 1，后续按实际执行顺序递增。
		/// </summary>
		public long CycleIndex { get; }

		/// <summary>
		/// 本周期传入的控制周期时长，单位为 ms。
		/// </summary>
		public double CycleIntervalMilliseconds { get; }

		/// <summary>
		/// 当前周期从本地状态提供器读取车辆位姿的耗时；失败时包含失败前已执行的那次读取。
		/// </summary>
		public double StateReadMilliseconds { get; }

		/// <summary>
		/// 当前位姿在停车轨迹上投影的耗时。
		/// 定位无效时为 0。
		/// </summary>
		public double ProjectionMilliseconds { get; }

		/// <summary>
		/// 横向、纵向控制与 GCP 命令分配的耗时。
		/// 它不包含执行器的角速率限幅、底盘映射或发送。
		/// </summary>
		public double ControllerComputeMilliseconds { get; }

		/// <summary>
		/// 执行 GCP 命令，转换为底盘整车速度并调用车辆发送接口的耗时；
		/// 提前停止控制时包含停车命令的发送处理。
		/// </summary>
		public double CommandSendMilliseconds { get; }

		/// <summary>
		/// 本控制周期从读取当前车辆位置到本周期控制命令/停车/故障处理结束为止的总耗时。
		/// </summary>
		public double TotalCycleMilliseconds { get; }

		/// <summary>
		/// 本周期是否从本地状态提供器读取到带时间戳的车辆状态。
		/// </summary>
		public bool HasStateTimestamp { get; }

		/// <summary>
		/// 读取时刻的状态估计时间戳，单位为秒；仅在 HasStateTimestamp 为 true 时有效。
		/// </summary>
		public double StateTimestampSeconds { get; }

		/// <summary>
		/// 本次读取时间戳相对于有时间戳的前一次读取是否不同；第一次有时间戳读取时为 true，无时间戳读取时为 false。
		/// </summary>
		public bool StateTimestampChanged { get; }

		/// <summary>
		/// 该控制周期的处理结果。
		/// </summary>
		public ParkingControlCycleResult Result { get; }
	}

	/// <summary>
	/// 自动泊车机器人的几何轨迹控制器。
	/// 它组合横纵向分离控制、GCP 命令分配和底盘命令执行。
	/// </summary>
	public sealed class ParkingGeometricController
	{
		private readonly IVehicleStateProvider _stateProvider;
		private readonly GcpCommandExecutor _commandExecutor;
		private readonly PathTrackingCore _trackingCore;
		/// <summary>
		/// Incremented before each active cycle and reset to zero by ClearExecutionDiagnostics, so
		/// the first cycle after Start or Cancel is numbered 1.
		/// </summary>
		private long _cycleIndex;
		/// <summary>
		/// Hold the last seen state timestamp for StateTimestampChanged; the flag makes the first
		/// timestamp after a reset count as changed.
		/// </summary>
		private bool _hasPreviousStateTimestamp;
		private double _previousStateTimestampSeconds;

		public ParkingGeometricController(
			IVehicleStateProvider stateProvider,
			ILateralController lateralController,
			ILongitudinalController longitudinalController,
			GcpCommandAllocator gcpAllocator,
			GcpCommandExecutor commandExecutor,
			double finishDistanceMeters = 0.04,
			double finishSpeedMetersPerSecond = 0.02,
			double finishHeadingToleranceRadians = 3.0 * Math.PI / 180.0,
			double maximumDistanceToTrajectoryMeters = 0.30,
			double terminalBrakingPreviewMeters = 0.02,
			double terminalApproachDistanceMeters = 0.10,
			double terminalApproachGainPerSecond = 0.8,
			double maximumTerminalApproachSpeedMetersPerSecond = 0.05,
			double curvaturePreviewSeconds = 0.2,
			double maximumCurvaturePreviewMeters = 0.12,
			double motionDirectionInBodyRadians = 0.0)
		{
			_stateProvider = stateProvider ?? throw new ArgumentNullException(nameof(stateProvider));
			_commandExecutor = commandExecutor ?? throw new ArgumentNullException(nameof(commandExecutor));
			// Every tracking parameter is passed on to the core, which owns it; the properties
			// below only read the values back.
			_trackingCore = new PathTrackingCore(
				lateralController,
				longitudinalController,
				gcpAllocator,
				finishDistanceMeters,
				finishSpeedMetersPerSecond,
				finishHeadingToleranceRadians,
				maximumDistanceToTrajectoryMeters,
				terminalBrakingPreviewMeters,
				terminalApproachDistanceMeters,
				terminalApproachGainPerSecond,
				maximumTerminalApproachSpeedMetersPerSecond,
				curvaturePreviewSeconds,
				maximumCurvaturePreviewMeters,
				motionDirectionInBodyRadians);
		}

		public double FinishDistanceMeters => _trackingCore.FinishDistanceMeters;

		public double FinishSpeedMetersPerSecond => _trackingCore.FinishSpeedMetersPerSecond;

		public double FinishHeadingToleranceRadians => _trackingCore.FinishHeadingToleranceRadians;

		public double MaximumDistanceToTrajectoryMeters => _trackingCore.MaximumDistanceToTrajectoryMeters;

		public double TerminalBrakingPreviewMeters => _trackingCore.TerminalBrakingPreviewMeters;

		public double TerminalApproachDistanceMeters => _trackingCore.TerminalApproachDistanceMeters;

		public double TerminalApproachGainPerSecond => _trackingCore.TerminalApproachGainPerSecond;

		public double MaximumTerminalApproachSpeedMetersPerSecond
			=> _trackingCore.MaximumTerminalApproachSpeedMetersPerSecond;

		public double CurvaturePreviewSeconds => _trackingCore.CurvaturePreviewSeconds;

		public double MaximumCurvaturePreviewMeters => _trackingCore.MaximumCurvaturePreviewMeters;

		public bool IsActive => _trackingCore.IsActive;

		public bool IsCompleted => _trackingCore.IsCompleted;

		public string LastFailureReason => _trackingCore.LastFailureReason;

		public Exception? LastException => _trackingCore.LastException;

		/// <summary>
		/// Set only when a state was read; an unavailable state leaves the previous value in place.
		/// </summary>
		public VehicleState? LastVehicleState { get; private set; }

		public TrajectoryProjection? LastProjection => _trackingCore.LastProjection;

		public GcpMotionCommand? LastRequestedCommand => _trackingCore.LastRequestedCommand;

		/// <summary>
		/// The command the executor actually sent after rate limiting.
		/// </summary>
		public GcpMotionCommand? LastCommand { get; private set; }

		public double? LastControlReferenceSpeedMetersPerSecond => _trackingCore.LastControlReferenceSpeedMetersPerSecond;

		/// <summary>
		/// 当前周期前方投影曲率采样点的折线距离。未开启前馈或未生成命令时为 null。
		/// </summary>
		public double? LastCurvaturePreviewDistanceMeters => _trackingCore.LastCurvaturePreviewDistanceMeters;

		/// <summary>
		/// 当前命令所用的带方向有符号前馈曲率，单位为 1/meter。
		/// </summary>
		public double? LastFeedforwardCurvaturePerMeter => _trackingCore.LastFeedforwardCurvaturePerMeter;

		/// <summary>
		/// 上一次自动泊车机器人控制周期的耗时分解；尚未执行过活动周期时为 null。
		/// </summary>
		public ParkingControlCycleTiming? LastCycleTiming { get; private set; }

		public void Start(Trajectory2D trajectory)
		{
			// Stops the chassis before the new trajectory is loaded and clears diagnostics
			// afterwards; the executor's stored steering angles are kept.
			_commandExecutor.Stop();
			_trackingCore.Start(trajectory);
			ClearExecutionDiagnostics();
		}

		/// <summary>
		/// 执行一个控制周期。
		/// </summary>
		public ParkingControlCycleResult ExecuteCycle(double deltaTimeSeconds)
		{
			NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
			// Inactive calls return before the index or the timers advance, so they leave
			// LastCycleTiming unchanged.
			if (!_trackingCore.IsActive)
			{
				return ParkingControlCycleResult.Inactive;
			}

			long cycleIndex = ++_cycleIndex;
			// Started after the active check, so TotalCycleMilliseconds covers reading, computing,
			// sending and any stop or fault handling.
			long totalCycleTimestamp = Stopwatch.GetTimestamp();
			double stateReadMilliseconds = 0.0;
			double projectionMilliseconds = 0.0;
			double controllerComputeMilliseconds = 0.0;
			double commandSendMilliseconds = 0.0;
			bool hasStateTimestamp = false;
			double stateTimestampSeconds = 0.0;
			bool stateTimestampChanged = false;
			// Starts as Faulted so the record written in finally still reports Faulted if the
			// cycle exits without assigning a result, such as when fault handling itself throws.
			ParkingControlCycleResult result = ParkingControlCycleResult.Faulted;
			try
			{
				long stateReadStart = Stopwatch.GetTimestamp();
				bool stateAvailable;
				VehicleState state;
				// The inner finally records the read time even if TryGetState throws; the
				// exception then reaches the outer catch.
				try
				{
					stateAvailable = _stateProvider.TryGetState(out state);
				}
				finally
				{
					stateReadMilliseconds = GetElapsedMilliseconds(stateReadStart);
				}
				// Without a state, the chassis is stopped and the core is paused rather than
				// failed; the stop time counts as send time and the result is StateUnavailable.
				if (!stateAvailable)
				{
					long stopStart = Stopwatch.GetTimestamp();
					try
					{
						StopForUnavailableState();
					}
					finally
					{
						commandSendMilliseconds = GetElapsedMilliseconds(stopStart);
					}
					result = ParkingControlCycleResult.StateUnavailable;
					return result;
				}

				LastVehicleState = state;
				hasStateTimestamp = true;
				stateTimestampSeconds = state.SampleTimestampSeconds;
				// Uses an exact comparison: reading 12.30 s twice in a row gives true and then
				// false, and the first reading after a reset is always true.
				stateTimestampChanged = !_hasPreviousStateTimestamp || stateTimestampSeconds != _previousStateTimestampSeconds;
				_previousStateTimestampSeconds = stateTimestampSeconds;
				_hasPreviousStateTimestamp = true;

				// The core projects the pose onto the trajectory and runs the controllers and the
				// allocator; its two timings are copied into the record.
				var trackingOutput = _trackingCore.Compute(
					state.PoseInWorld,
					state.TwistInBody,
					state.HasValidVelocityEstimate,
					deltaTimeSeconds);
				projectionMilliseconds = trackingOutput.ProjectionMilliseconds;
				controllerComputeMilliseconds = trackingOutput.ControllerComputeMilliseconds;

				// Completed stops the chassis and records a zero command, and Faulted stops it and
				// clears the command. Any other result without a command returns Inactive without
				// sending or stopping.
				if (trackingOutput.Result == PathTrackingCycleResult.Completed)
				{
					commandSendMilliseconds = StopForCompletedTrajectory();
					result = ParkingControlCycleResult.Completed;
					return result;
				}
				if (trackingOutput.Result == PathTrackingCycleResult.Faulted)
				{
					commandSendMilliseconds = StopForTrackingFault();
					result = ParkingControlCycleResult.Faulted;
					return result;
				}
				if (trackingOutput.Result != PathTrackingCycleResult.CommandGenerated
					|| !trackingOutput.Command.HasValue)
				{
					result = ParkingControlCycleResult.Inactive;
					return result;
				}

				// The send is timed in its own try/finally, so an exception from Execute still
				// records the time before the outer catch faults the cycle.
				long commandSendStart = Stopwatch.GetTimestamp();
				bool executed;
				try
				{
					executed = _commandExecutor.Execute(trackingOutput.Command.Value, deltaTimeSeconds);
				}
				finally
				{
					commandSendMilliseconds = GetElapsedMilliseconds(commandSendStart);
				}
				// A rejected send enters the fault state, using the executor's reason, or a fixed
				// fallback text when that reason is blank.
				if (!executed)
				{
					result = EnterFault(
						string.IsNullOrWhiteSpace(_commandExecutor.LastFailureReason)
							? "GCP底盘命令执行失败。"
							: _commandExecutor.LastFailureReason);
					return result;
				}

				// Copies the executor's rate-limited command, which can differ from the tracking
				// core's requested command.
				LastCommand = _commandExecutor.LastSentCommand;
				result = ParkingControlCycleResult.CommandSent;
				return result;
			}
			catch (Exception exception)
			{
				result = EnterFault("停车机器人轨迹控制周期异常：" + exception.Message, exception);
				return result;
			}
			finally
			{
				// Runs on every exit after the active check; the interval field stores the input
				// period in milliseconds, e.g. 0.05 s is stored as 50 ms.
				LastCycleTiming = new ParkingControlCycleTiming(
					cycleIndex,
					deltaTimeSeconds * 1000.0,
					stateReadMilliseconds,
					projectionMilliseconds,
					controllerComputeMilliseconds,
					commandSendMilliseconds,
					GetElapsedMilliseconds(totalCycleTimestamp),
					hasStateTimestamp,
					stateTimestampSeconds,
					stateTimestampChanged,
					result);
			}
		}

		/// <summary>
		/// Follows the same order as Start: stop the chassis first, then cancel the core and clear
		/// the diagnostics.
		/// </summary>
		public void Cancel()
		{
			_commandExecutor.Stop();
			_trackingCore.Cancel();
			ClearExecutionDiagnostics();
		}

		private void StopForUnavailableState()
		{
			_commandExecutor.Stop();
			_trackingCore.PauseForUnavailableState("当前无法获得有效车辆状态，底盘已停车并等待定位恢复。");
			LastCommand = null;
		}

		private double StopForCompletedTrajectory()
		{
			long commandSendStart = Stopwatch.GetTimestamp();
			_commandExecutor.Stop();
			// Completion is recorded as an all-zero command so callers can tell it apart from the
			// null left by faults and unavailable states.
			LastCommand = new GcpMotionCommand(0.0, 0.0, 0.0);
			return GetElapsedMilliseconds(commandSendStart);
		}

		private double StopForTrackingFault()
		{
			long commandSendStart = Stopwatch.GetTimestamp();
			_commandExecutor.Stop();
			LastCommand = null;
			return GetElapsedMilliseconds(commandSendStart);
		}

		/// <summary>
		/// Stops the chassis before marking the core failed, so the chassis is halted whatever the
		/// reason; it returns Faulted for the caller to pass on.
		/// </summary>
		private ParkingControlCycleResult EnterFault(string reason, Exception? exception = null)
		{
			_commandExecutor.Stop();
			_trackingCore.Fail(reason, exception);
			LastCommand = null;
			return ParkingControlCycleResult.Faulted;
		}

		private void ClearExecutionDiagnostics()
		{
			// 重新开始执行时清空上一次执行留下的诊断值。
			_cycleIndex = 0L;
			_hasPreviousStateTimestamp = false;
			_previousStateTimestampSeconds = 0.0;
			LastVehicleState = null;
			LastCommand = null;
			LastCycleTiming = null;
		}

		private static double GetElapsedMilliseconds(long startTimestamp)
		{
			// Converts Stopwatch ticks to milliseconds; e.g. 500000 ticks at 10000000 ticks per
			// second give 50 ms.
			return (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
		}
	}
}
