/*
 * Dead-reckons the vehicle pose from eight wheel encoder readings. BlindOdometry keeps the
 * previous reading of each encoder. Each ConsumeBodyDelta call turns the change since that reading
 * into travel per corner and projects it along each steer wheel's current angle. It then solves a
 * rigid-body motion for every wheel pair and averages the results into one body-frame step.
 * UpdatePose composes that step onto a pose, and UpdateTarget re-expresses a reference against it.
 * Both share the same baselines, so each call consumes whatever moved since the previous call of
 * either. TempWorldOdom owns the accumulated pose, and its CaptureZero must run before Integrate
 * so the baselines match the encoders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.CarAccess
{
	// 轮位积分。
	internal sealed class BlindOdometry
	{
		/// <summary>
		/// Largest per-cycle change of one encoder that still counts as motion; anything larger is
		/// treated as a jump.
		/// </summary>
		private const float MaxWheelStepMm = 300f;

		/// <summary>
		/// Multiplies every averaged corner delta; 1 leaves encoder units unchanged.
		/// </summary>
		private float _scale = 1f;
		/// <summary>
		/// Baselines come from CaptureEncoderZero and advance at the end of each successful
		/// ConsumeBodyDelta.
		/// </summary>
		private float _lastLfl;
		private float _lastLfr;
		private float _lastRfl;
		private float _lastRfr;
		private float _lastLrl;
		private float _lastLrr;
		private float _lastRrl;
		private float _lastRrr;
		/// <summary>
		/// Counts cycles with at least one jump; only CaptureEncoderZero resets it, so the second
		/// such cycle since zeroing throws.
		/// </summary>
		private int _largeJumpEvents;

		public float Scale
		{
			get => _scale;
			set
			{
				// Rejects NaN, both infinities, zero and negatives.
				if (!float.IsFinite(value) || value <= 0f)
					throw new ArgumentOutOfRangeException(nameof(value), "BlindOdometry.Scale 须为正有限值。");
				_scale = value;
			}
		}

		public void CaptureEncoderZero(PilotDefinition self)
		{
			_lastLfl = self.LFLActualPos;
			_lastLfr = self.LFRActualPos;
			_lastRfl = self.RFLActualPos;
			_lastRfr = self.RFRActualPos;
			_lastLrl = self.LRLActualPos;
			_lastLrr = self.LRRActualPos;
			_lastRrl = self.RRLActualPos;
			_lastRrr = self.RRRActualPos;
			_largeJumpEvents = 0;
		}

		/// <summary>
		/// A jump contributes 0 and sets the flag instead of throwing. For example, last 100 and
		/// current 450 give 350, which exceeds 300, so the result is 0. A non-finite difference
		/// throws at once.
		/// </summary>
		private static float DeltaMm(float cur, float last, ref bool jumped)
		{
			float d = cur - last;
			if (!float.IsFinite(d))
				throw new InvalidOperationException($"盲走轮位置非有限值：cur={cur}, last={last}。");
			if (Math.Abs(d) > MaxWheelStepMm)
			{
				jumped = true;
				return 0f;
			}
			return d;
		}

		private (float dx, float dy, float dth) ConsumeBodyDelta(PilotDefinition self, CarAccMonitor.WheelOdometry monitor = null)
		{
			float lfl = self.LFLActualPos;
			float lfr = self.LFRActualPos;
			float rfl = self.RFLActualPos;
			float rfr = self.RFRActualPos;
			float lrl = self.LRLActualPos;
			float lrr = self.LRRActualPos;
			float rrl = self.RRLActualPos;
			float rrr = self.RRRActualPos;

			float lfDelta = 0, lrDelta = 0, rfDelta = 0, rrDelta = 0;
			bool jumped = false;
			// Each corner averages its two encoders and then scales. Readings of 10 and 12 give
			// 11, while 10 plus a jumping encoder gives 5.
			lfDelta = (DeltaMm(lfl, _lastLfl, ref jumped) + DeltaMm(lfr, _lastLfr, ref jumped)) / 2f * _scale;
			lrDelta = (DeltaMm(lrl, _lastLrl, ref jumped) + DeltaMm(lrr, _lastLrr, ref jumped)) / 2f * _scale;
			rfDelta = (DeltaMm(rfl, _lastRfl, ref jumped) + DeltaMm(rfr, _lastRfr, ref jumped)) / 2f * _scale;
			rrDelta = (DeltaMm(rrl, _lastRrl, ref jumped) + DeltaMm(rrr, _lastRrr, ref jumped)) / 2f * _scale;
			// A single jump cycle is tolerated. Because the throw comes before the baselines
			// advance, the jump stays in the next delta.
			if (jumped)
			{
				_largeJumpEvents++;
				if (_largeJumpEvents >= 2)
					throw new InvalidOperationException($"盲走轮位置第 {_largeJumpEvents} 次超过 {MaxWheelStepMm:F0}mm/拍，疑编码器异常，已停止。");
			}

			if (monitor != null)
			{
				bool freshActual = self.IsMotorFeedbackFresh && self.ActualBodyVelocityValid;
				float vx = self.ActualBodyVx;
				float vy = self.ActualBodyVy;
				float w = self.ActualBodyOmega;
				// The monitor gets sample=true only with fresh, valid, finite feedback and a speed
				// or angular rate above 0.01. The raw encoder positions go to it either way.
				bool sample = freshActual && float.IsFinite(vx) && float.IsFinite(vy) && float.IsFinite(w)
					&& (Math.Sqrt((double)vx * vx + (double)vy * vy) > 0.01 || Math.Abs(w) > 0.01);
				monitor.Check(sample, lfl, lfr, rfl, rfr, lrl, lrr, rrl, rrr);
			}

			MultiWheelChassis chassis = BasicPilotBase.Chassis as MultiWheelChassis
				?? throw new InvalidOperationException("多轮底盘尚未就绪。");
			// Every pair i<j gives one estimate, so n wheels give n(n-1)/2. With fewer than two
			// wheels the lists stay empty, Average throws, and the baselines are not advanced.
			List<SteerWheel> wheels = chassis.GetSteerWheels();
			List<float> xs = new List<float>();
			List<float> ys = new List<float>();
			List<float> ths = new List<float>();
			for (int i = 0; i < wheels.Count; i++)
			{
				SteerWheel sw = wheels[i];
				Vector2 pi = sw.Position;
				// ReadAngle is in degrees; the travel vector points along the wheel's steer
				// direction.
				float pth = sw.ReadAngle() / 180f * (float)Math.PI;
				// The corner is picked from the signs of PhysicalPosition: X>0 and Y>0 gives lf,
				// X>0 otherwise gives rf, X<=0 and Y>0 gives lr, and anything else gives rr.
				float ad = GetDelta(sw.PhysicalPosition);
				Vector2 ai = new Vector2(ad * (float)Math.Cos(pth), ad * (float)Math.Sin(pth));
				for (int j = i + 1; j < wheels.Count; j++)
				{
					SteerWheel sj = wheels[j];
					Vector2 pj = sj.Position;
					float pjth = sj.ReadAngle() / 180f * (float)Math.PI;
					float bd = GetDelta(sj.PhysicalPosition);
					Vector2 bj = new Vector2(bd * (float)Math.Cos(pjth), bd * (float)Math.Sin(pjth));
					var (x, y, th) = CenterMoveFromPoints(pi, ai, pj, bj);
					xs.Add(x); ys.Add(y); ths.Add(th);
				}
			}

			_lastLfl = lfl;
			_lastLfr = lfr;
			_lastRfl = rfl;
			_lastRfr = rfr;
			_lastLrl = lrl;
			_lastLrr = lrr;
			_lastRrl = rrl;
			_lastRrr = rrr;
			// Rotations are averaged in radians and returned in degrees; x and y are in the units
			// of the wheel deltas and Position.
			return (xs.Average(), ys.Average(), ths.Average() / (float)Math.PI * 180f);

			float GetDelta(Vector2 physicalPosition) =>
				physicalPosition.X > 0
					? (physicalPosition.Y > 0 ? lfDelta : rfDelta)
					: (physicalPosition.Y > 0 ? lrDelta : rrDelta);
		}

		public (float x, float y, float th) UpdatePose(
			PilotDefinition self,
			float lastX,
			float lastY,
			float lastTh,
			CarAccMonitor.WheelOdometry monitor)
		{
			// The body-frame step is composed onto the previous pose.
			var (dx, dy, dth) = ConsumeBodyDelta(self, monitor);
			var pose = LessMath.Transform2D(
				Tuple.Create(lastX, lastY, lastTh),
				Tuple.Create(dx, dy, dth));
			return (pose.Item1, pose.Item2, pose.Item3);
		}

		public (float x, float y, float th) UpdateTarget(
			PilotDefinition self,
			float lastX,
			float lastY,
			float lastTh)
		{
			// Passes no monitor. The step is resolved by two SolveTransform2D calls, the second
			// against the zero pose.
			var (dx, dy, dth) = ConsumeBodyDelta(self);
			Tuple<float, float, float> movedCarBasePose = LessMath.SolveTransform2D(
				Tuple.Create(lastX, lastY, lastTh),
				Tuple.Create(dx, dy, dth));
			Tuple<float, float, float> frozenReferenceInCarBase = LessMath.SolveTransform2D(
				movedCarBasePose,
				Tuple.Create(0f, 0f, 0f));
			return (
				frozenReferenceInCarBase.Item1,
				frozenReferenceInCarBase.Item2,
				frozenReferenceInCarBase.Item3);
		}

		/// <summary>
		/// Small-angle rigid motion from two points and their displacements. For a=(0,1), b=(0,-1),
		/// aDelta=(-0.1,0) and bDelta=(0.1,0): thxk=(-0.2)/(-2)=0.1, and thyk stays 0 because the X
		/// values match. The centre move is then (0,0), so the result is a pure 0.1 rad rotation.
		/// </summary>
		private static (float cx, float cy, float th) CenterMoveFromPoints(Vector2 a, Vector2 aDelta, Vector2 b, Vector2 bDelta)
		{
			float thxk = 0;
			float thyk = 0;
			if (Math.Abs(a.Y - b.Y) > 1e-7) thxk = (aDelta.X - bDelta.X) / (b.Y - a.Y);
			if (Math.Abs(a.X - b.X) > 1e-7) thyk = (aDelta.Y - bDelta.Y) / (a.X - b.X);
			// thxk is also 0 when the points share Y or the rotation is exactly zero; in both
			// cases thyk is used.
			float k = thxk == 0 ? thyk : thxk;
			float symXmove = (aDelta.X + bDelta.X) / 2f + (a.Y + b.Y) / 2f * k;
			float symYmove = (aDelta.Y + bDelta.Y) / 2f - (a.X + b.X) / 2f * k;
			return (symXmove, symYmove, k);
		}
	}

	/// <summary>
	/// Integrated pose in mm and degrees, zeroed by CaptureZero.
	/// </summary>
	internal sealed class TempWorldOdom
	{
		private readonly BlindOdometry _wheels;
		private float _xMm;
		private float _yMm;
		private float _thDeg;
		private CarAccMonitor.WheelOdometry _monitor = new CarAccMonitor.WheelOdometry();

		public TempWorldOdom(BlindOdometry wheels)
		{
			_wheels = wheels ?? throw new ArgumentNullException(nameof(wheels));
		}

		public void CaptureZero(PilotDefinition self)
		{
			if (self == null) throw new ArgumentNullException(nameof(self));
			_wheels.CaptureEncoderZero(self);
			// A fresh monitor drops its history so its checks restart from the new zero.
			_monitor = new CarAccMonitor.WheelOdometry();
			_xMm = 0f;
			_yMm = 0f;
			_thDeg = 0f;
		}

		public void Integrate(PilotDefinition self)
		{
			if (self == null) throw new ArgumentNullException(nameof(self));
			var p = _wheels.UpdatePose(self, _xMm, _yMm, _thDeg, _monitor);
			_xMm = p.x;
			_yMm = p.y;
			_thDeg = p.th;
		}

		public (float xMm, float yMm, float thDeg) SnapshotMm() => (_xMm, _yMm, _thDeg);

		/// <summary>
		/// Converts 1500 mm to 1.5 m and 90° to π/2.
		/// </summary>
		public Pose2D ReadPoseMeters() =>
			new Pose2D(_xMm / 1000.0, _yMm / 1000.0, _thDeg * Math.PI / 180.0);
	}
}
