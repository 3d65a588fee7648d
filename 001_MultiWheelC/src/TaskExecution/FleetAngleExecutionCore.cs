/*
 * Rotates a fleet to a goal yaw as an iterator the caller steps once per control cycle. Each
 * resumption measures the interval and reads feedback. It then sends a zero twist while paused or
 * a rate-limited yaw command while rotating. Once within tolerance it calls stopAtTarget and waits
 * for stopped feedback to settle. Heading is accumulated from successive Difference results, so
 * the tracked angle is not limited to one reading's range. Bad timing, non-finite feedback and
 * overshoot past tolerance throw.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using VehicleMotionControl.Primitives;
using MultiWheelC.ControllerIntegration;
namespace MultiWheelC.TaskExecution
{
    internal readonly record struct FleetAngleFeedback(double YawRadians,double OmegaRadiansPerSecond,bool Stopped,bool Paused=false);
    internal sealed record FleetAngleCycle(long CycleIndex,string Phase,double ElapsedSeconds,double DeltaTimeSeconds,double TargetYawRadians,double? ActualYawRadians,double? ActualOmega,double? RemainingAngleRadians,double? RequestedOmega,double? SpeedLimit,bool FeedbackLimited,bool TerminalLimited,bool Stopped);
    internal sealed class FleetAngleExecutionCore
    {
        /// <summary>
        /// Tolerance is 3 degrees in radians. MaximumCycleSeconds bounds each interval and also
        /// sizes the terminal ramp term.
        /// </summary>
        const double Tolerance=0.05235987755982988,SettleSeconds=.2,MaximumCycleSeconds=.3;
        readonly FleetRotationGoal goal;
        public FleetAngleExecutionCore(FleetRotationGoal goal){this.goal=goal??throw new ArgumentNullException(nameof(goal));}
        /// <summary>
        /// The first MoveNext only yields, so no command is sent until one interval has been
        /// measured.
        /// </summary>
        public System.Collections.Generic.IEnumerable<bool> Run(Func<FleetAngleFeedback> read,Action<Twist2D,double> submit,Action stopAtTarget,Func<double> readElapsedSeconds=null,Action<FleetAngleCycle> observe=null)
        {
            if(read==null)throw new ArgumentNullException(nameof(read));
            if(submit==null)throw new ArgumentNullException(nameof(submit));
            if(stopAtTarget==null)throw new ArgumentNullException(nameof(stopAtTarget));
            var clock=Stopwatch.StartNew();double cumulative=0;
            double Clock()=>clock.Elapsed.TotalSeconds;
            if(readElapsedSeconds==null)readElapsedSeconds=Clock;
            // last is sampled before the first yield, so the first interval runs from this call to
            // the first resumption.
            double last=readElapsedSeconds(),elapsed=0,settled=0,driven=0,requested=0;bool started=false,stopped=false;long cycleIndex=0;
            double direction=Math.Sign(goal.SignedDeltaYawRadians);
            void Frame(string phase,double dt,FleetAngleFeedback frame,double? yaw=null,double? remaining=null,double? command=null,double? limit=null,bool feedbackLimited=false)
            {
                try
                {
                    observe?.Invoke(new FleetAngleCycle(++cycleIndex,phase,elapsed,dt,goal.TargetYawRadians,yaw,yaw==null?null:frame.OmegaRadiansPerSecond,remaining,command,limit,feedbackLimited,limit.HasValue&&limit.Value<goal.MaximumSpeed,frame.Stopped));
                }
                catch
                {
                    // Progress display is advisory only and must not change motion or stop state.
                }
            }
            while(true)
            {
                yield return true;
                double now=readElapsedSeconds();double dt=now-last;last=now;
                // An interval that is non-finite, negative or over 0.3 s ends the run with
                // TimeoutException.
                if(!(double.IsFinite(dt)&&dt>=0&&dt<=MaximumCycleSeconds+1e-12))throw new TimeoutException("Fleet angular control interval is invalid or exceeded 300 ms.");
                // A repeated clock reading skips the cycle without reading feedback or changing
                // ramp state.
                if(dt==0)continue;
                var frame=read();
                if(stopped)
                {
                    // Settle time resets on any frame that is not stopped. The run finishes after
                    // 0.2 s of consecutive stopped frames.
                    elapsed+=dt;settled=frame.Stopped?settled+dt:0;Frame("settling",dt,frame);if(settled+1e-12>=SettleSeconds)yield break;
                }
                else if(frame.Paused)
                {
                    // Paused time does not add to elapsed, and resetting requested makes the ramp
                    // restart from zero on resume.
                    submit(Twist2D.Zero,dt);requested=0;Frame("paused",dt,frame,command:0);
                }
                else
                {
                    elapsed+=dt;
                    if(!double.IsFinite(frame.YawRadians)||!double.IsFinite(frame.OmegaRadiansPerSecond))throw new InvalidOperationException("Invalid Fleet rotation heading or angular velocity feedback.");
                    // The first active frame anchors driven at the start yaw plus its Difference
                    // offset. Each later frame adds the Difference from the previous yaw reading.
                    driven=!started?goal.StartYawRadians+FleetRotationGoal.Difference(frame.YawRadians,goal.StartYawRadians):driven+FleetRotationGoal.Difference(frame.YawRadians,cumulative);started=true;cumulative=frame.YawRadians;
                    double remaining=goal.TargetYawRadians-driven;
                    if(Math.Abs(remaining)<=Tolerance+1e-10)
                    {
                        stopAtTarget();stopped=true;Frame("target-stop",dt,frame,driven,remaining);
                    }
                    else
                    {
                        // This is overshoot: remaining points against the rotation direction by
                        // more than the tolerance.
                        if(direction*remaining<-Tolerance)throw new InvalidOperationException(FormattableString.Invariant($"Fleet rotation overshot the target outside the 3 deg tolerance: remaining={remaining*180/Math.PI:F6} deg."));
                        // This is the braking speed sqrt(2·a·d), with d the distance left beyond
                        // the tolerance. For example, a=1 and |remaining|=0.55236 give d=0.5 and
                        // feedback 1.0.
                        double feedback=Math.Sqrt(2*goal.Deceleration*Math.Max(0,Math.Abs(remaining)-Tolerance));
                        double ramp=goal.Deceleration*MaximumCycleSeconds;
                        const double MinimumTerminalSpeed=.05;
                        // f²/(sqrt(f²+r²)+r) is roughly f−r for large f and shrinks faster near
                        // the target. With f=1 and r=0.3 it gives 1/1.344≈0.744, then it is
                        // clamped to [0.05, MaximumSpeed].
                        double target=Math.Max(MinimumTerminalSpeed,Math.Min(goal.MaximumSpeed,feedback*(feedback/(Math.Sqrt(feedback*feedback+ramp*ramp)+ramp))));
                        double rate=target>requested?goal.Acceleration:goal.Deceleration;
                        double rampCommand=Math.Max(MinimumTerminalSpeed,requested+Math.Clamp(target-requested,-rate*dt,rate*dt));
                        // The command is capped at the measured forward rate plus one step of
                        // acceleration, with reverse motion counted as zero.
                        double torqueCommand=Math.Max(MinimumTerminalSpeed,Math.Max(0,direction*frame.OmegaRadiansPerSecond)+goal.Acceleration*dt);
                        // All three terms are at least 0.05, so the command never drops below that
                        // floor before the stop.
                        double speed=Math.Min(target,Math.Min(rampCommand,torqueCommand));
                        if(!double.IsFinite(speed)||speed<0)throw new InvalidOperationException("Fleet angular speed request is not finite or nonnegative.");
                        double yawRate=direction*speed;
                        submit(new Twist2D(0,0,yawRate),dt);requested=speed;Frame("angle-control",dt,frame,driven,remaining,yawRate,target,torqueCommand<Math.Min(target,rampCommand));
                    }
                }
            }
        }
    }
}
