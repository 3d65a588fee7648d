// Stand-in for the lower "cart" host's MDCSToolBox.Medulla.Chassis.MultiWheel.MultiWheelCartDefinition (see README.md,
// "Stand-ins"): the multi-wheel cart's inherited fields (geometry, steering PIDs, the four diff-steer modules' target and
// measured angles and speeds, drive codes) and ChassisInit, which builds Chassis from ../chassis.json (format in README).
using System.Numerics;
using System.Text.Json;
using CartActivator;
using CommonUsage.Chassis;
using MDCSToolBox.Commons.Controllers;

namespace MDCSToolBox.Medulla.Chassis.MultiWheel;

public abstract class MultiWheelCartDefinition : BasicCartDefinition
{
    [AsInitParam(desc = "车轮直径mm")] public float WheelDiameter;
    [AsInitParam(desc = "减速比")] public float ReductionRatio;
    public MultiWheelChassis Chassis;

    public PIDController LeftFrontPid, LeftRearPid, RightFrontPid, RightRearPid;
    [AsInitParam(desc = "差速转向Kp")] public float DiffSteerKp = 0.01f;
    [AsInitParam(desc = "差速转向Ki")] public float DiffSteerKi;
    [AsInitParam(desc = "差速转向Kd")] public float DiffSteerKd;
    [AsInitParam(desc = "差速转向积分上限")] public float DiffSteerMaxI;
    [AsInitParam(desc = "差速转向死区°")] public float DiffSteerDeadZone = 0.2f;
    [AsInitParam(desc = "差速转向输出上限m/s")] public float DiffSteerThresh = 0.2f;
    [AsInitParam(desc = "差速转向输出加速度")] public float DiffSteerSpeedAcc;

    // Steering angles in degrees: target, measured, encoder bias.
    [IOObjectMonitor] public float ThLeftFront, ThLeftRear, ThRightFront, ThRightRear;
    [IOObjectMonitor] public float ActualThLeftFront, ActualThLeftRear, ActualThRightFront, ActualThRightRear;
    [AsInitParam] public float ThBiasLeftFront, ThBiasLeftRear, ThBiasRightFront, ThBiasRightRear;

    // Module speeds and their left/right drive wheels (m/s): targets from the chassis, measured from the drives.
    [IOObjectMonitor] public float SpeedLeftFront, SpeedLeftRear, SpeedRightFront, SpeedRightRear;
    [IOObjectMonitor] public float SpeedLeftFrontLeft, SpeedLeftFrontRight, SpeedLeftRearLeft, SpeedLeftRearRight;
    [IOObjectMonitor] public float SpeedRightFrontLeft, SpeedRightFrontRight, SpeedRightRearLeft, SpeedRightRearRight;
    [IOObjectMonitor] public float ActualSpeedLeftFront, ActualSpeedLeftRear, ActualSpeedRightFront, ActualSpeedRightRear;
    [IOObjectMonitor] public float ActualSpeedLeftFrontLeft, ActualSpeedLeftFrontRight, ActualSpeedLeftRearLeft, ActualSpeedLeftRearRight;
    [IOObjectMonitor] public float ActualSpeedRightFrontLeft, ActualSpeedRightFrontRight, ActualSpeedRightRearLeft, ActualSpeedRightRearRight;

    [IOObjectMonitor] public int LeftFrontLeftStateCode, LeftFrontRightStateCode, LeftRearLeftStateCode, LeftRearRightStateCode;
    [IOObjectMonitor] public int RightFrontLeftStateCode, RightFrontRightStateCode, RightRearLeftStateCode, RightRearRightStateCode;
    [IOObjectMonitor] public int LeftFrontLeftErrorCode, LeftFrontRightErrorCode, LeftRearLeftErrorCode, LeftRearRightErrorCode;
    [IOObjectMonitor] public int RightFrontLeftErrorCode, RightFrontRightErrorCode, RightRearLeftErrorCode, RightRearRightErrorCode;
    [IOObjectMonitor] public int LeftFrontErrorCode, LeftRearErrorCode, RightFrontErrorCode, RightRearErrorCode;

    /// <summary>
    /// Reads ../chassis.json (against the working directory) into Chassis: four diff-steer modules named LF, LR, RF,
    /// RR whose angle and speed commands land in Th*/Speed* of this cart, and one steering PID per module on its
    /// measured angle.
    /// </summary>
    public override void ChassisInit()
    {
        var file = JsonSerializer.Deserialize<ChassisFile>(File.ReadAllText(Path.Combine("..", "chassis.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
        var wheels = new List<SteerWheel>();
        foreach (var w in file.Wheels)
        {
            wheels.Add(new CartDiffSteerWheel(this, w.Name)
            {
                Position = new Vector2(w.X, w.Y),
                PhysicalPosition = new Vector2(w.X, w.Y),
                WheelDistance = w.WheelDistance,
                AngleLowerLimit = w.AngleLowerLimit,
                AngleUpperLimit = w.AngleUpperLimit,
                AngleLimitMarginDeg = w.AngleLimitMarginDeg,
            });
        }
        Chassis = new MultiWheelChassis(wheels)
        {
            MaxSpeed = file.MaxSpeed,
            AccPerSecond = file.AccPerSecond,
            DeAccPerSecond = file.DeAccPerSecond,
        };
        LeftFrontPid = NewSteeringPid(() => ActualThLeftFront);
        LeftRearPid = NewSteeringPid(() => ActualThLeftRear);
        RightFrontPid = NewSteeringPid(() => ActualThRightFront);
        RightRearPid = NewSteeringPid(() => ActualThRightRear);
    }

    private PIDController NewSteeringPid(Func<float> measured) =>
        new(measured, DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh, 0);

    private sealed class ChassisFile
    {
        public float MaxSpeed { get; set; } = 1;
        public float AccPerSecond { get; set; } = 0.5f;
        public float DeAccPerSecond { get; set; } = 0.8f;
        public List<WheelEntry> Wheels { get; set; } = new();
    }

    private sealed class WheelEntry
    {
        public string Name { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float WheelDistance { get; set; }
        public float AngleLowerLimit { get; set; } = -180;
        public float AngleUpperLimit { get; set; } = 180;
        public float AngleLimitMarginDeg { get; set; }
    }

    /// <summary>A chassis module whose commands are the cart's fields: angle → Th*, speed → Speed* and both drive wheels.</summary>
    private sealed class CartDiffSteerWheel : DiffSteerWheel
    {
        private readonly MultiWheelCartDefinition _cart;
        private readonly string _name;

        public CartDiffSteerWheel(MultiWheelCartDefinition cart, string name)
        {
            _cart = cart;
            _name = name;
        }

        public override void WriteAngle(float degrees)
        {
            base.WriteAngle(degrees);
            switch (_name)
            {
                case "LF": _cart.ThLeftFront = degrees; break;
                case "LR": _cart.ThLeftRear = degrees; break;
                case "RF": _cart.ThRightFront = degrees; break;
                case "RR": _cart.ThRightRear = degrees; break;
            }
        }

        public override void SpeedWriter(float metersPerSecond)
        {
            base.SpeedWriter(metersPerSecond);
            float v = metersPerSecond;
            switch (_name)
            {
                case "LF": _cart.SpeedLeftFront = _cart.SpeedLeftFrontLeft = _cart.SpeedLeftFrontRight = v; break;
                case "LR": _cart.SpeedLeftRear = _cart.SpeedLeftRearLeft = _cart.SpeedLeftRearRight = v; break;
                case "RF": _cart.SpeedRightFront = _cart.SpeedRightFrontLeft = _cart.SpeedRightFrontRight = v; break;
                case "RR": _cart.SpeedRightRear = _cart.SpeedRightRearLeft = _cart.SpeedRightRearRight = v; break;
            }
        }
    }
}
