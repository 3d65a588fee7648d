/*
 * Computes a closed-form jerk-limited stop in three phases: jerk to a peak deceleration, an
 * optional hold at that deceleration, and a release that brings acceleration and speed to zero
 * together. TryCalculate chooses the phase durations, and Integrate advances constant-jerk motion
 * through each phase. TryCalculateStoppingDistance exposes the distance alone.
 * MaximumInitialSpeedForDistance bisects over speed with that distance.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Closed-form jerk-limited stop from a progress speed and a signed acceleration (positive speeds
/// up): a jerk ramp to the peak deceleration, an optional constant-deceleration hold, and a release
/// ramp that reaches zero acceleration together with zero speed. The same profile serves any speed
/// change of the given magnitude.
/// </summary>
public static class JerkLimitedStoppingMath
{
    public static bool TryCalculate(
        double initialSpeedMetersPerSecond,
        double initialAccelerationMetersPerSecondSquared,
        double maximumDecelerationMetersPerSecondSquared,
        double maximumJerkMetersPerSecondCubed,
        out JerkLimitedStoppingProfile profile,
        out string failureReason)
    {
        profile = null;
        failureReason = string.Empty;
        double v0 = initialSpeedMetersPerSecond;
        double a0 = initialAccelerationMetersPerSecondSquared;
        double d = maximumDecelerationMetersPerSecondSquared;
        double j = maximumJerkMetersPerSecondCubed;
        if (!double.IsFinite(v0) || !double.IsFinite(a0) || !double.IsFinite(d) || !double.IsFinite(j) ||
            v0 < 0.0 || d <= 0.0 || j <= 0.0)
        {
            failureReason = "Jerk-limited stopping needs a finite nonnegative speed and positive deceleration and jerk limits.";
            return false;
        }

        // For a triangular profile from a0 to −peak and back to zero at jerk j, the total speed
        // change is (a0² − 2·peak²)/(2j). Setting it to −v0 gives peak² = j·v0 + a0²/2. Example:
        // v0 = 2, a0 = 0, j = 2 gives peak 2, with one second per ramp.
        double peak = Math.Sqrt(j * v0 + 0.5 * a0 * a0);
        if (a0 < 0.0 && peak < -a0)
        {
            // Already decelerating harder than a full stop needs: release at once; speed reaches
            // zero before the acceleration does.
            double discriminant = Math.Max(0.0, a0 * a0 - 2.0 * j * v0);
            // The release time is the earlier root of v0 + a0·t + j·t²/2 = 0, the first moment
            // speed reaches zero while acceleration ramps up toward zero. The discriminant is
            // floored at zero against rounding.
            double release = (-a0 - Math.Sqrt(discriminant)) / j;
            Integrate(0.0, a0, j, release, out double s, out double u, out double a);
            profile = new JerkLimitedStoppingProfile(s, release, Math.Max(0.0, u), a, 0.0, 0.0, release, -a0);
            return true;
        }

        double hold = 0.0;
        if (peak > d)
        {
            // When the ideal peak exceeds the limit, deceleration is capped and the remaining
            // speed is removed during a hold. Example: v0 = 1, a0 = 0, j = 1, d = 0.5 gives peak
            // 0.5. Each ramp removes 0.125 m/s, so the hold lasts (1 − 0.25)/0.5 = 1.5 s, and the
            // whole stop takes 2.5 s.
            peak = Math.Max(d, -a0);
            hold = Math.Max(0.0, (v0 + (a0 * a0 - 2.0 * peak * peak) / (2.0 * j)) / peak);
        }

        // The first ramp moves acceleration from a0 to −peak. Its duration is the gap divided by
        // the jerk.
        double first = Math.Abs(a0 + peak) / j;
        double firstJerk = a0 + peak >= 0.0 ? -j : j;
        double last = peak / j;
        Integrate(v0, a0, firstJerk, first, out double s1, out double u1, out double a1);
        Integrate(u1, a1, 0.0, hold, out double s2, out double u2, out double a2);
        Integrate(u2, a2, j, last, out double s3, out double u3, out double a3);
        profile = new JerkLimitedStoppingProfile(
            s1 + s2 + s3,
            first + hold + last,
            Math.Abs(u3) < 1e-9 ? 0.0 : u3,
            Math.Abs(a3) < 1e-9 ? 0.0 : a3,
            first,
            hold,
            last,
            peak);
        return true;
    }

    public static bool TryCalculateStoppingDistance(
        double initialSpeedMetersPerSecond,
        double initialAccelerationMetersPerSecondSquared,
        double maximumDecelerationMetersPerSecondSquared,
        double maximumJerkMetersPerSecondCubed,
        out double distanceMeters)
    {
        distanceMeters = double.NaN;
        if (!TryCalculate(initialSpeedMetersPerSecond, initialAccelerationMetersPerSecondSquared,
                maximumDecelerationMetersPerSecondSquared, maximumJerkMetersPerSecondCubed,
                out JerkLimitedStoppingProfile profile, out _))
        {
            return false;
        }

        distanceMeters = profile.DistanceMeters;
        return true;
    }

    /// <summary>
    /// Largest initial speed, at most upperBound, whose jerk-limited stop fits in the distance.
    /// </summary>
    public static double MaximumInitialSpeedForDistance(
        double distanceMeters,
        double initialAccelerationMetersPerSecondSquared,
        double maximumDecelerationMetersPerSecondSquared,
        double maximumJerkMetersPerSecondCubed,
        double upperBoundMetersPerSecond)
    {
        // A non-positive or NaN distance or upper bound gives 0.
        if (!(upperBoundMetersPerSecond > 0.0) || !(distanceMeters > 0.0))
        {
            return 0.0;
        }

        if (Fits(upperBoundMetersPerSecond))
        {
            return upperBoundMetersPerSecond;
        }

        // Bisection keeps low as the largest speed known to fit, or 0 if none has. Sixty halvings
        // narrow the bracket to the upper bound divided by 2^60.
        double low = 0.0;
        double high = upperBoundMetersPerSecond;
        for (int iteration = 0; iteration < 60; iteration++)
        {
            double middle = 0.5 * (low + high);
            if (Fits(middle))
            {
                low = middle;
            }
            else
            {
                high = middle;
            }
        }

        return low;

        bool Fits(double speed)
        {
            return TryCalculateStoppingDistance(speed, initialAccelerationMetersPerSecondSquared,
                       maximumDecelerationMetersPerSecondSquared, maximumJerkMetersPerSecondCubed,
                       out double distance) &&
                   distance <= distanceMeters;
        }
    }

    private static void Integrate(double u, double a, double jerk, double duration,
        out double distance, out double speed, out double acceleration)
    {
        distance = u * duration + 0.5 * a * duration * duration + jerk * duration * duration * duration / 6.0;
        speed = u + a * duration + 0.5 * jerk * duration * duration;
        acceleration = a + jerk * duration;
    }
}
