namespace MultiWheelC.TaskExecution;

/// <summary>What the motion owner allows the session to do in one control cycle.</summary>
public enum VehicleControlCycleMode
{
    /// <summary>Wheels are being steered for the coming motion; nothing is driven.</summary>
    Preparing,
    /// <summary>Prepared and waiting to be released.</summary>
    Ready,
    Executing,
    /// <summary>Held at zero velocity; the reference is kept.</summary>
    Paused,
    /// <summary>The owner is neither preparing nor driving; nothing is submitted.</summary>
    Stop
}
