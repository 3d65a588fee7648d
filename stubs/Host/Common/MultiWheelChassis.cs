// Stand-in for the host's CommonUsage.Chassis.MultiWheelChassis: turns body-velocity and wheel-target commands into the steer
// wheels' send angle/speed (the simulator reads those and feeds back ReadAngle/ReadSpeed). Units: mm, deg, m/s.
// Hook: construct with the wheel list; GetCarSpeed(true) reads the fed-back wheel values.
using System.Numerics;

namespace CommonUsage.Chassis
{
    public class MultiWheelChassis : AbstractChassis
    {
        private readonly List<SteerWheel> _wheels;
        private readonly object _sync = new();
        private Vector3 _originBias;
        private float[] _preparedRotateAngles;
        private Vector2 _commandLinear;
        private float _commandOmegaRad;
        private DateTime _lastSend = DateTime.MinValue;

        public MultiWheelChassis(IEnumerable<SteerWheel> wheels)
        {
            _wheels = wheels?.ToList() ?? new List<SteerWheel>();
        }

        public float ControlPointRadius = 500;
        public float SteeringAlignmentSigmaDegrees = 2;
        public bool PreferMinimumSteeringTravel;
        public bool LastRotateAligned;
        public string LastMotionDecomposeFailureReason;

        public List<SteerWheel> GetSteerWheels() => _wheels;

        /// <summary>X, Y in mm and Z = frame yaw in degrees, stored with the opposite sign of the motion direction.</summary>
        public Vector3 GetOriginBias() => _originBias;

        public void SetOriginBias(float x, float y, float thDeg) => _originBias = new Vector3(x, y, thDeg);

        /// <summary>Body velocity in the origin-bias frame: vx, vy m/s, w deg/s; speed changes follow AccPerSecond/DeAccPerSecond.</summary>
        public bool SendXYThSpeed(float vx, float vy, float wDeg, TimeSpan? interval = null, bool flag = false)
        {
            lock (_sync)
            {
                float yaw = -_originBias.Z * MathF.PI / 180f;
                float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
                float omega = wDeg * MathF.PI / 180f;
                // velocity of the biased origin, taken to the body origin
                var v = new Vector2(vx * c - vy * s, vx * s + vy * c);
                var bias = new Vector2(_originBias.X, _originBias.Y) / 1000f;
                v += new Vector2(omega * bias.Y, -omega * bias.X);
                return SendBodyVelocity(v, omega, interval);
            }
        }

        /// <summary>Speed (m/s, signed) with the front and rear control points moving at the given angles in the bias frame.</summary>
        public bool SendMotion(float speed, float frontDeg, float rearDeg, TimeSpan? interval = null)
        {
            double tf = Math.Tan(frontDeg * Math.PI / 180), tr = Math.Tan(rearDeg * Math.PI / 180);
            double lateral = (tf + tr) / 2;
            double vx = speed / Math.Sqrt(1 + lateral * lateral);
            double r = ControlPointRadius / 1000.0;
            double omega = r > 0 ? vx * (tf - tr) / (2 * r) : 0;
            return SendXYThSpeed((float)vx, (float)(vx * lateral), (float)(omega * 180 / Math.PI), interval);
        }

        public void PredefinedDriveStop()
        {
            lock (_sync)
            {
                _commandLinear = Vector2.Zero;
                _commandOmegaRad = 0;
                foreach (var wheel in _wheels) wheel.SpeedWriter(0);
            }
        }

        public void StopXYThDrivePreserveSteeringState() => PredefinedDriveStop();

        /// <summary>Steers every module tangentially for a turn on the spot (drive stopped); LastRotateAligned tells whether they are there.</summary>
        public bool PrepareRotateWheels(float toleranceDeg)
        {
            lock (_sync)
            {
                var angles = new float[_wheels.Count];
                for (int i = 0; i < _wheels.Count; i++)
                {
                    var p = _wheels[i].Position;
                    float tangent = MathF.Atan2(p.X, -p.Y) * 180f / MathF.PI;
                    if (!TryPickAngle(_wheels[i], tangent, out angles[i], out _))
                    {
                        LastMotionDecomposeFailureReason = $"wheel {i} cannot reach the rotation angle {tangent:F1}°";
                        return false;
                    }
                }
                PredefinedDriveStop();
                for (int i = 0; i < _wheels.Count; i++) _wheels[i].WriteAngle(angles[i]);
                _preparedRotateAngles = angles;
                LastRotateAligned = AllAt(angles, toleranceDeg);
                return true;
            }
        }

        public bool AdoptPreparedRotateWheelsForXYTh(float toleranceDeg)
        {
            lock (_sync)
            {
                LastRotateAligned = _preparedRotateAngles != null && AllAt(_preparedRotateAngles, toleranceDeg);
                if (!LastRotateAligned) LastMotionDecomposeFailureReason = "rotation steering is not aligned";
                return LastRotateAligned;
            }
        }

        public void ApplyWheelTargets(WheelTarget[] targets)
        {
            lock (_sync)
            {
                foreach (var target in targets ?? Array.Empty<WheelTarget>())
                {
                    if (target?.Wheel == null) continue;
                    target.Wheel.WriteAngle((float)(target.AngleRadians * 180 / Math.PI));
                    target.Wheel.SpeedWriter((float)target.SpeedMetersPerSecond);
                    target.Wheel.SendLeftSpeed = (float)target.LeftMetersPerSecond;
                    target.Wheel.SendRightSpeed = (float)target.RightMetersPerSecond;
                }
            }
        }

        public void StopWheelTargets() => PredefinedDriveStop();

        public override CarSpeed GetCarSpeed(bool measured)
        {
            var samples = _wheels.Select(w => measured
                ? (w.Position, w.ReadAngle(), w.ReadSpeed())
                : (w.Position, w.GetSendAngle(), w.GetSendSpeed())).ToList();
            return FitBodyVelocity(samples);
        }

        /// <summary>Least-squares rigid body velocity from module (position mm, angle deg, speed m/s).</summary>
        public static CarSpeed FitBodyVelocity(IReadOnlyList<(Vector2 Position, float AngleDeg, float Speed)> samples)
        {
            if (samples.Count == 0) return new CarSpeed();
            int n = samples.Count;
            double mx = 0, my = 0, mu = 0, mv = 0;
            var rows = new (double x, double y, double u, double v)[n];
            for (int i = 0; i < n; i++)
            {
                double a = samples[i].AngleDeg * Math.PI / 180;
                rows[i] = (samples[i].Position.X / 1000.0, samples[i].Position.Y / 1000.0,
                    samples[i].Speed * Math.Cos(a), samples[i].Speed * Math.Sin(a));
                mx += rows[i].x / n; my += rows[i].y / n; mu += rows[i].u / n; mv += rows[i].v / n;
            }
            double num = 0, den = 0;
            foreach (var r in rows)
            {
                num += (r.x - mx) * (r.v - mv) - (r.y - my) * (r.u - mu);
                den += (r.x - mx) * (r.x - mx) + (r.y - my) * (r.y - my);
            }
            double w = den > 1e-9 ? num / den : 0;
            return new CarSpeed { Vx = (float)(mu + w * my), Vy = (float)(mv - w * mx), Vw = (float)(w * 180 / Math.PI) };
        }

        private bool SendBodyVelocity(Vector2 target, float omega, TimeSpan? interval)
        {
            var now = DateTime.UtcNow;
            double dt = interval?.TotalSeconds ?? (now - _lastSend).TotalSeconds;
            _lastSend = now;
            dt = Math.Clamp(double.IsFinite(dt) ? dt : 0.1, 0, 0.2);
            float current = _commandLinear.Length(), wanted = target.Length();
            float limit = (float)((wanted > current ? AccPerSecond : DeAccPerSecond) * dt);
            float magnitude = Math.Abs(wanted - current) <= limit ? wanted : current + Math.Sign(wanted - current) * limit;
            var direction = wanted > 1e-6f ? target / wanted : (current > 1e-6f ? _commandLinear / current : Vector2.Zero);
            var linear = direction * magnitude;
            float omegaCommand = wanted > 1e-6f ? omega * magnitude / wanted : omega;

            var angles = new float[_wheels.Count];
            var speeds = new float[_wheels.Count];
            float maxSpeed = 0;
            for (int i = 0; i < _wheels.Count; i++)
            {
                var p = _wheels[i].Position / 1000f;
                var v = new Vector2(linear.X - omegaCommand * p.Y, linear.Y + omegaCommand * p.X);
                float speed = v.Length();
                if (speed < 1e-5f)
                {
                    angles[i] = _wheels[i].GetSendAngle();
                    continue;
                }
                float angle = MathF.Atan2(v.Y, v.X) * 180f / MathF.PI;
                if (!TryPickAngle(_wheels[i], angle, out angles[i], out bool flipped))
                {
                    LastMotionDecomposeFailureReason = $"wheel {i} cannot reach {angle:F1}°";
                    return false;
                }
                speeds[i] = flipped ? -speed : speed;
                maxSpeed = Math.Max(maxSpeed, speed);
            }
            float scale = MaxSpeed > 0 && maxSpeed > MaxSpeed ? MaxSpeed / maxSpeed : 1;
            _commandLinear = linear * scale;
            _commandOmegaRad = omegaCommand * scale;
            for (int i = 0; i < _wheels.Count; i++)
            {
                _wheels[i].WriteAngle(angles[i]);
                _wheels[i].SpeedWriter(speeds[i] * scale);
            }
            LastMotionDecomposeFailureReason = null;
            return true;
        }

        /// <summary>Picks angle or angle±180° (speed reversed) inside the limits; the nearer one to the present command when preferred.</summary>
        private bool TryPickAngle(SteerWheel wheel, float angle, out float picked, out bool flipped)
        {
            float low = wheel.AngleLowerLimit + wheel.AngleLimitMarginDeg, high = wheel.AngleUpperLimit - wheel.AngleLimitMarginDeg;
            float current = wheel.GetSendAngle();
            picked = angle;
            flipped = false;
            bool found = false;
            float best = float.MaxValue;
            foreach (var (candidate, reversed) in new[] { (angle, false), (angle - 360, false), (angle + 360, false),
                (angle - 180, true), (angle + 180, true), (angle - 540, true), (angle + 540, true) })
            {
                if (candidate < low || candidate > high) continue;
                float cost = PreferMinimumSteeringTravel ? Math.Abs(candidate - current) : (reversed ? 1000 : 0) + Math.Abs(candidate - current);
                if (cost < best) { best = cost; picked = candidate; flipped = reversed; found = true; }
            }
            return found;
        }

        private bool AllAt(float[] angles, float toleranceDeg)
        {
            for (int i = 0; i < _wheels.Count && i < angles.Length; i++)
                if (Math.Abs(_wheels[i].ReadAngle() - angles[i]) > toleranceDeg) return false;
            return true;
        }
    }
}
