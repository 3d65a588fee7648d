/*
 * Immutable fleet execution state; StopRevision and StopCommandSequence sit outside the positional
 * parameters and stay 0 unless set by an initializer or with-expression.
 */
namespace MultiWheelC.Fleet;

public sealed record FleetExecutionSnapshot(
    Guid WriterId,
    long Generation,
    FleetSetup Setup,
    Guid SessionId,
    FleetRuntimeState State,
    long MotionRevision,
    long AppliedStartRequestId,
    long AppliedStopRequestId,
    bool IsStopConfirmed,
    string LastError,
    string ObservationPauseReason,
    bool IsCurrent,
    bool MotionAllowed)
{
    public long StopRevision { get; init; }
    public long StopCommandSequence { get; init; }
}
