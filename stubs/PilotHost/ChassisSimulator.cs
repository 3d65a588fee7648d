// Stand-in for the vehicle and its lower (M) layer: a plain kinematic simulation of the four
// diff-steer modules. Each module's angle follows its command at a finite steering rate and its speed
// follows the command with a first-order lag; the body twist is the least-squares fit of the module
// velocities and the pose is integrated from it. Every cycle it publishes what the lower layer would:
// wheel feedback (SteerWheel.FeedbackAngle/FeedbackSpeed), DetourInterface.lastLocation and the
// pilot's [AsLowerIO] fields (body velocity with a changing sequence, wheel encoder positions, clamp
// arm positions driven by SpeedLArm/SpeedRArm, ultrasonic distances), and the host's automatic-control
// state (ClumsyControl, ClumsySpeedX/Y/W = the commanded velocity).
using System.Diagnostics;
using System.Reflection;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;

namespace PilotHost;

/// <summary>Simulation settings: the "simulation" part of the layout JSON.</summary>
public sealed class SimulationSettings
{
    public int CarNum = 1;
    public int CycleMs = 20;
    public float SteerRateDegPerSecond = 120;
    public float SpeedResponseSeconds = 0.05f;
    public float StartX, StartY, StartTh;
    /// <summary>Ultrasonic probes 1..6 in cm (255 = nothing in range).</summary>
    public byte[] UltrasonicDistanceCm = { 255, 255, 255, 255, 255, 255 };
    public int ArmLowerPos = 0, ArmUpperPos = 1000;
    public float ArmStartPos = 0;
}

public sealed class ChassisSimulator
{
    public MultiWheelChassis Chassis { get; }
    public SimulationSettings Settings { get; }

    readonly SteerWheel[] _wheels;
    readonly string[] _moduleNames;
    readonly object _pilot;
    readonly Dictionary<string, FieldInfo> _lower, _upper;
    readonly double[] _leftPos = new double[4], _rightPos = new double[4];
    readonly object _sync = new();
    Thread _thread;
    volatile bool _stop;
    double _x, _y, _th; // mm, mm, rad
    double _vx, _vy, _w; // body frame, m/s and rad/s
    double _leftArm, _rightArm;
    int _sequence, _ultrasonicSequence, _odometryTag;

    public ChassisSimulator(SimulationSettings settings, MultiWheelChassis chassis, object pilot)
    {
        Settings = settings;
        Chassis = chassis;
        _pilot = pilot;
        _wheels = chassis.GetSteerWheels().ToArray();
        _moduleNames = _wheels.Select(w => (w.Position.X > 0 ? "F" : "R")).Zip(_wheels, (fr, w) => (w.Position.Y > 0 ? "L" : "R") + fr).ToArray();
        _x = settings.StartX;
        _y = settings.StartY;
        _th = settings.StartTh * Math.PI / 180;
        _leftArm = _rightArm = settings.ArmStartPos;
        _lower = IoFields(pilot, typeof(AsLowerIOAttribute));
        _upper = IoFields(pilot, typeof(AsUpperIOAttribute));
        Write("CarNum", settings.CarNum);
        Write("LeftArmLowerPos", settings.ArmLowerPos);
        Write("RightArmLowerPos", settings.ArmLowerPos);
        Write("LeftArmUpperPos", settings.ArmUpperPos);
        Write("RightArmUpperPos", settings.ArmUpperPos);
        Publish();
    }

    static Dictionary<string, FieldInfo> IoFields(object pilot, Type attribute) =>
        pilot.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => f.IsDefined(attribute, true))
            .ToDictionary(f => f.Name);

    /// <summary>Pose in mm, mm, degrees.</summary>
    public (double X, double Y, double Th) Pose
    {
        get { lock (_sync) return (_x, _y, _th * 180 / Math.PI); }
    }

    /// <summary>Body twist: m/s, m/s, rad/s.</summary>
    public (double Vx, double Vy, double Omega) Twist
    {
        get { lock (_sync) return (_vx, _vy, _w); }
    }

    public void Start()
    {
        _stop = false;
        _thread = new Thread(Loop) { IsBackground = true, Name = "ChassisSimulator" };
        _thread.Start();
    }

    public void Stop()
    {
        _stop = true;
        _thread?.Join();
    }

    void Loop()
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!_stop)
        {
            Thread.Sleep(Settings.CycleMs);
            double now = clock.Elapsed.TotalSeconds;
            try { Step(Math.Min(now - last, 0.1)); }
            catch (Exception e) { Console.WriteLine("[sim] " + e.Message); }
            last = now;
        }
    }

    /// <summary>Advances the vehicle by dt seconds and publishes the new state.</summary>
    public void Step(double dt)
    {
        lock (_sync)
        {
            double rate = Settings.SteerRateDegPerSecond * dt;
            double lag = Settings.SpeedResponseSeconds <= 0 ? 1 : Math.Min(1, dt / Settings.SpeedResponseSeconds);
            // Normal equations of the fit: module i at (px, py) m moving with v(cos a, sin a) gives
            // vix = vx - w*py and viy = vy + w*px.
            double a11 = 0, a13 = 0, a22 = 0, a23 = 0, a33 = 0, b1 = 0, b2 = 0, b3 = 0;
            for (int i = 0; i < _wheels.Length; i++)
            {
                var wheel = _wheels[i];
                float angle = wheel.FeedbackAngle;
                float command = Math.Clamp(wheel.GetSendAngle(), wheel.AngleLowerLimit, wheel.AngleUpperLimit);
                float step = (float)Math.Clamp(command - angle, -rate, rate);
                angle += step;
                // The lower layer caps each module's speed at the pilot's avoidance limit TheoryThresSpeed (m/s).
                float cap = Math.Max(0f, ReadFloat("TheoryThresSpeed"));
                float speed = wheel.FeedbackSpeed + (float)((Math.Clamp(wheel.GetSendSpeed(), -cap, cap) - wheel.FeedbackSpeed) * lag);
                if (!float.IsFinite(speed)) speed = 0;
                wheel.FeedbackAngle = angle;
                wheel.FeedbackSpeed = speed;

                // Drive wheels of the module: their difference steers it.
                double halfSpacing = (wheel as DiffSteerWheel)?.WheelDistance / 1000.0 ?? 0;
                double steerRate = dt > 0 ? step * Math.PI / 180 / dt : 0;
                _leftPos[i] += (speed - steerRate * halfSpacing) * dt * 1000;
                _rightPos[i] += (speed + steerRate * halfSpacing) * dt * 1000;

                double px = wheel.Position.X / 1000.0, py = wheel.Position.Y / 1000.0;
                double rad = angle * Math.PI / 180;
                double vix = speed * Math.Cos(rad), viy = speed * Math.Sin(rad);
                a11 += 1; a13 += -py; a22 += 1; a23 += px; a33 += py * py + px * px;
                b1 += vix; b2 += viy; b3 += -py * vix + px * viy;
            }
            // Solve [a11 0 a13; 0 a22 a23; a13 a23 a33] [vx vy w] = b by Cramer's rule.
            double[,] m = { { a11, 0, a13 }, { 0, a22, a23 }, { a13, a23, a33 } };
            double det = Det(m);
            if (Math.Abs(det) > 1e-12)
            {
                double[] b = { b1, b2, b3 };
                double[] v = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    var mk = (double[,])m.Clone();
                    for (int r = 0; r < 3; r++) mk[r, k] = b[r];
                    v[k] = Det(mk) / det;
                }
                (_vx, _vy, _w) = (v[0], v[1], v[2]);
            }
            double c = Math.Cos(_th), s = Math.Sin(_th);
            _x += (_vx * c - _vy * s) * dt * 1000;
            _y += (_vx * s + _vy * c) * dt * 1000;
            _th = Math.IEEERemainder(_th + _w * dt, 2 * Math.PI);

            // Clamp arms move at the commanded speed between their limits.
            _leftArm = Math.Clamp(_leftArm + ReadFloat("SpeedLArm") * dt, Settings.ArmLowerPos, Settings.ArmUpperPos);
            _rightArm = Math.Clamp(_rightArm + ReadFloat("SpeedRArm") * dt, Settings.ArmLowerPos, Settings.ArmUpperPos);
            Publish();
        }
    }

    static double Det(double[,] k) =>
        k[0, 0] * (k[1, 1] * k[2, 2] - k[1, 2] * k[2, 1]) -
        k[0, 1] * (k[1, 0] * k[2, 2] - k[1, 2] * k[2, 0]) +
        k[0, 2] * (k[1, 0] * k[2, 1] - k[1, 1] * k[2, 0]);

    void Publish()
    {
        long now = DateTime.Now.Ticks;
        DetourInterface.lastLocation = new Location
        {
            x = _x, y = _y, th = _th * 180 / Math.PI, tick = now, error = null, l_step = 0,
        };
        // The host's automatic-control state: on, with the velocity now commanded (m/s, m/s, deg/s).
        if (_pilot is MDCSToolBox.Clumsy.Pilot.BasicPilotBase host)
        {
            var command = Chassis.GetCarSpeed(false);
            host.ClumsyControl = true;
            (host.ClumsySpeedX, host.ClumsySpeedY, host.ClumsySpeedW) = (command.Vx, command.Vy, command.Vw);
        }
        Write("ActualBodyVx", (float)_vx);
        Write("ActualBodyVy", (float)_vy);
        Write("ActualBodyOmega", (float)_w);
        Write("ActualBodyVelocityValid", true);
        Write("ActualBodyVelocitySequence", _sequence = _sequence == int.MaxValue ? 1 : _sequence + 1);
        for (int i = 0; i < _wheels.Length; i++)
        {
            Write(_moduleNames[i] + "LActualPos", (float)_leftPos[i]);
            Write(_moduleNames[i] + "RActualPos", (float)_rightPos[i]);
        }
        Write("LeftArmActualPos", (float)_leftArm);
        Write("RightArmActualPos", (float)_rightArm);
        var dist = Settings.UltrasonicDistanceCm;
        for (int i = 0; i < 6 && i < dist.Length; i++) Write("UltrasonicDist" + (i + 1), dist[i]);
        Write("UltrasonicFrameValid", true);
        Write("UltrasonicRxSequence", ++_ultrasonicSequence);
        Write("UltrasonicRxMillis", _ultrasonicSequence * Settings.CycleMs);
        Write("UltrasonicMRxUnixMs", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The GA review's odometry packet: vx, vy (mm/s) and omega (mrad/s) as signed 16-bit fields, and the UTC
        // ms it was solved at, both words tagged alike in their top 16 bits (1..0xFFFF).
        long tag = (long)(_odometryTag = _odometryTag % 0xFFFF + 1) << 48;
        long Field(double v, int shift) => (long)(ushort)(short)Math.Round(v * 1000) << shift;
        Write("GaReviewOdomData", tag | Field(_vx, 0) | Field(_vy, 16) | Field(_w, 32));
        Write("GaReviewOdomTime", tag | DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Sets a lower-layer IO field of the pilot by name (the host copies IO by name).</summary>
    public void Write(string name, object value)
    {
        if (_lower.TryGetValue(name, out var field))
            field.SetValue(_pilot, Convert.ChangeType(value, field.FieldType));
    }

    /// <summary>Reads an upper-layer IO field of the pilot by name; 0 when the pilot has none.</summary>
    public float ReadFloat(string name) =>
        _upper.TryGetValue(name, out var field) ? Convert.ToSingle(field.GetValue(_pilot)) : 0f;
}
