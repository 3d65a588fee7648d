/*
 * Holds movement tests for a two-vehicle fleet. The abstract base runs a constant-velocity
 * movement started on the leader, and its subclasses only read operator input into a
 * FleetConstantVelocity, either a rotation or a translation. A separate record-only test drives
 * nothing, and a companion test stops it from outside. Every test keeps one static run slot: stale
 * tasks that have left DriveTask's running list are released on the next start. The finally block
 * clears the slot only for the owning instance and only once its task has exited.
 */
using System;
using System.Globalization;
using System.Linq;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Fleet;
using VehicleMotionControl.Primitives;

namespace MultiWheelC;

/// <summary>主车车队定速实验：读取输入后以固定速度运行指定时长；需先建立双车编队并在主车启动。</summary>
public abstract class FleetConstantVelocityTestBase : MovementTest
{
    /// <summary>
    /// Shared by the rotation and translation subclasses, so only one fleet constant-velocity run
    /// exists at a time. TestFleetManualRecording keeps its own separate slots.
    /// </summary>
    private static readonly object TaskLock = new();
    private static FleetConstantVelocityTestBase? _active;
    private static DriveTask? _task;
    private bool _stopRequested;

    /// <summary>
    /// Returns null to mean cancel, which RunTest reports as not started, and throws
    /// ArgumentException for out-of-range input.
    /// </summary>
    internal abstract FleetConstantVelocity ReadMovement(MotionDiagnosticLogger diagnostics);

    public sealed override void Test() => MotionDiagnosticLogger.RunTest(GetType().Name, RunTest);

    private void RunTest(MotionDiagnosticLogger diagnostics)
    {
        lock (TaskLock)
        {
            // A previous run that has exited but was not cleared by its own finally is released
            // here, so a new one can start.
            if (_task is not null && !DriveTask.GetRunningTasks().Contains(_task))
            {
                _task = null;
                _active = null;
            }
            if (!diagnostics.TryBeginTest(_stopRequested, _active is not null))
                return;
            _active = this;
        }
        DriveTask? task = null;
        try
        {
            // Checked in order: C layer initialised, fleet layout present, this car is the leader.
            // Each failure throws inside try, so finally still releases the slot because task is
            // null.
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self ??
                throw new InvalidOperationException("C层尚未初始化。");
            FleetLayout layout = pilot.Fleet?.Layout ??
                throw new InvalidOperationException("请先建立双车编队。");
            if (pilot.CarNum != layout.LeaderVehicleId)
                throw new InvalidOperationException("请在主车启动定速实验。");
            // Input is read outside the lock because ReadInput waits for the operator; the lock is
            // taken only afterwards to create the task.
            FleetConstantVelocity? movement = ReadMovement(diagnostics);
            lock (TaskLock)
            {
                if (_stopRequested || movement is null)
                {
                    diagnostics.NotStarted("已取消");
                    return;
                }
                // The same logger instance is attached to the movement and wraps its iterator, so
                // both write to one test record.
                movement.Diagnostics = diagnostics;
                task = _task = new DriveTask(diagnostics.Track(movement.Get()), "FleetConstantVelocity");
            }
            diagnostics.WaitForExit(task);
        }
        finally
        {
            lock (TaskLock)
            {
                // Only the owning instance clears the slots, and only once the task has left the
                // running list. A task still running keeps them set, so new starts are refused and
                // TestStop can still reach it.
                if (ReferenceEquals(_active, this) && (task is null || !DriveTask.GetRunningTasks().Contains(task)))
                {
                    _task = null;
                    _active = null;
                }
            }
        }
    }

    public sealed override void TestStop()
    {
        // The task is copied under the lock and stopped after the lock is released, so Stop runs
        // without TaskLock held.
        DriveTask? task;
        lock (TaskLock)
        {
            _stopRequested = true;
            if (_active is not null) _active._stopRequested = true;
            task = _task;
        }
        task?.Stop();
    }

    /// <summary>
    /// Blank input returns 0.0, which every caller treats as cancel. Text that does not parse, NaN
    /// and infinities throw. Parsing uses the invariant culture.
    /// </summary>
    internal static double ReadNumber(MotionDiagnosticLogger diagnostics, string prompt, string defaultValue)
    {
        string text = diagnostics.ReadInput(prompt, defaultValue);
        if (string.IsNullOrWhiteSpace(text)) return 0.0;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
            !double.IsFinite(value))
            throw new ArgumentException("请输入有限数值；输入0或留空取消实验。");
        return value;
    }
}

/// <summary>车队以输入的角速度原地旋转指定时长；正值逆时针，负值顺时针。</summary>
[MovementTest(name = "主车车队定速旋转（CSV，正逆时针/负顺时针）")]
public sealed class TestFleetConstantRotation : FleetConstantVelocityTestBase
{
    internal override FleetConstantVelocity ReadMovement(MotionDiagnosticLogger diagnostics)
    {
        // Converted to rad/s for the twist; for example 9 °/s becomes about 0.157 rad/s. A
        // positive value is counter-clockwise, as the class summary states.
        double degPerSecond = ReadNumber(diagnostics, "车队角速度（度/s，-18至18；建议9、18、-18；0取消）", "9");
        if (degPerSecond == 0.0) return null!;
        double seconds = ReadNumber(diagnostics, "开始运动后的运行时间（秒，1至30；0取消）", "20");
        if (seconds == 0.0) return null!;
        // Duration must be between 1 and 30 s, for example 20 s at 9 °/s turns 180°.
        if (seconds < 1.0 || seconds > 30.0) throw new ArgumentException("旋转实验时长请输入1至30秒。");
        return new FleetConstantVelocity(new Twist2D(0.0, 0.0, degPerSecond * Math.PI / 180.0), seconds);
    }
}

/// <summary>车队沿主车前方或左方定速平移，最多10秒或2m。</summary>
[MovementTest(name = "主车车队定速平移（CSV，最多2m）")]
public sealed class TestFleetConstantTranslation : FleetConstantVelocityTestBase
{
    internal override FleetConstantVelocity ReadMovement(MotionDiagnosticLogger diagnostics)
    {
        double direction = ReadNumber(diagnostics, "平移方向（1向前，2向左；0取消）", "1");
        if (direction == 0.0) return null!;
        // Only exactly 1 or 2 is accepted, so 1.5 is rejected.
        if (direction != 1.0 && direction != 2.0) throw new ArgumentException("方向请输入1或2。");
        double speed = ReadNumber(diagnostics, "平移速度（m/s，最大0.3；最多10秒或2m，预留停车空间；0取消）", "0.2");
        if (speed == 0.0) return null!;
        if (speed < 0.0 || speed > 0.3) throw new ArgumentException("平移速度须大于0且不超过0.3m/s。");
        // Caps the run at 10 s or 2 m, whichever comes first: 0.2 m/s gives 10 s (2 m), 0.3 m/s
        // gives about 6.67 s (2 m), 0.1 m/s gives 10 s (1 m).
        double seconds = Math.Min(10.0, 2.0 / speed);
        return new FleetConstantVelocity(
            new Twist2D(direction == 1.0 ? speed : 0.0, direction == 2.0 ? speed : 0.0, 0.0),
            seconds);
    }
}

/// <summary>启动双车遥控记录任务，只记录不驱动。</summary>
[MovementTest(name = "双车遥控记录（CSV+相机故障帧，只记录）")]
public sealed class TestFleetManualRecording : MovementTest
{
    private static readonly object TaskLock = new();
    private static TestFleetManualRecording? _activeTest;
    private static DriveTask? _task;
    private bool _stopRequested;

    public sealed override void Test()
    {
        MotionDiagnosticLogger.RunTest(GetType().Name, RunTest, true);
    }

    private void RunTest(MotionDiagnosticLogger diagnostics)
    {
        DriveTask? task = null;
        lock (TaskLock)
        {
            if (_task is not null && !DriveTask.GetRunningTasks().Contains(_task))
            {
                _task = null;
                _activeTest = null;
            }
            if (!diagnostics.TryBeginTest(_stopRequested, _activeTest is not null))
                return;
            _activeTest = this;
        }
        try
        {
            // Rechecks the stop flag under the lock in case TestStop ran between claiming the slot
            // and creating the task.
            lock (TaskLock)
            {
                if (_stopRequested)
                {
                    diagnostics.NotStarted("已取消");
                    return;
                }
                var movement = new FleetManualRecording { Diagnostics = diagnostics };
                // Both the local and the static slot hold the task, so TestStop and
                // StopFleetManualRecordingTest can reach it.
                task = _task = new DriveTask(diagnostics.Track(movement.Get()), "FleetManualRecording", false);
            }
            diagnostics.WaitForExit(task);
        }
        finally
        {
            lock (TaskLock)
            {
                // As in the base class, only the owner clears the slots, and only after its task
                // has exited.
                if (ReferenceEquals(_activeTest, this) && (task is null || !DriveTask.GetRunningTasks().Contains(task)))
                {
                    _task = null;
                    _activeTest = null;
                }
            }
        }
    }

    public sealed override void TestStop()
    {
        lock (TaskLock)
        {
            _stopRequested = true;
            if (_activeTest is not null) _activeTest._stopRequested = true;
            _task?.Stop();
        }
    }
}

/// <summary>请求停止双车遥控记录任务。</summary>
[MovementTest(name = "停止双车遥控记录（本车CSV+相机故障帧）")]
public sealed class StopFleetManualRecordingTest : MovementTest
{
    public sealed override void Test()
    {
        PilotDefinition? pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        pilot?.ReportTestOperation("已收到：停止双车遥控记录");
        try
        {
            // A fresh instance is enough because TestStop works on the static task slot and the
            // active instance. The fresh instance's own flag is set and then discarded with it.
            new TestFleetManualRecording().TestStop();
            pilot?.ReportTestOperation("停止记录请求已处理，保存结果见遥控记录状态");
        }
        catch (Exception ex)
        {
            pilot?.ReportTestOperation($"停止记录失败：{ex.Message}");
            throw;
        }
    }
    /// <summary>
    /// Stopping the stop request does nothing.
    /// </summary>
    public sealed override void TestStop() { }
}
