/*
 * Sets up and closes the logging for one standalone rotation task. The constructor always creates
 * a diagnostic log. When the config enables motion recording, it also opens a session directory
 * under the app's base folder, attaches it to the log, writes an essential task_started entry with
 * the command's angle, and wraps it in a motion recorder. Complete then ends motion, logs the
 * outcome, and closes the recording with that same outcome.
 */
using MultiWheelC;
using MultiWheelC.TaskExecution;

namespace MultiWheelC.TaskExecution;

internal sealed class StandaloneRotationRecording
{
    private readonly MotionRecording? output;

    internal StandaloneRotationRecording(PilotConfig config, string kind, string referenceFrame, RotationRequest command)
    {
        Diagnostics = AckermannHostRuntime.CreateDiagnostics(true);
        // With recording disabled, output and Motion stay null, so only diagnostic entries are
        // written.
        if (config.MotionRecordingEnabled)
        {
            output = new MotionRecording(Path.Combine(AppContext.BaseDirectory, "PNClogs", "motion-recordings"), message => Diagnostics.Info("RecordingNotice", message));
            Diagnostics.AttachRecording(output);
            output.Write("task_started", new { kind, referenceFrame, command.UseAbsoluteHeading, command.AngleDegrees, angleUnit = "deg" }, essential: true);
            Motion = new AckermannMotionRecording(output, kind, referenceFrame);
            Diagnostics.Info("RecordingStarted", $"任务={kind}；会话={output.SessionId}；目录={output.DirectoryPath}");
        }
        Diagnostics.Info("RotationRequested", $"任务={kind}；绝对航向={command.UseAbsoluteHeading}；输入角度(deg)={command.AngleDegrees}");
    }

    internal AckermannDiagnosticLog Diagnostics { get; }
    internal AckermannMotionRecording? Motion { get; }

    internal void Complete(Exception? error)
    {
        Motion?.End(error);
        // A null error maps to Completed, OperationCanceledException to Cancelled, and any other
        // exception to Failed.
        var result = error == null ? "Completed" : error is OperationCanceledException ? "Cancelled" : "Failed";
        Diagnostics.Info("RotationFinished", $"结果={result}；详情={(error?.ToString() ?? "动作执行完成")}");
        output?.Complete(result);
    }
}
