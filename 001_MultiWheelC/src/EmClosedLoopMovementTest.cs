/*
 * Collects an EM closed-loop movement scenario through the Clumsy UI and passes it to
 * EmClosedLoopMovementTestRunner. Three internal adapters put UI.GetInput, UI.GetPoint and one
 * named painter behind interfaces, and each has an internal constructor that takes delegates
 * instead. Test checks the execution parameters and builds a planning snapshot. It then collects
 * the goal and obstacles inside a selection session of the static coordinator, stamps the
 * obstacles with a version, and starts the runner. TestStop cancels the selection first and then
 * stops the runner, while Observe lets a callback see each new control cycle of a session once.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using MultiWheelC.Experiments.TrajectoryPlanning.Observation;
using ParkingRobot.Planning.EMPlanner;
using MultiWheelC.TaskExecution;

namespace MultiWheelC;

internal sealed class ClumsyEmClosedLoopValueInput : IEmClosedLoopValueInput
{
	/// <summary>
	/// A null result from the prompt means the user cancelled, and ReadText turns it into
	/// OperationCanceledException; an empty string instead falls back to the default.
	/// </summary>
	private readonly Func<string, object?> read;

	public ClumsyEmClosedLoopValueInput() : this(prompt => UI.GetInput(prompt, "")) { }

	internal ClumsyEmClosedLoopValueInput(Func<string, object?> read)
	{
		this.read = read ?? throw new ArgumentNullException(nameof(read));
	}

	public int ReadObstacleCount(int defaultValue)
	{
		// Blank or whitespace input keeps the default, so an empty answer with defaultValue 3
		// returns 3.
		string text = ReadText($"EM闭环圆形障碍物数量（0-20，默认 {defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture)}）");
		if (string.IsNullOrWhiteSpace(text)) return defaultValue;
		// The current culture is tried first and the invariant culture second; text that parses
		// but lies outside 0–20, such as 21 or -1, throws like unparsable text.
		if (!(int.TryParse(text, global::System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int value)
			|| int.TryParse(text, global::System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
			|| value < 0 || value > 20)
		{
			throw new ArgumentOutOfRangeException(nameof(value), "障碍物数量必须是 0-20 的整数。");
		}
		return value;
	}

	public double ReadGoalYawDegrees(double defaultValue)
	{
		string text = ReadText($"EM闭环终点航向（世界 deg，默认 {defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture)}）");
		if (string.IsNullOrWhiteSpace(text)) return defaultValue;
		// Text such as "NaN" or "Infinity" can parse under the invariant culture, so non-finite
		// results are rejected after parsing.
		if (!(double.TryParse(text, global::System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double value)
			|| double.TryParse(text, global::System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
			|| double.IsNaN(value) || double.IsInfinity(value))
		{
			throw new ArgumentException("终点航向必须是有限数字。", nameof(value));
		}
		return value;
	}

	private string ReadText(string prompt)
	{
		object? valueObject = read(prompt);
		if (valueObject == null) throw new OperationCanceledException("Clumsy 输入已取消。");
		// The null-coalescing guard keeps the callers' IsNullOrWhiteSpace check working even if
		// the conversion yields null.
		return Convert.ToString(valueObject, System.Globalization.CultureInfo.CurrentCulture) ?? "";
	}
}

internal sealed class ClumsyEmClosedLoopPointPicker : IEmClosedLoopPointPicker
{
	private readonly Func<string, EmClosedLoopWorldPointMm> pick;

	public ClumsyEmClosedLoopPointPicker() : this(PickFromClumsy) { }

	internal ClumsyEmClosedLoopPointPicker(Func<string, EmClosedLoopWorldPointMm> pick)
	{
		this.pick = pick ?? throw new ArgumentNullException(nameof(pick));
	}

	public EmClosedLoopWorldPointMm PickPoint(string prompt) => pick(prompt);

	private static EmClosedLoopWorldPointMm PickFromClumsy(string prompt)
	{
		var point = UI.GetPoint(prompt);
		// A null point from UI.GetPoint is treated as a cancelled pick, the same way ReadText
		// treats a null input.
		if (point == null) throw new OperationCanceledException("Clumsy 点选已取消。");
		// The painter's float coordinates are widened to double millimetres.
		return new EmClosedLoopWorldPointMm(point.Vector2.X, point.Vector2.Y);
	}
}

internal sealed class ClumsyEmClosedLoopSelectionPreview : IEmClosedLoopSelectionPreview
{
	private readonly Action<EmClosedLoopWorldPointMm> showGoal;
	private readonly Action<int, EmClosedLoopWorldPointMm, double> showCircle;
	private readonly Action clear;

	/// <summary>
	/// All three actions lock the same object, so drawing and clearing on the shared painter are
	/// serialized and a clear cannot interleave with a half-drawn mark.
	/// </summary>
	public ClumsyEmClosedLoopSelectionPreview()
	{
		var painter = UI.GetPainter("TrajectoryObserver.Input", true);
		var sync = new object();
		clear = () =>
		{
			lock (sync)
			{
				painter.Clear();
			}
		};
		showGoal = point =>
		{
			lock (sync)
			{
				float x = (float)point.XMillimeters;
				float y = (float)point.YMillimeters;
				// The goal is drawn as a cross of two diagonals spanning 60 mm each way from the
				// point, with its label offset 100 mm up and right.
				painter.DrawLine(Color.OrangeRed, x - 60, y - 60, x + 60, y + 60, false, false, 2, false);
				painter.DrawLine(Color.OrangeRed, x - 60, y + 60, x + 60, y - 60, false, false, 2, false);
				painter.DrawText(Color.OrangeRed, "闭环终点", x + 100, y + 100);
			}
		};
		showCircle = (index, center, radius) =>
		{
			lock (sync)
			{
				float x = (float)center.XMillimeters;
				float y = (float)center.YMillimeters;
				float ringRadius = (float)radius;
				painter.DrawCircle(Color.Gold, x, y, ringRadius, 100);
				// The label sits at the circle's upper-right, offset by the radius on both axes,
				// and shows the radius rounded to whole millimetres.
				painter.DrawText(
					Color.Gold,
					$"障碍物 {index}，r={radius.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)} mm",
					x + ringRadius,
					y + ringRadius);
			}
		};
		// Clearing at construction starts each preview with an empty painter, removing marks from
		// an earlier selection.
		clear();
	}

	internal ClumsyEmClosedLoopSelectionPreview(
		Action<EmClosedLoopWorldPointMm> showGoal,
		Action<int, EmClosedLoopWorldPointMm, double> showCircle,
		Action clear)
	{
		this.showGoal = showGoal ?? throw new ArgumentNullException(nameof(showGoal));
		this.showCircle = showCircle ?? throw new ArgumentNullException(nameof(showCircle));
		this.clear = clear ?? throw new ArgumentNullException(nameof(clear));
	}

	public void ShowGoal(EmClosedLoopWorldPointMm point) => showGoal(point);

	public void ShowCircle(
		int oneBasedIndex,
		EmClosedLoopWorldPointMm center,
		double radiusMillimeters)
		=> showCircle(oneBasedIndex, center, radiusMillimeters);

	public void Clear() => clear();
}

[MovementTest(name = "EM闭环测试")]
public sealed class EmClosedLoopMovementTest : MovementTest
{
	/// <summary>
	/// The coordinator is static so that TestStop, even when it is called on another instance,
	/// reaches the selection that Test began.
	/// </summary>
	private static readonly EmClosedLoopPointSelectionCoordinator pointSelectionCoordinator
		= new(UI.CancelUI);

	public double GoalXmm = double.NaN;
	public double GoalYmm = double.NaN;
	public int PresetCircleObstacleCount = 0;
	public double PresetObstacleRadiusMm = 50;
	public double MapPaddingMeters = 2.0;
	public float MapResolutionMm = 50.0f;
	public double SolverTimeoutSeconds = 5;
	public double BootstrapTimeoutSeconds = 15;
	public int MaximumOsqpIterations = 100000;
	public double MaximumAccelerationMetersPerSecondSquared = 0.45;
	public double MaximumDecelerationMetersPerSecondSquared = 0.55;
	public double MaximumJerkMetersPerSecondCubed = 0.65;
	public double MaximumLateralAccelerationMetersPerSecondSquared = 0.35;
	public double OutputTimeStepSeconds = 0.1;
	public double VehicleLengthMeters = 0.80;
	public double VehicleWidthMeters = 0.60;
	public double SafetyMarginMeters = 0.05;
	public double AdditionalClearanceReserveMeters = 0.00;
	public double MaximumCurvaturePerMeter = 1.0 / 1.2;
	public bool EnableNativePainterVisualization = true;
	public bool EnableTrackingErrorRecording = true;
	public bool EnableTrackingErrorPlot = false;
	public double MaximumCommandSpeedMetersPerSecond = 1.0;
	public double ExecutionTimeoutSeconds = 120;
	public double MaximumAngularSpeedRadiansPerSecond = 0.20;
	public double MaximumCycleIntervalSeconds = 0.30;
	public double TerminalTimeoutSeconds = 15;
	public double GoalYawDeg = 0;
	public float WheelAlignmentToleranceDegrees = 2;
	public double WheelAlignmentTimeoutSeconds = 8;
	/// <summary>
	/// This counter is shared by every run and only changes through Interlocked.Increment.
	/// </summary>
	private static long nextObstacleSnapshotVersion;

	public override void Test()
	{
		try
		{
			// Only these four execution values are checked here; the planning values go through
			// CreateValidatedSnapshot instead.
			EnsurePositive(MaximumCommandSpeedMetersPerSecond, nameof(MaximumCommandSpeedMetersPerSecond));
			EnsurePositive(ExecutionTimeoutSeconds, nameof(ExecutionTimeoutSeconds));
			EnsurePositive(WheelAlignmentToleranceDegrees, nameof(WheelAlignmentToleranceDegrees));
			EnsurePositive(WheelAlignmentTimeoutSeconds, nameof(WheelAlignmentTimeoutSeconds));

			var planningSettings = new TrajectoryObservationSettings
			{
				PlanningScope = EmPlanningScope.FullDirectionSegment,
				MapPaddingMeters = MapPaddingMeters,
				MapResolutionMillimeters = MapResolutionMm,
				SolverTimeoutSeconds = SolverTimeoutSeconds,
				BootstrapTimeoutSeconds = BootstrapTimeoutSeconds,
				MaximumOsqpIterations = MaximumOsqpIterations,
				MaximumAccelerationMetersPerSecondSquared = MaximumAccelerationMetersPerSecondSquared,
				MaximumDecelerationMetersPerSecondSquared = MaximumDecelerationMetersPerSecondSquared,
				MaximumJerkMetersPerSecondCubed = MaximumJerkMetersPerSecondCubed,
				MaximumLateralAccelerationMetersPerSecondSquared = MaximumLateralAccelerationMetersPerSecondSquared,
				OutputTimeStepSeconds = OutputTimeStepSeconds,
				VehicleLengthMeters = VehicleLengthMeters,
				VehicleWidthMeters = VehicleWidthMeters,
				SafetyMarginMeters = SafetyMarginMeters,
				AdditionalClearanceReserveMeters = AdditionalClearanceReserveMeters,
				MaximumCurvaturePerMeter = MaximumCurvaturePerMeter,
				EnableNativePainterVisualization = EnableNativePainterVisualization,
			}.CreateValidatedSnapshot();

			var pointPreview = new ClumsyEmClosedLoopSelectionPreview();
			EmClosedLoopScenarioInput userInput;
			// The using scope ends the selection session as soon as collection returns or throws,
			// before the run is started.
			using (pointSelectionCoordinator.Begin(pointPreview))
			{
				userInput = new EmClosedLoopScenarioInputCollector().Collect(
					PresetCircleObstacleCount,
					PresetObstacleRadiusMm,
					GoalYawDeg,
					new ClumsyEmClosedLoopValueInput(),
					new ClumsyEmClosedLoopPointPicker(),
					pointPreview);
			}
			// An empty obstacle list gets version 0. Otherwise each scenario gets a fresh number
			// from 1 upward: the first with obstacles gets 1, the next 2. Concurrent runs never
			// share a number.
			long obstacleSnapshotVersion = userInput.Obstacles.Count == 0
				? 0
				: Interlocked.Increment(ref nextObstacleSnapshotVersion);
			var request = new EmClosedLoopRunRequest(
				userInput.Goal,
				planningSettings,
				userInput.Obstacles,
				obstacleSnapshotVersion,
				MaximumCommandSpeedMetersPerSecond,
				ExecutionTimeoutSeconds,
				WheelAlignmentToleranceDegrees,
				WheelAlignmentTimeoutSeconds,
				new EmClosedLoopTrackingOptions(EnableTrackingErrorRecording, EnableTrackingErrorPlot));
			EmClosedLoopMovementTestRunner.Start(request);
		}
		catch (Exception ex)
		{
			// Every exception, including the OperationCanceledException raised when input or
			// picking is cancelled, is reported here instead of propagating.
			EmClosedLoopMovementTestRunner.ShowFailure("测试未启动", ex);
		}
	}

	public override void TestStop()
	{
		pointSelectionCoordinator.Cancel();
		EmClosedLoopMovementTestRunner.Stop();
	}

	private static void EnsurePositive(double value, string name)
	{
		EnsureFinite(value, name);
		// EnsureFinite runs first because NaN compares false with 0 and would otherwise pass the
		// positivity check.
		if (value <= 0)
			throw new ArgumentOutOfRangeException(name, "输入必须是正数：" + name);
	}

	private static void EnsureFinite(double value, string name)
	{
		if (!IsFinite(value))
			throw new ArgumentException("输入必须是有限数字：" + name);
	}

	private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

}

internal static class EmClosedLoopControlCycles
{
	/// <summary>
	/// Each new control cycle is handed to the observe callback exactly once, and the session's own
	/// values are passed through unchanged. After every MoveNext, including the final one that
	/// returns false, LatestCycle is compared with the last CycleId seen. That id starts at 0, so a
	/// cycle with id 0 is never observed. Exceptions from observe go to reportFailure, and
	/// exceptions from that are swallowed, so observation can never end the control loop.
	/// </summary>
	internal static IEnumerable<bool> Observe(
		VehicleControlSession session,
		Func<VehicleControlFeedback> readFeedback,
		Action<VehicleControlCycle> observe,
		Action<Exception> reportFailure,
		CancellationToken token)
	{
		long observed = 0;
		// The enumerator is held by hand so that the finally block disposes it even when the
		// consumer stops early or observation code throws.
		var iterator = session.Run(readFeedback, token).GetEnumerator();
		try
		{
			while (true)
			{
				bool next = iterator.MoveNext();
				VehicleControlCycle? cycle = session.LatestCycle;
				if (cycle != null && cycle.CycleId != observed)
				{
					observed = cycle.CycleId;
					try { observe(cycle); }
					catch (Exception ex)
					{
						try { reportFailure(ex); }
						catch { }
					}
				}
				if (!next) break;
				yield return iterator.Current;
			}
		}
		finally
		{
			iterator.Dispose();
		}
	}
}
