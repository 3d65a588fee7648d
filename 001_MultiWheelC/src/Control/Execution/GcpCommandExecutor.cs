/*
 * Turns a GCP motion command into a chassis body twist and sends it through the chassis adapter
 * once per control period. Execute stores the requested command. For a near-zero speed it stops
 * the chassis and keeps the last steering angles. Otherwise it moves the front and rear angles
 * toward their targets by at most rate × period, converts the limited command to a body twist
 * using the adapter's control-point radius, rotates it by the motion direction and sends it. The
 * two stored angles are the only state carried between calls, and they start at zero.
 */
using System;
using MultiWheelC.Control.Allocation;
using GallaZa.Shared;

namespace MultiWheelC.Control.Execution
{
	/// <summary>
	/// GCP 控制输出执行器。当前只负责分配后的等价命令、角速率限幅和底盘发送；
	/// 不区分闭环或非闭环模式，也不负责车辆状态闭环。
	/// </summary>
	public sealed class GcpCommandExecutor
	{
		// 速度死区只用于吸收数值舍入误差，远小于任何可运行速度。
		private const double StopSpeedDeadbandMetersPerSecond = 1.0e-6;

		private readonly GallaZa.Shared.MultiWheelChassisAdapter _chassisAdapter;
		private readonly double _motionDirectionInBodyRadians;
		/// <summary>
		/// Rate-limiter state holding the angles last sent; Stop does not reset them, so the next
		/// moving command is limited from these values.
		/// </summary>
		private double _lastFrontAngleRadians;
		private double _lastRearAngleRadians;

		public string LastFailureReason { get; private set; } = string.Empty;

		/// <param name="maximumGcpAngleRateRadiansPerSecond">
		/// A 与 B 的最大角速率，单位为 rad/s。
		/// </param>
		/// <param name="motionDirectionInBodyRadians">
		/// 车体坐标系中对应控制参考速度正向的方向角。
		/// </param>
		public GcpCommandExecutor(
			GallaZa.Shared.MultiWheelChassisAdapter chassisAdapter,
			double maximumGcpAngleRateRadiansPerSecond = 10.0 * Math.PI / 180.0,
			double motionDirectionInBodyRadians = 0.0)
		{
			_chassisAdapter = chassisAdapter ?? throw new ArgumentNullException(nameof(chassisAdapter));
			EnsureFinitePositive(maximumGcpAngleRateRadiansPerSecond, nameof(maximumGcpAngleRateRadiansPerSecond));
			NumericGuard.EnsureFinite(motionDirectionInBodyRadians, nameof(motionDirectionInBodyRadians));
			MaximumGcpAngleRateRadiansPerSecond = maximumGcpAngleRateRadiansPerSecond;
			// Normalized once here, and Execute uses it for every send.
			_motionDirectionInBodyRadians = AngleMath.NormalizeRadians(motionDirectionInBodyRadians);
		}

		public int VehicleId => _chassisAdapter.VehicleId;

		public double MaximumGcpAngleRateRadiansPerSecond { get; }

		/// <summary>
		/// 分配器输出的等价命令。
		/// </summary>
		public GcpMotionCommand? LastRequestedCommand { get; private set; }

		/// <summary>
		/// 经角速率限幅后实际发送给底盘的 GCP 命令。
		/// </summary>
		public GcpMotionCommand? LastSentCommand { get; private set; }

		/// <summary>
		/// 请求发送等价控制命令。两个转向角每次只按配置速率向目标移动，
		/// 防止相邻轨迹段跳变时直接阶跃转向。
		/// </summary>
		/// <returns>
		/// true 表示底盘接受指令；false 表示底盘拒绝或映射失败，失败原因记录在 LastFailureReason。
		/// </returns>
		public bool Execute(GcpMotionCommand command, double deltaTimeSeconds)
		{
			// Checked first, so an invalid period throws before LastRequestedCommand or the stored
			// angles change.
			EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
			LastRequestedCommand = command;

			// 低速与静止都按停车输出处理，并保留当前的转向角记录。
			if (Math.Abs(command.SpeedMetersPerSecond) <= StopSpeedDeadbandMetersPerSecond)
			{
				Stop();
				LastSentCommand = new GcpMotionCommand(
					speedMetersPerSecond: 0.0,
					frontAngleRadians: _lastFrontAngleRadians,
					rearAngleRadians: _lastRearAngleRadians);
				return true;
			}

			// Example: 10°/s (about 0.1745 rad/s) and a 0.05 s period allow about 0.0087 rad of
			// change per call for each angle.
			double maximumChange = MaximumGcpAngleRateRadiansPerSecond * deltaTimeSeconds;
			_lastFrontAngleRadians = MoveTowards(_lastFrontAngleRadians, command.FrontAngleRadians, maximumChange);
			_lastRearAngleRadians = MoveTowards(_lastRearAngleRadians, command.RearAngleRadians, maximumChange);

			GcpMotionCommand outputCommand = new GcpMotionCommand(command.SpeedMetersPerSecond, _lastFrontAngleRadians, _lastRearAngleRadians);
			LastSentCommand = outputCommand;

			// 先按控制点半径把 GCP 等价命令换算为车体速度，再按运动方向角变换后发送给底盘。
			var bodyControlPointTwist = GcpKinematics.ToBodyTwist(outputCommand, _chassisAdapter.ControlPointRadiusMeters);
			// The pose has zero translation and a heading equal to the configured motion
			// direction, so the twist is re-expressed through that rotation alone.
			var chassisTwist = FrameTransform2D.TransformTwistAtSamePoint(new Pose2D(0.0, 0.0, _motionDirectionInBodyRadians), bodyControlPointTwist);
			bool accepted = _chassisAdapter.SendBodyTwist(chassisTwist, TimeSpan.FromSeconds(deltaTimeSeconds));
			// A rejected send keeps the rate-limited angles already stored, so the next call
			// continues from them.
			LastFailureReason = accepted ? string.Empty : BuildFailureReason();
			return accepted;
		}

		public void Stop()
		{
			// 直接停车，不经过角速率限幅。
			_chassisAdapter.StopImmediately();
			LastFailureReason = string.Empty;
		}

		/// <summary>
		/// Steps current toward target by at most maximumChange and snaps to target once it is
		/// within reach; e.g. current 0, target 0.02 and step 0.0087 give 0.0087, and from 0.0174
		/// the result is 0.02.
		/// </summary>
		private static double MoveTowards(double current, double target, double maximumChange)
		{
			double delta = target - current;
			if (Math.Abs(delta) <= maximumChange)
			{
				return target;
			}

			return current + Math.Sign(delta) * maximumChange;
		}

		private string BuildFailureReason()
		{
			// Prefers the adapter's own reason; when that is null or whitespace, a fixed message
			// is returned instead.
			return string.IsNullOrWhiteSpace(_chassisAdapter.LastFailureReason)
				? "旧版SendMotion未能完成GCP运动分解。"
				: _chassisAdapter.LastFailureReason;
		}

		private static void EnsureFinitePositive(double value, string parameterName)
		{
			// Rejects NaN, infinity, zero, negatives and values above TimeSpan's maximum, so
			// TimeSpan.FromSeconds in Execute cannot overflow; the constructor reuses this check
			// for the angle rate.
			if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0 || value > TimeSpan.MaxValue.TotalSeconds)
			{
				throw new ArgumentOutOfRangeException(parameterName, "GCP命令控制周期必须是TimeSpan可表示的正有限秒数。");
			}
		}
	}
}
