/*
 * Smooths a tire line's centre, angle and width across frames using constant-velocity prediction,
 * robust gating and exponential blending. Update resets the track on backward time or an axle
 * change, then predicts to the new frame. From there it either initializes, blends an inlier,
 * holds the prediction for an outlier, or re-seeds the track after three consistent outliers.
 */
using System.Numerics;using ClumsyCore.Utilities;using CommonUsage.Mathematics;
namespace MultiWheelC;
internal sealed class TireCameraPoseEstimate(Vector2 center,double angle,double width,bool predicted,double age,long observationCounter,long observationTime){
 public Vector2 CenterM{get;}=center;public double AngleRad{get;}=angle;public double WidthM{get;}=width;public bool PredictionOnly{get;}=predicted;public double ObservationAgeSeconds{get;}=age;
 public long ObservationFrameCounter{get;}=observationCounter;public long ObservationFrameTimeMs{get;}=observationTime;}
internal sealed class TireCameraPoseResult
{
 public long FrameCounter{get;internal set;}
 public long FrameTimeMs{get;internal set;}
 public long? AxleId{get;internal set;}
 public LineSegment? RawLine{get;internal set;}
 public LineSegment? PublishedLine{get;internal set;}
 public TireCameraPoseEstimate? Estimate{get;internal set;}
 public string Status{get;internal set;}=null!;
 public double PositionInnovationM{get;internal set;}
 public double AngleInnovationRad{get;internal set;}
 public bool ObservationUsed{get;internal set;}
}
internal sealed class TireCameraPoseStabilizer
{
 /// <summary>
 /// Predictions stop 300 ms after the last accepted observation, counted from _acceptedTime rather
 /// than from the last frame.
 /// </summary>
 const double MaxAgeMs=300;
 readonly Queue<double> _angleResiduals=new();
 readonly Queue<double> _positionResiduals=new();
 Vector2 _center,_velocity,_pendingCenter;
 double _angle,_angularVelocity,_width,_time,_acceptedTime,_pendingAngle;
 bool _active,_seen;long _counter,_sourceTime,_acceptedCounter;long? _id;
 int _pending;TireCameraPoseResult? _last;
 /// <summary>
 /// Reset leaves the last pose values in place. Clearing _active is what stops Predict from using
 /// them.
 /// </summary>
 internal void Reset(){_active=_seen=false;_pending=0;_id=null;_last=null;_velocity=Vector2.Zero;_angularVelocity=0;_angleResiduals.Clear();_positionResiduals.Clear();}
 /// <summary>
 /// Folds an undirected line angle into (-90°, 90°] after passing the degrees through RoundTh. For
 /// example, 120° becomes -60° and -90° becomes 90°.
 /// </summary>
 internal static double LineAngle(double radians){double d=CommonMath.RoundTh(radians*180/Math.PI);if(d>90)d-=180;if(d<=-90)d+=180;return d*Math.PI/180;}
 /// <summary>
 /// Orders the endpoints so that lower has the larger Y. It returns the midpoint and length divided
 /// by 1000, plus the lower-to-upper angle measured from the decreasing-Y direction.
 /// </summary>
 internal static (Vector2 Center,double Angle,double Width) Measure(LineSegment line){var lower=line.Src.Y>=line.Dst.Y?line.Src:line.Dst;var upper=line.Src.Y>=line.Dst.Y?line.Dst:line.Src;
  return((lower+upper)/2000,LineAngle(Math.Atan2(upper.X-lower.X,lower.Y-upper.Y)),Vector2.Distance(lower,upper)/1000d);}
 internal TireCameraPoseEstimate? Predict(long sourceTime,long? axleId)
 {if(!_active||axleId!=_id||sourceTime<_time||sourceTime-_acceptedTime>MaxAgeMs)return null;double dt=(sourceTime-_time)/1000;
  return new TireCameraPoseEstimate(_center+_velocity*(float)dt,LineAngle(_angle+_angularVelocity*dt),_width,true,(sourceTime-_acceptedTime)/1000,_acceptedCounter,(long)_acceptedTime);}
 internal TireCameraPoseResult Update(long counter,long sourceTime,long? axleId,LineSegment? raw,double positionNoiseM=.010)
 {
  // A repeated counter and time returns the cached result without touching state.
  if(_seen&&counter==_counter&&sourceTime==_sourceTime)return _last!;
  // A counter going back, a time not moving forward, or a new axle id drops the track, so the next
  // line initializes.
  if(_seen&&(counter<_counter||sourceTime<=_sourceTime||axleId!=_id))Reset();
  var result=new TireCameraPoseResult{FrameCounter=counter,FrameTimeMs=sourceTime,AxleId=axleId,RawLine=raw,Status="missing"};
  _seen=true;_counter=counter;_sourceTime=sourceTime;
  var estimate=Predict(sourceTime,axleId);
  // A missing line reports the prediction, if there is one, and only ends any outlier streak.
  if(raw==null){_pending=0;result.Estimate=estimate;result.Status=estimate==null?"missing":"predicted_missing";return _last=result;}
  var z=Measure(raw);
  if(!float.IsFinite(z.Center.X)||!float.IsFinite(z.Center.Y)||!double.IsFinite(z.Angle)||z.Width<.1)throw new ArgumentException("Invalid tire observation.",nameof(raw));
  if(estimate==null){
   Initialize(z,sourceTime,axleId);result.Status="initialized";result.ObservationUsed=true;
  }
  else{
   double dt=Math.Max(.001,(sourceTime-_time)/1000);var centerError=z.Center-estimate.CenterM;var angleError=LineAngle(z.Angle-estimate.AngleRad);
   result.PositionInnovationM=centerError.Length();result.AngleInnovationRad=angleError;
   // Angle noise grows as the line shortens. For example, 0.01 of noise on a width of 0.5 gives
   // about 0.028 rad.
   double observationNoise=Math.Clamp(positionNoiseM,.003,.030);double angleNoise=Math.Sqrt(2)*observationNoise/z.Width;
   // Each gate is three robust sigmas, floored at 1.5° for angle and 0.06 for position. It
   // combines the spread of recent residuals with the current observation noise.
   double angleGate=Math.Max(1.5*Math.PI/180,3*Math.Sqrt(Math.Pow(Scale(_angleResiduals,.0044),2)+angleNoise*angleNoise));
   double positionGate=Math.Max(.06,3*Math.Sqrt(Math.Pow(Scale(_positionResiduals,.01),2)+observationNoise*observationNoise));
   bool outlier=centerError.Length()>positionGate||Math.Abs(angleError)>angleGate;
   if(outlier){
    // An outlier counts toward a change only if it matches the previous outlier advanced by the
    // current velocities, within 0.05 and 0.75°.
    bool same=_pending>0&&Vector2.Distance(z.Center,_pendingCenter+_velocity*(float)dt)<.05&&Math.Abs(LineAngle(z.Angle-_pendingAngle-_angularVelocity*dt))<.75*Math.PI/180;
    _pending=same?_pending+1:1;_pendingCenter=z.Center;_pendingAngle=z.Angle;
    // Three such outliers in a row re-seed the track. Fewer than three hold the prediction,
    // advancing _time but not _acceptedTime, so sustained rejection ends the track after 300 ms.
    if(_pending>=3){Initialize(z,sourceTime,axleId);result.Status="recovered_change";result.ObservationUsed=true;}
    else{_center=estimate.CenterM;_angle=estimate.AngleRad;_time=sourceTime;result.Status="predicted_outlier";result.Estimate=estimate;return _last=result;}
   }else{
    _pending=0;
    // The blend time constant runs from 0.08 s to 0.14 s depending on noise. With dt 0.05 and
    // noise 0.015, alpha is about 0.30.
    double uncertainty=.08+.06*Math.Clamp(observationNoise/.015,0,1);
    double alpha=1-Math.Exp(-dt/uncertainty);
    _center=estimate.CenterM+centerError*(float)alpha;_angle=LineAngle(estimate.AngleRad+alpha*angleError);_width+=alpha*(z.Width-_width);
    // Velocities take a small share of each innovation and are capped at 1.5 per second and 0.35
    // rad/s.
    _velocity+=centerError*(float)(.025/dt);if(_velocity.Length()>1.5f)_velocity=Vector2.Normalize(_velocity)*1.5f;
    _angularVelocity=Math.Clamp(_angularVelocity+.025*angleError/dt,-.35,.35);
    _time=_acceptedTime=sourceTime;Remember(_angleResiduals,angleError);Remember(_positionResiduals,centerError.Length());result.Status="updated";result.ObservationUsed=true;
   }
  }
  _acceptedCounter=counter;result.Estimate=new(_center,_angle,_width,false,0,counter,sourceTime);return _last=result;
 }
 void Initialize((Vector2 Center,double Angle,double Width)z,double time,long? id){ _center=z.Center;_angle=z.Angle;_width=z.Width;_time=_acceptedTime=time;_id=id;_active=true;_velocity=Vector2.Zero;_angularVelocity=0;_pending=0;_angleResiduals.Clear();_positionResiduals.Clear();}
 static void Remember(Queue<double>values,double value){values.Enqueue(value);if(values.Count>15)values.Dequeue();}
 /// <summary>
 /// At least five residuals are needed before the data is used. With fewer, or when the scaled
 /// median absolute deviation is smaller, the floor applies.
 /// </summary>
 static double Scale(Queue<double>values,double floor){if(values.Count<5)return floor;var sorted=values.OrderBy(v=>v).ToArray();double median=sorted[sorted.Length/2];var deviations=sorted.Select(v=>Math.Abs(v-median)).OrderBy(v=>v).ToArray();return Math.Max(floor,1.4826*deviations[deviations.Length/2]);}
}
