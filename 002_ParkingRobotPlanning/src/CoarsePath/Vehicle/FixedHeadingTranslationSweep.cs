/*
 * Tests whether a rectangle that slides from one pose to another at a single heading can touch an
 * axis-aligned cell. TryCreate accepts only two footprints with identical half-sizes and identical
 * longitudinal axes. It then precomputes the translation vector, its length, a magnitude scale and
 * a padded bounding box around both end rectangles. Callers use MinX through MaxY to pick
 * candidate cells and then call IntersectsCell for each one. A false answer is a proof of
 * separation, while invalid input, overflow or a margin inside the tolerance yields true. The
 * swept region is the rectangle dragged along a segment, so five separating axes suffice: the two
 * world axes, the rectangle's two axes and the normal to the translation.
 */
using System;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Vehicle;

/// <summary>Exactly certifies the union of fixed-orientation translated versions of one vehicle rectangle and a cell.</summary>
internal sealed class FixedHeadingTranslationSweep
{
    /// <summary>
    /// Multiplied by 128 and by a magnitude bound, this gives the rounding tolerance used for both
    /// the envelope padding and the separation margin.
    /// </summary>
    private const double MachinePrecision = 2.220446049250313E-16;
    private readonly VehicleFootprint from;
    private readonly VehicleFootprint to;
    private readonly double deltaX;
    private readonly double deltaY;
    private readonly double displacement;
    /// <summary>
    /// Upper bound on the coordinate magnitudes involved, and never less than 1.0, so the
    /// tolerances grow with distance from the origin.
    /// </summary>
    private readonly double coordinateScale;

    private FixedHeadingTranslationSweep(VehicleFootprint from, VehicleFootprint to)
    {
        this.from = from;
        this.to = to;
        deltaX = to.CenterX - from.CenterX;
        deltaY = to.CenterY - from.CenterY;
        displacement = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        coordinateScale = Math.Max(
            1.0,
            Math.Max(Math.Abs(from.CenterX), Math.Abs(from.CenterY)) +
            Math.Max(Math.Abs(to.CenterX), Math.Abs(to.CenterY)) +
            from.HalfLengthMeters + from.HalfWidthMeters + displacement);
        double boundsPadding = 128.0 * MachinePrecision * coordinateScale;
        // The swept shape is the convex hull of the two end rectangles, so the union of their
        // envelopes encloses every intermediate position; the tolerance then widens it on all
        // sides.
        MinX = Math.Min(from.MinX, to.MinX) - boundsPadding;
        MaxX = Math.Max(from.MaxX, to.MaxX) + boundsPadding;
        MinY = Math.Min(from.MinY, to.MinY) - boundsPadding;
        MaxY = Math.Max(from.MaxY, to.MaxY) + boundsPadding;
    }

    internal double MinX { get; }
    internal double MaxX { get; }
    internal double MinY { get; }
    internal double MaxY { get; }

    internal static bool TryCreate(VehicleFootprint from, VehicleFootprint to, out FixedHeadingTranslationSweep sweep)
    {
        sweep = null;
        // Exact equality on half-sizes and axis components is required because Separated computes
        // the projection radius from `from` alone, which holds for both ends only if they share
        // size and orientation.
        if (from == null || to == null ||
            from.HalfLengthMeters != to.HalfLengthMeters ||
            from.HalfWidthMeters != to.HalfWidthMeters ||
            from.AxisLongitudinalX != to.AxisLongitudinalX ||
            from.AxisLongitudinalY != to.AxisLongitudinalY)
        {
            return false;
        }

        // The constructor cannot fail, so finiteness is checked afterwards: a large but finite
        // centre can still overflow the squared displacement or the padded bounds.
        var candidate = new FixedHeadingTranslationSweep(from, to);
        if (!NumericGuard.IsFinite(candidate.displacement) ||
            !NumericGuard.IsFinite(candidate.coordinateScale) ||
            !NumericGuard.IsFinite(candidate.MinX) ||
            !NumericGuard.IsFinite(candidate.MaxX) ||
            !NumericGuard.IsFinite(candidate.MinY) ||
            !NumericGuard.IsFinite(candidate.MaxY))
        {
            return false;
        }

        sweep = candidate;
        return true;
    }

    internal bool IntersectsCell(double minX, double maxX, double minY, double maxY)
    {
        if (!NumericGuard.IsFinite(minX) || !NumericGuard.IsFinite(maxX) ||
            !NumericGuard.IsFinite(minY) || !NumericGuard.IsFinite(maxY) ||
            maxX < minX || maxY < minY)
        {
            // An invalid or inverted cell is reported as intersecting, so the caller keeps it as a
            // possible obstacle instead of skipping it.
            return true;
        }

        double cellHalfX = (maxX - minX) / 2.0;
        double cellHalfY = (maxY - minY) / 2.0;
        double cellCenterX = minX + cellHalfX;
        double cellCenterY = minY + cellHalfY;
        double axisMagnitudeScale = coordinateScale +
            Math.Abs(cellCenterX) + Math.Abs(cellCenterY) +
            cellHalfX + cellHalfY;
        double padding = 128.0 * MachinePrecision * axisMagnitudeScale;

        // Projects the swept shape as the span from the nearer to the farther end-centre
        // projection, widened by the rectangle radius; the cell projects to plus or minus
        // cellRadius because centres are taken relative to the cell centre. Example: cell
        // [0,1]x[0,1], axis (1,0), half length 1 at heading 0, moving from x=3 to x=5 gives
        // [1.5,5.5] against [-0.5,0.5] plus tolerance, so this axis separates.
        bool Separated(double axisX, double axisY)
        {
            double fromCenter = (from.CenterX - cellCenterX) * axisX + (from.CenterY - cellCenterY) * axisY;
            double toCenter = (to.CenterX - cellCenterX) * axisX + (to.CenterY - cellCenterY) * axisY;
            double footprintRadius =
                from.HalfLengthMeters * Math.Abs(from.AxisLongitudinalX * axisX + from.AxisLongitudinalY * axisY) +
                from.HalfWidthMeters * Math.Abs(from.AxisLateralX * axisX + from.AxisLateralY * axisY);
            double cellRadius = cellHalfX * Math.Abs(axisX) + cellHalfY * Math.Abs(axisY);
            double cellRadiusUncertainty = padding * (Math.Abs(axisX) + Math.Abs(axisY));
            double projectedMinimum = Math.Min(fromCenter, toCenter) - footprintRadius;
            double projectedMaximum = Math.Max(fromCenter, toCenter) + footprintRadius;
            if (!NumericGuard.IsFinite(projectedMinimum) ||
                !NumericGuard.IsFinite(projectedMaximum) ||
                !NumericGuard.IsFinite(cellRadius) ||
                !NumericGuard.IsFinite(cellRadiusUncertainty))
            {
                // Overflow on this axis proves nothing, so the axis is treated as not separating.
                return false;
            }

            return projectedMinimum > cellRadius + cellRadiusUncertainty ||
                   projectedMaximum < -cellRadius - cellRadiusUncertainty;
        }

        if (!NumericGuard.IsFinite(padding))
        {
            // Extremely large finite cells or coordinates are adjacent floats at this scale; conservatively retain
            // the candidate cell and let the occupied-cell centre-distance proof decide whether it can clear it.
            return true;
        }

        if (Separated(1.0, 0.0) || Separated(0.0, 1.0) ||
            Separated(from.AxisLongitudinalX, from.AxisLongitudinalY) ||
            Separated(from.AxisLateralX, from.AxisLateralY))
        {
            return false;
        }

        // The translation normal is tried only when the move is longer than the tolerance, which
        // keeps the division well conditioned; for a near-zero move the four axes above already
        // cover a single rectangle.
        if (displacement > padding && Separated(-deltaY / displacement, deltaX / displacement))
        {
            return false;
        }

        // The projected translation-sum interval and the bounded floating-point separation error are conservative
        // for oriented boxes. Returning false means at least one separating axis has a strict certified margin.
        return true;
    }
}
