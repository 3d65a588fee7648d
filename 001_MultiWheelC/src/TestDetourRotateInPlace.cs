/*
 * Runs a rotate-in-place movement test. The user gives a relative angle and a maximum angular
 * speed, then a RotateInPlace built with the subclass's yaw reader runs as a DriveTask that
 * RunTest waits on. A static lock with a static active test and task allows only one run across
 * every subclass, and TestStop flags the active test and stops its task.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC;

public abstract class RotateInPlaceTestBase : MovementTest
{
	private static readonly object TaskLock = new();
	private static RotateInPlaceTestBase? _activeTest;
	private static DriveTask? _task;
	/// <summary>
	/// TestStop sets this flag on both the instance it is called on and the active test, and it is
	/// checked under the lock before each step that would start work.
	/// </summary>
	private bool _stopRequested;

	protected abstract Func<double> CreateYawReader();

	public override void Test() => MotionDiagnosticLogger.RunTest(GetType().Name, RunTest);

	private void RunTest(MotionDiagnosticLogger diagnostics)
	{
		lock (TaskLock)
		{
			// A rotate task left registered by a timed-out run is released once it has exited.
			if (_task != null && !DriveTask.GetRunningTasks().Contains(_task)) { _task = null; _activeTest = null; }
			if (!diagnostics.TryBeginTest(_stopRequested, _activeTest != null)) return;
			_activeTest = this;
		}
		DriveTask? task = null;
		try
		{
			string angleText = diagnostics.ReadInput("相对旋转角度（度）：正数逆时针，负数顺时针，0不启动", "90");
			if (!TryReadNumber(angleText, out double relativeDegrees)) { diagnostics.NotStarted("输入无效：请输入有效的旋转角度"); UI.ShowMessage("请输入有效的旋转角度，例如90、-90或360。", false); return; }
			if (relativeDegrees == 0) { diagnostics.NotStarted("输入为0，已取消"); return; }
			lock (TaskLock) { if (_stopRequested) { diagnostics.NotStarted("已取消"); return; } }
			string speedText = diagnostics.ReadInput("最大自转角速度（度/秒，须大于0）", "10");
			if (!TryReadNumber(speedText, out double speedDegrees) || speedDegrees <= 0) { diagnostics.NotStarted("输入无效：最大角速度须为有限正数"); UI.ShowMessage("最大角速度须为有限正数，单位度/秒。", false); return; }
			lock (TaskLock)
			{
				if (_stopRequested) { diagnostics.NotStarted("已取消"); return; }
				// Degrees become radians, so 90° and 10°/s become π/2 rad and about 0.1745 rad/s.
				var rotate = new RotateInPlace(relativeDegrees * Math.PI / 180, CreateYawReader(), speedDegrees * Math.PI / 180)
				{
					Diagnostics = diagnostics
				};
				task = _task = new DriveTask(diagnostics.Track(rotate.Get()), nameof(RotateInPlace), true);
			}
			task.Wait();
		}
		finally
		{
			lock (TaskLock)
			{
				// The task gets up to 5000 ms to leave the running list. If it does not, the throw
				// leaves _task and _activeTest set, and the start of the next RunTest releases
				// them once the task has exited.
				if (task != null && !SpinWait.SpinUntil(() => !DriveTask.GetRunningTasks().Contains(task), 5000))
					throw new InvalidOperationException("自转任务尚未退出，不能重复启动。");
				if (_activeTest == this) { _task = null; _activeTest = null; }
			}
		}
		// A failed invocation is raised only after the static state has been released, so the next
		// run is not blocked.
		if (task?.stopped_reason == StopReason.InvokeFail)
			throw new InvalidOperationException("原地旋转测试失败，请查看DriveTask日志中的具体原因。");
	}

	public override void TestStop()
	{
		lock (TaskLock)
		{
			_stopRequested = true;
			if (_activeTest != null) _activeTest._stopRequested = true;
			_task?.Stop();
		}
	}

	private static bool TryReadNumber(string text, out double value)
		=> double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
		&& double.IsFinite(value);
}

/// <summary>Rotates the current vehicle by a relative angle using Detour rotation evidence.</summary>
public sealed class TestDetourRotateInPlace : RotateInPlaceTestBase
{
	protected override Func<double> CreateYawReader() => () => DetourPoseReader.Read().YawRadians;
}
