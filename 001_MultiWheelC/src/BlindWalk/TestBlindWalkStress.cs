/*
 * Interactive stress test that reads the interval bounds, step limits and round count, with
 * defaults taken from PilotConfig. It builds a BlindWalkStress from them and runs its iterator as
 * a DriveTask, logging under log/blindwalk_stress. Range rules are left to the BlindWalkStress
 * constructor, and its error message is reported as a test that did not start. TaskLock guards the
 * static _activeTest and _task, so TestStop can cancel before the task exists or stop the task and
 * chassis afterwards.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System;
using System.Globalization;
using System.IO;

namespace MultiWheelC.BlindWalk;

[MovementTest(name = "纯盲走压力")]
public sealed class TestBlindWalkStress : MovementTest
{
    private static readonly object TaskLock = new object();
    private static TestBlindWalkStress _activeTest;
    private static DriveTask? _task;
    private bool _stopRequested;

    public override void Test() =>
        MotionDiagnosticLogger.RunTest(GetType().Name, RunTest,
            logRoot: Path.Combine(AppContext.BaseDirectory, "log", "blindwalk_stress"));

    private void RunTest(MotionDiagnosticLogger diagnostics)
    {
        lock (TaskLock)
        {
            // A false return leaves _activeTest untouched, so a rejected start does not hijack the
            // running test.
            if (!diagnostics.TryBeginTest(_stopRequested, _activeTest != null))
                return;
            _activeTest = this;
        }

        DriveTask? task = null;
        try
        {
            PilotConfig conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
                ?? throw new InvalidOperationException("C层配置尚未加载。");

            // Reading stops at the first invalid value, which has already been reported through
            // NotStarted.
            if (!TryReadFloat(diagnostics, "区间下界 mm", conf.BlindStressMinMm, out float minMm)
                || !TryReadFloat(diagnostics, "区间上界 mm", conf.BlindStressMaxMm, out float maxMm)
                || !TryReadFloat(diagnostics, "单步最短 mm", conf.BlindStressMinStepMm, out float minStepMm)
                || !TryReadFloat(diagnostics, "单步最长 mm", conf.BlindStressMaxStepMm, out float maxStepMm))
                return;

            string maxRoundsText = diagnostics
                .ReadInput("最大轮数（0=一直跑到手动停）", conf.BlindStressMaxRounds.ToString(CultureInfo.InvariantCulture))
                ?.Trim();
            // 0 means run until manually stopped; negatives are rejected here.
            if (!int.TryParse(maxRoundsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxRounds)
                || maxRounds < 0)
            {
                diagnostics.NotStarted("输入无效：最大轮数须为 ≥0 整数");
                return;
            }

            BlindWalkStress blindWalk;
            try
            {
                // Catching ArgumentException also covers the ArgumentOutOfRangeException the
                // constructor throws.
                blindWalk = new BlindWalkStress(minMm, maxMm, minStepMm, maxStepMm, maxRounds)
                {
                    Diagnostics = diagnostics
                };
            }
            catch (ArgumentException ex)
            {
                diagnostics.NotStarted(ex.Message);
                return;
            }
            lock (TaskLock)
            {
                // Rechecked under the lock, so a stop during input prevents the task from being
                // created.
                if (_stopRequested)
                {
                    diagnostics.NotStarted("已取消");
                    return;
                }

                _task = task = new DriveTask(diagnostics.Track(blindWalk.Get()), "Test.BlindWalkStress", true);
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

    private static bool TryReadFloat(MotionDiagnosticLogger diagnostics, string prompt, float defaultValue, out float value)
    {
        value = 0f;
        string text = diagnostics.ReadInput(prompt, defaultValue.ToString(CultureInfo.InvariantCulture))?.Trim();
        // Zero and negative values pass, since bounds are offsets that may be negative; sign and
        // ordering are checked by the constructor.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !float.IsFinite(value))
        {
            diagnostics.NotStarted("输入无效：" + prompt);
            return false;
        }
        return true;
    }

    public override void TestStop()
    {
        lock (TaskLock)
        {
            // The flag is an instance field, so it is set on this instance and on the active run.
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
