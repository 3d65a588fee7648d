/*
 * Builds a finite, time-based heading profile that takes the shorter way round from a start yaw to
 * a target yaw. The profile has an acceleration phase, an optional cruise phase and a deceleration
 * phase, bounded by the given limits. Create validates the inputs, the constructor derives the
 * phase lengths, and Sample evaluates heading, speed and acceleration at any non-negative time,
 * holding the target after the end.
 */
namespace MultiWheelC.TaskExecution;

/// <summary>One internal, finite, unwrapped angular reference in the world frame.</summary>
internal sealed class FleetAngularReference
{
    /// <summary>
    /// All four stay zero for a zero-angle turn, which gives a zero duration.
    /// </summary>
    private readonly double accelerationTime;
    private readonly double cruiseTime;
    private readonly double decelerationTime;
    private readonly double peakSpeed;

    private FleetAngularReference(double startYaw, double targetYaw, double speed, double acceleration, double deceleration)
    {
        // Both headings are normalized and the signed delta lies in (−π, π], so the profile never
        // turns more than half a revolution.
        StartYawRadians = Normalize(startYaw);
        TargetWorldYawRadians = Normalize(targetYaw);
        SignedDeltaYawRadians = ShortestDifference(TargetWorldYawRadians, StartYawRadians);
        MaximumAngularSpeedRadiansPerSecond = speed;
        MaximumAngularAccelerationRadiansPerSecondSquared = acceleration;
        MaximumAngularDecelerationRadiansPerSecondSquared = deceleration;
        double angle = Math.Abs(SignedDeltaYawRadians);
        if (angle == 0) return;
        // Peak is the triangular-profile speed v with v²/(2a) + v²/(2d) = angle, capped at the
        // limit; cruise covers the angle the ramps leave. Example: angle 1, a = d = 1, limit 0.5
        // give peak 0.5, ramps of 0.5 s, cruise 2 − 0.5 = 1.5 s and duration 2.5 s.
        peakSpeed = Math.Min(speed, Math.Sqrt(2 * angle / (1 / acceleration + 1 / deceleration)));
        accelerationTime = peakSpeed / acceleration;
        decelerationTime = peakSpeed / deceleration;
        cruiseTime = Math.Max(0, angle / peakSpeed - (accelerationTime + decelerationTime) / 2);
        // Rejects limits whose derived duration is not finite and positive.
        if (!double.IsFinite(DurationSeconds) || DurationSeconds <= 0 || peakSpeed <= 0)
            throw new ArgumentOutOfRangeException(nameof(speed), "Angular limits cannot form a finite time reference.");
    }

    public static FleetAngularReference Create(
        double startYawRadians,
        double targetWorldYawRadians,
        double maximumAngularSpeedRadiansPerSecond,
        double angularAccelerationRadiansPerSecondSquared,
        double angularDecelerationRadiansPerSecondSquared)
    {
        RequireFinite(startYawRadians, nameof(startYawRadians));
        RequireFinite(targetWorldYawRadians, nameof(targetWorldYawRadians));
        RequirePositive(maximumAngularSpeedRadiansPerSecond, nameof(maximumAngularSpeedRadiansPerSecond));
        RequirePositive(angularAccelerationRadiansPerSecondSquared, nameof(angularAccelerationRadiansPerSecondSquared));
        RequirePositive(angularDecelerationRadiansPerSecondSquared, nameof(angularDecelerationRadiansPerSecondSquared));
        return new FleetAngularReference(startYawRadians, targetWorldYawRadians, maximumAngularSpeedRadiansPerSecond,
            angularAccelerationRadiansPerSecondSquared, angularDecelerationRadiansPerSecondSquared);
    }

    public double StartYawRadians { get; }
    public double TargetWorldYawRadians { get; }
    public double SignedDeltaYawRadians { get; }
    public double MaximumAngularSpeedRadiansPerSecond { get; }
    public double MaximumAngularAccelerationRadiansPerSecondSquared { get; }
    public double MaximumAngularDecelerationRadiansPerSecondSquared { get; }
    /// <summary>
    /// Computed on each access from the three phase lengths.
    /// </summary>
    public double DurationSeconds => accelerationTime + cruiseTime + decelerationTime;

    public FleetAngularSample Sample(double timeSeconds)
    {
        RequireFinite(timeSeconds, nameof(timeSeconds));
        if (timeSeconds < 0) throw new ArgumentOutOfRangeException(nameof(timeSeconds));
        // The target is held with zero speed and acceleration, which covers every time for a
        // zero-angle reference.
        if (timeSeconds >= DurationSeconds)
            return new FleetAngularSample(StartYawRadians + SignedDeltaYawRadians, 0, 0);
        double angle;
        double speed;
        double acceleration;
        if (timeSeconds < accelerationTime)
        {
            acceleration = MaximumAngularAccelerationRadiansPerSecondSquared;
            speed = acceleration * timeSeconds;
            angle = 0.5 * speed * timeSeconds;
        }
        else if (timeSeconds < accelerationTime + cruiseTime)
        {
            acceleration = 0;
            speed = peakSpeed;
            angle = 0.5 * peakSpeed * accelerationTime + peakSpeed * (timeSeconds - accelerationTime);
        }
        else
        {
            // Computed backward from the end, so speed reaches zero exactly at DurationSeconds and
            // the angle reaches the full turn.
            double remaining = DurationSeconds - timeSeconds;
            acceleration = -MaximumAngularDecelerationRadiansPerSecondSquared;
            speed = -acceleration * remaining;
            angle = Math.Abs(SignedDeltaYawRadians) - 0.5 * speed * remaining;
        }
        // Angles are built as magnitudes and signed once by the turn direction.
        double direction = Math.Sign(SignedDeltaYawRadians);
        return new FleetAngularSample(StartYawRadians + direction * angle, direction * speed, direction * acceleration);
    }

    /// <summary>
    /// Returns target minus source wrapped to (−π, π]. Results within 1e-12 of a half turn are
    /// forced to +π, so a half turn always resolves as positive.
    /// </summary>
    internal static double ShortestDifference(double target, double source)
    {
        double delta = Normalize(Normalize(target) - Normalize(source));
        return Math.Abs(Math.Abs(delta) - Math.PI) <= 1e-12 ? Math.PI : delta;
    }
    /// <summary>
    /// Atan2 of the sine and cosine wraps any finite angle into [−π, π].
    /// </summary>
    private static double Normalize(double angle) => Math.Atan2(Math.Sin(angle), Math.Cos(angle));
    private static void RequireFinite(double value, string name)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(name);
    }
    private static void RequirePositive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(name);
    }
}
