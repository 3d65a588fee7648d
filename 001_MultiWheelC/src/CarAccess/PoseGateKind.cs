namespace MultiWheelC.CarAccess;

/// <summary>What the pose gate decided about one camera observation.</summary>
public enum PoseGateKind
{
    NoObservation,
    /// <summary>The same camera frame as the last one; nothing new.</summary>
    SameFrame,
    Accepted,
    /// <summary>A jump against the held pose; the held pose stays.</summary>
    Rejected,
    /// <summary>Consistent rejected observations replaced the held pose.</summary>
    Relocked
}
