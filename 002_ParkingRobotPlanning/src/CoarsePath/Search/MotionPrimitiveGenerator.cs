/*
 * Builds motion primitives by forward-integrating a pose along a constant-curvature arc in a given
 * travel direction, with each step checked for swept collision against the map. The public and
 * internal overloads all funnel into one private Generate. That method validates the input, stops
 * early when the goal tolerance is met, and otherwise steps until the configured primitive length
 * is covered. Callers learn why a primitive was refused through a rejection reason, and phase time
 * is recorded when a performance accumulator is supplied. The class also derives the discrete
 * curvature levels the search branches on and says which level changes count as adjacent.
 */
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Search;

public sealed class MotionPrimitiveGenerator
{
    /// <summary>
    /// Curvatures below this magnitude are integrated as straight lines, which avoids dividing by a
    /// near-zero curvature.
    /// </summary>
    private const double StraightCurvatureThreshold = 0.000000000001;
    private readonly FootprintCollisionChecker _collisionChecker;

    public MotionPrimitiveGenerator() : this(new FootprintCollisionChecker())
    {
    }

    public MotionPrimitiveGenerator(FootprintCollisionChecker collisionChecker)
    {
        _collisionChecker = collisionChecker ?? throw new ArgumentNullException(nameof(collisionChecker));
    }

    public MotionPrimitive? Generate(
        Pose2D start,
        double curvaturePerMeter,
        TravelDirection direction,
        PlanningRequest request)
    {
        return Generate(start, curvaturePerMeter, direction, request, out _);
    }

    internal MotionPrimitive? Generate(
        Pose2D start,
        double curvaturePerMeter,
        TravelDirection direction,
        PlanningRequest request,
        out MotionPrimitiveRejectionReason rejectionReason)
    {
        return Generate(start, curvaturePerMeter, direction, request, out rejectionReason, null);
    }

    internal MotionPrimitive? Generate(
        Pose2D start,
        double curvaturePerMeter,
        TravelDirection direction,
        PlanningRequest request,
        out MotionPrimitiveRejectionReason rejectionReason,
        SearchPerformanceAccumulator? performance)
    {
        // The reason starts as invalid input or numerical failure, so any null return that does
        // not overwrite it reports that cause.
        rejectionReason = MotionPrimitiveRejectionReason.InvalidInputOrNumericalFailure;
        if (request is null)
        {
            return null;
        }

        return Generate(
            start,
            curvaturePerMeter,
            direction,
            request.Map,
            request.Vehicle,
            request.Configuration,
            request.Goal,
            request.GoalDirection,
            out rejectionReason,
            performance);
    }

    public MotionPrimitive? Generate(
        Pose2D start,
        double curvaturePerMeter,
        TravelDirection direction,
        PlanningGridMap map,
        VehicleParameters vehicle,
        HybridAStarConfiguration configuration,
        Pose2D goal,
        GoalDirectionConstraint goalDirection)
    {
        return Generate(start, curvaturePerMeter, direction, map, vehicle, configuration, goal, goalDirection, out _);
    }

    private MotionPrimitive? Generate(
        Pose2D start,
        double curvaturePerMeter,
        TravelDirection direction,
        PlanningGridMap map,
        VehicleParameters vehicle,
        HybridAStarConfiguration configuration,
        Pose2D goal,
        GoalDirectionConstraint goalDirection,
        out MotionPrimitiveRejectionReason rejectionReason,
        SearchPerformanceAccumulator? performance = null)
    {
        using SearchPerformanceAccumulator.Measurement? phase =
            performance?.Enter(CoarsePathPerformancePhase.PrimitiveGeneration);
        rejectionReason = MotionPrimitiveRejectionReason.InvalidInputOrNumericalFailure;
        if (!IsValidInput(start, curvaturePerMeter, direction, map, vehicle, configuration, goal, goalDirection))
        {
            return null;
        }

        // A start that already meets the goal yields a zero-length primitive with no points,
        // flagged as goal truncation.
        if (GoalToleranceChecker.IsSatisfied(start, goal, configuration, direction, goalDirection))
        {
            rejectionReason = MotionPrimitiveRejectionReason.None;
            return new MotionPrimitive(
                start,
                direction,
                curvaturePerMeter,
                0.0,
                Array.Empty<Pose2D>(),
                Array.Empty<double>(),
                true);
        }

        // The step is the smallest of the integration step, the collision check step and half a
        // map cell. For example, 0.1, 0.2 and a 0.1 m resolution give 0.05 m, so no swept check
        // spans more than half a cell.
        double step = Math.Min(
            configuration.IntegrationStepMeters,
            Math.Min(configuration.MaximumCollisionCheckStepMeters, map.ResolutionMeters / 2.0));
        if (!NumericGuard.IsPositiveFinite(step))
        {
            return null;
        }

        List<Pose2D> points = new();
        List<double> clearances = new();
        Pose2D previous = start;
        double actualLength = 0.0;

        while (actualLength < configuration.PrimitiveLengthMeters)
        {
            double remainingLength = configuration.PrimitiveLengthMeters - actualLength;
            // The last step is shortened to the remaining length. For example, a 1.0 m primitive
            // with 0.3 m steps integrates 0.3, 0.3, 0.3 and 0.1.
            double stepMeters = Math.Min(step, remainingLength);
            if (!NumericGuard.IsPositiveFinite(stepMeters))
            {
                return null;
            }

            performance?.Increment(CoarsePathPerformanceCounter.PrimitiveIntegrationStep);
            Pose2D next = Integrate(previous, curvaturePerMeter, direction, stepMeters);
            if (!IsFinitePose(next))
            {
                return null;
            }

            // A single colliding step rejects the whole primitive; partial primitives are never
            // returned on collision.
            if (!_collisionChecker.IsSweptMotionCollisionFree(
                previous,
                next,
                map,
                vehicle,
                stepMeters,
                out double clearance,
                performance))
            {
                rejectionReason = MotionPrimitiveRejectionReason.SweptCollision;
                return null;
            }

            actualLength += stepMeters;
            points.Add(next);
            clearances.Add(clearance);

            // The goal is checked after every accepted step, so a primitive is cut short at the
            // first pose inside tolerance and flagged as a goal truncation.
            if (GoalToleranceChecker.IsSatisfied(next, goal, configuration, direction, goalDirection))
            {
                rejectionReason = MotionPrimitiveRejectionReason.None;
                return new MotionPrimitive(
                    start,
                    direction,
                    curvaturePerMeter,
                    actualLength,
                    points,
                    clearances,
                    true);
            }

            previous = next;
        }

        // Reaching the full length without meeting the goal returns a complete primitive with the
        // truncation flag false.
        rejectionReason = MotionPrimitiveRejectionReason.None;
        return new MotionPrimitive(
            start,
            direction,
            curvaturePerMeter,
            actualLength,
            points,
            clearances,
            false);
    }

    /// <summary>
    /// Spreads an odd number of levels, at least three, evenly from minus to plus the vehicle's
    /// maximum curvature. For example, 5 levels with a maximum of 0.2 per meter give -0.2, -0.1, 0,
    /// 0.1 and 0.2. Invalid counts or an unknown maximum curvature return an empty list.
    /// </summary>
    public IReadOnlyList<double> GetCurvatureLevels(
        VehicleParameters vehicle,
        HybridAStarConfiguration? configuration)
    {
        if (configuration is null ||
            configuration.CurvatureLevelCount < 3 ||
            configuration.CurvatureLevelCount % 2 == 0 ||
            !VehicleKinematics.TryGetMaximumCurvaturePerMeter(
                vehicle,
                out double maximumCurvature))
        {
            return Array.Empty<double>();
        }

        double[] levels = new double[configuration.CurvatureLevelCount];
        double step = (2.0 * maximumCurvature) / (levels.Length - 1.0);
        for (int index = 0; index < levels.Length; index++)
        {
            levels[index] = -maximumCurvature + (step * index);
        }

        // The middle level is forced to exactly zero, so rounding in the sum cannot leave a tiny
        // nonzero curvature where straight driving is meant.
        levels[levels.Length / 2] = 0.0;
        return levels;
    }

    /// <summary>
    /// Staying on the same level also counts as adjacent. For example, 2 and 3 are adjacent, 2 and
    /// 4 are not, and any negative index is rejected.
    /// </summary>
    public static bool AreCurvatureLevelsAdjacent(
        int previousLevelIndex,
        int nextLevelIndex)
    {
        return previousLevelIndex >= 0 &&
            nextLevelIndex >= 0 &&
            Math.Abs(previousLevelIndex - nextLevelIndex) <= 1;
    }

    private static bool IsValidInput(
        Pose2D start,
        double curvaturePerMeter,
        TravelDirection direction,
        PlanningGridMap? map,
        VehicleParameters? vehicle,
        HybridAStarConfiguration? configuration,
        Pose2D goal,
        GoalDirectionConstraint goalDirection)
    {
        return IsFinitePose(start) &&
            IsFinitePose(goal) &&
            map is not null &&
            vehicle is not null &&
            configuration is not null &&
            NumericGuard.IsFinite(curvaturePerMeter) &&
            IsTravelDirection(direction) &&
            IsGoalDirection(goalDirection) &&
            NumericGuard.IsPositiveFinite(configuration.PrimitiveLengthMeters) &&
            NumericGuard.IsPositiveFinite(configuration.IntegrationStepMeters) &&
            NumericGuard.IsPositiveFinite(configuration.MaximumCollisionCheckStepMeters) &&
            NumericGuard.IsPositiveFinite(map.ResolutionMeters) &&
            VehicleKinematics.TryGetMaximumCurvaturePerMeter(vehicle, out double maximumCurvature) &&
            Math.Abs(curvaturePerMeter) <= maximumCurvature;
    }

    /// <summary>
    /// Advances one step along an exact circular arc rather than a tangent approximation. Reverse
    /// travel uses a negative signed distance, so the heading and position both move backward. For
    /// example, curvature 0.5, 1 m forward and heading 0 give heading 0.5, x plus about 0.959 and y
    /// plus about 0.245.
    /// </summary>
    private static Pose2D Integrate(
        Pose2D previous,
        double curvaturePerMeter,
        TravelDirection direction,
        double stepMeters)
    {
        double signedDistance = direction == TravelDirection.Forward ? stepMeters : -stepMeters;
        double heading = AngleMath.NormalizeRadians(
            previous.Heading + (curvaturePerMeter * signedDistance));

        if (Math.Abs(curvaturePerMeter) < StraightCurvatureThreshold)
        {
            // On a straight step, the position moves along the previous heading, and the heading
            // update above adds next to nothing.
            return new Pose2D(
                previous.X + (signedDistance * Math.Cos(previous.Heading)),
                previous.Y + (signedDistance * Math.Sin(previous.Heading)),
                heading);
        }

        return new Pose2D(
            previous.X + ((Math.Sin(heading) - Math.Sin(previous.Heading)) / curvaturePerMeter),
            previous.Y - ((Math.Cos(heading) - Math.Cos(previous.Heading)) / curvaturePerMeter),
            heading);
    }

    private static bool IsFinitePose(Pose2D? pose)
    {
        return pose is not null &&
            NumericGuard.IsFinite(pose.X) &&
            NumericGuard.IsFinite(pose.Y) &&
            NumericGuard.IsFinite(pose.Heading);
    }

    private static bool IsTravelDirection(TravelDirection direction)
    {
        return direction == TravelDirection.Forward || direction == TravelDirection.Reverse;
    }

    private static bool IsGoalDirection(GoalDirectionConstraint direction)
    {
        return direction == GoalDirectionConstraint.Any ||
            direction == GoalDirectionConstraint.Forward ||
            direction == GoalDirectionConstraint.Reverse;
    }
}
