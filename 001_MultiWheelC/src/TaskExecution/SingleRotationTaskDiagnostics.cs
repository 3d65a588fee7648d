using System;
using System.Linq;

namespace MultiWheelC.TaskExecution;

/// <summary>One sample of the live wheel state cache (C layer).</summary>
internal sealed record SingleRotationWheelObservation(string Id, float TargetAngleDegrees, float ActualAngleDegrees,
    float TargetSpeedMetersPerSecond, float ActualSpeedMetersPerSecond);

/// <summary>Canonical diagnostics for one single-rotation cycle. Callers call
/// <see cref="SingleRotationTaskDiagnostics.Record"/> every control cycle.</summary>
internal sealed class SingleRotationTaskDiagnostics
{
    private readonly AckermannDiagnosticLog? log;
    private readonly AckermannMotionRecording? recording;
    private string? lastPhase;
    private double lastSummaryTime;

    public SingleRotationTaskDiagnostics(AckermannDiagnosticLog? log, AckermannMotionRecording? recording)
    { this.log = log; this.recording = recording; }

    /// <summary>Feeds the recording every cycle and writes one readable line per phase
    /// change or at most every 2 s.</summary>
    internal void Record(SingleRotationObservation cycle, Func<(string WheelId, float TargetAngleDegrees,
        float ActualAngleDegrees, float TargetSpeedMetersPerSecond, float ActualSpeedMetersPerSecond)[]> readWheelCaches)
    {
        try
        {
            // lastPhase starts null and lastSummaryTime starts at 0. A non-null first phase
            // therefore always produces a summary.
            bool summaryDue = cycle.Phase != lastPhase || cycle.ElapsedSeconds - lastSummaryTime >= 2;
            // Without a recording and with no summary due, the wheel caches are not read at all.
            if (recording == null && !summaryDue) return;
            SingleRotationWheelObservation[]? wheels = null;
            string? wheelReadFailure = null;
            try
            {
                // A failing cache read is kept as its message. The cycle is still recorded, with
                // no wheel data.
                wheels = readWheelCaches().Select(w => new SingleRotationWheelObservation(
                    w.WheelId, w.TargetAngleDegrees, w.ActualAngleDegrees, w.TargetSpeedMetersPerSecond,
                    w.ActualSpeedMetersPerSecond)).ToArray();
            }
            catch (Exception exception) { wheelReadFailure = exception.Message; }
            // The recording receives every cycle, whether or not a readable line is due.
            recording?.SingleRotationCycle(cycle, wheels, wheelReadFailure);
            if (!summaryDue) return;
            // These are updated only when a line is written, so the 2 s interval counts from the
            // last line.
            lastPhase = cycle.Phase;
            lastSummaryTime = cycle.ElapsedSeconds;
            // When the read failed, the line shows the exception message instead of wheel states.
            string wheelStates = wheels == null ? "未采集：" + wheelReadFailure
                : string.Join("；", wheels.Select(w => FormattableString.Invariant(
                    $"{w.Id}:目标/实际角度(deg)={w.TargetAngleDegrees:F3}/{w.ActualAngleDegrees:F3},目标/实际轮速(m/s)={w.TargetSpeedMetersPerSecond:F5}/{w.ActualSpeedMetersPerSecond:F5}")));
            // Both the angle and the speed are C-layer caches, not M execution receipts. The
            // snapshot is therefore scoped to this completed control cycle and never invents
            // a receipt or turns the cache into a transport-level acknowledgement.
            log?.Info("SingleRotationProgress",
                "阶段=" + SingleRotationObservation.DescribePhase(cycle.Phase) + "；"
                + FormattableString.Invariant($"已用(s)={cycle.ElapsedSeconds:F3}；目标/实际航向(deg)={cycle.TargetYawRadians * 180 / Math.PI:F3}/{cycle.ActualYawRadians * 180 / Math.PI:F3}；剩余角(deg)={cycle.RemainingAngleRadians * 180 / Math.PI:F3}；")
                + $"车体停稳={State(cycle.BodyStopped)}；轮组停稳={State(cycle.WheelsStopped)}；摆轮准备已完成={State(cycle.Prepared)}；" + FormattableString.Invariant($"实际/请求角速度(deg/s)={cycle.ActualBodyVelocity.OmegaRadiansPerSecond * 180 / Math.PI:F4}/{cycle.RequestedOmega * 180 / Math.PI:F4}；")
                + $"适配器调用={(cycle.Phase == "preparing-wheels" ? "PrepareSpin（仅摆轮）" : "Update")}；返回状态={cycle.OutputStatus}；"
                + "轮组快照：" + wheelStates + "；" + "轮组目标为C层缓存，非M收到或执行回执；轮组快照采于动作周期后，与停稳判定不是原子同帧");
        }
        catch
        {
            // Diagnostics must never alter or delay the robot action.
        }
    }

    /// <summary>
    /// A null value means the check did not run this cycle, which is distinct from false.
    /// </summary>
    private static string State(bool? value) => value.HasValue ? (value.Value ? "是" : "否") : "本周期未检查";
}
