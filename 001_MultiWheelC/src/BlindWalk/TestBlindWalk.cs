/*
 * Interactive test that asks for a distance and a travel direction, validates them, and runs one
 * BlindWalk as a DriveTask. It runs under a MotionDiagnosticLogger that writes to log/blindwalk
 * beside the executable. The static _activeTest and _task fields, guarded by TaskLock, let
 * TestStop either cancel a run that has not created its task yet, or stop the task and the chassis
 * of one that has.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System;
using System.Globalization;
using System.IO;

namespace MultiWheelC.BlindWalk;

[MovementTest(name = "纯盲走")]
public sealed class TestBlindWalk : MovementTest
{
    private static readonly object TaskLock = new object();
    private static TestBlindWalk _activeTest;
    private static DriveTask? _task;
    private bool _stopRequested;

    public override void Test() =>
        MotionDiagnosticLogger.RunTest(GetType().Name, RunTest,
            logRoot: Path.Combine(AppContext.BaseDirectory, "log", "blindwalk"));

    private void RunTest(MotionDiagnosticLogger diagnostics)
    {
        lock (TaskLock)
        {
            // TryBeginTest decides from the stop flag and whether another run is active; a false
            // return leaves _activeTest untouched.
            if (!diagnostics.TryBeginTest(_stopRequested, _activeTest != null))
                return;
            _activeTest = this;
        }

        DriveTask? task = null;
        try
        {
            string distanceText = diagnostics.ReadInput("盲走距离 mm", "2000")?.Trim();
            // Invariant culture fixes '.' as the decimal separator; NaN, infinity, zero and
            // negative distances are rejected.
            if (!float.TryParse(distanceText, NumberStyles.Float, CultureInfo.InvariantCulture, out float distanceInput)
                || !float.IsFinite(distanceInput) || distanceInput <= 0f)
            {
                diagnostics.NotStarted("输入无效：距离须为正数 mm");
                return;
            }

            string projectedDirText = diagnostics.ReadInput(
                "方向：0=前，180=后，90=左，270=右（横移车头朝前）", "0")?.Trim();
            if (!float.TryParse(projectedDirText, NumberStyles.Float, CultureInfo.InvariantCulture, out float projectedDirInput)
                || !BlindWalk.TryNormalizeTravelDir(projectedDirInput, out _, out _))
            {
                diagnostics.NotStarted("输入无效：方向须为 0/90/180/270（或 -90）");
                return;
            }

            BlindWalk blindWalk = new(distanceInput, projectedDirInput, 1.0f)
            {
                Diagnostics = diagnostics
            };
            lock (TaskLock)
            {
                // Rechecked under the lock, so a stop arriving during input prevents the task from
                // being created.
                if (_stopRequested)
                {
                    diagnostics.NotStarted("已取消");
                    return;
                }

                _task = task = new DriveTask(diagnostics.Track(blindWalk.Get()), "Test.BlindWalk", true);
            }
            diagnostics.WaitForExit(task);
        }
        finally
        {
            lock (TaskLock)
            {
                // Clearing both lets a later Test start.
                _task = null;
                _activeTest = null;
            }
        }
    }

    public override void TestStop()
    {
        lock (TaskLock)
        {
            // The flag is an instance field, so it is set both on the instance receiving the stop
            // and on the active run, which may be a different instance.
            _stopRequested = true;
            if (_activeTest != null)
                _activeTest._stopRequested = true;
            try
            {
                _task?.Stop();
            }
            finally
            {
                // Runs even if stopping the task throws, so the chassis is always told to stop.
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionChassis?.Stop();
            }
        }
    }
}
