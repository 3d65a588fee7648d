/*
 * Decides whether a search pose counts as having reached the goal. It returns false for any
 * malformed input, then checks the travel direction against the goal's direction constraint.
 * Finally it requires both the Euclidean position error and the absolute heading error to lie
 * within the configured tolerances.
 */
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Search;

/// <summary>
/// Accepts malformed values as false. It never throws.
/// </summary>
public static class GoalToleranceChecker
{
    public static bool IsSatisfied(
        Pose2D pose,
        Pose2D goal,
        HybridAStarConfiguration configuration,
        TravelDirection direction,
        GoalDirectionConstraint goalDirection)
    {
        // Undefined enum values, such as an arbitrary integer cast to TravelDirection, fail here
        // and yield false instead of reaching the switch below.
        if (!IsFinitePose(pose) ||
            !IsFinitePose(goal) ||
            configuration == null ||
            !NumericGuard.IsFinite(configuration.GoalPositionToleranceMeters) ||
            !NumericGuard.IsFinite(configuration.GoalHeadingToleranceRadians) ||
            configuration.GoalPositionToleranceMeters < 0 ||
            configuration.GoalHeadingToleranceRadians < 0 ||
            !IsTravelDirection(direction) ||
            !IsGoalDirection(goalDirection))
        {
            return false;
        }

        if (!MatchesDirection(direction, goalDirection))
        {
            return false;
        }

        var deltaX = pose.X - goal.X;
        var deltaY = pose.Y - goal.Y;
        var positionDistance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        // Squaring huge but finite deltas can overflow to infinity, hence the finite recheck. The
        // bound is inclusive: pose (1,1) against goal (1.3,1.4) is 0.5 m away and passes a 0.5 m
        // tolerance.
        if (!NumericGuard.IsFinite(positionDistance) ||
            positionDistance > configuration.GoalPositionToleranceMeters)
        {
            return false;
        }

        // The heading error is the absolute value of what AngleMath.ShortestSignedDifference
        // returns, and it is compared inclusively with the heading tolerance.
        var headingError = Math.Abs(
            AngleMath.ShortestSignedDifference(pose.Heading, goal.Heading));
        return NumericGuard.IsFinite(headingError) &&
            headingError <= configuration.GoalHeadingToleranceRadians;
    }

    private static bool IsFinitePose(Pose2D? pose) =>
        pose != null &&
        NumericGuard.IsFinite(pose.X) &&
        NumericGuard.IsFinite(pose.Y) &&
        NumericGuard.IsFinite(pose.Heading);

    private static bool IsTravelDirection(TravelDirection direction) =>
        direction == TravelDirection.Forward || direction == TravelDirection.Reverse;

    private static bool IsGoalDirection(GoalDirectionConstraint direction) =>
        direction == GoalDirectionConstraint.Any ||
        direction == GoalDirectionConstraint.Forward ||
        direction == GoalDirectionConstraint.Reverse;

    private static bool MatchesDirection(
        TravelDirection direction,
        GoalDirectionConstraint constraint)
    {
        // Any accepts both travel directions; the discard arm is reached only by values already
        // rejected above.
        return constraint switch
        {
            GoalDirectionConstraint.Any => true,
            GoalDirectionConstraint.Forward => direction == TravelDirection.Forward,
            GoalDirectionConstraint.Reverse => direction == TravelDirection.Reverse,
            _ => false,
        };
    }
}
