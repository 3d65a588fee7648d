/*
 * Rotates the whole fleet about its centre to an absolute or relative heading, driven one tick at
 * a time through the pilot's resettable motion wrapper. RunRotation does the work: it reserves the
 * task, waits for the fleet to stop, builds a rotation goal from the current yaw and configured
 * rates, and runs the rotation action. RunBeforeReset steps that inner iterator by hand so it can
 * catch step errors, then on any exit releases the action, the phase and the reservation. If a
 * reservation is still held, cleanup continues asynchronously until the stop is confirmed.
 */
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.ControllerIntegration;
using MultiWheelC.TaskExecution;

namespace MultiWheelC;

public sealed class FleetRotate : ClumsyCore.Pilot.MovementDefinition
{
    private readonly RotationRequest command;

    public FleetRotate(bool useAbsoluteHeading, double angleDegrees) =>
        command = new RotationRequest(useAbsoluteHeading, angleDegrees);

    /// <summary>
    /// The rotation iterator is handed to RunResettableMotion rather than returned directly.
    /// </summary>
    public override IEnumerable<bool> Get() => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RunResettableMotion(RunBeforeReset());

    private IEnumerable<bool> RunBeforeReset()
    {
        var config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf ??
            throw new InvalidOperationException("C层配置尚未加载。");
        var recording = new StandaloneRotationRecording(config, nameof(FleetRotate), "fleet-center", command);
        FleetExecutionBinding? binding = null;
        MultiWheelC.ControllerIntegration.FleetExecutionBinding.FleetPhase? phase = null;
        VehicleControlAction? action = null;
        IDisposable? reservation = null;
        Exception? setupError = null;
        bool complete = false;
        // Starts at five seconds and is raised by RunRotation once the goal's braking time is
        // known; CleanupAsync reads it later.
        double stopTimeout = 5.0;
        // The inner iterator is advanced by hand because a yield cannot sit inside a try with a
        // catch; only MoveNext is wrapped, so step errors are recorded before propagating.
        var steps = RunRotation().GetEnumerator();
        try
        {
            while (true)
            {
                bool hasNext;
                try
                {
                    hasNext = steps.MoveNext();
                }
                catch (Exception stepError)
                {
                    setupError = stepError;
                    throw;
                }
                if (!hasNext) break;
                yield return steps.Current;
            }
            // Set only when the inner iterator finished normally; otherwise the run counts as
            // cancelled.
            complete = true;
        }
        finally
        {
            // Requests a stop and polls every 10 ms until it is confirmed, logging once if it
            // takes longer than stopTimeout; the phase and reservation are released only after
            // that.
            async Task CleanupAsync(Exception? error)
            {
                try
                {
                    binding!.RequestStop();
                    var waiting = System.Diagnostics.Stopwatch.StartNew();
                    bool reported = false;
                    while (!binding.IsStopped)
                    {
                        if (!reported && waiting.Elapsed.TotalSeconds > stopTimeout)
                        {
                            reported = true;
                            recording.Diagnostics.Info("RotationCleanupWaiting",
                                "清理仍等待停车确认；保留当前任务预约，收到同一停车请求的确认后归还资源。");
                        }
                        await Task.Delay(10).ConfigureAwait(false);
                    }
                    phase?.Complete();
                    reservation!.Dispose();
                }
                catch (Exception cleanupError)
                {
                    recording.Diagnostics.Info("RotationCleanupFailed", cleanupError.ToString());
                    // A cleanup failure is reported only when no earlier error exists.
                    error ??= cleanupError;
                }
                recording.Complete(error);
            }
            Exception? disposeError = null;
            try
            {
                steps.Dispose();
            }
            catch (Exception stepsError)
            {
                disposeError = stepsError;
            }
            try
            {
                action?.Dispose();
            }
            catch (Exception actionError)
            {
                disposeError ??= actionError;
            }
            // Precedence: a step error first, then a disposal error, then cancellation if the loop
            // did not finish.
            var completionError = setupError ?? disposeError ?? (complete ? null :
                new OperationCanceledException("编队旋转已取消。"));
            // A null reservation means it was never taken or was already released after a normal
            // finish, so the recording completes at once; otherwise cleanup runs without being
            // awaited.
            if (reservation == null) recording.Complete(completionError);
            else _ = CleanupAsync(completionError);
            // A step error is already propagating from the throw above, so a disposal error is
            // rethrown, with its original stack trace, only when there is no step error.
            if (setupError == null && disposeError != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(disposeError).Throw();
        }

        IEnumerable<bool> RunRotation()
        {
            var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            // Throws before any reservation is taken, so the finally block completes the recording
            // directly.
            if (pilot.CarNum <= 0) throw new InvalidOperationException("请等待M层车号同步完成后再执行FleetRotate。");
            pilot.Fleet?.RequireLeader();
            binding = new FleetExecutionBinding(pilot);
            // Taken before the stop wait, so a stop timeout still leaves a reservation for
            // CleanupAsync to release.
            reservation = binding.AcquireTaskReservation();
            var stopStarted = System.Diagnostics.Stopwatch.StartNew();
            while (!binding.IsStopped)
            {
                if (stopStarted.Elapsed.TotalSeconds > 5.0)
                    throw new TimeoutException("编队旋转启动前停车未确认。");
                yield return true;
            }
            var feedback = binding.ReadFeedback();
            double startHeading = feedback.Pose.YawRadians;
            // Configured degree rates are converted to radians, e.g. 30 °/s times π/180 gives
            // about 0.524 rad/s.
            var goal = FleetRotationGoal.FromRelativeAngle(
                startHeading, command.RelativeRadians(startHeading),
                config.FleetRotationCruiseAngularSpeedDegreesPerSecond * Math.PI / 180.0,
                config.FleetRotationAngularAccelerationDegreesPerSecondSquared * Math.PI / 180.0,
                config.FleetRotationAngularDecelerationDegreesPerSecondSquared * Math.PI / 180.0);
            // Allows braking time plus two seconds, never less than five, e.g. 1.0 rad/s at 0.1
            // rad/s² gives 12 s.
            stopTimeout = Math.Max(5.0, goal.MaximumSpeed / goal.Deceleration + 2.0);
            phase = binding.CreatePhase();
            action = FleetRotationAction.CreateWholeVehicle(binding, phase, goal, recording.Diagnostics, recording.Motion);
            recording.Motion?.Begin(1, "rotate", null, goal.TargetYawRadians, goal.SignedDeltaYawRadians);
            recording.Motion?.BeginFleetAngleRotation(goal);
            foreach (var running in action.Run(CancellationToken.None))
                yield return running;
            phase.Complete();
            reservation.Dispose();
            // Cleared so the finally block treats the run as fully released and skips asynchronous
            // cleanup.
            reservation = null;
        }
    }
}
