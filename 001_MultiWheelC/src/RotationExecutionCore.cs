/*
 * Runs rotation-in-place control without any chassis or pilot. The caller injects a feedback
 * reader, a wheel-preparation step, a velocity submitter, a stop action and an optional clock,
 * then advances the control by enumerating Run. Rotation is integrated from wrapped yaw
 * differences and limited by a braking curve, and the run ends after feedback reports stopped for
 * a continuous settle window. Pauses submit zero velocity, and preparation time does not count
 * toward the settle window.
 */
using VehicleMotionControl.Control.Common;
using VehicleMotionControl.Primitives;

namespace MultiWheelC;

/// <summary>
/// When Paused is set, zero velocity is submitted for that cycle. While Preparing is set, elapsed
/// time is not advanced unless finishing has begun.
/// </summary>
internal readonly record struct RotationFeedback(
    double YawRadians,
    bool Stopped,
    bool Paused = false,
    bool Preparing = false);

/// <summary>Pure rotation-in-place motor-frame generator.</summary>
internal sealed class RotationExecutionCore
{
    private const double Tolerance = 3.0 * Math.PI / 180.0;
    private const double SettleSeconds = 0.2;
    private readonly double angle, maximumSpeed, acceleration, deceleration;
    private readonly bool latchTarget;
    public RotationExecutionCore(double angle,double maximumSpeed,double acceleration,double deceleration,bool latchTarget=false)
    {
        if(!double.IsFinite(angle))throw new ArgumentOutOfRangeException(nameof(angle));
        // All three must be finite and positive; a failure of any one is reported under the name
        // maximumSpeed.
        foreach(var value in new[]{maximumSpeed,acceleration,deceleration})
            if(!double.IsFinite(value)||value<=0)throw new ArgumentOutOfRangeException(nameof(maximumSpeed));
        this.angle=angle;this.maximumSpeed=maximumSpeed;this.acceleration=acceleration;
        this.deceleration=deceleration;this.latchTarget=latchTarget;
    }
    public IEnumerable<bool> Run(Func<RotationFeedback> read,
        Func<double,bool,double,bool> prepare,Action<Twist2D,double> submit,
        Action stopAtTarget,Func<double>? readElapsedSeconds=null)
    {
        var clock = global::System.Diagnostics.Stopwatch.StartNew();
        // By default a stopwatch started here serves as the clock; an injected reader lets time be
        // driven from outside.
        readElapsedSeconds ??= () => clock.Elapsed.TotalSeconds;
        var controller = new PidController(1.0,0,0,0,acceleration,deceleration);
        var first = read();
        // The start yaw is taken only after the first unpaused frame, submitting zero with a
        // nominal 0.02 s interval meanwhile.
        while(first.Paused)
        {
            submit(Twist2D.Zero,0.02);
            yield return true;
            first = read();
        }
        var previousYaw = first.YawRadians;
        double rotated = 0.0,elapsed=0.0,previous = readElapsedSeconds();
        var prepared = false;
        var finishing = false;
        double? settledSince = null;

        while(true)
        {
            yield return true;
            var now = readElapsedSeconds();
            var dt=now-previous;previous=now;if(dt<=0)continue;
            if(!double.IsFinite(dt)||dt>0.3)throw new TimeoutException("Rotation control interval exceeded 300 ms.");
            var frame = read();
            if(frame.Paused)
            {
                submit(Twist2D.Zero,dt);
                settledSince=null;
                continue;
            }
            if(!double.IsFinite(frame.YawRadians))throw new InvalidOperationException("Invalid rotation heading feedback.");
            if(!frame.Preparing||finishing)elapsed+=dt;
            var delta=frame.YawRadians-previousYaw;
            rotated+=Math.Atan2(Math.Sin(delta),Math.Cos(delta));
            previousYaw=frame.YawRadians;
            var remaining=angle-rotated;
            if(finishing||Math.Abs(remaining)<=Tolerance)
            {
                // With latchTarget set, reaching the target latches finishing, so later yaw drift
                // does not restart control; without it, an overshoot beyond tolerance resumes
                // control.
                finishing=latchTarget;
                stopAtTarget();
                controller.Reset();
                if(!frame.Stopped){settledSince=null;continue;}
                settledSince??=elapsed;
                // The settle window is measured on elapsed, so paused cycles and preparing cycles
                // before the target is reached are not counted.
                if(elapsed-settledSince.Value>=SettleSeconds)yield break;
                continue;
            }
            settledSince=null;
            var limit=Math.Min(maximumSpeed,Math.Sqrt(2.0*deceleration*(Math.Abs(remaining)-Tolerance)));
            // Before preparation completes, omega is a ramp step of acceleration × min(dt, 0.1) in
            // the direction of remaining, for example 0.2 × 0.05 = 0.01 rad/s. prepare receives it
            // along with the stopped flag, and its true result switches later cycles to the PID
            // output sent through submit.
            var omega=prepared
                ? controller.Update(angle,rotated,Math.Min(dt,0.1),-limit,limit)
                : Math.CopySign(Math.Min(limit,acceleration*Math.Min(dt,0.1)),remaining);
            if(!prepared)prepared=prepare(omega,frame.Stopped,dt);
            else submit(new Twist2D(0,0,omega),dt);
        }
    }
}
