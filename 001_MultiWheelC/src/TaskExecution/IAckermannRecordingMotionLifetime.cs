namespace MultiWheelC.TaskExecution;

/// <summary>A motion executor whose motion recording finishes after the motion itself.</summary>
public interface IAckermannRecordingMotionLifetime
{
    /// <summary>Completes once the recording of the last motion is closed.</summary>
    Task RecordingCleanupCompletion { get; }
}
