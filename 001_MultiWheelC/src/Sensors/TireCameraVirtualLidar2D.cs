/*
 * Presents a 3D camera as a 2D lidar. Each ReadLidar blocks until the named Camera3D publishes a
 * new frame. TireCameraDetect.BuildScan then fits the ground and bins points within a height band
 * into angle slots. Those body-frame points become angle and range pairs relative to this sensor's
 * own pose. InitReadLidar resolves the camera from the layout and resets frame tracking, and
 * ReadLidar runs it on first use. Diagnostics go into a TireCameraVirtualLidar2DStat, which
 * EnsureStatus installs in place of any other status object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using ClumsyDance.Sensors;

namespace MultiWheelC.Sensors
{
	public class TireCameraVirtualLidar2D : Lidar2D
	{
		[FieldMember(desc = "源3D相机名称")]
		public string Camera3DName = "tirecam";
		[FieldMember(desc = "扫描区域最小车体X(mm)")]
		public float ScanMinX = -5000f;
		[FieldMember(desc = "扫描区域最大车体X(mm)")]
		public float ScanMaxX = 5000f;
		[FieldMember(desc = "地面估计区域最小车体X(mm)")]
		public float GroundRoiMinX = -5000f;
		[FieldMember(desc = "地面估计区域最大车体X(mm)")]
		public float GroundRoiMaxX = 5000f;
		[FieldMember(desc = "目标切片最低离地高度(mm)")]
		public float SliceHeightMinMm = 100f;
		[FieldMember(desc = "目标切片最高离地高度(mm)")]
		public float SliceHeightMaxMm = 450f;
		[FieldMember(desc = "输入像素采样步长(行列同用，>=1；越小越密，默认4)")]
		public int PixelStep = 4;
		[FieldMember(desc = "二维输出角槽步长(deg，越小越密)")]
		public float VirtualAngleStepDeg = 0.25f;
		[FieldMember(desc = "角槽深度组容差(mm)")]
		public float VirtualBinDepthClusterMm = 30f;
		[FieldMember(desc = "角槽最少3D支持点数")]
		public int VirtualBinMinSupportPoints = 3;
		[FieldMember(desc = "输出扫描最小横距(mm)，0使用轮胎公共配置")]
		public float ScanMinAbsY;
		/// <summary>
		/// Bounds each single wait only; the loop keeps waiting, so ReadLidar can block for as long
		/// as no new frame arrives.
		/// </summary>
		[FieldMember(desc = "等待新帧轮询间隔(ms)")]
		public int FrameWaitTimeoutMs = 300;

		private Camera3D _camera;
		private Camera3D.Camera3DStat _cameraStatus;
		/// <summary>
		/// The MinValue sentinels make the first frame count as new.
		/// </summary>
		private long _lastSourceCounter = long.MinValue;
		private long _lastSourceTime = long.MinValue;
		private int _outputTick;

		public TireCameraVirtualLidar2D()
		{
			filterChassis = false;
			isCircle = false;
		}

		public override object getStatus()
		{
			EnsureStatus();
			return stat;
		}

		public override void InitReadLidar()
		{
			EnsureStatus();
			_camera = Configuration.conf.layout.FindByName<Camera3D>(Camera3DName)
				?? throw new InvalidOperationException($"Camera3D {Camera3DName} was not found in layout");
			_cameraStatus = _camera.getStatus() as Camera3D.Camera3DStat
				?? throw new InvalidOperationException($"Camera3D {Camera3DName} has no status");
			_lastSourceCounter = long.MinValue;
			_lastSourceTime = long.MinValue;
			_outputTick = 0;
		}

		public override Lidar2D.LidarOutput ReadLidar()
		{
			if (_cameraStatus == null) InitReadLidar();
			Camera3D.Camera3DFrame frame;
			lock (_cameraStatus.notify)
			{
				for (;;)
				{
					frame = _cameraStatus.lastCapture;
					// A frame is accepted only when its XYZ array matches width×height and either
					// its counter or its timestamp differs from the last frame used.
					if ((frame?.XYZs) != null
						&& frame.XYZs.Length == frame.width * frame.height
						&& (frame.counter != _lastSourceCounter || frame.st_time != _lastSourceTime))
					{
						break;
					}
					stat.status = "等待新相机帧";
					// Monitor.Wait releases the lock while waiting. Max(1, …) keeps a zero or
					// negative setting from turning the loop into a spin.
					System.Threading.Monitor.Wait(_cameraStatus.notify, Math.Max(1, FrameWaitTimeoutMs));
				}
			}
			double projectionStart = TireCameraPipelineTiming.NowMs;
			// The frame is marked as consumed before the parameters are checked, so an invalid
			// configuration still uses up this frame.
			_lastSourceCounter = frame.counter;
			_lastSourceTime = frame.st_time;
			DateTime observedUtc = DateTime.UtcNow;
			double observedMs = TireCameraDetect.MonotonicMs;
			TireCameraVirtualLidar2DStat cameraStat = (TireCameraVirtualLidar2DStat)stat;

			int step = PixelStep;
			cameraStat.SliceHeightMinMm = SliceHeightMinMm;
			cameraStat.SliceHeightMaxMm = SliceHeightMaxMm;
			if (step < 1 || float.IsNaN(SliceHeightMinMm) || float.IsInfinity(SliceHeightMinMm)
				|| float.IsNaN(SliceHeightMaxMm) || float.IsInfinity(SliceHeightMaxMm)
				|| SliceHeightMinMm < 0f || SliceHeightMaxMm < SliceHeightMinMm
				|| float.IsNaN(VirtualAngleStepDeg) || float.IsInfinity(VirtualAngleStepDeg)
				|| VirtualAngleStepDeg <= 0f || float.IsNaN(VirtualBinDepthClusterMm) || float.IsInfinity(VirtualBinDepthClusterMm)
				|| VirtualBinDepthClusterMm < 0f || VirtualBinMinSupportPoints < 1)
			{
				stat.status = "二维投影参数无效";
				// Timing is recorded as failed and the caller gets ten zero-range points.
				TireCameraPipelineTiming.Complete(Camera3DName, frame, "virtual_lidar", projectionStart, null, null, TireCameraPipelineTiming.NowMs, false, "projection_parameters_invalid");
				return EmptyOutput();
			}
			// The ground fit only uses points within the GroundRoi X range and within RoiHalfWidth
			// of the centre line.
			DetectFilter roi = new DetectFilter(CoordinateSystem.Body, point =>
				point.X >= GroundRoiMinX && point.X <= GroundRoiMaxX && Math.Abs(point.Y) <= TireCameraDetect.RoiHalfWidth);
			List<LidarPoint2D> scan = TireCameraDetect.BuildScan(frame, _camera, 0f, new List<DetectFilter> { roi },
				out int slicePointCount, out TireCameraGround.Fit? ground,
				ScanMinX, ScanMaxX, ScanMinAbsY, SliceHeightMinMm, SliceHeightMaxMm,
				VirtualAngleStepDeg, VirtualBinDepthClusterMm, VirtualBinMinSupportPoints, step);
			// Set to 0 while the fields below describe the new frame, and set to the output tick
			// only at the end.
			cameraStat.SourceOutputTick = 0;
			cameraStat.SourceFrame = frame;
			cameraStat.SourceObservedAtUtc = observedUtc;
			cameraStat.SourceObservedMs = observedMs;
			cameraStat.SourceCounter = frame.counter;
			cameraStat.SlicePointCount = slicePointCount;
			cameraStat.ScanPointCount = scan.Count;
			cameraStat.GroundValid = ground.HasValue;
			cameraStat.GroundRmsMm = ground?.Rms ?? 0f;
			cameraStat.GroundTiltDeg = ground?.TiltDeg ?? 0f;
			cameraStat.GroundA = ground?.A ?? 0;
			cameraStat.GroundB = ground?.B ?? 0;
			cameraStat.GroundC = ground?.C ?? 0;
			cameraStat.GroundInlierRatio = ground?.InlierRatio ?? 0f;

			// Points are shifted by the sensor's x,y and rotated by -yaw. With yaw 90, dx=0 and
			// dy=1000, the result is th=0 and d=1000.
			double yawRad = yaw * Math.PI / 180.0;
			double cosY = Math.Cos(yawRad);
			double sinY = Math.Sin(yawRad);
			List<Lidar2D.RawLidar> raw = scan.Select(p =>
			{
				float dx = p.x - x, dy = p.y - y;
				double lx = dx * cosY + dy * sinY;
				double ly = -dx * sinY + dy * cosY;
				double th = Math.Atan2(ly, lx) * 180.0 / Math.PI;
				// Only for a camera named "maincam" are negative angles wrapped into [0,360).
				if (Camera3DName == "maincam" && th < 0) th += 360.0;
				return new Lidar2D.RawLidar
				{
					th = (float)th,
					d = (float)Math.Sqrt(lx * lx + ly * ly),
					intensity = 0
				};
			}).ToList();
			while (raw.Count < 10) raw.Add(new Lidar2D.RawLidar { th = 0f, d = 0f, intensity = 0f });
			// The status text depends only on whether the ground fit succeeded.
			stat.status = ground.HasValue ? "二维扫描已更新" : "地面拟合失败，本帧无扫描";

			int tick = NextTick();
			Lidar2D.LidarOutput output = new Lidar2D.LidarOutput
			{
				points = raw.ToArray(),
				tick = tick
			};
			cameraStat.ProjectionTiming = new TireCameraPipelineTiming.Projection(frame, tick, projectionStart, TireCameraPipelineTiming.NowMs);
			cameraStat.SourceOutputTick = tick;
			return output;
		}

		private Lidar2D.LidarOutput EmptyOutput() => new Lidar2D.LidarOutput
		{
			points = Enumerable.Range(0, 10).Select(_ => new Lidar2D.RawLidar { th = 0f, d = 0f }).ToArray(),
			tick = NextTick()
		};

		/// <summary>
		/// Wraps from int.MaxValue back to 1, so no emitted tick is 0 and a SourceOutputTick of 0
		/// can mean no finished frame.
		/// </summary>
		private int NextTick() => _outputTick = _outputTick == int.MaxValue ? 1 : _outputTick + 1;

		private void EnsureStatus()
		{
			// An existing stat of this type is kept, so its fields persist; any other is replaced.
			if (stat is TireCameraVirtualLidar2DStat) return;
			stat = new TireCameraVirtualLidar2DStat();
		}

		public class TireCameraVirtualLidar2DStat : Lidar2DStat
		{
			public Camera3D.Camera3DFrame SourceFrame;
			public DateTime SourceObservedAtUtc;
			public double SourceObservedMs;
			/// <summary>
			/// Volatile because it is the last field written for each frame and may be read from
			/// other threads.
			/// </summary>
			public volatile int SourceOutputTick;
			internal TireCameraPipelineTiming.Projection ProjectionTiming;
			[SensorStatusMember(name = "相机帧号")]
			public long SourceCounter;
			[SensorStatusMember(name = "高度切片点数")]
			public int SlicePointCount;
			[SensorStatusMember(name = "二维扫描点数")]
			public int ScanPointCount;
			[SensorStatusMember(name = "切片最低离地(mm)")]
			public float SliceHeightMinMm;
			[SensorStatusMember(name = "切片最高离地(mm)")]
			public float SliceHeightMaxMm;
			[SensorStatusMember(name = "地面拟合有效")]
			public bool GroundValid;
			[SensorStatusMember(name = "地面RMS(mm)")]
			public float GroundRmsMm;
			[SensorStatusMember(name = "地面倾角(度)")]
			public float GroundTiltDeg;
			public double GroundA;
			public double GroundB;
			public double GroundC;
			public float GroundInlierRatio;
		}
	}
}
