/*
 * Runs one in-place rotation as a resettable pilot motion and records how it ended. RunBeforeReset
 * passes each step of an inner rotation enumerator through unchanged. Its finally block disposes
 * the enumerator and then the rotation action. It then completes the recording with the step
 * failure, else a cleanup failure, else a cancellation marker when enumeration stopped before the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using ClumsyCore.Pilot;
using MultiWheelC.TaskExecution;

namespace MultiWheelC
{
    /// <summary>
    /// 自转机制的单一正式入口：绝对或相对角度都在车体当前位置原地转动。
    /// </summary>
    public sealed class SingleRotate : MovementDefinition
    {
        private readonly RotationRequest command;

        public SingleRotate(bool useAbsoluteHeading, double angleDegrees)
        {
            command = new RotationRequest(useAbsoluteHeading, angleDegrees);
        }

        public override IEnumerable<bool> Get()
            => PilotDefinition.Self.RunResettableMotion(RunBeforeReset());

        private IEnumerable<bool> RunBeforeReset()
        {
            PilotConfig config = PilotDefinition.Conf
                ?? throw new InvalidOperationException("C层配置尚未加载。");
            StandaloneRotationRecording recording = new StandaloneRotationRecording(config, nameof(SingleRotate), "detour", command);
            VehicleControlAction? action = null;
            Exception? failure = null;
            bool completedSuccessfully = false;
            IEnumerator<bool> rotation = RunRotation().GetEnumerator();

            try
            {
                while (true)
                {
                    bool advanced;
                    try
                    {
                        advanced = rotation.MoveNext();
                    }
                    catch (Exception caught)
                    {
                        // Kept so the finally block reports this as the outcome and a later
                        // cleanup error cannot replace it.
                        failure = caught;
                        throw;
                    }
                    if (!advanced) break;
                    yield return rotation.Current;
                }
                completedSuccessfully = true;
            }
            finally
            {
                Exception? cleanupFailure = null;
                try
                {
                    rotation.Dispose();
                }
                catch (Exception caught)
                {
                    cleanupFailure = caught;
                }

                try
                {
                    action?.Dispose();
                }
                catch (Exception caught)
                {
                    cleanupFailure ??= caught;
                }

                recording.Complete(failure ?? cleanupFailure
                    ?? (completedSuccessfully ? null : new OperationCanceledException("单车旋转已取消。")));

                // A cleanup error is rethrown with its original stack only when the steps
                // themselves did not fail; otherwise the step exception keeps propagating.
                if (failure == null && cleanupFailure != null)
                    ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
            }

            double BeginRotation(double startYaw)
            {
                // Called by the rotation action with the yaw at start; the logged target yaw is
                // the start yaw plus the relative turn, and the relative turn is returned to the
                // action.
                double relativeRadians = command.RelativeRadians(startYaw);
                recording.Motion?.Begin(1L, "rotate", null, startYaw + relativeRadians, relativeRadians);
                return relativeRadians;
            }

            IEnumerable<bool> RunRotation()
            {
                VehicleControlHost host = new VehicleControlHost(PilotDefinition.Self);
                // The configured maximum speed is multiplied by pi/180, so it is taken as degrees;
                // for example, 90 becomes about 1.571 radians.
                double maxSpeedRadians = config.InPlaceRotateMaxSpeed * (Math.PI / 180.0);
                SingleRotationTaskDiagnostics diagnostics = new SingleRotationTaskDiagnostics(recording.Diagnostics, recording.Motion);
                // action is assigned inside the iterator, so it stays null until the first step
                // runs; the outer finally disposes it only if it exists.
                action = host.CreateRotation(BeginRotation, maxSpeedRadians,
                    cycle => diagnostics.Record(cycle, host.ReadRotationWheelDiagnostics));
                foreach (bool step in action.Run(default(CancellationToken)))
                    yield return step;
            }
        }
    }
}
