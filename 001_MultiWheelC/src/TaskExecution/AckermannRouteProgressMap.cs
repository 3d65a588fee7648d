/*
 * Keeps ordered portions that tile control arc length from zero, each tying a stretch of control
 * progress to a plan and a plan-local function giving route progress. Reset starts one portion;
 * Splice cuts the list at a control position and appends a portion that must continue from the
 * route progress already reached. Find chooses the covering portion for every conversion, vehicle
 * sample, handoff and curvature alignment. WithSuffix works on a Fork, leaving the original map
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ParkingRobot.Planning.EMPlanner;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.TaskExecution;

/// <summary>
/// Maps committed control progress to retained route progress across exact trajectory portions.
/// </summary>
internal sealed class AckermannRouteProgressMap
{
    /// <summary>
    /// The list is only ever replaced, never edited, so Fork can copy it without copying the
    /// immutable portions.
    /// </summary>
    private List<Portion> portions = [];

    internal void Reset(object plan, double routeOrigin, double length, Func<double, double> localReference)
    {
        Validate(plan, routeOrigin, length, localReference);
        portions = [new Portion(plan, 0, length, routeOrigin, localReference)];
    }

    internal void Splice(object plan, double atControlS, double routeOrigin, double length,
        Func<double, double> localReference, double timeOriginSeconds = 0)
    {
        Validate(plan, routeOrigin, length, localReference);
        // The splice point must lie strictly after control zero and within 1e-6 of the route
        // progress the current map gives there, so route progress has no jump across the join.
        if (!Finite(atControlS) || atControlS <= 0 ||
            Math.Abs(ToRouteS(atControlS) - routeOrigin) > 1e-6)
        {
            throw new ArgumentException(
                "The new portion must begin at the retained route progress.", nameof(atControlS));
        }

        if (!Finite(atControlS + length))
        {
            throw new ArgumentException("The combined control length is invalid.");
        }

        var next = new List<Portion>();
        // Portions starting at or after the splice point are dropped and the one spanning it is
        // clipped; for example, a single portion over control 0 to 10, spliced at 4 with length 6,
        // becomes 0 to 4 followed by the new 4 to 10.
        foreach (Portion portion in portions)
        {
            if (portion.ControlOrigin >= atControlS)
            {
                break;
            }

            next.Add(new Portion(
                portion.Plan,
                portion.ControlOrigin,
                Math.Min(portion.End, atControlS),
                portion.RouteOrigin,
                portion.LocalReference,
                portion.TimeOriginSeconds));
        }

        next.Add(new Portion(
            plan,
            atControlS,
            atControlS + length,
            routeOrigin,
            localReference,
            timeOriginSeconds));
        portions = next;
    }

    internal Portion Find(double controlS)
    {
        if (!Finite(controlS) || controlS < 0 || portions.Count == 0 ||
            controlS > portions[^1].End + 1e-8)
        {
            throw new ArgumentOutOfRangeException(nameof(controlS));
        }

        // Scanning from the end means a position on a boundary belongs to the later portion, and
        // up to 1e-8 past the last End is still accepted.
        for (int index = portions.Count - 1; index >= 0; index--)
        {
            if (controlS >= portions[index].ControlOrigin)
            {
                return portions[index];
            }
        }

        throw new ArgumentOutOfRangeException(nameof(controlS));
    }

    internal double ToRouteS(double controlS)
    {
        Portion portion = Find(controlS);
        double routeS = portion.ToRouteS(Math.Min(controlS, portion.End));
        if (!Finite(routeS))
        {
            throw new ArgumentException("The route mapping returned a nonfinite value.");
        }

        return routeS;
    }

    internal AckermannVehicleTrajectorySample SampleVehicle(double controlS)
    {
        Portion portion = Find(controlS);
        // Reset and Splice accept any object, but this cast and the later ones need an
        // AckermannMotionPlan; the plan is sampled at the distance into its own portion.
        return ((AckermannMotionPlan)portion.Plan).Control.SampleVehicleAtControlArcLength(
            controlS - portion.ControlOrigin,
            portion.TimeOriginSeconds);
    }

    internal AckermannHandoff CreateHandoff(
        AckermannHandoffToken token,
        string activePlanId,
        long sequence)
    {
        double controlS = token.ReferencePoint.ArcLengthMeters;
        Portion portion = Find(controlS);
        AckermannMotionPlan plan = (AckermannMotionPlan)portion.Plan;
        ParkingRobot.Planning.EMPlanner.VehicleMotionState state =
            plan.Control.CreateHandoffState(
                token,
                portion.ControlOrigin,
                token.NominalTimeUtc,
                sequence);
        return new AckermannHandoff(token, state, ToRouteS(controlS), activePlanId);
    }

    internal AckermannRouteProgressMap WithSuffix(AckermannMotionPlan plan, double atH)
    {
        AckermannRouteProgressMap next = Fork();
        // The suffix maps from route progress OriginRouteS with its local function shifted to
        // start at zero, and its time origin is the vehicle time at atH, so sample times continue
        // across the join.
        next.Splice(
            plan,
            atH,
            plan.OriginRouteS,
            plan.Control.ControlTrajectory.TotalLengthMeters,
            s => plan.ToRouteS(s) - plan.OriginRouteS,
            SampleVehicle(atH).TimeFromStartSeconds);
        return next;
    }

    internal bool TryAlignFixedCurvature(
        VehicleMotionControl.Trajectory.Trajectory2D source,
        double beforeArc,
        ref double arc)
    {
        Portion portion = Find(arc);
        AckermannMotionPlan plan = (AckermannMotionPlan)portion.Plan;
        // Inside the plan's approach stretch, or on a section without fixed geometry, the arc is
        // accepted as it is.
        if (arc - portion.ControlOrigin <= plan.ApproachEndControlS)
        {
            return true;
        }

        double localS = portion.ToRouteS(arc) - plan.OriginRouteS;
        TrustedRouteSection? section = plan.RoadSections?.FirstOrDefault(s => s.EndS > localS + 1e-9);
        if (section?.FixedGeometry == null)
        {
            return true;
        }

        bool Matches(double s, double curvature)
        {
            FrenetReferencePoint point = ReferencePathInterpolator.Interpolate(
                section.FixedGeometry,
                Math.Max(0, s - section.StartS));
            return Math.Abs(curvature - point.GeometricCurvature) <= 1e-9;
        }

        if (Matches(localS, source.SampleAtArcLength(arc).CurvaturePerMeter))
        {
            return true;
        }

        // Otherwise the arc moves forward to the first source point after it that lies before
        // beforeArc, is still inside the section and has matching curvature; false means no such
        // point exists and arc is unchanged.
        foreach (var point in source.Points)
        {
            if (point.ArcLengthMeters <= arc)
            {
                continue;
            }

            if (point.ArcLengthMeters >= beforeArc)
            {
                break;
            }

            localS = ToRouteS(point.ArcLengthMeters) - plan.OriginRouteS;
            if (localS + 1e-9 >= section.EndS)
            {
                break;
            }

            if (Matches(localS, point.CurvaturePerMeter))
            {
                arc = point.ArcLengthMeters;
                return true;
            }
        }

        return false;
    }

    internal AckermannRouteProgressMap Fork() =>
        new() { portions = [.. portions] };

    private static void Validate(object plan, double origin, double length, Func<double, double> map)
    {
        if (plan == null)
        {
            throw new ArgumentNullException(nameof(plan));
        }

        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        if (!Finite(origin) || origin < 0 || !Finite(length) || length <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        // The local mapping must be within 1e-6 of zero at zero, and finite and nonnegative at the
        // portion's length.
        if (Math.Abs(map(0)) > 1e-6 || !Finite(map(0)) || !Finite(map(length)) || map(length) < 0)
        {
            throw new ArgumentException(
                "A plan-local mapping must start at zero and end finitely without reversing route progress.",
                nameof(map));
        }
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    internal sealed class Portion(
        object plan,
        double controlOrigin,
        double end,
        double routeOrigin,
        Func<double, double> localReference,
        double timeOriginSeconds = 0)
    {
        internal object Plan { get; } = plan;
        internal double ControlOrigin { get; } = controlOrigin;
        internal double End { get; } = end;
        internal double RouteOrigin { get; } = routeOrigin;
        internal double TimeOriginSeconds { get; } = timeOriginSeconds;
        internal Func<double, double> LocalReference { get; } = localReference;

        /// <summary>
        /// E.g. a portion starting at control 4 with route origin 12 and an identity mapping gives
        /// route 13 at control 5.
        /// </summary>
        internal double ToRouteS(double controlS) =>
            RouteOrigin + LocalReference(controlS - ControlOrigin);
    }
}
