/*
 * Feeds each raw tire line through a pose stabilizer. When a fresh observation is accepted, it
 * rebuilds the output line from the smoothed estimate.
 */
namespace MultiWheelC; using System.Numerics;using ClumsyCore.Utilities; using CommonUsage.Mathematics;
internal sealed class TireCameraPoseProcessor(){readonly TireCameraPoseStabilizer _stabilizer=new();internal void Reset()=>_stabilizer.Reset();
internal TireCameraPoseResult Process(long counter,long time,long? axleId,LineSegment raw,TireCameraLCornerDetector.Corner?left,TireCameraLCornerDetector.Corner?right)
{double noise=left!=null&&right!=null?Math.Max(left.PredictionNoise,right.PredictionNoise)/1000d:.01;var result=_stabilizer.Update(counter,time,axleId,raw,noise);
if(result.PublishedLine==null&&result.ObservationUsed&&result.Estimate is {PredictionOnly:false}estimate){
// Scales metres back by 1000. The width times 500 is the half length, so 0.4 gives endpoints 200
// on either side of the centre.
Vector2 center=estimate.CenterM*1000f;float angle=(float)(estimate.AngleRad*180d/Math.PI);float halfWidth=(float)(estimate.WidthM*500d);
var line=new LineSegment(CommonMath.Transform2D(center,angle,new Vector2(0,halfWidth),0),CommonMath.Transform2D(center,angle,new Vector2(0,-halfWidth),0));
// Swaps the endpoints so that Src cross Dst is non-negative.
if(line.Src.X*line.Dst.Y-line.Src.Y*line.Dst.X<0){var t=line.Src;line.Src=line.Dst;line.Dst=t;}result.PublishedLine=line;}
return result;}
}
