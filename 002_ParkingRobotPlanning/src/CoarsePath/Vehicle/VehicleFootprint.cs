/*
 * Builds the vehicle's collision rectangle for a pose. TryCreate validates the pose and vehicle
 * numbers, grows both half-extents by the safety margin plus any extra margin, and places the
 * centre at the footprint offset from the pose. The private constructor then derives unit axes
 * from the heading, along with the circumradius and the axis-aligned envelope of the four corners;
 * none of these values change afterwards. Callers read the centre, axes and half-extents for
 * separating-axis tests and use the envelope to choose grid cells.
 */
using System;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Vehicle;

/// <summary>Oriented vehicle rectangle with an immutable cached centre, axes, and axis-aligned envelope.</summary>
internal sealed class VehicleFootprint
{
    private VehicleFootprint(Pose2D pose, double halfLengthMeters, double halfWidthMeters)
    {
        CenterX = pose.X;
        CenterY = pose.Y;
        HalfLengthMeters = halfLengthMeters;
        HalfWidthMeters = halfWidthMeters;
        AxisLongitudinalX = Math.Cos(pose.Heading);
        AxisLongitudinalY = Math.Sin(pose.Heading);
        // The lateral axis is the longitudinal axis turned 90 degrees counter-clockwise, so the
        // two form a right-handed orthonormal pair.
        AxisLateralX = -AxisLongitudinalY;
        AxisLateralY = AxisLongitudinalX;
        CircumscribedRadiusMeters = Math.Sqrt(halfLengthMeters * halfLengthMeters + halfWidthMeters * halfWidthMeters);

        // Starting from the infinities lets the first corner set all four bounds.
        double minimumX = double.PositiveInfinity;
        double maximumX = double.NegativeInfinity;
        double minimumY = double.PositiveInfinity;
        double maximumY = double.NegativeInfinity;
        for (int cornerIndex = 0; cornerIndex < 4; cornerIndex++)
        {
            GetCorner(cornerIndex, out double x, out double y);
            minimumX = Math.Min(minimumX, x);
            maximumX = Math.Max(maximumX, x);
            minimumY = Math.Min(minimumY, y);
            maximumY = Math.Max(maximumY, y);
        }

        MinX = minimumX;
        MaxX = maximumX;
        MinY = minimumY;
        MaxY = maximumY;
    }

    public double CenterX { get; }
    public double CenterY { get; }
    public double HalfLengthMeters { get; }
    public double HalfWidthMeters { get; }
    public double AxisLongitudinalX { get; }
    public double AxisLongitudinalY { get; }
    public double AxisLateralX { get; }
    public double AxisLateralY { get; }
    public double CircumscribedRadiusMeters { get; }
    public double MinX { get; }
    public double MaxX { get; }
    public double MinY { get; }
    public double MaxY { get; }

    public static bool TryCreate(
        Pose2D pose,
        VehicleParameters vehicle,
        double additionalMarginMeters,
        out VehicleFootprint footprint)
    {
        footprint = null;
        if (pose == null || vehicle == null ||
            !NumericGuard.IsFinite(pose.X) || !NumericGuard.IsFinite(pose.Y) || !NumericGuard.IsFinite(pose.Heading) ||
            !NumericGuard.IsPositiveFinite(vehicle.LengthMeters) ||
            !NumericGuard.IsPositiveFinite(vehicle.WidthMeters) ||
            !NumericGuard.IsFinite(vehicle.SafetyMarginMeters) || vehicle.SafetyMarginMeters < 0.0 ||
            !NumericGuard.IsFinite(vehicle.FootprintOffsetXMeters) || !NumericGuard.IsFinite(vehicle.FootprintOffsetYMeters) ||
            !NumericGuard.IsFinite(additionalMarginMeters) || additionalMarginMeters < 0.0)
        {
            return false;
        }

        // The margin is added to each half-extent, so length and width each grow by twice the
        // margin. Example: length 4.0, width 1.8, safety margin 0.2 and extra 0.1 give
        // half-extents 2.3 and 1.2.
        double totalMargin = vehicle.SafetyMarginMeters + additionalMarginMeters;
        if (!NumericGuard.IsFinite(totalMargin))
        {
            return false;
        }

        double halfLengthMeters = vehicle.LengthMeters / 2.0 + totalMargin;
        double halfWidthMeters = vehicle.WidthMeters / 2.0 + totalMargin;
        if (!NumericGuard.IsPositiveFinite(halfLengthMeters) || !NumericGuard.IsPositiveFinite(halfWidthMeters))
        {
            return false;
        }

        // The offset is transformed at the pose's position and heading to find the rectangle
        // centre, and the rectangle reuses the pose heading unchanged.
        CoordinateTransform.LocalToWorld(
            pose.X,
            pose.Y,
            pose.Heading,
            vehicle.FootprintOffsetXMeters,
            vehicle.FootprintOffsetYMeters,
            out double centerX,
            out double centerY);
        if (!NumericGuard.IsFinite(centerX) || !NumericGuard.IsFinite(centerY))
        {
            return false;
        }

        footprint = new VehicleFootprint(new Pose2D(centerX, centerY, pose.Heading), halfLengthMeters, halfWidthMeters);
        // The circumradius and envelope can still overflow for huge half-extents, so they are
        // checked after construction.
        return NumericGuard.IsFinite(footprint.CircumscribedRadiusMeters) &&
               NumericGuard.IsFinite(footprint.MinX) && NumericGuard.IsFinite(footprint.MaxX) &&
               NumericGuard.IsFinite(footprint.MinY) && NumericGuard.IsFinite(footprint.MaxY);
    }

    /// <summary>
    /// Indices 0 to 3 give the corners (+L,+W), (-L,+W), (-L,-W) and (+L,-W) in that order, which
    /// runs counter-clockwise given the lateral axis above; any other index throws.
    /// </summary>
    public void GetCorner(int index, out double x, out double y)
    {
        double longitudinalSign;
        double lateralSign;
        switch (index)
        {
            case 0:
                longitudinalSign = 1.0;
                lateralSign = 1.0;
                break;
            case 1:
                longitudinalSign = -1.0;
                lateralSign = 1.0;
                break;
            case 2:
                longitudinalSign = -1.0;
                lateralSign = -1.0;
                break;
            case 3:
                longitudinalSign = 1.0;
                lateralSign = -1.0;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(index));
        }

        x = CenterX + longitudinalSign * HalfLengthMeters * AxisLongitudinalX +
            lateralSign * HalfWidthMeters * AxisLateralX;
        y = CenterY + longitudinalSign * HalfLengthMeters * AxisLongitudinalY +
            lateralSign * HalfWidthMeters * AxisLateralY;
    }
}
