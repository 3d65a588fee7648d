/*
 * Plans longitudinal speed changes as short lists of constant-jerk phases and replays them with
 * exact cubic kinematics. TryCreateMinimumDuration finds the fastest jerk-bounded move from a
 * speed and acceleration to a target speed. It either drives an overshooting acceleration through
 * zero and back, or maps the problem onto JerkLimitedStoppingMath.
 * TryCreateZeroAccelerationTransitionForDuration instead fits a speed change into a fixed time,
 * with zero net change in acceleration. The Integrate overloads apply phases in list order to a
 * path, speed and acceleration state, so callers can check where a phase list ends and its peak
 * acceleration.
 */
using System;
using System.Collections.Generic;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// A constant-jerk portion of a longitudinal speed transition.
/// </summary>
internal readonly struct BoundedJerkMotionPhase
{
    /// <summary>
    /// Performs no validation; the builders below produce only non-negative durations.
    /// </summary>
    internal BoundedJerkMotionPhase(double jerk, double duration)
    {
        JerkMetersPerSecondCubed = jerk;
        DurationSeconds = duration;
    }

    /// <summary>
    /// Path-time derivative of acceleration in meters per second cubed.
    /// </summary>
    internal double JerkMetersPerSecondCubed { get; }

    /// <summary>
    /// Non-negative phase duration in seconds.
    /// </summary>
    internal double DurationSeconds { get; }
}

/// <summary>
/// Stateless helpers; NumericTolerance is the one absolute slack used both in limit comparisons and
/// for dropping negligible phases.
/// </summary>
internal static class BoundedJerkSpeedTransitionMath
{
    private const double NumericTolerance = 1.0e-12;

    /// <summary>
    /// Builds the shortest first-order transition from a known longitudinal
    /// state to the target speed.  Finite switching profiles retain their
    /// reachable zero-acceleration plateau; the half-jerk triangle handles only
    /// solutions below that plateau.  Signs are relative to traversal, so the
    /// same algebra applies to reverse profiles.
    /// </summary>
    internal static bool TryCreateMinimumDuration(
        double startSpeed,
        double startAcceleration,
        double targetSpeed,
        double maximumAcceleration,
        double maximumDeceleration,
        double maximumJerk,
        out IReadOnlyList<BoundedJerkMotionPhase>? phases,
        out string failureReason)
    {
        phases = null;
        failureReason = string.Empty;
        // Rejects non-finite or negative speeds, non-positive limits and a start acceleration
        // beyond its directional limit; the tolerance lets an acceleration sitting on a limit
        // after rounding pass.
        if (!IsFinite(startSpeed) || startSpeed < 0.0 ||
            !IsFinite(startAcceleration) || !IsFinite(targetSpeed) || targetSpeed < 0.0 ||
            !IsPositiveFinite(maximumAcceleration) ||
            !IsPositiveFinite(maximumDeceleration) ||
            !IsPositiveFinite(maximumJerk) ||
            startAcceleration > maximumAcceleration + NumericTolerance ||
            startAcceleration < -maximumDeceleration - NumericTolerance)
        {
            failureReason = "Bounded-jerk transition inputs are outside finite longitudinal bounds.";
            return false;
        }

        // Already at the target with no acceleration, an empty phase list is a valid zero-duration
        // transition.
        if (Math.Abs(targetSpeed - startSpeed) <= NumericTolerance &&
            Math.Abs(startAcceleration) <= NumericTolerance)
        {
            phases = Array.Empty<BoundedJerkMotionPhase>();
            return true;
        }

        // directionSign is 0 when the start acceleration is exactly zero, which makes both
        // travelledSpeedChange and the threshold zero, so the switching branch below is skipped.
        var directionSign = Math.Sign(startAcceleration);
        var travelledSpeedChange = directionSign * (targetSpeed - startSpeed);
        // Speed gained while ramping the current acceleration to zero at full jerk, a0²/(2j); e.g.
        // a0 = 1 m/s² and j = 2 m/s³ give 0.25 m/s.
        var switchingSpeedThreshold = startAcceleration * startAcceleration / (2.0 * maximumJerk);
        // A negative current acceleration is inherent motion. It must be
        // released before another traversal-direction speed reversal.
        if (startAcceleration < 0.0 && startSpeed + NumericTolerance < switchingSpeedThreshold)
        {
            failureReason = "The current negative acceleration cannot be released before speed crosses zero.";
            return false;
        }

        // Target lies in the direction of the current acceleration but nearer than the release
        // threshold, so releasing alone would overshoot. E.g. a0 = 1, j = 2 (threshold 0.25),
        // target 0.1 m/s above start, limit above 0.548: peak is √(2·0.15) ≈ 0.548, hold is zero,
        // phases are jerk −2 for 0.774 s then +2 for 0.274 s.
        if (travelledSpeedChange >= 0.0 &&
            travelledSpeedChange < switchingSpeedThreshold)
        {
            // Unclamped, this peak makes the hold computed next exactly zero; only when the
            // directional limit clamps the peak does a positive hold cover the rest.
            var peakMagnitude = Math.Min(
                directionSign > 0.0 ? maximumDeceleration : maximumAcceleration,
                Math.Sqrt(maximumJerk * (switchingSpeedThreshold - travelledSpeedChange)));
            // Hold length from the balance threshold − travelled = peak²/j + peak·T, the speed
            // change of the three phases; Math.Max absorbs rounding below zero.
            var constantDuration = Math.Max(
                0.0,
                (switchingSpeedThreshold - travelledSpeedChange - peakMagnitude * peakMagnitude /
                    maximumJerk) / peakMagnitude);
            var switchingPhases = new List<BoundedJerkMotionPhase>(3);
            // First ramp runs from the start acceleration through zero to the opposite peak, hence
            // (|a0| + peak)/j.
            Append(
                switchingPhases,
                -directionSign * maximumJerk,
                (Math.Abs(startAcceleration) + peakMagnitude) / maximumJerk);
            Append(switchingPhases, 0.0, constantDuration);
            Append(switchingPhases, directionSign * maximumJerk, peakMagnitude / maximumJerk);
            phases = switchingPhases;
            return true;
        }

        // Remaining cases: the target is beyond the release threshold or on the other side. The
        // problem is folded into a non-negative speed range, and in both branches
        // initialAcceleration is positive when the current acceleration works against the
        // requested change.
        var isSpeedIncrease = targetSpeed >= startSpeed;
        var speedRange = isSpeedIncrease ? targetSpeed - startSpeed : startSpeed - targetSpeed;
        var initialAcceleration = isSpeedIncrease ? -startAcceleration : startAcceleration;
        var accelerationLimit = isSpeedIncrease ? maximumAcceleration : maximumDeceleration;
        // The three durations come from the stopping calculation; its failure reason is passed out
        // unchanged.
        if (!JerkLimitedStoppingMath.TryCalculate(
                speedRange,
                initialAcceleration,
                accelerationLimit,
                maximumJerk,
                out var profile,
                out failureReason))
        {
            return false;
        }

        // Jerk signs are unfolded: an increase ramps with +j, holds, and releases with −j, and a
        // decrease mirrors this. Append drops negligible phases, so the list may hold fewer than
        // three entries.
        var sign = isSpeedIncrease ? 1.0 : -1.0;
        var nonConstantPhases = new List<BoundedJerkMotionPhase>(3);
        Append(nonConstantPhases, sign * maximumJerk, profile.InitialJerkDurationSeconds);
        Append(nonConstantPhases, 0.0, profile.ConstantDecelerationDurationSeconds);
        Append(nonConstantPhases, -sign * maximumJerk, profile.ReleaseJerkDurationSeconds);
        phases = nonConstantPhases;
        return true;
    }

    /// <summary>
    /// Builds the symmetric bounded-jerk transition used when a longitudinal
    /// speed change must occupy a prescribed path interval. Positive speed
    /// change uses positive acceleration first. For a negative speed change,
    /// the roles of maximum acceleration and deceleration are interchanged by
    /// the caller so the positive and negative cases remain mathematically
    /// symmetric. If a triangular acceleration profile would exceed the
    /// directional acceleration limit, a constant-acceleration phase is held
    /// between the two jerk ramps.
    /// </summary>
    internal static bool TryCreateZeroAccelerationTransitionForDuration(
        double startSpeed,
        double targetSpeed,
        double duration,
        double directionalAccelerationLimit,
        double maximumJerk,
        out IReadOnlyList<BoundedJerkMotionPhase>? phases,
        out string failureReason)
    {
        phases = null;
        failureReason = string.Empty;
        if (!IsFinite(startSpeed) || startSpeed < 0.0 ||
            !IsFinite(targetSpeed) || targetSpeed < 0.0 ||
            !IsPositiveFinite(duration) ||
            !IsPositiveFinite(directionalAccelerationLimit) ||
            !IsPositiveFinite(maximumJerk))
        {
            failureReason = "Bounded-jerk prescribed-duration inputs are outside finite longitudinal bounds.";
            return false;
        }

        // An exact zero change becomes one coasting phase spanning the whole duration.
        var speedChange = Math.Abs(targetSpeed - startSpeed);
        if (speedChange == 0.0)
        {
            phases = new[] { new BoundedJerkMotionPhase(0.0, duration) };
            return true;
        }

        var direction = Math.Sign(targetSpeed - startSpeed);
        // Triangular profile when its peak acceleration 2Δv/T fits the limit; jerk 4Δv/T² reaches
        // that peak at T/2 and returns to zero at T. E.g. Δv = 1 m/s and T = 2 s give peak 1 m/s²
        // and jerk 1 m/s³ for 1 s each.
        if (2.0 * speedChange / duration <= directionalAccelerationLimit)
        {
            var jerk = 4.0 * speedChange / (duration * duration);
            if (jerk > maximumJerk + NumericTolerance)
            {
                failureReason = "The prescribed duration requires jerk above the bounded-jerk limit.";
                return false;
            }

            phases = Pair(
                direction * jerk,
                duration * 0.5,
                -direction * jerk,
                duration * 0.5);
            return true;
        }

        // Trapezoid: ramps of length q to the limit a, held for T − 2q, change speed by a(T − q),
        // so q = T − Δv/a. E.g. Δv = 3, T = 2, a = 2 give q = 0.5 s, a 1 s hold and jerk 4 m/s³.
        var quarterDuration = duration - speedChange / directionalAccelerationLimit;
        var zeroAccelerationDuration = duration - 2.0 * quarterDuration;
        var jerkMagnitude = directionalAccelerationLimit / quarterDuration;
        // q ≤ 0 means holding the limit for the whole duration still falls short; a negative hold
        // or a jerk above the bound also makes the duration unreachable.
        if (quarterDuration <= 0.0 || zeroAccelerationDuration < -NumericTolerance ||
            jerkMagnitude > maximumJerk + NumericTolerance)
        {
            failureReason = "The prescribed duration is unreachable within bounded acceleration and jerk limits.";
            return false;
        }

        phases = Triple(
            direction * jerkMagnitude,
            quarterDuration,
            0.0,
            Math.Max(0.0, zeroAccelerationDuration),
            -direction * jerkMagnitude,
            quarterDuration);
        return true;
    }

    /// <summary>
    /// Acceleration is linear within a phase, so its extremes lie at phase boundaries and the
    /// running maximum over the start state and each phase end is the exact peak |acceleration|. An
    /// empty list returns the start state.
    /// </summary>
    internal static void Integrate(
        IReadOnlyList<BoundedJerkMotionPhase> phases,
        double initialPathS,
        double initialSpeed,
        double initialAcceleration,
        out double pathS,
        out double speed,
        out double acceleration,
        out double maximumAbsoluteAcceleration)
    {
        if (phases == null)
        {
            throw new ArgumentNullException(nameof(phases));
        }

        pathS = initialPathS;
        speed = initialSpeed;
        acceleration = initialAcceleration;
        maximumAbsoluteAcceleration = Math.Abs(acceleration);
        for (var index = 0; index < phases.Count; index++)
        {
            Integrate(phases[index], ref pathS, ref speed, ref acceleration);
            maximumAbsoluteAcceleration = Math.Max(
                maximumAbsoluteAcceleration,
                Math.Abs(acceleration));
        }
    }

    /// <summary>
    /// Closed-form constant-jerk kinematics. Order matters: path uses the old speed and
    /// acceleration and speed uses the old acceleration, so reordering the three updates changes
    /// the result.
    /// </summary>
    internal static void Integrate(
        BoundedJerkMotionPhase phase,
        ref double pathS,
        ref double speed,
        ref double acceleration)
    {
        var jerk = phase.JerkMetersPerSecondCubed;
        var duration = phase.DurationSeconds;
        pathS += speed * duration + 0.5 * acceleration * duration * duration + jerk * duration * duration * duration / 6.0;
        speed += acceleration * duration + 0.5 * jerk * duration * duration;
        acceleration += jerk * duration;
    }

    private static IReadOnlyList<BoundedJerkMotionPhase> Pair(
        double firstJerk,
        double firstDuration,
        double secondJerk,
        double secondDuration)
        => new[]
        {
            new BoundedJerkMotionPhase(firstJerk, firstDuration),
            new BoundedJerkMotionPhase(secondJerk, secondDuration)
        };

    private static IReadOnlyList<BoundedJerkMotionPhase> Triple(
        double firstJerk,
        double firstDuration,
        double secondJerk,
        double secondDuration,
        double thirdJerk,
        double thirdDuration)
        => new[]
        {
            new BoundedJerkMotionPhase(firstJerk, firstDuration),
            new BoundedJerkMotionPhase(secondJerk, secondDuration),
            new BoundedJerkMotionPhase(thirdJerk, thirdDuration)
        };

    /// <summary>
    /// Drops phases no longer than NumericTolerance, so rounding slivers do not appear as separate
    /// phases.
    /// </summary>
    private static void Append(
        List<BoundedJerkMotionPhase> phases,
        double jerk,
        double duration)
    {
        if (duration > NumericTolerance)
        {
            phases.Add(new BoundedJerkMotionPhase(jerk, duration));
        }
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static bool IsPositiveFinite(double value)
    {
        return IsFinite(value) && value > 0.0;
    }
}
