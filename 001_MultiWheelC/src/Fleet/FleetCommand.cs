/*
 * Immutable fleet command record. Its required members must be set in every object initializer.
 * Kind is stored beside nullable payloads (setup, desired follower velocity, leader motion), which
 * stay null unless assigned.
 */
using VehicleMotionControl.Primitives;

namespace MultiWheelC.Fleet;

public sealed record FleetCommand
{
    /// <summary>
    /// Defaults to 12 when an initializer omits it, and being init-only it cannot change
    /// afterwards.
    /// </summary>
    public int Version { get; init; } = 12;
    public required Guid SessionId { get; init; }
    public required long Sequence { get; init; }
    public required int LeaderVehicleId { get; init; }
    public required int FollowerVehicleId { get; init; }
    public required FleetCommandKind Kind { get; init; }
    public Guid PreviousSessionId { get; init; }
    public long ConfigurationReportSequence { get; init; }
    public FleetSetup? Setup { get; init; }
    public Twist2D? VelocityInDesiredFollower { get; init; }
    public FleetLeaderMotion? LeaderMotion { get; init; }
    public long MotionRevision { get; init; }
    public bool AllowMotion { get; init; }
    public bool LayoutEstablished { get; init; }
    public double? AvoidanceSpeedMetersPerSecond { get; init; }
}
