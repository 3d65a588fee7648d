/*
 * Decides by the separating-axis test whether an oriented rectangle and an axis-aligned cell
 * overlap. It tries the rectangle's two axes and the two world axes, which for two rectangles is
 * enough to prove separation. Touching counts as overlap, and no rounding tolerance is added.
 */
using System;

namespace ParkingRobot.Planning.CoarsePath.Vehicle;

/// <summary>Exact separating-axis test between an oriented footprint rectangle and an axis-aligned cell.</summary>
internal static class OrientedRectangleCellIntersection
{
    public static bool Intersects(
        VehicleFootprint rectangle,
        double cellMinX,
        double cellMaxX,
        double cellMinY,
        double cellMaxY)
    {
        // A null rectangle or an inverted cell is reported as not intersecting.
        if (rectangle == null || cellMaxX < cellMinX || cellMaxY < cellMinY)
        {
            return false;
        }

        double cellCenterX = (cellMinX + cellMaxX) / 2.0;
        double cellCenterY = (cellMinY + cellMaxY) / 2.0;
        double cellHalfX = (cellMaxX - cellMinX) / 2.0;
        double cellHalfY = (cellMaxY - cellMinY) / 2.0;

        // Overlap requires every axis to fail to separate, and && stops at the first axis that
        // separates. A NaN makes the strict comparison false on that axis, so the axis counts as
        // overlapping.
        return !HasStrictSeparation(
                   rectangle,
                   cellCenterX,
                   cellCenterY,
                   cellHalfX,
                   cellHalfY,
                   rectangle.AxisLongitudinalX,
                   rectangle.AxisLongitudinalY) &&
               !HasStrictSeparation(
                   rectangle,
                   cellCenterX,
                   cellCenterY,
                   cellHalfX,
                   cellHalfY,
                   rectangle.AxisLateralX,
                   rectangle.AxisLateralY) &&
               !HasStrictSeparation(rectangle, cellCenterX, cellCenterY, cellHalfX, cellHalfY, 1.0, 0.0) &&
               !HasStrictSeparation(rectangle, cellCenterX, cellCenterY, cellHalfX, cellHalfY, 0.0, 1.0);
    }

    private static bool HasStrictSeparation(
        VehicleFootprint rectangle,
        double cellCenterX,
        double cellCenterY,
        double cellHalfX,
        double cellHalfY,
        double axisX,
        double axisY)
    {
        // Example: a rectangle at (0,0) with heading 0, half length 2 and half width 1, against
        // cell [2.5,3]x[0,1] on axis (1,0), gives |0 - 2.75| = 2.75, which exceeds 2 + 0.25, so
        // the two are separated.
        double footprintCenterProjection = rectangle.CenterX * axisX + rectangle.CenterY * axisY;
        double cellCenterProjection = cellCenterX * axisX + cellCenterY * axisY;
        double footprintProjectionRadius =
            rectangle.HalfLengthMeters * Math.Abs(rectangle.AxisLongitudinalX * axisX + rectangle.AxisLongitudinalY * axisY) +
            rectangle.HalfWidthMeters * Math.Abs(rectangle.AxisLateralX * axisX + rectangle.AxisLateralY * axisY);
        double cellProjectionRadius =
            cellHalfX * Math.Abs(axisX) +
            cellHalfY * Math.Abs(axisY);

        return Math.Abs(footprintCenterProjection - cellCenterProjection) >
               footprintProjectionRadius + cellProjectionRadius;
    }
}
