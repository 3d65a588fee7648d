namespace MultiWheelC.TaskExecution;

/// <summary>The scheduler's station locks as the Ackermann queue takes and releases them.</summary>
public interface IAckermannAuthorization
{
    Task<bool> TryLockAsync(int stationId, CancellationToken cancellationToken);

    Task LeaveAsync(int stationId, CancellationToken cancellationToken);
}
