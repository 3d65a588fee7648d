/*
 * Converts a two-leg detection into world obstacles. The two local points are placed in world
 * coordinates through CoordinateTransform.LocalToWorld, using the detection's position and
 * heading. Each point becomes a circle with the shared radius.
 */
using System.Collections.Generic;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.Mapping;

public static class TwoLegObstacleProjector
{
    public static ObstacleProjectionResult Project(TwoLegProjectionInput input)
    {
        // Checks run in order: a missing snapshot is Unavailable, no detection is Empty with the
        // input's diagnostic, and bad values are Invalid.
        if (input == null)
        {
            return ObstacleProjectionResult.Unavailable("TwoLeg snapshot is unavailable.");
        }
        if (!input.HasDetection)
        {
            return ObstacleProjectionResult.Empty(input.Diagnostic);
        }
        if (!input.IsValid)
        {
            return ObstacleProjectionResult.Invalid("TwoLeg snapshot contains invalid values.");
        }

        double firstX;
        double firstY;
        CoordinateTransform.LocalToWorld(input.DetectionWorldX, input.DetectionWorldY,
            input.DetectionHeadingRadians, input.FirstLocalX, input.FirstLocalY, out firstX, out firstY);
        double secondX;
        double secondY;
        CoordinateTransform.LocalToWorld(input.DetectionWorldX, input.DetectionWorldY,
            input.DetectionHeadingRadians, input.SecondLocalX, input.SecondLocalY, out secondX, out secondY);
        // World coordinates are narrowed to float for CircleObstacle.
        IReadOnlyList<IMapObstacle> list = new List<IMapObstacle>
        {
            new CircleObstacle((float)firstX, (float)firstY, input.RadiusMm),
            new CircleObstacle((float)secondX, (float)secondY, input.RadiusMm)
        };
        return ObstacleProjectionResult.Applied(list, input.Diagnostic);
    }
}
