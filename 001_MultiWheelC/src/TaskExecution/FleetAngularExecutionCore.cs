/*
 * Drives a closed-loop rotation toward the heading described by a FleetAngularReference, running
 * one control cycle each time the caller advances an iterator. Each resume measures the interval
 * since the last one, reads rotation feedback and unwraps the heading. It then either settles
 * after a target stop, holds through a pause, seeds motion through the prepare callback, or tracks
 * the reference using feedforward speed plus a heading correction. Commands pass through a
 * direction clamp, a braking envelope, a rate limit and a remaining-angle cap before being
 * submitted as a pure yaw twist. Reference time and the previous command advance only when a
 * submission is accepted.
 */
using System.Diagnostics;
using System.Globalization;

namespace MultiWheelC.TaskExecution;

/// <summary>
/// Per-cycle snapshot for the optional observer; heading, remaining angle, command and acceptance
/// are null in phases that do not produce them, such as settling.
/// </summary>
internal sealed record FleetAngularCycle(
    long CycleIndex,
    string Phase,
    double DeltaTimeSeconds,
    double? ActualYawRadians,
    double? RemainingAngleRadians,
    double ReferenceTimeSeconds,
    double ReferenceYawRadians,
    double ReferenceOmega,
    double? RequestedOmega,
    bool? RequestAccepted,
    bool Stopped,
    bool TerminalLimited);

internal sealed class FleetAngularExecutionCore
{
    /// <summary>
    /// Heading band in radians. Inside it the target counts as reached, and overshooting the target
    /// by more than it aborts the run.
    /// </summary>
    private const double Tolerance = 0.05235987755982988;
    /// <summary>
    /// Stopped feedback must hold without a break for this long after the target stop before the
    /// iterator ends.
    /// </summary>
    private const double SettleSeconds = 0.2;
    /// <summary>
    /// Longest interval allowed between cycles; it also sets the one-cycle reaction delay that
    /// BrakingLimit budgets for.
    /// </summary>
    private const double MaximumCycleIntervalSeconds = 0.3;
    private readonly FleetAngularReference reference;
    private readonly double timeout;
    private readonly double headingGain;

    /// <summary>
    /// A heading gain of zero leaves pure feedforward tracking of the reference speed.
    /// </summary>
    public FleetAngularExecutionCore(FleetAngularReference reference, double timeoutSeconds, double headingGainPerSecond = 1.0)
    {
        this.reference = reference ?? throw new ArgumentNullException(nameof(reference));
        if (!double.IsFinite(timeoutSeconds) || timeoutSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));
        if (!double.IsFinite(headingGainPerSecond) || headingGainPerSecond < 0) throw new ArgumentOutOfRangeException(nameof(headingGainPerSecond));
        this.timeout = timeoutSeconds;
        this.headingGain = headingGainPerSecond;
    }

    /// <summary>
    /// Reset to zero by Run and advanced only when an executing command is accepted, so it marks
    /// how far the reference has actually been followed.
    /// </summary>
    public double ReferenceTimeSeconds { get; private set; }

    /// <summary>
    /// Returns the speed v with v² + 2·a·T·v = s², so that braking at deceleration a still fits the
    /// distance s allows even if the next cycle comes a full T later. The expression equals sqrt(s²
    /// + c²) − c with c = a·T. Example: a = 1, T = 0.3, s = 0.4 gives c = 0.3 and v = 0.5 − 0.3 =
    /// 0.2, then capped at maximum speed.
    /// </summary>
    private double BrakingLimit(double stoppingSpeed)
    {
        double deceleration = reference.MaximumAngularDecelerationRadiansPerSecondSquared;
        double controlDelta = deceleration * MaximumCycleIntervalSeconds;
        double envelope = stoppingSpeed == 0.0 ? 0.0
            : stoppingSpeed * (stoppingSpeed / (
                Math.Sqrt(stoppingSpeed * stoppingSpeed + controlDelta * controlDelta) + controlDelta));
        if (!double.IsFinite(envelope)) throw new InvalidOperationException("Fleet angular braking envelope is not finite.");
        return Math.Min(reference.MaximumAngularSpeedRadiansPerSecond, envelope);
    }

    /// <summary>
    /// Steps from previous toward desired by at most limit·dt. The acceleration limit applies only
    /// when magnitude grows without a reversal; otherwise the deceleration limit applies. A
    /// reversal first targets zero. Example: previous 0.5, desired −0.2, dt 0.1 and deceleration 1
    /// give a target of 0 and a result of 0.4.
    /// </summary>
    private double LimitChange(double previous, double desired, double dt)
    {
        bool changesDirection = previous * desired < 0;
        if (changesDirection) desired = 0;
        bool accelerating = !changesDirection && Math.Abs(desired) > Math.Abs(previous);
        double changeLimit = accelerating
            ? reference.MaximumAngularAccelerationRadiansPerSecondSquared
            : reference.MaximumAngularDecelerationRadiansPerSecondSquared;
        return previous + Math.Clamp(desired - previous, -changeLimit * dt, changeLimit * dt);
    }

    /// <summary>
    /// Yields true before each cycle and ends only after a settled stop; otherwise it throws on
    /// timeout, a bad interval, a non-finite heading or an overshoot. prepare and submit return
    /// whether the seed speed or twist was accepted. When no clock is supplied, a Stopwatch started
    /// here is used.
    /// </summary>
    public IEnumerable<bool> Run(
        Func<RotationFeedback> read,
        Func<double, bool, double, bool> prepare,
        Func<VehicleMotionControl.Primitives.Twist2D, double, bool> submit,
        Action stopAtTarget,
        Func<double>? readElapsedSeconds = null,
        Action<string>? reportTerminalLimit = null,
        Action<FleetAngularCycle>? observe = null)
    {
        if (read is null) throw new ArgumentNullException(nameof(read));
        if (prepare is null) throw new ArgumentNullException(nameof(prepare));
        if (submit is null) throw new ArgumentNullException(nameof(submit));
        if (stopAtTarget is null) throw new ArgumentNullException(nameof(stopAtTarget));
        Stopwatch? clock;
        double current;
        if (readElapsedSeconds is null)
        {
            clock = Stopwatch.StartNew();
            readElapsedSeconds = () => clock.Elapsed.TotalSeconds;
        }
        current = readElapsedSeconds();
        double elapsed = 0;
        double preparationTime = 0;
        double settleTime = 0;
        double yawTime = 0;
        double lastYaw = 0;
        double unwrappedYaw = 0;
        double previousCommand = 0;
        // Negative infinity lets the first terminal-limit diagnostic through at once.
        double lastTerminalDiagnostic = double.NegativeInfinity;
        bool hasYaw = false;
        bool prepared = false;
        bool stopConfirmed = false;
        // Incremented only inside Observe after the null check, so it counts observed cycles.
        long cycleIndex = 0;
        ReferenceTimeSeconds = 0;

        void Observe(string phase, double dt, double? yaw, double? remaining, double sampleTime,
            double? command, bool? accepted, bool stopped, bool limited = false)
        {
            if (observe is null) return;
            try
            {
                FleetAngularSample referenceSample = reference.Sample(sampleTime);
                observe(new FleetAngularCycle(
                    ++cycleIndex,
                    phase,
                    dt,
                    yaw,
                    remaining,
                    sampleTime,
                    referenceSample.YawRadians,
                    referenceSample.AngularSpeedRadiansPerSecond,
                    command,
                    accepted,
                    stopped,
                    limited));
            }
            catch
            {
                // Diagnostics must never change the production control result.
            }
        }

        while (true)
        {
            // The first yield comes before any feedback is read, so the first interval runs from
            // the start of Run to the first resume.
            yield return true;
            double now = readElapsedSeconds();
            double dt = now - current;
            current = now;
            if (!double.IsFinite(dt) || dt < 0 || dt > MaximumCycleIntervalSeconds + 1E-12) throw new TimeoutException("Fleet angular control interval is invalid or exceeded 300 ms.");
            // A zero interval is skipped without reading feedback.
            if (dt == 0) continue;

            var feedback = read();
            // Stopped time must accumulate SettleSeconds without a break; any non-stopped reading
            // resets it. This time shares the elapsed budget with execution.
            if (stopConfirmed)
            {
                elapsed += dt;
                if (elapsed >= timeout) throw new TimeoutException("Fleet angular stop was not confirmed in time.");
                settleTime = feedback.Stopped ? settleTime + dt : 0;
                Observe("settling", dt, null, null, ReferenceTimeSeconds, null, null, feedback.Stopped);
                if (settleTime + 1e-12 >= SettleSeconds) yield break;
                continue;
            }
            // A pause sends zero motion, clears rate-limit history and forces preparation again,
            // without advancing reference time or any timeout counter.
            if (feedback.Paused)
            {
                bool paused = submit(VehicleMotionControl.Primitives.Twist2D.Zero, dt);
                Observe("paused", dt, null, null, ReferenceTimeSeconds, 0.0, paused, feedback.Stopped);
                previousCommand = 0;
                prepared = false;
                continue;
            }
            if (!double.IsFinite(feedback.YawRadians)) throw new InvalidOperationException("Invalid Fleet rotation heading feedback.");
            // The first reading is anchored to the start heading; later readings add their
            // shortest step from the last one, so the heading can pass ±π without jumping.
            // Example: a last reading of 3.1 followed by −3.1 adds about 0.083 rad.
            if (!hasYaw)
            {
                unwrappedYaw = reference.StartYawRadians + FleetAngularReference.ShortestDifference(feedback.YawRadians, reference.StartYawRadians);
                hasYaw = true;
            }
            else unwrappedYaw += FleetAngularReference.ShortestDifference(feedback.YawRadians, lastYaw);
            lastYaw = feedback.YawRadians;
            double remaining = reference.StartYawRadians + reference.SignedDeltaYawRadians - unwrappedYaw;
            if (Math.Abs(remaining) <= Tolerance + 1e-10)
            {
                stopAtTarget();
                Observe("target-stop", dt, unwrappedYaw, remaining, ReferenceTimeSeconds, null, null, feedback.Stopped);
                stopConfirmed = true;
                continue;
            }
            // Multiplying by the turn's sign makes an overshoot negative in either direction.
            if (Math.Sign(reference.SignedDeltaYawRadians) * remaining < -Tolerance)
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                    $"Fleet rotation overshot the target outside the 3 deg tolerance: remaining={remaining * 180 / Math.PI:F6} deg, dt={dt:F6} s, previousCommand={previousCommand * 180 / Math.PI:F6} deg/s."));
            // Speed from which maximum deceleration stops exactly at the near edge of the
            // tolerance band; it is zero inside that margin.
            double terminalLimit = Math.Sqrt(2 * reference.MaximumAngularDecelerationRadiansPerSecondSquared *
                Math.Max(0, Math.Abs(remaining) - Tolerance));
            double allowed = BrakingLimit(terminalLimit);
            // Repeats until prepare succeeds and feedback no longer reports preparing. The seed
            // speed is acceleration times dt (dt capped at 0.1 s), signed toward the target.
            // Example: 0.5 and 0.05 give 0.025 rad/s.
            if (!prepared || feedback.Preparing)
            {
                preparationTime += dt;
                if (preparationTime >= timeout) throw new TimeoutException("Fleet angular preparation timed out.");
                double desired = Math.CopySign(Math.Min(allowed,
                    reference.MaximumAngularAccelerationRadiansPerSecondSquared * Math.Min(dt, 0.1)), remaining);
                prepared = prepare(desired, feedback.Stopped, dt);
                Observe("preparing", dt, unwrappedYaw, remaining, ReferenceTimeSeconds, desired, prepared, feedback.Stopped);
                previousCommand = prepared ? desired : 0;
                continue;
            }

            // Checked before submitting, so no command is sent for a cycle that would reach the
            // timeout.
            if (elapsed + dt >= timeout) throw new TimeoutException("Fleet angular execution timed out.");
            double time = Math.Min(reference.DurationSeconds, ReferenceTimeSeconds + dt);
            FleetAngularSample sample = this.reference.Sample(time);
            // Feedforward reference speed plus a correction proportional to how far the unwrapped
            // heading trails the reference heading.
            double desiredCommand = sample.AngularSpeedRadiansPerSecond + headingGain * (sample.YawRadians - unwrappedYaw);
            // Forbids turning away from the target and bounds the command by the braking envelope.
            desiredCommand = remaining > 0
                ? Math.Clamp(desiredCommand, 0, allowed)
                : Math.Clamp(desiredCommand, -allowed, 0);
            double unboundedCommand = LimitChange(previousCommand, desiredCommand, dt);
            // While decelerating, the rate limiter can keep a speed above this cap; the cap
            // overrides smoothing, and terminalLimited records when it did.
            double terminalSpeedLimit = Math.Min(
                this.reference.MaximumAngularSpeedRadiansPerSecond,
                terminalLimit);
            double command = Math.Clamp(unboundedCommand, -terminalSpeedLimit, terminalSpeedLimit);
            bool terminalLimited = Math.Abs(unboundedCommand) > terminalSpeedLimit + 1e-9;
            // Throttled to at most one report per 2 s of the caller's clock.
            if (terminalLimited && reportTerminalLimit is not null && now - lastTerminalDiagnostic >= 2.0)
            {
                lastTerminalDiagnostic = now;
                reportTerminalLimit(string.Create(CultureInfo.InvariantCulture,
                    $"剩余角限速优先于指令平滑；dt={dt:F6} s；参考时间={ReferenceTimeSeconds:F6}/{this.reference.DurationSeconds:F6} s；实际展开航向={unwrappedYaw * 180 / Math.PI:F6} deg；剩余角={remaining * 180 / Math.PI:F6} deg；上一已接受指令={previousCommand * 180 / Math.PI:F6} deg/s；平滑候选={unboundedCommand * 180 / Math.PI:F6} deg/s；剩余角速度上限={terminalSpeedLimit * 180 / Math.PI:F6} deg/s；拟提交指令={command * 180 / Math.PI:F6} deg/s；配置角减速度={this.reference.MaximumAngularDecelerationRadiansPerSecondSquared * 180 / Math.PI:F6} deg/s²"));
            }
            bool accepted = submit(new VehicleMotionControl.Primitives.Twist2D(0, 0, command), dt);
            Observe("executing", dt, unwrappedYaw, remaining, time, command, accepted, feedback.Stopped, terminalLimited);
            // Only an accepted command advances reference time, counts toward the execution
            // timeout and becomes the base for the next rate limit.
            if (accepted)
            {
                ReferenceTimeSeconds = time;
                elapsed += dt;
                preparationTime = 0;
                previousCommand = command;
            }
            else
            {
                // A rejection restarts from zero speed through preparation, and reference time
                // stays where it was.
                previousCommand = 0;
                prepared = false;
            }
        }
    }
}
