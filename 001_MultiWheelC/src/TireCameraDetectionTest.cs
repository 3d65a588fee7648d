/*
 * Runs continuous tire detection on one named camera, with tirecam looking forward (direction 1)
 * and maincam backward (direction -1). Test registers the instance per camera name in a static
 * dictionary, so each camera runs once at a time. The loop runs until the stop flag is set. On
 * each pass it waits for a frame and builds a rectangular world-frame ROI around the current
 * estimate. It then calls Detect and moves the estimate to the midpoint of the segment found.
 * Nested finally blocks dispose the session, clear the drawings, report the final status and
 * unregister the camera, in that order.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC;

[MovementTest(name = "感知：前向轮胎检测（tirecam）")]
public sealed class TestFrontTireCameraDetection : TireCameraDetectionTest
{
	public TestFrontTireCameraDetection() : base("tirecam", 1) { }
}

[MovementTest(name = "感知：后向轮胎检测（maincam）")]
public sealed class TestBackTireCameraDetection : TireCameraDetectionTest
{
	public TestBackTireCameraDetection() : base("maincam", -1) { }
}

public abstract class TireCameraDetectionTest : MovementTest
{
	private static readonly object Gate = new();
	/// <summary>
	/// Keyed by camera name, so the front and back tests can run together but neither can run
	/// twice.
	/// </summary>
	private static readonly Dictionary<string, TireCameraDetectionTest> Active = [];

	private readonly string _cameraName;
	private readonly int _direction;
	/// <summary>
	/// The flag is volatile because the loop reads it without taking the lock while TestStop writes
	/// it.
	/// </summary>
	private volatile bool _stopRequested;

	protected TireCameraDetectionTest(string cameraName, int direction)
	{
		_cameraName = cameraName;
		_direction = direction;
	}

	public override void TestStop()
	{
		lock (Gate)
		{
			_stopRequested = true;
			if(Active.TryGetValue(_cameraName, out TireCameraDetectionTest? active))
				active._stopRequested = true;
		}
	}

	public override void Test()
	{
		lock (Gate)
		{
			if (Active.ContainsKey(_cameraName))
			{
				TireCameraDetect.Log($"{_cameraName} 轮胎检测已运行，请先停止已有检测");
				return;
			}
			// A stop that arrives before the run starts is consumed here and the test returns
			// without running.
			if (_stopRequested) { _stopRequested = false; return; }
			Active.Add(_cameraName, this);
		}

		TireCameraDetect.ResultSession? resultSession = null;
		Painter? rangePainter = null;
		Painter? roiPainter = null;
		var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
		string finalStatus = "已停止";
		try
		{
			var config = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
				?? throw new InvalidOperationException("C层配置尚未加载");
			if (!float.IsFinite(config.TireFollowingStage1GuessX) || config.TireFollowingStage1GuessX <= 0f)
				throw new InvalidOperationException("轮胎初始搜索距离必须为有限正数(mm)");
			// The search starts ahead of or behind the vehicle on the X axis, so a guess of 1500
			// mm gives -1500 for the maincam test.
			float currentX = _direction * config.TireFollowingStage1GuessX;
			float currentY = 0f;

			rangePainter = UI.GetPainter("TireCameraRange." + _cameraName);
			roiPainter = UI.GetPainter("TireCameraRoi." + _cameraName);
			resultSession = TireCameraDetect.BeginSession(_cameraName)
				?? throw new InvalidOperationException("无法创建轮胎检测日志会话");
			pilot?.ReportTestOperation($"开始 {_cameraName} 轮胎检测");
			pilot?.UpdateTestStatus(this, false, $"{_cameraName} 轮胎检测中", true);
			var frameWaiter = new TireCameraFrameWaiter();
			bool waitForInitialFrame = true;
			while (!_stopRequested)
			{
				if (resultSession.CheckExpiry())
				{
					rangePainter.Clear();
					TireCameraDetect.ClearVisuals(_cameraName);
				}
				// The first pass runs without waiting for a frame. Later passes go back to the
				// stop check whenever no new frame arrives.
				if (!waitForInitialFrame && !frameWaiter.WaitForNextFrame())
					continue;
				if (_stopRequested) break;
				waitForInitialFrame = false;

				var filters = CreateFilters(currentX, currentY, roiPainter);
				var segment = TireCameraDetect.Detect(currentX, filters, _cameraName, resultSession, allowReacquisition: false, input: frameWaiter);
				rangePainter.Clear();
				if (segment != null)
				{
					// The segment midpoint becomes the next ROI centre; when nothing is found the
					// ROI stays at the last estimate.
					Vector2 mark = (segment.Src + segment.Dst) / 2;
					rangePainter.DrawLine(Color.Cyan, Vector2.Zero, mark, false, false, 2);
					rangePainter.DrawText(Color.Yellow, $"{mark.Length():F3} mm", mark.X / 2, mark.Y / 2);
					currentX = mark.X;
					currentY = mark.Y;
				}
			}
		}
		catch (Exception ex)
		{
			finalStatus = $"失败：{ex.Message}";
			TireCameraDetect.Log($"{_cameraName} 轮胎检测{finalStatus}");
			throw;
		}
		finally
		{
			try
			{
				resultSession?.Dispose();
			}
			finally
			{
				try
				{
					rangePainter?.Clear();
					rangePainter?.Clear();
					roiPainter?.Clear();
					roiPainter?.Clear();
					TireCameraDetect.ClearVisuals(_cameraName);
					pilot?.UpdateTestStatus(this, false, $"{_cameraName} 轮胎检测{finalStatus}", false);
				}
				finally
				{
					// The innermost finally releases the camera registration and resets the flag
					// even if disposal or clearing throws.
					lock (Gate)
					{
						Active.Remove(_cameraName);
						_stopRequested = false;
					}
				}
			}
		}
	}

	private static List<DetectFilter> CreateFilters(float x, float y, Painter painter)
	{
		// This relies on Test having checked that the configuration is loaded. It builds an
		// axis-aligned rectangle centred on (x, y) that is TireFilterLength long in X and twice
		// RoiHalfWidth wide in Y.
		float halfLength = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf!.TireFilterLength / 2;
		float halfWidth = TireCameraDetect.RoiHalfWidth;
		var corners = new[]
		{
			new Vector2(x - halfLength, y - halfWidth), new Vector2(x + halfLength, y - halfWidth),
			new Vector2(x + halfLength, y + halfWidth), new Vector2(x - halfLength, y + halfWidth),
		};
		painter.Clear();
		var polygon = new PointF[corners.Length];
		for (int i = 0; i < corners.Length; i++)
		{
			// The modulo joins the last corner back to the first, closing the outline.
			painter.DrawLine(Color.DarkOliveGreen, corners[i], corners[(i + 1) % corners.Length]);
			polygon[i] = new PointF(corners[i].X, corners[i].Y);
		}
		return
		[
			new DetectFilter(CoordinateSystem.World,
				p => LessMath.IsPointInPolygon4(polygon, new PointF(p.X, p.Y))),
		];
	}
}
