/*
 * Writes diagnostic records of Ackermann lateral planning to a MotionRecording. Input emits one
 * "lateral_input" record with the route clipped to the origin–target window, each section's
 * lateral bounds and its corridor edges; Result and Failed emit "lateral_result" records. Each
 * entry point returns at once unless the recording is accepting, and swallows any exception raised
 * while building or writing the record. Sections walks route segments in order and takes one
 * reference.Sections entry per non-empty clipped segment, so the two lists must line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;

namespace MultiWheelC.TaskExecution
{
    internal static class AckermannPlanningRecording
    {
        internal static void Input(MotionRecording output, string id, IReadOnlyList<AckermannSegment> route, double origin, double target, TrustedReferencePath reference)
        {
            if(output?.IsAccepting != true)return;
            try
            {
                var r=route.ToArray();
                // Route S starts at the snapshot's StartRouteS, or 0 when the route is not an
                // AckermannRouteSnapshot.
                output.Write("lateral_input",new{planId=id,originRouteS=origin,requestedTargetRouteS=target,matchFixedSectionDerivatives=reference.MatchFixedSectionDerivatives,optimizeStartHeading=reference.OptimizeStartHeading,coordinateFrameId=reference.CoordinateFrameId,sections=Sections(r,(route as AckermannRouteSnapshot)?.StartRouteS??0d,origin,target,reference),evidence="frozen-script-geometry-and-effective-planning-corridor-not-execution"},true);
            }
            catch{}
        }
        internal static void Result(MotionRecording output,string id,double origin,double requestedTarget,double actualTarget,EmPlanningResult result,TrustedReferencePath reference,AckermannStartApproach approach=null,string connectionStrategy=null,string continuousFailureReason=null)
        {
            if(output?.IsAccepting!=true)return;
            try
            {
                // A fallback is detected only by this marker inside FailureReason; a null reason
                // counts as no fallback.
                bool fallback=result.FailureReason?.Contains("lateralFallback=source=TrustedReference")??false;
                // Point s: with StopAtSource every point sits at origin; otherwise origin plus
                // local s minus the approach's EndReferenceS, clamped at zero (origin 5,
                // EndReferenceS 2, local 3.5 gives 6.5). Reverse points get negated curvature.
                output.Write("lateral_result",new{planId=id,status=result.Status.ToString(),geometryOutcome=fallback?"source-fallback":reference.PositionAnchoredGeometry?"optimized":"unchanged",targetRouteS=actualTarget,shortened=actualTarget<requestedTarget-1e-9,reason=result.FailureReason,approach=approach==null?null:new{mode=approach.Mode.ToString(),endReferenceS=approach.EndReferenceS,endPathS=approach.EndPathS,geometryStrategy=connectionStrategy,continuousFailureReason},points=result.Trajectory.Points.Select(p=>new{s=origin+(approach?.Mode==AckermannStartApproachMode.StopAtSource?0d:Math.Max(0d,p.SegmentLocalS-(approach?.EndReferenceS??0d))),x=p.X,y=p.Y,curvature=p.Direction==TravelDirection.Reverse?-p.VehicleCurvature:p.VehicleCurvature,speed=p.Speed}),evidence="validated-planner-output-not-controller-activation"},true);
            }
            catch{}
        }
        internal static void Failed(MotionRecording output,string id,Exception error)
        {
            if(output?.IsAccepting!=true)return;
            // Reuses the result record name with a null points list.
            try{output.Write("lateral_result",new{planId=id,status="Failed",reason=error.Message,points=(object)null},true);}
            catch{}
        }

        private static IEnumerable<object> Sections(AckermannSegment[] route,double routeStart,double origin,double target,TrustedReferencePath reference)
        {
            // sectionIndex advances only when a section is emitted, not per route segment.
            double offset=routeStart;int sectionIndex=0;
            foreach(var road in route)
            {
                var raw=road.Sample(0.1, 0.001, 10000);
                // Overlap of segment and window: offset 10, length 4, origin 12, target 20 gives
                // from 12, to 14, startClipped true.
                double end=offset+raw.Last().SegmentSMeters,from=Math.Max(origin,offset),to=Math.Min(target,end);
                // Overlaps of 1e-9 or less yield nothing and consume no reference section.
                if(to>from+1e-9){var section=reference.Sections[sectionIndex++];yield return new{startS=from,endS=to,sourceStationId=road.SourceStationId,targetStationId=road.TargetStationId,startClipped=from>offset+1e-9,endClipped=to<end-1e-9,enabled=section.EnableLateralOptimization,minimumL=section.MinimumL,maximumL=section.MaximumL,points=ClipRaw(raw,from-offset,to-offset).Select(p=>new{s=offset+p.Item1,x=p.Item2,y=p.Item3,curvature=p.Item4}).ToArray(),corridor=Corridor(reference,section,origin).ToArray()};}
                // Stops once the window's target has been covered.
                offset=end;if(offset>=target-1e-9)yield break;
            }
        }
        private static IEnumerable<object> Corridor(TrustedReferencePath reference,TrustedRouteSection section,double origin)
        {
            // Samples the section start, every reference point strictly inside it, then its end.
            IEnumerable<double> samples=new[]{section.StartS}.Concat(reference.Segment.ReferencePoints.Where(p=>p.ReferenceS>section.StartS&&p.ReferenceS<section.EndS).Select(p=>p.ReferenceS)).Concat(new[]{section.EndS});
            // (-sin, cos) is the left normal of the travel yaw; the lower and upper edges lie at
            // MinimumL and MaximumL along it.
            foreach(double s in samples){var p=ReferencePathInterpolator.Interpolate(reference.Segment,s);double nx=-Math.Sin(p.TravelYaw),ny=Math.Cos(p.TravelYaw);yield return new{s=origin+s,lower=new{x=p.X+nx*section.MinimumL,y=p.Y+ny*section.MinimumL},upper=new{x=p.X+nx*section.MaximumL,y=p.Y+ny*section.MaximumL}};}
        }
        private static IEnumerable<(double,double,double,double)> ClipRaw(IReadOnlyList<AckermannPathPoint> points,double from,double to)
        {
            (double,double,double,double)At(double s)
            {
                // Linearly interpolates between the first point at or past s and the point before
                // it.
                for(int i=1;i<points.Count;i++){if(points[i].SegmentSMeters<s)continue;var x=points[i-1];var y=points[i];double ratio=(s-x.SegmentSMeters)/(y.SegmentSMeters-x.SegmentSMeters);return(s,x.XMeters+ratio*(y.XMeters-x.XMeters),x.YMeters+ratio*(y.YMeters-x.YMeters),x.CurvaturePerMeter+ratio*(y.CurvaturePerMeter-x.CurvaturePerMeter));}
                // Beyond the last sample, the last point is returned with its own s.
                var last=points[points.Count-1];return(last.SegmentSMeters,last.XMeters,last.YMeters,last.CurvaturePerMeter);
            }
            // Ends are interpolated at from and to; raw points strictly between them pass through
            // unchanged.
            yield return At(from);foreach(var p in points){if(p.SegmentSMeters>from&&p.SegmentSMeters<to)yield return(p.SegmentSMeters,p.XMeters,p.YMeters,p.CurvaturePerMeter);}yield return At(to);
        }
    }
}
