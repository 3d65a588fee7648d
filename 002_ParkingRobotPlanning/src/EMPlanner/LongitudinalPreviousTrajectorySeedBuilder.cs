/*
 * Turns a previous trajectory into a position-and-speed seed for the next longitudinal
 * optimization. Build first checks that the previous trajectory, current path and new knot times
 * fit together. For each new knot time it shifts the time onto the previous trajectory's clock,
 * interpolates position and speed there, and projects the position onto the current path without
 * letting path S decrease. Any failed check or step, including a thrown exception, yields the
 * shared empty seed instead of a partial one. The seed copies its inputs into read-only lists
 * after rejecting mismatched counts and non-finite or negative values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Immutable, caller-independent seed for one longitudinal optimization.
/// </summary>
public sealed class LongitudinalPreviousTrajectorySeed
{
    /// <summary>
    /// Shared zero-sample seed returned for every rejected or incompatible input.
    /// </summary>
    private static readonly LongitudinalPreviousTrajectorySeed empty =
        new(Array.Empty<double>(), Array.Empty<double>());

    /// <summary>
    /// Validates paired samples element by element: counts must match and every value must be
    /// finite and non-negative, otherwise it throws before storing anything. Values are copied, so
    /// later changes to the caller's lists do not reach the seed.
    /// </summary>
    public LongitudinalPreviousTrajectorySeed(
        IReadOnlyList<double> pathS,
        IReadOnlyList<double> progressSpeedMetersPerSecond)
    {
        if (pathS is null)
        {
            throw new ArgumentNullException(nameof(pathS));
        }

        if (progressSpeedMetersPerSecond is null)
        {
            throw new ArgumentNullException(nameof(progressSpeedMetersPerSecond));
        }

        if (pathS.Count != progressSpeedMetersPerSecond.Count)
        {
            throw new ArgumentException(
                "Previous path-S and progress-speed samples must have matching counts.");
        }

        var pathValues = new List<double>(pathS.Count);
        var speedValues = new List<double>(progressSpeedMetersPerSecond.Count);
        for (int i = 0; i < pathS.Count; i++)
        {
            if (!IsFinite(pathS[i]) || pathS[i] < 0d ||
                !IsFinite(progressSpeedMetersPerSecond[i]) ||
                progressSpeedMetersPerSecond[i] < 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(pathS));
            }

            pathValues.Add(pathS[i]);
            speedValues.Add(progressSpeedMetersPerSecond[i]);
        }

        PathS = new ReadOnlyCollection<double>(pathValues);
        ProgressSpeedMetersPerSecond = new ReadOnlyCollection<double>(speedValues);
    }

    public IReadOnlyList<double> PathS { get; }

    public IReadOnlyList<double> ProgressSpeedMetersPerSecond { get; }

    public static LongitudinalPreviousTrajectorySeed Empty => empty;

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

/// <summary>
/// Pure validator and reparameterizer for a previous admissible longitudinal solution.
/// </summary>
public sealed class LongitudinalPreviousTrajectorySeedBuilder
{
    /// <summary>
    /// Tolerance for time bounds, near-zero segment lengths, path S ordering and near-equal
    /// distances.
    /// </summary>
    private const double ProjectionTolerance = 1e-10;

    /// <summary>
    /// A missing knot schedule gives the empty seed; otherwise its knot times go to the list
    /// overload.
    /// </summary>
    public LongitudinalPreviousTrajectorySeed Build(
        EmTrajectory? previous,
        LateralPath currentPath,
        DateTimeOffset newEffectiveAtUtc,
        LongitudinalKnotSchedule? knotSchedule,
        int segmentIndex,
        TravelDirection direction)
    {
        if (knotSchedule is null)
        {
            return LongitudinalPreviousTrajectorySeed.Empty;
        }

        return Build(
            previous,
            currentPath,
            newEffectiveAtUtc,
            knotSchedule.KnotTimes,
            segmentIndex,
            direction);
    }

    /// <summary>
    /// All-or-nothing: a single knot that cannot be interpolated or projected discards the whole
    /// seed.
    /// </summary>
    public LongitudinalPreviousTrajectorySeed Build(
        EmTrajectory? previous,
        LateralPath currentPath,
        DateTimeOffset newEffectiveAtUtc,
        IReadOnlyList<double> newKnotTimes,
        int segmentIndex,
        TravelDirection direction)
    {
        try
        {
            if (!IsCompatible(
                previous,
                currentPath,
                newKnotTimes,
                segmentIndex,
                direction))
            {
                return LongitudinalPreviousTrajectorySeed.Empty;
            }

            var pathValues = new List<double>(newKnotTimes.Count);
            var speedValues = new List<double>(newKnotTimes.Count);
            double previousProjection = double.NegativeInfinity;
            for (int i = 0; i < newKnotTimes.Count; i++)
            {
                // Maps a knot time onto the previous trajectory's clock. Example: if the new plan
                // takes effect 0.3 s after the previous one and the knot is at 0.5 s, the previous
                // trajectory is sampled 0.8 s from its start.
                double previousTime =
                    (newEffectiveAtUtc
                        .AddSeconds(newKnotTimes[i]) -
                        previous!.Metadata.EffectiveAtUtc)
                    .TotalSeconds;
                if (!TryInterpolate(
                        previous.Points,
                        previousTime,
                        out InterpolatedPreviousSample sample) ||
                    !TryProjectMonotonically(
                        currentPath,
                        sample.X,
                        sample.Y,
                        previousProjection,
                        out double projected))
                {
                    return LongitudinalPreviousTrajectorySeed.Empty;
                }

                pathValues.Add(projected);
                // Stores speed magnitude, since the seed requires non-negative speeds and the
                // direction has already been checked to match.
                speedValues.Add(Math.Abs(sample.SignedSpeedMetersPerSecond));
                // Each projection becomes the lower bound for the next knot, keeping seed path S
                // non-decreasing.
                previousProjection = projected;
            }

            return new LongitudinalPreviousTrajectorySeed(
                pathValues,
                speedValues);
        }
        catch
        {
            // Any exception thrown while building, including from the seed constructor, becomes
            // the empty seed.
            return LongitudinalPreviousTrajectorySeed.Empty;
        }
    }

    /// <summary>
    /// Rejects null inputs, a negative segment index, an undefined direction, and an unvalidated
    /// path or one with fewer than two points. Also rejects a previous trajectory with fewer than
    /// two points or from another segment or direction. Knot times must be non-empty, finite,
    /// non-negative and strictly increasing. Previous points need a matching direction, finite
    /// values and strictly increasing times; path points need finite values and strictly increasing
    /// path S.
    /// </summary>
    private static bool IsCompatible(
        EmTrajectory? previous,
        LateralPath currentPath,
        IReadOnlyList<double>? newKnotTimes,
        int segmentIndex,
        TravelDirection direction)
    {
        if (previous is null ||
            currentPath is null ||
            newKnotTimes is null ||
            segmentIndex < 0 ||
            !Enum.IsDefined(typeof(TravelDirection), direction) ||
            !currentPath.IsIndependentlyValidated ||
            currentPath.Points.Count < 2 ||
            previous.Metadata is null ||
            previous.Points.Count < 2 ||
            previous.Metadata.SegmentIndex != segmentIndex ||
            previous.Metadata.Direction != direction)
        {
            return false;
        }

        double last = double.NegativeInfinity;
        for (int i = 0; i < newKnotTimes.Count; i++)
        {
            if (!IsFinite(newKnotTimes[i]) ||
                newKnotTimes[i] < 0d ||
                newKnotTimes[i] <= last)
            {
                return false;
            }

            last = newKnotTimes[i];
        }

        // Checked after the loop because an empty list passes the loop trivially; this is what
        // rejects it.
        if (newKnotTimes.Count == 0)
        {
            return false;
        }

        double previousLast = double.NegativeInfinity;
        for (int i = 0; i < previous.Points.Count; i++)
        {
            EmTrajectoryPoint point = previous.Points[i];
            if (point is null ||
                point.Direction != direction ||
                !IsFinite(point.TimeFromStart) ||
                !IsFinite(point.X) ||
                !IsFinite(point.Y) ||
                !IsFinite(point.SignedLongitudinalVelocity) ||
                point.TimeFromStart <= previousLast)
            {
                return false;
            }

            previousLast = point.TimeFromStart;
        }

        double pathLast = double.NegativeInfinity;
        for (int i = 0; i < currentPath.Points.Count; i++)
        {
            LateralPathPoint point = currentPath.Points[i];
            if (point is null ||
                !IsFinite(point.PathS) ||
                !IsFinite(point.X) ||
                !IsFinite(point.Y) ||
                point.PathS <= pathLast)
            {
                return false;
            }

            pathLast = point.PathS;
        }

        return true;
    }

    /// <summary>
    /// Position and signed speed read from, or interpolated between, previous trajectory points.
    /// </summary>
    private readonly struct InterpolatedPreviousSample
    {
        public InterpolatedPreviousSample(
            double x,
            double y,
            double signedSpeedMetersPerSecond)
        {
            X = x;
            Y = y;
            SignedSpeedMetersPerSecond = signedSpeedMetersPerSecond;
        }

        public double X { get; }

        public double Y { get; }

        public double SignedSpeedMetersPerSecond { get; }

        public static InterpolatedPreviousSample From(EmTrajectoryPoint point)
        {
            return new(
                point.X,
                point.Y,
                point.SignedLongitudinalVelocity);
        }
    }

    /// <summary>
    /// Samples the previous trajectory at a time, accepting times up to the tolerance outside its
    /// range. A time at or just after the first point returns that point. Otherwise the first
    /// segment whose right end reaches the time is interpolated, with the ratio clamped to 0–1.
    /// Example: left at 1.0 s with x 2 and right at 1.5 s with x 3, sampled at 1.2 s, give ratio
    /// 0.4 and x 2.4.
    /// </summary>
    private static bool TryInterpolate(
        IReadOnlyList<EmTrajectoryPoint> points,
        double sampleTimeSeconds,
        out InterpolatedPreviousSample sample)
    {
        sample = default;
        if (!IsFinite(sampleTimeSeconds) ||
            sampleTimeSeconds < points[0].TimeFromStart - ProjectionTolerance ||
            sampleTimeSeconds >
                points[^1].TimeFromStart + ProjectionTolerance)
        {
            return false;
        }

        if (sampleTimeSeconds <= points[0].TimeFromStart + ProjectionTolerance)
        {
            sample = InterpolatedPreviousSample.From(points[0]);
            return true;
        }

        for (int i = 1; i < points.Count; i++)
        {
            EmTrajectoryPoint right = points[i];
            if (sampleTimeSeconds <= right.TimeFromStart + ProjectionTolerance)
            {
                EmTrajectoryPoint left = points[i - 1];
                double ratio =
                    (sampleTimeSeconds - left.TimeFromStart) /
                    (right.TimeFromStart - left.TimeFromStart);
                ratio = Math.Max(0d, Math.Min(1d, ratio));
                sample = new(
                    Linear(left.X, right.X, ratio),
                    Linear(left.Y, right.Y, ratio),
                    Linear(
                        left.SignedLongitudinalVelocity,
                        right.SignedLongitudinalVelocity,
                        ratio));
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the nearest point on the current path's polyline among candidates not behind
    /// minimumPathS, and returns that point's path S.
    /// </summary>
    private static bool TryProjectMonotonically(
        LateralPath path,
        double x,
        double y,
        double minimumPathS,
        out double projectedPathS)
    {
        projectedPathS = 0d;
        double bestDistanceSquared = double.PositiveInfinity;
        bool found = false;
        for (int i = 1; i < path.Points.Count; i++)
        {
            LateralPathPoint left = path.Points[i - 1];
            LateralPathPoint right = path.Points[i];
            double dx = right.X - left.X;
            double dy = right.Y - left.Y;
            double length2 = dx * dx + dy * dy;
            // Skips degenerate or non-finite segments, which would otherwise divide by a value
            // near zero.
            if (!IsFinite(length2) || length2 <= ProjectionTolerance)
            {
                continue;
            }

            // Projection ratio along the segment, clamped so the candidate stays on the segment.
            double ratio = ((x - left.X) * dx + (y - left.Y) * dy) / length2;
            ratio = Math.Max(0d, Math.Min(1d, ratio));
            double pathS = Linear(left.PathS, right.PathS, ratio);
            // A segment is skipped when its clamped nearest point lies behind the minimum by more
            // than the tolerance, even if other parts of the segment lie ahead.
            if (pathS + ProjectionTolerance < minimumPathS)
            {
                continue;
            }

            double projectedX = Linear(left.X, right.X, ratio);
            double projectedY = Linear(left.Y, right.Y, ratio);
            double distanceSquared =
                (x - projectedX) * (x - projectedX) +
                (y - projectedY) * (y - projectedY);
            // Keeps the closest candidate. Distances equal within the tolerance go to the smaller
            // path S, so where the path passes near itself the earlier pass wins.
            if (!found ||
                distanceSquared < bestDistanceSquared - ProjectionTolerance ||
                (Math.Abs(distanceSquared - bestDistanceSquared) <=
                    ProjectionTolerance &&
                    pathS < projectedPathS))
            {
                projectedPathS = pathS;
                bestDistanceSquared = distanceSquared;
                found = true;
            }
        }

        if (!found)
        {
            return false;
        }

        // Raises a result lying behind the minimum by no more than the tolerance up to the
        // minimum; the first knot has no minimum and is not clamped.
        if (minimumPathS > double.NegativeInfinity)
        {
            projectedPathS = Math.Max(minimumPathS, projectedPathS);
        }

        return true;
    }

    /// <summary>
    /// Linear interpolation: ratio 0 gives left and 1 gives right.
    /// </summary>
    private static double Linear(double left, double right, double ratio)
    {
        return left + (right - left) * ratio;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
