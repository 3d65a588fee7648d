/*
 * Runs an endless per-tick recording loop that writes a timing sample row to the motion
 * diagnostics log and attaches AprilTag camera recording while a camera is running. Get owns all
 * loop state as locals and passes them by reference to RefreshCameraRecording on every tick. That
 * method starts or stops the camera recording when the perception instance changes, and asks the
 * camera to capture an event when the fleet reports a new fault or observation pause.
 * FinishCameraRecording runs on camera switch and again in Get's finally block, so leaving the
 * loop saves what was buffered.
 */
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.ControllerIntegration;
using MultiWheelC.Perception.AprilTag;
using MultiWheelC.TaskExecution;

namespace MultiWheelC;

public sealed class FleetManualRecording : MovementDefinition
{
    /// <summary>
    /// When null, no CSV rows are written and no camera directory is derived, so camera recording
    /// never starts.
    /// </summary>
    internal MotionDiagnosticLogger? Diagnostics { get; set; }

    public FleetManualRecording()
    {
    }

    /// <summary>
    /// Called once per tick; the ref parameters let it update state owned by Get's iterator so that
    /// state survives between yields.
    /// </summary>
    private void RefreshCameraRecording(
        ref PilotDefinition pilot,
        ref AprilTagPerception? camera,
        ref IDisposable? cameraRecording,
        ref MultiWheelC.Fleet.FleetRuntime.FaultDiagnostic? lastFault,
        ref bool wasFaulted,
        ref MultiWheelC.Fleet.FleetRuntime.FaultDiagnostic? lastPause,
        ref string? cameraDirectory,
        ref string lastCameraError)
    {
        var current = pilot.TagPerception;
        // On a change of camera instance the old recording is finished first, so at most one
        // recording is open, and the remembered error is cleared so the new camera's errors are
        // reported afresh.
        if (current != camera)
        {
            FinishCameraRecording(ref pilot, ref camera, ref cameraRecording, ref cameraDirectory);
            camera = current;
            lastCameraError = "";
            if (camera == null)
                pilot.FleetCameraRecordingStatus = "相机未启动，仅记录CSV；相机启动后自动加入记录";
            else if (cameraDirectory != null)
            {
                // Reached only when both a camera and a diagnostics directory exist; a failed
                // start leaves cameraRecording null, so no events are captured for this camera.
                try
                {
                    var config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf!;
                    cameraRecording = camera.StartDiagnostics(new AprilTagDiagnosticOptions
                    {
                        DirectoryPath = cameraDirectory,
                        RequiredTagIds = [config.AprilTagLeftTagId, config.AprilTagRightTagId],
                    });
                    pilot.FleetCameraRecordingStatus = "正在缓存；故障保存前后各10帧：" + cameraDirectory;
                    Log("CameraRecordingStarted", cameraDirectory, pilot);
                }
                catch (Exception exception)
                {
                    pilot.FleetCameraRecordingStatus = "相机记录未启动：" + exception.Message;
                    Log("CameraRecordingFailed", exception.Message, pilot);
                }
            }
        }

        var diagnostic = pilot.Fleet?.LastFault;
        // Fault changes are detected by object identity, so each newly reported fault object is
        // examined once.
        if (!ReferenceEquals(diagnostic, lastFault))
        {
            // The capture is skipped when the fleet was already faulted on the previous tick with
            // the same reason, e.g. a repeated identical fault while still faulted; a different
            // reason, or a fault after recovery, triggers a new capture.
            bool firstFault = !wasFaulted || diagnostic?.Reason != lastFault?.Reason;
            lastFault = diagnostic;
            if (firstFault && diagnostic != null && cameraRecording != null)
            {
                var reason = $"车队故障 {diagnostic.OccurredAtUtc:O}：{diagnostic.Reason}";
                var captured = camera!.CaptureDiagnosticEvent(reason);
                Log(captured ? "CameraEventTriggered" : "CameraEventRejected", reason, pilot);
            }
        }

        var pause = pilot.Fleet?.LastObservationPause;
        // Unlike faults, every new pause object triggers a capture, with no check on reason or
        // prior state.
        if (!ReferenceEquals(pause, lastPause))
        {
            lastPause = pause;
            if (pause != null && cameraRecording != null)
            {
                var reason = $"车队相机暂停 {pause.OccurredAtUtc:O}：{pause.Reason}";
                var captured = camera!.CaptureDiagnosticEvent(reason);
                Log(captured ? "CameraEventTriggered" : "CameraEventRejected", reason, pilot);
            }
        }

        // Updated after the fault check, so on the next tick it holds the state seen on this tick.
        wasFaulted = pilot.Fleet?.State == MultiWheelC.Fleet.FleetRuntimeState.Faulted;
        // The camera dereference relies on cameraRecording only ever being set while camera is
        // non-null; an empty error string means no error, so a cleared error only updates the
        // remembered value.
        if (cameraRecording != null && camera!.DiagnosticError != lastCameraError)
        {
            lastCameraError = camera.DiagnosticError;
            if (lastCameraError.Length != 0)
            {
                pilot.FleetCameraRecordingStatus = "相机记录异常：" + lastCameraError;
                Log("CameraRecordingFailed", lastCameraError, pilot);
            }
        }
    }

    /// <summary>
    /// Does nothing when no recording is open; otherwise disposing the recording saves it, and the
    /// camera's error after disposal picks the final status text.
    /// </summary>
    private void FinishCameraRecording(ref PilotDefinition pilot, ref AprilTagPerception? camera, ref IDisposable? cameraRecording, ref string? cameraDirectory)
    {
        if (cameraRecording == null)
            return;
        try
        {
            pilot.FleetCameraRecordingStatus = "正在保存相机记录";
            cameraRecording.Dispose();
            var error = camera!.DiagnosticError;
            pilot.FleetCameraRecordingStatus = error.Length == 0
                ? "已停止相机记录：" + cameraDirectory
                : "已停止，相机记录异常：" + error;
            Log("CameraRecordingStopped", $"Directory={cameraDirectory}; LastEvent={camera.LastDiagnosticDirectory}; Error={error}", pilot);
        }
        catch (Exception exception)
        {
            pilot.FleetCameraRecordingStatus = "相机记录收尾失败：" + exception.Message;
            Log("CameraRecordingFailed", exception.Message, pilot);
        }
        finally
        {
            // Cleared even when Dispose throws, so the same recording is never disposed twice.
            cameraRecording = null;
        }
    }

    private void Log(string name, string detail, PilotDefinition pilot)
    {
        Diagnostics?.Record("FleetManualRecording", 0, null, null, null, "", detail, "Body", null, name,
            null, null, null, null, null, false, null, null, null);
    }

    /// <summary>
    /// Never ends on its own; it stops only when the caller disposes the enumerator, which runs the
    /// finally block.
    /// </summary>
    public override IEnumerable<bool> Get()
    {
        var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
            throw new InvalidOperationException("请先完成C层底盘初始化。");
        if (pilot.MotionChassis == null)
            throw new InvalidOperationException("请先完成C层底盘初始化。");
        AprilTagPerception? camera = null;
        IDisposable? cameraRecording = null;
        // Faults and pauses already present at start become the baseline, so they do not trigger
        // camera captures.
        MultiWheelC.Fleet.FleetRuntime.FaultDiagnostic? lastPause = pilot.Fleet?.LastObservationPause;
        MultiWheelC.Fleet.FleetRuntime.FaultDiagnostic? lastFault = pilot.Fleet?.LastFault;
        bool wasFaulted = pilot.Fleet?.State == MultiWheelC.Fleet.FleetRuntimeState.Faulted;
        // Strips the extension of the CSV path and appends a suffix, e.g. run.csv gives
        // run_camera.
        string? cameraDirectory = Diagnostics == null
            ? null
            : Path.ChangeExtension(Diagnostics.FilePath, null) + "_camera";
        string lastCameraError = "";
        pilot.FleetCameraRecordingStatus = "相机未启动，仅记录CSV；相机启动后自动加入记录";
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        double last = 0;
        try
        {
            while (true)
            {
                RefreshCameraRecording(ref pilot, ref camera, ref cameraRecording, ref lastFault,
                    ref wasFaulted, ref lastPause, ref cameraDirectory, ref lastCameraError);
                // The sample row is written after the caller resumes, carrying the seconds elapsed
                // since the previous row; the first row measures from loop start.
                yield return true;
                double now = stopwatch.Elapsed.TotalSeconds;
                Diagnostics?.Record("FleetManualRecording", now - last, null, null, null, "", "", "Body", null, "Sample",
                    null, null, null, null, null, true, null, null, null);
                last = now;
            }
        }
        finally
        {
            // Also runs when the enumerator is disposed mid-loop, so an open camera recording is
            // always finished.
            FinishCameraRecording(ref pilot, ref camera, ref cameraRecording, ref cameraDirectory);
            if (camera == null) pilot.FleetCameraRecordingStatus = "已停止；本次仅记录CSV";
        }
    }
}
