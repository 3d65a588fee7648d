/*
 * Holds the end state and stage timing of a jerk-limited speed transition: distance, duration,
 * final speed and acceleration, and the lengths of the initial-jerk, constant-deceleration and
 * release stages plus the peak deceleration. Only code in this assembly can create it, and every
 * value is read-only afterwards.
 */
namespace ParkingRobot.Planning.EMPlanner;


/// <summary>
/// Stores a jerk-limited speed transition plus its stopping metadata.
/// </summary>
public sealed class JerkLimitedStoppingProfile
{
    /// <summary>
    /// Values are stored exactly as passed with no checks; callers that supply only the end state
    /// leave the four stage values at 0.0.
    /// </summary>
    internal JerkLimitedStoppingProfile(
        double distanceMeters,
        double durationSeconds,
        double finalSpeedMetersPerSecond,
        double finalAccelerationMetersPerSecondSquared,
        double initialJerkDurationSeconds = 0.0,
        double constantDecelerationDurationSeconds = 0.0,
        double releaseJerkDurationSeconds = 0.0,
        double peakDecelerationMetersPerSecondSquared = 0.0)
    {
        DistanceMeters = distanceMeters;
        DurationSeconds = durationSeconds;
        FinalSpeedMetersPerSecond = finalSpeedMetersPerSecond;
        FinalAccelerationMetersPerSecondSquared =
            finalAccelerationMetersPerSecondSquared;
        InitialJerkDurationSeconds = initialJerkDurationSeconds;
        ConstantDecelerationDurationSeconds =
            constantDecelerationDurationSeconds;
        ReleaseJerkDurationSeconds = releaseJerkDurationSeconds;
        PeakDecelerationMetersPerSecondSquared =
            peakDecelerationMetersPerSecondSquared;
    }

    public double DistanceMeters { get; }

    public double DurationSeconds { get; }

    public double FinalSpeedMetersPerSecond { get; }

    public double FinalAccelerationMetersPerSecondSquared { get; }

    public double InitialJerkDurationSeconds { get; }

    public double ConstantDecelerationDurationSeconds { get; }

    public double ReleaseJerkDurationSeconds { get; }

    public double PeakDecelerationMetersPerSecondSquared { get; }
}
