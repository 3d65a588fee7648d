namespace VehicleMotionControl.Chassis.MultiSteer
{
    /// <summary>
    /// 多舵轮目标生成及其上层输出的状态。
    /// The generator returns Idle, AligningAndSpinning, ReversalPaused, Running, SpeedLimited,
    /// Prepared and Unreachable. The other members are set or read by the callers' own layers.
    /// </summary>
    public enum MultiSteerSetpointStatus
    {
        /// <summary>Zero request, every module speed is zero.</summary>
        Idle,

        /// <summary>Modules are turning to their targets; every speed and the body rate are zero.</summary>
        AligningAndSpinning,

        /// <summary>A module must change its rolling direction; this frame holds every speed at zero.</summary>
        ReversalPaused,

        /// <summary>Modules are aligned and carry the requested speeds.</summary>
        Running,

        /// <summary>The speeds were limited this step by the ramp, the speed limits or a misaligned module.</summary>
        SpeedLimited,

        /// <summary>AlignWheels or PrepareRotation has every module within tolerance at zero speed.</summary>
        Prepared,

        /// <summary>No module angle within the steering limits realises the request.</summary>
        Unreachable,

        Halted,
        NotReady,
        TimedOut,
        Saturated,
        Rejected,
        Submitted,
        Blocked,
        Stopped
    }
}
