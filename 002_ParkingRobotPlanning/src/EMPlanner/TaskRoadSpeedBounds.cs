/*
 * Narrows an s-interval on a lateral path so that a vehicle at anchorS moving at anchorSpeed stays
 * under the road speed cap across it, and reports that cap. RoadRequest maps both ends of an
 * interval to reference s and takes the lowest of the limits at the two ends and the speed limit
 * of each route section overlapping the interval. When the full interval's cap is too low but the
 * anchor point alone fits, each side that fails is pulled toward the anchor by bisection.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner;

internal static class TaskRoadSpeedBounds
{
    internal static void RestrictToReference(
        TrustedReferencePath reference,
        LateralPathInterpolator geometry,
        double anchorS,
        double anchorSpeed,
        double guard,
        ref double minimumS,
        ref double maximumS,
        out double roadSpeed)
    {
        double RoadRequest(double from, double to)
        {
            double start = geometry.Interpolate(from).ReferenceS;
            double end = geometry.Interpolate(to).ReferenceS;

            reference.GetLimits(start, out _, out _, out double limit, out _);
            reference.GetLimits(end, out _, out _, out double endLimit, out _);
            limit = Math.Min(limit, endLimit);
            // Overlap is strict on both ends, so a section that only touches the interval at start
            // or end does not lower the limit.
            foreach (TrustedRouteSection section in reference.Sections)
            {
                if (section.StartS < end && section.EndS > start)
                {
                    limit = Math.Min(limit, section.SpeedLimit);
                }
            }

            return limit;
        }

        // A cap fits when anchorSpeed is at most cap minus guard, floored at 0, with 1e-10 of
        // slack; for example, guard 0.5 and anchorSpeed 2.0 need a cap of at least 2.5.
        bool Fits(double cap)
        {
            return anchorSpeed <= Math.Max(0.0, cap - guard) + 1e-10;
        }

        roadSpeed = RoadRequest(minimumS, maximumS);
        // The bounds stay unchanged when the whole interval already fits, when the anchor lies
        // outside it, or when even the anchor point alone exceeds its limit. roadSpeed is then the
        // full interval's cap.
        if (Fits(roadSpeed) || anchorS < minimumS ||
            anchorS > maximumS || !Fits(RoadRequest(anchorS, anchorS)))
        {
            return;
        }

        // good starts at anchorS, which is known to fit, and moves only to midpoints that fit, so
        // the new minimumS always passes the check. The 64 halvings shrink the searched gap by a
        // factor of 2^64.
        if (!Fits(RoadRequest(minimumS, anchorS)))
        {
            double bad = minimumS;
            double good = anchorS;
            for (int i = 0; i < 64; ++i)
            {
                double mid = bad + ((good - bad) / 2.0);
                if (Fits(RoadRequest(mid, anchorS)))
                {
                    good = mid;
                }
                else
                {
                    bad = mid;
                }
            }

            minimumS = good;
        }

        // Mirror search on the far side, moving maximumS back toward anchorS.
        if (!Fits(RoadRequest(anchorS, maximumS)))
        {
            double good = anchorS;
            double bad = maximumS;
            for (int i = 0; i < 64; ++i)
            {
                double mid = good + ((bad - good) / 2.0);
                if (Fits(RoadRequest(anchorS, mid)))
                {
                    good = mid;
                }
                else
                {
                    bad = mid;
                }
            }

            maximumS = good;
        }

        // Reports the cap over the narrowed interval.
        roadSpeed = RoadRequest(minimumS, maximumS);
    }
}
