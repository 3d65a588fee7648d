/*
 * Builds a cautious collision envelope for a move between two poses whose headings differ. The
 * envelope is two enlarged footprints at one shared heading, joined by a fixed-heading translation
 * sweep. Any bad input or failed step returns false.
 */
using System;
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Vehicle;

internal static class BoundedHeadingSweep
{
	internal static bool TryCreate(Pose2D from, Pose2D to, VehicleParameters vehicle, out VehicleFootprint envelopeFrom, out VehicleFootprint envelopeTo, out FixedHeadingTranslationSweep sweep)
	{
		// Outputs start as null, so early false returns leave them defined. A later failure can
		// leave envelopeFrom set while the other outputs stay null.
		envelopeFrom = null;
		envelopeTo = null;
		sweep = null;
		VehicleFootprint nominalFrom;
		if (from == null || to == null || !NumericGuard.IsFinite(from.X) || !NumericGuard.IsFinite(from.Y) || !NumericGuard.IsFinite(from.Heading) || !NumericGuard.IsFinite(to.X) || !NumericGuard.IsFinite(to.Y) || !NumericGuard.IsFinite(to.Heading) || !VehicleFootprint.TryCreate(from, vehicle, 0.0, out nominalFrom))
		{
			return false;
		}
		double headingDelta = AngleMath.ShortestSignedDifference(from.Heading, to.Heading);
		double absoluteHeadingDelta = Math.Abs(headingDelta);
		double deltaX = to.X - from.X;
		double deltaY = to.Y - from.Y;
		double translationDistance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
		// The distance from the reference point to the footprint center, plus the footprint's
		// circumscribed radius, bounds how far footprint points lie from the reference point.
		double sweepRadius = Math.Sqrt(vehicle.FootprintOffsetXMeters * vehicle.FootprintOffsetXMeters + vehicle.FootprintOffsetYMeters * vehicle.FootprintOffsetYMeters) + nominalFrom.CircumscribedRadiusMeters;
		// The first term is the arc that point travels when turned by half the heading change. The
		// second grows with the distance moved. For example, a radius of 2 m, a change of 0.2 rad
		// and a move of 0.5 m give 0.2 + 0.25·tan(0.05) ≈ 0.2125 m.
		double safetyRadiusMeters = sweepRadius * absoluteHeadingDelta / 2.0 + translationDistance / 2.0 * Math.Tan(absoluteHeadingDelta / 4.0);
		// Using the midpoint heading keeps each end pose within half the heading change of the
		// envelope heading.
		double heading = from.Heading + headingDelta / 2.0;
		if (!NumericGuard.IsFinite(headingDelta) || absoluteHeadingDelta > Math.PI || !NumericGuard.IsFinite(translationDistance) || !NumericGuard.IsFinite(sweepRadius) || !NumericGuard.IsFinite(safetyRadiusMeters) || safetyRadiusMeters < 0.0 || !NumericGuard.IsFinite(heading))
		{
			return false;
		}
		// Both envelopes share the midpoint heading and the inflated margin, which lets them be
		// joined by a pure translation sweep.
		return VehicleFootprint.TryCreate(new Pose2D(from.X, from.Y, heading), vehicle, safetyRadiusMeters, out envelopeFrom) && VehicleFootprint.TryCreate(new Pose2D(to.X, to.Y, heading), vehicle, safetyRadiusMeters, out envelopeTo) && FixedHeadingTranslationSweep.TryCreate(envelopeFrom, envelopeTo, out sweep);
	}
}
