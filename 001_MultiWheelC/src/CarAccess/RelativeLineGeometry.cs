/*
 * Builds straight-line trajectories and remaining-distance measures for driving to a pose given in
 * mm and degrees. BuildApproachPath puts the segment's end on the goal and its start pathLenMm
 * behind it along the heading. The public builders feed either that segment or explicit endpoints
 * into BuildLineTrajectory, which samples metre poses with a speed profile and needs
 * PilotDefinition.Self to be set. The remaining-distance helpers treat the origin as the car, and
 * IsBodyStationary judges motion from the pilot's measured body velocity.
 */
using System;
using System.Numerics;
using ClumsyCore.Utilities;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Primitives;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.CarAccess
{
	// C 层直线轨迹几何。
	internal static class RelativeLineGeometry
	{
		/// <summary>
		/// Length of the approach segment placed behind a goal.
		/// </summary>
		public const float DefaultPathLenMm = 3000f;
		/// <summary>
		/// Because the exponent is below 1, ratio^0.7 exceeds the ratio, so speed stays above a
		/// linear ramp until close to the end.
		/// </summary>
		private const float SlowingPow = 0.7f;
		/// <summary>
		/// Metres appended past dst, on top of the terminal approach distance, when a trajectory is
		/// extended.
		/// </summary>
		private const double TrackExtensionMarginMeters = 0.2;
		/// <summary>
		/// Target spacing between samples; the actual spacing is at most this.
		/// </summary>
		private const double TrackSampleSpacingMeters = 0.02;

		public static (Vector2 PathSrcMm, Vector2 PathDstMm) BuildApproachPath((float XMm, float YMm, float ThDeg) pose, float pathLenMm = DefaultPathLenMm)
		{
			if (!float.IsFinite(pose.XMm) || !float.IsFinite(pose.YMm) || !float.IsFinite(pose.ThDeg))
				throw new ArgumentOutOfRangeException(nameof(pose));
			if (!float.IsFinite(pathLenMm) || pathLenMm <= 0f) throw new ArgumentOutOfRangeException(nameof(pathLenMm));
			// dst is the pose itself. With pose (1000,0,90°) and 3000 mm, src lands at
			// (1000,-3000).
			Tuple<float, float, float> dst = new Tuple<float, float, float>(pose.XMm, pose.YMm, pose.ThDeg);
			// transform(x,y,th+180,L) == transform(x,y,th,-L)
			Tuple<float, float, float> src = LessMath.Transform2D(dst, new Tuple<float, float, float>(-pathLenMm, 0f, 0f));
			return (new Vector2(src.Item1, src.Item2), new Vector2(dst.Item1, dst.Item2));
		}

		public static Trajectory2D CreateTrackTrajectory(
			Vector2 srcMm,
			Vector2 dstMm,
			float carDirectionDeg,
			float maxSpeed,
			float finishSpeed,
			float slowDistanceMm)
		{
			// Tracking trajectories always extend past dst and ramp down to finishSpeed over
			// slowDistanceMm.
			return BuildLineTrajectory(srcMm, dstMm, carDirectionDeg, maxSpeed, finishSpeed, slowDistanceMm, true);
		}

		public static Trajectory2D CreateWorldGoalTrajectory(
			(float XMm, float YMm, float ThDeg) goalMm,
			float carDirectionDeg,
			float maxSpeed,
			float pathLenMm = DefaultPathLenMm,
			bool cruiseThroughGoal = false)
		{
			(Vector2 pathSrc, Vector2 pathDst) = BuildApproachPath(
				(goalMm.XMm, goalMm.YMm, goalMm.ThDeg + carDirectionDeg),
				pathLenMm);
			// The path follows the drive direction (heading plus carDirectionDeg) and has no
			// slow-down zone. Without cruising it ends at speed 0 on the goal; with cruising it
			// keeps maxSpeed and extends past the goal.
			return BuildLineTrajectory(
				pathSrc,
				pathDst,
				carDirectionDeg,
				maxSpeed,
				cruiseThroughGoal ? maxSpeed : 0f,
				0f,
				cruiseThroughGoal);
		}

		public static (float XMm, float YMm, float ThDeg) ExtendWorldGoalAlongDrive(
			(float XMm, float YMm, float ThDeg) goalMm,
			float carDirectionDeg,
			float extendMm)
		{
			if (!float.IsFinite(goalMm.XMm) || !float.IsFinite(goalMm.YMm) || !float.IsFinite(goalMm.ThDeg))
				throw new ArgumentOutOfRangeException(nameof(goalMm));
			if (!float.IsFinite(carDirectionDeg)) throw new ArgumentOutOfRangeException(nameof(carDirectionDeg));
			if (!float.IsFinite(extendMm)) throw new ArgumentOutOfRangeException(nameof(extendMm));
			// Zero or negative extension returns the goal unchanged.
			if (extendMm <= 0f) return goalMm;
			float driveDeg = goalMm.ThDeg + carDirectionDeg;
			Tuple<float, float, float> extended = LessMath.Transform2D(
				Tuple.Create(goalMm.XMm, goalMm.YMm, driveDeg),
				Tuple.Create(extendMm, 0f, 0f));
			// The position moves extendMm along the drive direction, while the returned heading
			// stays the body heading.
			return (
				extended.Item1,
				extended.Item2,
				goalMm.ThDeg);
		}

		private static Trajectory2D BuildLineTrajectory(
			Vector2 srcMm,
			Vector2 dstMm,
			float carDirectionDeg,
			float maxSpeed,
			float finishSpeed,
			float slowDistanceMm,
			bool extendPastDst)
		{
			if (!float.IsFinite(srcMm.X) || !float.IsFinite(srcMm.Y) || !float.IsFinite(dstMm.X) || !float.IsFinite(dstMm.Y))
				throw new ArgumentOutOfRangeException(nameof(srcMm), "轨迹端点必须是有限数值。");
			double dx = (dstMm.X - srcMm.X) / 1000.0;
			double dy = (dstMm.Y - srcMm.Y) / 1000.0;
			double pathDistance = Math.Sqrt(dx * dx + dy * dy);
			if (pathDistance < 1e-6) throw new InvalidOperationException("直线轨迹起终点重合，无法跟踪。");
			PilotDefinition pilot = PilotDefinition.Self
				?? throw new InvalidOperationException("C层尚未初始化。");
			// Only the length grows: the slow-down below still measures the remaining distance to
			// dst, not to the end.
			double trajectoryDistance = extendPastDst
				? pathDistance + pilot.TrajectoryTrackingOptions.TerminalApproachDistanceMeters + TrackExtensionMarginMeters
				: pathDistance;
			double unitX = dx / pathDistance;
			double unitY = dy / pathDistance;
			// Every sample shares this heading: the line direction plus carDirectionDeg.
			double theta = Math.Atan2(dy, dx) + carDirectionDeg * Math.PI / 180.0;
			// A 3 m unextended path gives 150 segments and 151 points. Extended with a 0.5 m
			// terminal distance, it gives 3.7/0.02=185 segments.
			int segmentCount = Math.Max(1, (int)Math.Ceiling(trajectoryDistance / TrackSampleSpacingMeters));
			TrajectoryPoint[] points = new TrajectoryPoint[segmentCount + 1];
			for (int i = 0; i <= segmentCount; i++)
			{
				double distance = trajectoryDistance * i / segmentCount;
				Pose2D reference = new Pose2D(
					srcMm.X / 1000.0 + unitX * distance,
					srcMm.Y / 1000.0 + unitY * distance,
					theta);
				double targetSpeed = maxSpeed;
				if (slowDistanceMm > 0f)
				{
					double remainMm = (pathDistance - distance) * 1000.0;
					if (remainMm < slowDistanceMm)
					{
						// Samples past dst have a negative remaining distance, clamped to 0, so
						// they get finishSpeed. With max 1, finish 0 and slow 1000, a remaining
						// 500 gives 0.5^0.7≈0.616.
						double ratio = Math.Max(0.0, remainMm) / slowDistanceMm;
						targetSpeed = Math.Pow(ratio, SlowingPow) * (maxSpeed - finishSpeed) + finishSpeed;
					}
				}
				// The last point is forced to the end speed. Without extension, any earlier point
				// at dst also gets 0.
				if (i == segmentCount) targetSpeed = extendPastDst ? finishSpeed : 0f;
				else if (!extendPastDst && distance >= pathDistance - 1e-9) targetSpeed = 0f;
				points[i] = new TrajectoryPoint(distance, reference, 0.0, targetSpeed);
			}
			return new Trajectory2D(points);
		}

		public static float NormalizeLineAngle(float th)
		{
			// Folds into (-90,90]. For example, 170 becomes -10, -100 becomes 80, and -90 becomes
			// 90.
			float v = th - 180f * MathF.Round(th / 180f);
			return v <= -90f ? v + 180f : v;
		}

		public static float ProjectRemainDistanceMm(Vector2 pathSrc, Vector2 pathDst)
		{
			// The origin stands for the car in the endpoints' frame.
			return (float)LessMath.PerpendicularPosition(
				0, 0, pathDst.X, pathDst.Y,
				pathSrc.X, pathSrc.Y);
		}

		public static float ProjectRemainToWorldGoalMm(
			float goalXMm, float goalYMm, float goalThDeg,
			float odomXMm, float odomYMm, float odomThDeg,
			float carDirectionDeg)
		{
			// The goal is expressed relative to the odometry pose, so the car sits at the origin
			// of the path built below.
			var car = LessMath.SolveTransform2D(
				Tuple.Create(odomXMm, odomYMm, odomThDeg),
				Tuple.Create(goalXMm, goalYMm, goalThDeg));
			(Vector2 s, Vector2 d) = BuildApproachPath(
				(car.Item1, car.Item2, car.Item3 + carDirectionDeg),
				DefaultPathLenMm);
			return ProjectRemainDistanceMm(s, d);
		}

		public static bool IsBodyStationary(PilotDefinition pilot)
		{
			// Stale, invalid or non-finite feedback counts as moving.
			if (!pilot.IsMotorFeedbackFresh || !pilot.ActualBodyVelocityValid
				|| !float.IsFinite(pilot.ActualBodyVx) || !float.IsFinite(pilot.ActualBodyVy)
				|| !float.IsFinite(pilot.ActualBodyOmega))
				return false;
			double v = Math.Sqrt(
				(double)pilot.ActualBodyVx * pilot.ActualBodyVx
				+ (double)pilot.ActualBodyVy * pilot.ActualBodyVy);
			if (v > 0.01) return false;
			if (Math.Abs(pilot.ActualBodyOmega) > 0.01) return false;
			MultiWheelChassisAdapter chassis = pilot.MotionChassis;
			// A null chassis adapter leaves the decision to the velocity checks alone.
			return chassis == null || chassis.IsStationary;
		}
	}
}
