using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Chooses the nearest valid continuous projection onto a direction-homogeneous reference segment.
/// Segment edges project with clamping; projection itself never changes the reference path.
/// </summary>
public sealed class FrenetProjector
{
    /// <summary>
    /// One absolute tolerance serves squared distances, seed distances and chord lengths. A chord
    /// with squared length at or below 1e-14 (about 1e-7 m long) is scored as two points.
    /// </summary>
    private const double TieTolerance = 1.0e-14;

    /// <summary>
    /// Projects a pose using the lower search bound as tie-breaking seed.
    /// Equidistant branch ties choose the projection closest to that seed.
    /// </summary>
    /// <param name="worldPose">Finite world pose to project; the heading error is normalized.</param>
    /// <param name="segment">Direction-homogeneous reference segment.</param>
    /// <param name="minimumReferenceS">Inclusive lower search bound; clamped at zero.</param>
    /// <param name="maximumReferenceS">Inclusive upper search bound; clamped at segment length.</param>
    /// <param name="maximumDistanceMeters">Inclusive Euclidean search radius.</param>
    /// <param name="projection">Best projection when the method returns true; otherwise null.</param>
    /// <returns>True when a finite in-radius projection was found.</returns>
    public bool TryProject(
        Pose2D worldPose,
        DirectionSegmentView segment,
        double minimumReferenceS,
        double maximumReferenceS,
        double maximumDistanceMeters,
        out FrenetProjection? projection)
    {
        // The lower search bound also serves as the seed, so equal-distance ties favour the
        // projection nearest the start of the window.
        return TryProject(
            worldPose,
            segment,
            minimumReferenceS,
            maximumReferenceS,
            maximumDistanceMeters,
            minimumReferenceS,
            out projection);
    }

    /// <summary>
    /// Projects a pose while using a caller seed only to break exact-distance ties deterministically.
    /// </summary>
    /// <param name="worldPose">Finite world pose to project; the heading error is normalized.</param>
    /// <param name="segment">Direction-homogeneous reference segment.</param>
    /// <param name="minimumReferenceS">Inclusive lower search bound; clamped at zero.</param>
    /// <param name="maximumReferenceS">Inclusive upper search bound; clamped at segment length.</param>
    /// <param name="maximumDistanceMeters">Inclusive Euclidean search radius.</param>
    /// <param name="seedReferenceS">Finite preferred reference coordinate for equidistant ties.</param>
    /// <param name="projection">Best projection when the method returns true; otherwise null.</param>
    /// <returns>True when a finite in-radius projection was found.</returns>
    public bool TryProject(
        Pose2D worldPose,
        DirectionSegmentView segment,
        double minimumReferenceS,
        double maximumReferenceS,
        double maximumDistanceMeters,
        double seedReferenceS,
        out FrenetProjection? projection)
    {
        projection = null;
        // Bad input returns false instead of throwing, so callers handle it like an out-of-radius
        // miss. A zero radius is allowed and only matches a pose lying exactly on the path.
        if (worldPose is null
            || segment is null
            || !IsFinite(worldPose.X)
            || !IsFinite(worldPose.Y)
            || !IsFinite(worldPose.Heading)
            || !IsFinite(minimumReferenceS)
            || !IsFinite(maximumReferenceS)
            || !IsFinite(maximumDistanceMeters)
            || !IsFinite(seedReferenceS)
            || maximumDistanceMeters < 0.0)
        {
            return false;
        }

        // The window is clipped to [0, LengthMeters]. For example, -2..50 on a 30 m segment
        // becomes 0..30. A window that is empty after clipping returns false.
        double boundedMinimum = Math.Max(0.0, minimumReferenceS);
        double boundedMaximum = Math.Min(segment.LengthMeters, maximumReferenceS);
        if (boundedMinimum > boundedMaximum)
        {
            return false;
        }

        Candidate? best = null;
        // Each adjacent pair of reference points is one chord, clipped to the window. Chords
        // outside the window are skipped, and fewer than two points means no chord is scanned.
        for (int index = 0; index + 1 < segment.ReferencePoints.Count; index++)
        {
            double start = Math.Max(boundedMinimum, segment.ReferencePoints[index].ReferenceS);
            double end = Math.Min(boundedMaximum, segment.ReferencePoints[index + 1].ReferenceS);
            if (start > end)
            {
                continue;
            }

            // The endpoints are interpolated again, so a chord cut by the window starts and ends
            // exactly at the window edges.
            FrenetReferencePoint startPoint = ReferencePathInterpolator.Interpolate(segment, start);
            FrenetReferencePoint endPoint = ReferencePathInterpolator.Interpolate(segment, end);
            ConsiderLine(worldPose, startPoint, endPoint, seedReferenceS, ref best);
        }

        // This fallback covers a window collapsed to one station that no chord scored, such as a
        // segment with a single reference point.
        if (best is null && Math.Abs(boundedMinimum - boundedMaximum) <= TieTolerance)
        {
            FrenetReferencePoint point = ReferencePathInterpolator.Interpolate(segment, boundedMinimum);
            ConsiderPoint(worldPose, point, seedReferenceS, ref best);
        }

        // The radius is compared in squared form. A radius of 0.5 accepts squared distances up to
        // 0.25.
        if (best is null || best.SquaredDistanceMeters > maximumDistanceMeters * maximumDistanceMeters)
        {
            return false;
        }

        // The winner is interpolated again so the result carries yaw, curvature and clearance at
        // its S. X and Y match the chord point because both come from linear interpolation.
        FrenetReferencePoint projectedPoint = ReferencePathInterpolator.Interpolate(
            segment,
            best.ReferenceS);
        double deltaX = worldPose.X - projectedPoint.X;
        double deltaY = worldPose.Y - projectedPoint.Y;
        double travelYaw = projectedPoint.TravelYaw;
        // The left normal of the travel yaw is (-sin, cos). With travel yaw 0, a pose 1 m above
        // the path gives +1. On reverse segments the sign follows travel, not the vehicle nose.
        double left = -deltaX * Math.Sin(travelYaw) + deltaY * Math.Cos(travelYaw);
        // The pose heading is converted to travel yaw first, so on reverse segments both angles
        // use the same convention. The difference is then wrapped.
        double heading = AngleMath.NormalizeRadians(
            FrenetTransform.GetTravelYaw(worldPose.Heading, segment.Direction) - travelYaw);
        projection = new FrenetProjection(
            projectedPoint,
            left,
            heading,
            best.SquaredDistanceMeters);
        return true;
    }

    /// <summary>
    /// Evaluates a line interval without materializing intermediate reference points.
    /// Squared distance is sufficient because every candidate uses the same pose and radius.
    /// Heading alignment is deliberately omitted from longitudinal selection.
    /// </summary>
    /// <param name="worldPose">Pose whose continuous projection onto the [start, end] segment is evaluated.</param>
    /// <param name="start">Reference point at the lower endpoint of the current search span.</param>
    /// <param name="end">Reference point at the upper endpoint of the current search span.</param>
    /// <param name="seedReferenceS">Caller seed used only for equidistant branch resolution.</param>
    /// <param name="best">Current best candidate; null means this call bootstraps the search.</param>
    private static void ConsiderLine(
        Pose2D worldPose,
        FrenetReferencePoint start,
        FrenetReferencePoint end,
        double seedReferenceS,
        ref Candidate? best)
    {
        double deltaX = end.X - start.X;
        double deltaY = end.Y - start.Y;
        double lengthSquared = deltaX * deltaX + deltaY * deltaY;
        // A degenerate chord scores both endpoints, avoiding division by a near-zero length.
        if (lengthSquared <= TieTolerance)
        {
            ConsiderPoint(worldPose, start, seedReferenceS, ref best);
            ConsiderPoint(worldPose, end, seedReferenceS, ref best);
            return;
        }

        // This is the orthogonal projection fraction along the chord. Clamping keeps the candidate
        // on the chord, so -0.3 becomes the start point and 1.4 the end point.
        double fraction =
            ((worldPose.X - start.X) * deltaX + (worldPose.Y - start.Y) * deltaY)
            / lengthSquared;
        fraction = Math.Max(0.0, Math.Min(1.0, fraction));
        // S follows the same clamped fraction as X and Y, so the candidate's S and position stay
        // consistent.
        double referenceS = start.ReferenceS + (end.ReferenceS - start.ReferenceS) * fraction;
        double projectedX = start.X + deltaX * fraction;
        double projectedY = start.Y + deltaY * fraction;
        Consider(worldPose, referenceS, projectedX, projectedY, seedReferenceS, ref best);
    }

    /// <summary>
    /// Evaluates one exact discrete reference point without fabricating another abscissa.
    /// Tie ordering later prefers coordinates nearest the supplied seed.
    /// </summary>
    /// <param name="worldPose">Pose compared against the exact point coordinates.</param>
    /// <param name="point">Finite station sample to score; no interpolation is performed.</param>
    /// <param name="seedReferenceS">Caller seed used only when candidate distances tie.</param>
    /// <param name="best">Running best candidate updated in place.</param>
    private static void ConsiderPoint(
        Pose2D worldPose,
        FrenetReferencePoint point,
        double seedReferenceS,
        ref Candidate? best)
    {
        Consider(worldPose, point.ReferenceS, point.X, point.Y, seedReferenceS, ref best);
    }

    /// <summary>
    /// Compares squared Euclidean distance first, then seed distance and reference-S value.
    /// This ordering gives exact distances a deterministic branch policy.
    /// The final reference-S comparison is independent of scan order when every other tie field matches.
    /// </summary>
    /// <param name="worldPose">Query pose whose squared distance to the candidate is recorded.</param>
    /// <param name="referenceS">Candidate reference-path abscissa.</param>
    /// <param name="x">Candidate reference x coordinate.</param>
    /// <param name="y">Candidate reference y coordinate.</param>
    /// <param name="seedReferenceS">Caller seed used only for equal-distance branch resolution.</param>
    /// <param name="best">Running best candidate; replaced only by a preferred candidate.</param>
    private static void Consider(
        Pose2D worldPose,
        double referenceS,
        double x,
        double y,
        double seedReferenceS,
        ref Candidate? best)
    {
        double deltaX = worldPose.X - x;
        double deltaY = worldPose.Y - y;
        // The squared distance is enough because squaring preserves the ordering of nonnegative
        // distances.
        double distance = deltaX * deltaX + deltaY * deltaY;
        Candidate candidate = new(referenceS, distance, Math.Abs(referenceS - seedReferenceS));
        if (best is null || candidate.IsPreferredTo(best))
        {
            best = candidate;
        }
    }

    /// <summary>
    /// Explicit non-finite guard. Public validation happens before candidate evaluation,
    /// so downstream geometry can assume finite coordinates.
    /// </summary>
    /// <param name="value">Candidate input, reference coordinate, or projected value to test.</param>
    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private sealed class Candidate
    {
        public Candidate(double referenceS, double squaredDistanceMeters, double seedDistance)
        {
            ReferenceS = referenceS;
            SquaredDistanceMeters = squaredDistanceMeters;
            SeedDistance = seedDistance;
        }

        public double ReferenceS { get; }
        public double SquaredDistanceMeters { get; }
        public double SeedDistance { get; }

        /// <summary>
        /// Distances that differ by more than the tolerance decide the order. Within the band, the
        /// seed distance decides, and then the lower S wins.
        /// </summary>
        public bool IsPreferredTo(Candidate other)
        {
            if (SquaredDistanceMeters < other.SquaredDistanceMeters - TieTolerance)
            {
                return true;
            }

            if (SquaredDistanceMeters > other.SquaredDistanceMeters + TieTolerance)
            {
                return false;
            }

            if (SeedDistance < other.SeedDistance - TieTolerance)
            {
                return true;
            }

            if (SeedDistance > other.SeedDistance + TieTolerance)
            {
                return false;
            }

            // Breaking the last tie by smaller S makes the winner independent of chord scan order.
            return ReferenceS < other.ReferenceS;
        }
    }
}
