/*
 * Vocabulary for choosing where a new trajectory starts, either the measured state or the previous
 * trajectory, and which check refused the previous one. Internal enums name outcomes for retained
 * peak motion, terminal ownership, violation dispatch and ownership recovery probes.
 */
namespace ParkingRobot.Planning.EMPlanner;

public enum TrajectoryHandoffSource
{
    MeasuredState,
    PreviousTrajectory
}
public enum TrajectoryHandoffRejectionReason
{
    None,
    MissingTrajectory,
    InvalidConfiguration,
    TrajectoryNotYetEffective,
    TrajectoryTooOld,
    SegmentMismatch,
    DirectionMismatch,
    TrackingErrorExceeded,
    GearBoundary,
    TerminalBoundary,
    HandoffBeyondTrajectory,
    SampleUnavailable
}
internal enum RetainedPeakMotionOutcome
{
    NotApplicable,
    Created,
    FailClosed
}
internal enum TerminalOwnershipFailureKind
{
    None,
    ExactDynamicsGate,
    Other
}
internal enum StructuredViolationDispatch
{
    Other,
    TerminalEnvelope,
    ExistingRisingSpanFailure,
    NewRisingSpan
}
internal enum OwnershipRecoveryProbeDisposition
{
    Retain,
    ContinueExactDynamicsReject,
    FailClosed
}
