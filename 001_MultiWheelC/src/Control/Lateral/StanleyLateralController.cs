/*
 * Computes front and rear GCP steering angles from the tracking context using a Stanley-style law.
 * A feedforward angle comes from the target curvature, a cross-track term from atan(gain × lateral
 * error / speed) and a heading term from gain × heading error, with each correction clamped to its
 * own limit. The cross-track term is added to both angles, while the feedforward plus signed
 * heading term is added to the front angle and subtracted from the rear. No state is kept between
 * calls.
 */
using System;
using MultiWheelC.Control.Abstractions;

namespace MultiWheelC.Control.Lateral
{
	/// <summary>
	/// Stanley 横向控制器。
	/// 输出两个等效车轮转向命名值 A 与 B，而不是控制点偏航率或瞬时中心坐标。
	/// </summary>
	public sealed class StanleyLateralController : ILateralController
	{
		public StanleyLateralController(
			double controlPointRadiusMeters,
			double crossTrackGainPerSecond,
			double headingErrorGain,
			double minimumSpeedMetersPerSecond,
			bool useActualSpeedForGain = true,
			double maximumCrossTrackCorrectionRadians = 10.0 * Math.PI / 180.0,
			double maximumHeadingCorrectionRadians = 10.0 * Math.PI / 180.0)
		{
			// The two gains may be zero to disable their terms; the radius, the minimum speed and
			// both limits must be positive.
			EnsureFinitePositive(controlPointRadiusMeters, nameof(controlPointRadiusMeters));
			EnsureFiniteNonNegative(crossTrackGainPerSecond, nameof(crossTrackGainPerSecond));
			EnsureFiniteNonNegative(headingErrorGain, nameof(headingErrorGain));
			EnsureFinitePositive(minimumSpeedMetersPerSecond, nameof(minimumSpeedMetersPerSecond));
			EnsureFinitePositive(maximumCrossTrackCorrectionRadians, nameof(maximumCrossTrackCorrectionRadians));
			EnsureFinitePositive(maximumHeadingCorrectionRadians, nameof(maximumHeadingCorrectionRadians));

			ControlPointRadiusMeters = controlPointRadiusMeters;
			CrossTrackGainPerSecond = crossTrackGainPerSecond;
			HeadingErrorGain = headingErrorGain;
			MinimumSpeedMetersPerSecond = minimumSpeedMetersPerSecond;
			UseActualSpeedForGain = useActualSpeedForGain;
			MaximumCrossTrackCorrectionRadians = maximumCrossTrackCorrectionRadians;
			MaximumHeadingCorrectionRadians = maximumHeadingCorrectionRadians;
		}

		/// <summary>
		/// 控制点半径，用于把前馈曲率换算为等效转向角。
		/// </summary>
		public double ControlPointRadiusMeters { get; }

		/// <summary>
		/// 横向误差增益，单位为 1/秒。
		/// </summary>
		public double CrossTrackGainPerSecond { get; }

		/// <summary>
		/// 航向误差增益。
		/// </summary>
		public double HeadingErrorGain { get; }

		/// <summary>
		/// Stanley 增益计算使用的最小速度。
		/// </summary>
		public double MinimumSpeedMetersPerSecond { get; }

		/// <summary>
		/// true 表示用实际速度代入 atan(k*e/v)；false 表示用参考速度。
		/// 横向修正和航向修正分别限幅。
		/// </summary>
		public bool UseActualSpeedForGain { get; }

		public double MaximumCrossTrackCorrectionRadians { get; }

		public double MaximumHeadingCorrectionRadians { get; }

		public LateralControlCommand Compute(PathTrackingContext context)
		{
			double speedForGain = SelectSpeedForGain(context);
			// The sign is dropped and the magnitude floored, so the division below never divides
			// by zero; e.g. a speed of 0.01 with a 0.05 minimum divides by 0.05.
			double speedMagnitude = Math.Max(Math.Abs(speedForGain), MinimumSpeedMetersPerSecond);
			double travelDirection = SelectTravelDirection(context);

			// 前馈转向角由目标曲率给出，并乘运动方向符号，使倒车时转向方向随之反转。
			double feedforwardAngle = travelDirection
				* Math.Atan(context.FeedforwardCurvaturePerMeter * ControlPointRadiusMeters);
			// Example: gain 1.0 1/s, error 0.1 m and speed 0.2 m/s give atan(0.5) ≈ 0.464 rad,
			// which is clamped to the default 10° ≈ 0.175 rad.
			double crossTrackCorrection = ClampSymmetric(
				Math.Atan(CrossTrackGainPerSecond * context.LateralErrorMeters / speedMagnitude),
				MaximumCrossTrackCorrectionRadians);

			// 航向修正按增益线性计算并限幅；倒车时由运动方向符号切换该项。
			double headingCorrection = ClampSymmetric(
				HeadingErrorGain * context.HeadingErrorRadians,
				MaximumHeadingCorrectionRadians);

			// A 表示后轮的等效转向角，B 表示前轮。
			// 横向误差修正同样加到 A 与 B 上；前馈和航向修正以相反符号加到两值上。
			// 反向运动只改变航向修正项的方向，横向误差修正不受运动方向影响。
			double sharedCorrection = crossTrackCorrection;
			// Example: a shared correction of 0.1 and a differential of 0.05 give a front angle of
			// 0.15 rad and a rear angle of 0.05 rad.
			double differentialCorrection = feedforwardAngle + travelDirection * headingCorrection;
			return new LateralControlCommand(
				frontGcpAngleRadians: sharedCorrection + differentialCorrection,
				rearGcpAngleRadians: sharedCorrection - differentialCorrection);
		}

		public void Reset()
		{
			// 该控制器不维护时序状态，保留 Reset 以匹配公开接口。
		}

		private double SelectSpeedForGain(PathTrackingContext context)
		{
			// Falls back to the reference speed when actual speed is turned off or the velocity
			// estimate is invalid.
			return UseActualSpeedForGain && context.HasValidVelocityEstimate
				? context.ActualLongitudinalSpeedMetersPerSecond
				: context.ControlReferenceSpeedMetersPerSecond;
		}

		private static double SelectTravelDirection(PathTrackingContext context)
		{
			// The reference speed's sign wins when that speed lies outside ±1e-6. Otherwise a
			// valid actual speed decides, and with neither the direction defaults to forward (+1).
			if (Math.Abs(context.ControlReferenceSpeedMetersPerSecond) > 1.0e-6)
			{
				return Math.Sign(context.ControlReferenceSpeedMetersPerSecond);
			}

			return context.HasValidVelocityEstimate && Math.Abs(context.ActualLongitudinalSpeedMetersPerSecond) > 1.0e-6
				? Math.Sign(context.ActualLongitudinalSpeedMetersPerSecond)
				: 1.0;
		}

		private static double ClampSymmetric(double value, double maximumAbsoluteValue)
		{
			// Limits value to [−max, +max]; max is validated as positive, so the range is never
			// empty.
			return Math.Max(-maximumAbsoluteValue, Math.Min(maximumAbsoluteValue, value));
		}

		private static void EnsureFinitePositive(double value, string parameterName)
		{
			EnsureFinite(value, parameterName);
			if (value <= 0.0)
			{
				throw new ArgumentOutOfRangeException(parameterName, "Stanley控制器的几何尺寸、速度和角度限制必须是正有限值。");
			}
		}

		private static void EnsureFiniteNonNegative(double value, string parameterName)
		{
			EnsureFinite(value, parameterName);
			if (value < 0.0)
			{
				throw new ArgumentOutOfRangeException(parameterName, "Stanley控制增益必须是非负有限值。");
			}
		}

		/// <summary>
		/// Shared by both checks, so NaN and infinities are rejected before any sign test.
		/// </summary>
		private static void EnsureFinite(double value, string parameterName)
		{
			if (double.IsNaN(value) || double.IsInfinity(value))
			{
				throw new ArgumentOutOfRangeException(parameterName, "Stanley控制参数必须是有限值。");
			}
		}
	}
}
