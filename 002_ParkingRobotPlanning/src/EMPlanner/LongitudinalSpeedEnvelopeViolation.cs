/*
 * Holds an immutable, read-only record of a speed-envelope violation: a candidate interval index,
 * a path position and the speed excess in meters per second.
 */
namespace ParkingRobot.Planning.EMPlanner;

internal readonly struct LongitudinalSpeedEnvelopeViolation
{
    internal LongitudinalSpeedEnvelopeViolation(
        int candidateIntervalIndex,
        double pathS,
        double speedExcessMetersPerSecond)
    {
        // Only this constructor sets the flag, so a default instance reads as no violation, with
        // every field zero.
        IsViolation = true;
        CandidateIntervalIndex = candidateIntervalIndex;
        PathS = pathS;
        SpeedExcessMetersPerSecond = speedExcessMetersPerSecond;
    }

    internal bool IsViolation { get; }
    internal int CandidateIntervalIndex { get; }
    internal double PathS { get; }
    internal double SpeedExcessMetersPerSecond { get; }
}
