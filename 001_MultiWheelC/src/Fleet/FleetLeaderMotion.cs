/*
 * Immutable snapshot of leader motion as two twists in the current follower frame. It also carries
 * the capture time, the age, held and current flags, and the age limit of the observation behind
 * them.
 */
using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

/// <summary>The trusted leader motion consumed by the follower controller.</summary>
public sealed record FleetLeaderMotion
{
    public Twist2D BaseVelocityInCurrentFollower { get; init; }
    public Twist2D CorrectedVelocityInCurrentFollower { get; init; }
    public DateTime TrustedCapturedAtUtc { get; init; }
    public double ObservationAgeSeconds { get; init; }
    public bool ObservationHeld { get; init; }
    public bool ObservationCurrent { get; init; }
    public double ObservationMaximumAgeSeconds { get; init; }
    public long BasedOnReportSequence { get; init; }
}
