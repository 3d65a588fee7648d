namespace MultiWheelC.TaskExecution;

/// <summary>Outcome of handing a new reference to a running control session.</summary>
public enum VehicleReferenceUpdateResult
{
    Pending,
    Applied,
    Rejected,
    Cancelled
}
