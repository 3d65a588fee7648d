namespace MultiWheelC.TaskExecution;

/// <summary>How a planned route leaves its start.</summary>
public enum AckermannStartApproachMode
{
    /// <summary>The vehicle is stopped at the source station and the route starts there.</summary>
    StopAtSource,
    /// <summary>The route starts with an approach from the vehicle's pose onto the road.</summary>
    Approach,
    /// <summary>The route continues the motion already running.</summary>
    Continuous
}
