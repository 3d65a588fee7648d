/*
 * Turns the newest Camera3D point frame into a 2D angular scan. ReadLidar waits under the camera
 * status lock for an unseen frame, samples every PixelStep-th pixel, moves valid points into the
 * car frame with ToCar, and keeps those inside the ground ROI. A single-frame ground plane is
 * fitted, by height-prior RANSAC with a least-squares fallback, and is optionally smoothed across
 * frames by the shared _groundTrack state. Project then keeps points whose height above that plane
 * lies in the slice band, bins them by angle, and emits at most one depth-clustered,
 * neighbor-gated point per bin, expressed relative to x, y and yaw. Every path advances the tick
 * and publishes a read-only FrameSnapshot of the Ga2DStat diagnostics; InitReadLidar runs on the
 * first read if it was not called before.
 */
using ClumsyCore;
using ClumsyCore.Sensors.Lidar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Diagnostics;
using Source = ClumsyDance.Sensors.Camera3D;

namespace MultiWheelC.Avoidance.GeneralAvoid;

/// <summary>
/// GeneralAvoid 二维投影雷达：读取上游 Camera3D 的最新帧，把相机点转换到车体坐标，拟合并跟踪地面平面，
/// 再把 <c>SliceHeightMinMm..SliceHeightMaxMm</c> 离地切片内的点按角槽投影为二维扫描输出。
/// 角槽为空时输出 10 个零点和新的 tick。
/// </summary>
public partial class Ga2D : Lidar2D
{
    /// <summary>
    /// Per-frame diagnostics, rewritten field by field during each ReadLidar and copied into a
    /// FrameSnapshot at the end of the frame; readers on other threads should use
    /// LastCompletedFrame rather than these live fields, which may be half-updated mid-frame.
    /// </summary>
    public class Ga2DStat : Lidar2DStat
    {
        public Source.Camera3DFrame SourceFrame;
        [SensorStatusMember(name = "相机帧号")] public long SourceCounter;
        [SensorStatusMember(name = "相机帧时间")] public long SourceTimeMs;
        [SensorStatusMember(name = "输出tick")] public int OutputTick;
        [SensorStatusMember(name = "抽稀车体点数")] public int CarPointCount;
        [SensorStatusMember(name = "离地切片点数")] public int SlicePointCount;
        [SensorStatusMember(name = "真实扫描点数")] public int ScanPointCount;
        [SensorStatusMember(name = "垫零后总点数")] public int PaddedPointCount;
        [SensorStatusMember(name = "邻域门拒绝槽数")] public int NeighborRejectCount;
        [SensorStatusMember(name = "切片最低离地(mm)")] public float SliceHeightMinMm;
        [SensorStatusMember(name = "切片最高离地(mm)")] public float SliceHeightMaxMm;
        [SensorStatusMember(name = "RangeMin(mm)")] public float RangeMinMm;
        [SensorStatusMember(name = "地面拟合有效")] public bool GroundValid;
        [SensorStatusMember(name = "地面RMS(mm)")] public float GroundRmsMm;
        [SensorStatusMember(name = "地面倾角(度)")] public float GroundTiltDeg;
        [SensorStatusMember(name = "邻域半径(mm)")] public float NeighborRadiusMm;
        [SensorStatusMember(name = "邻域最少点数")] public int NeighborMinPoints;
        [SensorStatusMember(name = "地面跟踪已确认")] public bool GroundTrackConfirmed;
        [SensorStatusMember(name = "相机落在离地带点数")] public int CameraInSliceCount;
        [SensorStatusMember(name = "相机近距点数")] public int CameraNearCount;
        [SensorStatusMember(name = "相机Z最小(mm)")] public float CameraZMinMm;
        [SensorStatusMember(name = "相机Z最大(mm)")] public float CameraZMaxMm;
        [SensorStatusMember(name = "相机Z均值(mm)")] public float CameraZMeanMm;
        [SensorStatusMember(name = "录制相机点数")] public int CameraCarStoredCount;
        /// <summary>
        /// Replaced by a new object at the end of every frame, both successful and padded-empty;
        /// volatile so a reader sees the reference only after the snapshot is fully constructed.
        /// </summary>
        public volatile FrameSnapshot LastCompletedFrame;
        /// <summary>
        /// Ground plane coefficients of the fit used for slicing; all three are reset to 0 at the
        /// start of each frame and stay 0 when no plane is available.
        /// </summary>
        public double GroundA;
        public double GroundB;
        public double GroundC;
        [SensorStatusMember(name = "地面跟踪标签")] public string GroundTrackTag = "";
        [SensorStatusMember(name = "地面单帧来源")] public string GroundFitSrc = "";
        /// <summary>
        /// The following snapshot references are swapped for freshly allocated objects each frame
        /// rather than mutated, so a reference taken from a FrameSnapshot keeps describing that
        /// frame.
        /// </summary>
        public volatile CameraCarSnapshot LastCameraCar = CameraCarSnapshot.Empty;
        public volatile ScanSnapshot LastScan = ScanSnapshot.Empty;
        /// <summary>
        /// Full, undecimated slice-band point set built by Project; left empty when the frame exits
        /// before projection.
        /// </summary>
        public CameraCarSnapshot SliceCar = CameraCarSnapshot.Empty;
        public InputSnapshot Input = InputSnapshot.Empty;
    }

    /// <summary>GA 复核回调；已有完成帧时在读取下一帧前调用。</summary>
    internal volatile Action GaReviewFramePublished;

    /// <summary>相机近距点统计的水平半径(mm)。</summary>
    public const float CameraNearStatMm = 1500f;

    /// <summary>录制用相机车体点数上限（超出则抽稀）。</summary>
    public const int MaxRecordCameraCarPoints = 4000;

    /// <summary>外部复核需要输入点副本时登记。</summary>
    internal static void BeginInputCapture() => Interlocked.Increment(ref _inputCaptureClients);

    internal static void EndInputCapture() => Interlocked.Decrement(ref _inputCaptureClients);

    /// <summary>
    /// Read with Volatile and changed with Interlocked because registration may happen on threads
    /// other than the one running ReadLidar.
    /// </summary>
    private static bool InputCaptureEnabled => Volatile.Read(ref _inputCaptureClients) > 0;

    private static int _inputCaptureClients;

    /// <summary>
    /// Read-only copy of one finished frame's Ga2DStat values plus processing timing; scalar fields
    /// are copied and the point snapshots are shared by reference.
    /// </summary>
    public sealed class FrameSnapshot
    {
        public readonly long SourceCounter, SourceTimeMs;
        public readonly int OutputTick, CarPointCount, CameraCarStoredCount, CameraInSliceCount, CameraNearCount,
            SlicePointCount, ScanPointCount, PaddedPointCount, NeighborRejectCount, NeighborMinPoints;
        public readonly float CameraZMinMm, CameraZMaxMm, CameraZMeanMm;
        public readonly float SliceHeightMinMm, SliceHeightMaxMm, RangeMinMm, GroundRmsMm, GroundTiltDeg, NeighborRadiusMm;
        public readonly bool GroundValid;
        public readonly double GroundA, GroundB, GroundC;
        public readonly string Status;
        public readonly CameraCarSnapshot LastCameraCar, SliceCar;
        public readonly ScanSnapshot LastScan;
        public readonly long ProcessingStartedUnixMs, ProcessingCompletedUnixMs;
        public readonly double ProcessingMs;
        public readonly InputSnapshot Input;

        /// <summary>
        /// Must be built only after every diagnostic of the frame is final, which
        /// PublishCompletedFrame guarantees by being the last step of both output paths.
        /// </summary>
        public FrameSnapshot(Ga2DStat state, long startedUnixMs, long completedUnixMs, double processingMs)
        {
            SourceCounter = state.SourceCounter;
            SourceTimeMs = state.SourceTimeMs;
            OutputTick = state.OutputTick;
            CarPointCount = state.CarPointCount;
            CameraCarStoredCount = state.CameraCarStoredCount;
            CameraInSliceCount = state.CameraInSliceCount;
            CameraNearCount = state.CameraNearCount;
            SlicePointCount = state.SlicePointCount;
            ScanPointCount = state.ScanPointCount;
            PaddedPointCount = state.PaddedPointCount;
            NeighborRejectCount = state.NeighborRejectCount;
            NeighborMinPoints = state.NeighborMinPoints;
            CameraZMinMm = state.CameraZMinMm;
            CameraZMaxMm = state.CameraZMaxMm;
            CameraZMeanMm = state.CameraZMeanMm;
            SliceHeightMinMm = state.SliceHeightMinMm;
            SliceHeightMaxMm = state.SliceHeightMaxMm;
            RangeMinMm = state.RangeMinMm;
            GroundRmsMm = state.GroundRmsMm;
            GroundTiltDeg = state.GroundTiltDeg;
            NeighborRadiusMm = state.NeighborRadiusMm;
            GroundValid = state.GroundValid;
            GroundA = state.GroundA;
            GroundB = state.GroundB;
            GroundC = state.GroundC;
            Status = state.status;
            LastCameraCar = state.LastCameraCar;
            LastScan = state.LastScan;
            SliceCar = state.SliceCar;
            ProcessingStartedUnixMs = startedUnixMs;
            ProcessingCompletedUnixMs = completedUnixMs;
            ProcessingMs = processingMs;
            Input = state.Input;
        }
    }

    public sealed partial class InputSnapshot
    {
        /// <summary>
        /// Shared placeholder used whenever input capture is off or the frame exits before
        /// sampling.
        /// </summary>
        public static readonly InputSnapshot Empty = new();
        public readonly int Width, Height, PixelStep, MinSupport, NeighborMinPoints;
        public readonly float PoseX, PoseY, PoseYaw, SliceMin, SliceMax, RangeMin, AngleStep, ClusterMm, NeighborRadius;
        public readonly bool RearView;
        public readonly Vector3 CameraOrigin;
        public readonly Vector3[] Points = Array.Empty<Vector3>();
        public readonly int[] Pixels = Array.Empty<int>();

        private InputSnapshot()
        {
        }
    }

    /// <summary>
    /// Column-wise X/Y/Z arrays of car-frame points; null arguments become empty arrays, so
    /// consumers never need a null check.
    /// </summary>
    public sealed class CameraCarSnapshot
    {
        public static readonly CameraCarSnapshot Empty = new(
            Array.Empty<float>(), Array.Empty<float>(), Array.Empty<float>());

        public readonly float[] X, Y, Z;

        public CameraCarSnapshot(float[] x, float[] y, float[] z)
        {
            X = x ?? Array.Empty<float>();
            Y = y ?? Array.Empty<float>();
            Z = z ?? Array.Empty<float>();
        }

        /// <summary>
        /// Uses the shortest array so mismatched lengths cannot index past any of them.
        /// </summary>
        public int Count => Math.Min(X.Length, Math.Min(Y.Length, Z.Length));
    }

    /// <summary>
    /// Scan output as parallel D and Th arrays filled by Project from each emitted point's d and th
    /// values.
    /// </summary>
    public sealed class ScanSnapshot
    {
        public static readonly ScanSnapshot Empty = new(
            Array.Empty<float>(), Array.Empty<float>());

        public readonly float[] D, Th;

        /// <summary>与 <see cref="D"/>/<see cref="Th"/> 逐格对应的真实扫描点车体坐标；无原始点时为空。</summary>
        public readonly ReadOnlyMemory<Vector3> CarPoints;

        /// <summary>
        /// Public overload without source points; CarPoints is then empty while D and Th may still
        /// hold values.
        /// </summary>
        public ScanSnapshot(float[] d, float[] th) : this(d, th, ReadOnlyMemory<Vector3>.Empty)
        {
        }

        internal ScanSnapshot(float[] d, float[] th, ReadOnlyMemory<Vector3> carPoints)
        {
            D = d ?? Array.Empty<float>();
            Th = th ?? Array.Empty<float>();
            CarPoints = carPoints;
        }

        /// <summary>
        /// Shortest of D and Th, matching CameraCarSnapshot.Count's guard against unequal lengths.
        /// </summary>
        public int Count => Math.Min(D.Length, Th.Length);
    }

    [FieldMember(desc = "上游Camera3D名（如 tirecam / maincam）")]
    public string Camera3DName = "";
    [FieldMember(desc = "目标切片最低离地高度(mm)")]
    public float SliceHeightMinMm = 100f;
    [FieldMember(desc = "目标切片最高离地高度(mm)")]
    public float SliceHeightMaxMm = 450f;
    [FieldMember(desc = "地面估计区域最小车体X(mm)")]
    public float GroundRoiMinX = -5000f;
    [FieldMember(desc = "地面估计区域最大车体X(mm)")]
    public float GroundRoiMaxX = 5000f;
    [FieldMember(desc = "地面估计/扫描半宽|Y|(mm)；避障用宽视野，不抄轮胎RoiHalfWidth")]
    public float GroundRoiHalfWidthMm = 5000f;
    /// <summary>
    /// Applied twice in Project: to the distance from the car origin when binning, and again to the
    /// distance after the x/y/yaw shift.
    /// </summary>
    [FieldMember(desc = "相对车体原点的最小水平距(mm)；0=不裁近距")]
    public float RangeMinMm = 0f;
    /// <summary>
    /// Sampling both rows and columns, so a step of 4 reads about one pixel in 16; values below 1
    /// fail validation and yield an empty scan.
    /// </summary>
    [FieldMember(desc = "输入像素采样步长(行列同用，>=1；越小越密，默认4)")]
    public int PixelStep = 4;
    /// <summary>
    /// Bin key is the angle divided by this step and rounded; with 0.25, an angle of 10.1° gives
    /// 40.4, which rounds to key 40.
    /// </summary>
    [FieldMember(desc = "二维输出角槽步长(deg，越小越密)")]
    public float VirtualAngleStepDeg = 0.25f;
    [FieldMember(desc = "角槽深度组容差(mm)")]
    public float VirtualBinDepthClusterMm = 30f;
    [FieldMember(desc = "角槽最少3D支持点数")]
    public int VirtualBinMinSupportPoints = 3;
    /// <summary>
    /// The gate is active only when this is above 0 and NeighborMinPoints is above 1; the radius is
    /// used squared in a full 3D distance test.
    /// </summary>
    [FieldMember(desc = "XYZ三维邻域半径(mm)；候选点周围离地切片点须够密，0=关闭邻域门")]
    public float NeighborRadiusMm = 100f;
    [FieldMember(desc = "XYZ邻域最少离地切片点数（含自身）；<=1 等同关闭")]
    public int NeighborMinPoints = 5;
    /// <summary>
    /// Only the wake-up interval for re-checking the camera frame; ReadLidar keeps waiting past it
    /// until a new frame arrives. Values below 1 are raised to 1 ms.
    /// </summary>
    [FieldMember(desc = "等待新帧轮询间隔(ms)")]
    public int FrameWaitTimeoutMs = 300;
    [FieldMember(desc = "GA复核时相机 SourceTimeMs 到 UTC Unix 毫秒的标定偏移")]
    public long GaReviewCaptureToUtcOffsetMs = long.MinValue;
    [FieldMember(desc = "地面平面时序跟踪(抑切片闪)；关则每帧直接用原始拟合")]
    public bool EnableGroundTrack = true;
    [FieldMember(desc = "跟踪确认所需连续兼容帧数")]
    public int GroundTrackConfirmNeed = 4;
    [FieldMember(desc = "相对融合C的兼容阈值(mm)；超则拒绝/重置")]
    public float GroundTrackCompatDcMm = 40f;
    [FieldMember(desc = "相对融合平面法向夹角兼容阈值(度)；含A/B方向，不单比Tilt模长")]
    public float GroundTrackCompatTiltDeg = 3f;
    [FieldMember(desc = "兼容更新时EMA系数(0~1，越大越跟本帧)")]
    public float GroundTrackEmaAlpha = 0.25f;
    [FieldMember(desc = "原始拟合失败后仍沿用融合平面的宽限帧数")]
    public int GroundTrackFailGrace = 8;
    [FieldMember(desc = "确认后连续拒绝超此帧数则降级重锁；0=不重锁")]
    public int GroundTrackRejectRelock = 8;
    [FieldMember(desc = "地面C软先验绝对半宽(mm)；0=关。只否决离谱种子，不钳制融合C")]
    public float GroundTrackPriorAbsCMm = 500f;
    [FieldMember(desc = "仅当|相机Z|≥此值(mm)才用安装高放宽C先验；防布局Z≈0误伤")]
    public float GroundTrackPriorCamZMinMm = 200f;
    [FieldMember(desc = "可信安装高时 C先验半宽=max(绝对半宽, 系数×|相机Z|)")]
    public float GroundTrackPriorCamZScale = 1.5f;
    [FieldMember(desc = "确认态切片点数相对EMA低于此比例计塌陷")]
    public float GroundTrackSliceCollapseRatio = 0.25f;
    [FieldMember(desc = "连续塌陷帧数达此则质量重锁；0=关（实车闪段上开着会过频，默认关）")]
    public int GroundTrackSliceCollapseNeed = 0;
    [FieldMember(desc = "单帧地面：高度先验+RANSAC，失败回退格子LS；关则仅LS")]
    public bool EnableHeightRansacGround = true;
    [FieldMember(desc = "RANSAC 点云Z先验下限(mm)；原点未标定时用经验带")]
    public float GroundRansacZMinMm = -280f;
    [FieldMember(desc = "RANSAC 点云Z先验上限(mm)")]
    public float GroundRansacZMaxMm = 120f;

    private Source _camera;
    private Source.Camera3DStat _cameraStatus;
    /// <summary>
    /// MinValue start makes the first valid camera frame count as new.
    /// </summary>
    private long _lastSourceCounter = long.MinValue, _lastSourceTime = long.MinValue;
    private int _outputTick;
    private long _processingStarted, _processingStartedUnixMs;
    /// <summary>
    /// Carries plane state across frames; it is reset by InitReadLidar and on every frame that runs
    /// with EnableGroundTrack off.
    /// </summary>
    private readonly Ga2DGroundTrack _groundTrack = new Ga2DGroundTrack();

    public Ga2D()
    {
        filterChassis = false; isCircle = false;
    }

    /// <summary>
    /// Creates the Ga2DStat lazily, so status is readable even before the first read.
    /// </summary>
    public override object getStatus() { EnsureStatus(); return stat; }

    /// <summary>
    /// Resolves the upstream camera by its trimmed name from the layout and throws if the name is
    /// empty, unknown, or the camera has no Camera3DStat.
    /// </summary>
    public override void InitReadLidar()
    {
        EnsureStatus();
        if (Configuration.conf?.layout == null || string.IsNullOrWhiteSpace(Camera3DName))
            throw new InvalidOperationException("Ga2D " + name + ": Camera3DName empty");
        _camera = Configuration.conf.layout.FindByName<Source>(Camera3DName.Trim());
        if (_camera == null)
            throw new InvalidOperationException($"Ga2D {name}: Camera3D '{Camera3DName}' not found");
        _cameraStatus = _camera.getStatus() as Source.Camera3DStat;
        if (_cameraStatus == null)
            throw new InvalidOperationException($"Ga2D {name}: Camera3D '{Camera3DName}' has no status");
        // Resets frame bookkeeping, tick and ground tracking so a re-init starts like a fresh
        // sensor.
        _lastSourceCounter = long.MinValue;
        _lastSourceTime = long.MinValue;
        _outputTick = 0;
        _groundTrack.Reset();
        ((Ga2DStat)stat).LastCompletedFrame = null;
    }

    /// <summary>
    /// Blocks until a new camera frame arrives, then returns one scan. Every outcome, including
    /// invalid parameters and a failed ground fit, still returns at least 10 points with a new tick
    /// and publishes a FrameSnapshot.
    /// </summary>
    public override LidarOutput ReadLidar()
    {
        EnsureStatus();
        if (_cameraStatus == null) InitReadLidar();
        if (((Ga2DStat)stat).LastCompletedFrame != null) GaReviewFramePublished?.Invoke();

        Source.Camera3DFrame frame;
        // Monitor.Wait releases the notify lock while sleeping and re-acquires it before
        // re-reading lastCapture, so the camera side can publish and pulse in between.
        lock (_cameraStatus.notify)
        {
            while (true)
            {
                frame = _cameraStatus.lastCapture;
                // A frame is accepted only if it has a full width×height point array and differs
                // from the last processed one in counter or timestamp; a repeated frame or an
                // incomplete array keeps the loop waiting.
                if (frame?.XYZs != null && frame.XYZs.Length == frame.width * frame.height &&
                    (frame.counter != _lastSourceCounter || frame.st_time != _lastSourceTime))
                    break;
                stat.status = "等待新相机帧";
                Monitor.Wait(_cameraStatus.notify, Math.Max(1, FrameWaitTimeoutMs));
            }
        }

        // Stopwatch ticks time the processing for ProcessingMs, and the Unix milliseconds stamp
        // the wall-clock start stored in the snapshot.
        _processingStarted = Stopwatch.GetTimestamp();
        _processingStartedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Recorded before validation, so a frame rejected for bad parameters is not processed
        // again.
        _lastSourceCounter = frame.counter;
        _lastSourceTime = frame.st_time;

        var gstat = (Ga2DStat)stat;
        gstat.SourceFrame = frame;
        gstat.SourceCounter = frame.counter;
        gstat.SourceTimeMs = frame.st_time;
        gstat.SliceHeightMinMm = SliceHeightMinMm;
        gstat.SliceHeightMaxMm = SliceHeightMaxMm;
        gstat.RangeMinMm = RangeMinMm;
        gstat.NeighborRadiusMm = NeighborRadiusMm;
        gstat.NeighborMinPoints = NeighborMinPoints;
        // Clears values left over from the previous frame, so an early return cannot publish a
        // stale plane, input copy or slice.
        gstat.Input = InputSnapshot.Empty;
        gstat.NeighborRejectCount = 0;
        gstat.SliceCar = CameraCarSnapshot.Empty;
        gstat.GroundA = gstat.GroundB = gstat.GroundC = 0d;
        gstat.GroundValid = false;
        gstat.GroundRmsMm = 0f;
        gstat.GroundTiltDeg = 0f;
        gstat.GroundTrackConfirmed = false;
        gstat.GroundTrackTag = "";
        gstat.GroundFitSrc = "";

        // Any non-finite or out-of-range setting, such as a slice band with max below min or an
        // EMA factor outside 0..1, makes the frame yield the 10-zero output instead of throwing.
        if (PixelStep < 1 || !float.IsFinite(SliceHeightMinMm) ||
            !float.IsFinite(SliceHeightMaxMm) || SliceHeightMinMm < 0f || SliceHeightMaxMm < SliceHeightMinMm ||
            !float.IsFinite(GroundRoiMinX) || !float.IsFinite(GroundRoiMaxX) || GroundRoiMaxX < GroundRoiMinX ||
            !float.IsFinite(GroundRoiHalfWidthMm) || GroundRoiHalfWidthMm <= 0f ||
            !float.IsFinite(RangeMinMm) || RangeMinMm < 0f ||
            !float.IsFinite(NeighborRadiusMm) || NeighborRadiusMm < 0f || NeighborMinPoints < 0 ||
            !float.IsFinite(VirtualAngleStepDeg) || VirtualAngleStepDeg <= 0f ||
            !float.IsFinite(VirtualBinDepthClusterMm) || VirtualBinDepthClusterMm < 0f || VirtualBinMinSupportPoints < 1 ||
            !float.IsFinite(GroundTrackCompatDcMm) || GroundTrackCompatDcMm < 0f ||
            !float.IsFinite(GroundTrackCompatTiltDeg) || GroundTrackCompatTiltDeg < 0f ||
            !float.IsFinite(GroundTrackEmaAlpha) || GroundTrackEmaAlpha < 0f || GroundTrackEmaAlpha > 1f ||
            GroundTrackConfirmNeed < 1 || GroundTrackFailGrace < 0 || GroundTrackRejectRelock < 0 ||
            !float.IsFinite(GroundTrackPriorAbsCMm) || GroundTrackPriorAbsCMm < 0f ||
            !float.IsFinite(GroundTrackPriorCamZMinMm) || GroundTrackPriorCamZMinMm < 0f ||
            !float.IsFinite(GroundTrackPriorCamZScale) || GroundTrackPriorCamZScale < 0f ||
            !float.IsFinite(GroundTrackSliceCollapseRatio) || GroundTrackSliceCollapseRatio < 0f ||
            GroundTrackSliceCollapseRatio > 1f || GroundTrackSliceCollapseNeed < 0 ||
            !float.IsFinite(GroundRansacZMinMm) || !float.IsFinite(GroundRansacZMaxMm) ||
            GroundRansacZMaxMm < GroundRansacZMinMm)
        {
            // Also zeroes CarPointCount and drops the stored camera points, since no sampling took
            // place.
            ClearDiagnostics(gstat, "二维投影参数无效");
            return PaddedEmpty(gstat);
        }

        var stride = PixelStep;
        var points = frame.XYZs;
        var depths = frame.depths;
        // The depth array is used as a validity mask only when it has one entry per point;
        // otherwise only the XYZ checks below apply.
        bool hasDepth = depths != null && depths.Length == points.Length;
        var width = frame.width;
        var height = frame.height;
        // A review callback also forces an input copy, so a frame reviewed after publication has
        // its sampled points available.
        bool inputCapture = InputCaptureEnabled || GaReviewFramePublished != null;
        // The capacity is a guess of a quarter of the sampled pixel count, with at least 16; with
        // 640×480 pixels and step 4 that is 19200 / 4 = 4800.
        var car = new List<Vector3>(Math.Max(16, width * height / (stride * stride) / 4));
        var pixels = inputCapture ? new List<int>(car.Capacity) : null;
        float gHalf = GroundRoiHalfWidthMm;
        for (var dy = 0; dy < height; dy += stride)
        {
            var row = dy * width;
            for (var dx = 0; dx < width; dx += stride)
            {
                var index = row + dx;
                // Skips pixels whose depth is zero, negative, NaN or infinite.
                if (hasDepth && (depths[index] <= 0f || float.IsNaN(depths[index]) || float.IsInfinity(depths[index])))
                    continue;
                var xyz = points[index];
                // Drops NaN, infinite or all-zero points and those with a non-positive
                // camera-frame X before any rotation is spent on them.
                if (!Finite(xyz) || xyz.X <= 0f) continue;
                var p = ToCar(xyz, _camera);
                // Only the ground ROI box survives: car X within [GroundRoiMinX, GroundRoiMaxX]
                // and |Y| no larger than the half width. The same set feeds the ground fit, the
                // statistics and the slice.
                if (p.X < GroundRoiMinX || p.X > GroundRoiMaxX || Math.Abs(p.Y) > gHalf)
                    continue;
                car.Add(p);
                // Stores the source pixel index parallel to car, so the captured input can map
                // each kept point back to its pixel.
                pixels?.Add(index);
            }
        }
        gstat.Input = inputCapture ? new InputSnapshot(this, width, height, car, pixels) : InputSnapshot.Empty;
        gstat.CarPointCount = car.Count;
        // Runs before fitting so camera statistics survive a failed fit; the failure paths pass
        // keepCounts and keepCamera to keep them.
        StoreCameraCarPoints(gstat, car);
        FillCameraZStats(gstat, car);
        FillCameraNearCount(gstat, car);

        bool fitOk = false;
        Ga2DGround.Fit rawFit = default;
        string fresh = "none";
        // fresh records where the single-frame plane came from: "rs" for RANSAC, "ls" for least
        // squares, "none" for no fit; it becomes "hold" below when tracking carries a plane over.
        if (EnableHeightRansacGround)
        {
            // On RANSAC failure, the least-squares fit runs on the same points.
            if (Ga2DGround.TryFitHeightRansac(car, out rawFit, GroundRansacZMinMm, GroundRansacZMaxMm, 35f, 120, 2500))
            {
                fitOk = true;
                fresh = "rs";
            }
            else if (Ga2DGround.TryFit(car, out rawFit))
            {
                fitOk = true;
                fresh = "ls";
            }
        }
        else if (Ga2DGround.TryFit(car, out rawFit))
        {
            fitOk = true;
            fresh = "ls";
        }

        Ga2DGround.Fit fFit;
        if (EnableGroundTrack)
        {
            // The tracker decides which plane to use: it receives the raw result (even a failed
            // one), the compatibility and EMA settings, and the camera's z for the C prior. A
            // false result means no usable plane this frame.
            if (!_groundTrack.Push(fitOk, rawFit, GroundTrackCompatDcMm, GroundTrackCompatTiltDeg, GroundTrackEmaAlpha,
                    GroundTrackConfirmNeed, GroundTrackFailGrace, GroundTrackRejectRelock, _camera.z,
                    GroundTrackPriorAbsCMm, GroundTrackPriorCamZMinMm, GroundTrackPriorCamZScale, out fFit))
            {
                // ClearDiagnostics zeroes CameraNearCount, so it is recomputed right after to keep
                // that statistic for a frame without a scan.
                ClearDiagnostics(gstat, "地面拟合失败，本帧无扫描", true, true);
                gstat.GroundTrackTag = _groundTrack.LastTag;
                gstat.GroundFitSrc = fresh;
                FillCameraNearCount(gstat, car);
                return PaddedEmpty(gstat);
            }
            gstat.GroundTrackConfirmed = _groundTrack.Confirmed;
            gstat.GroundTrackTag = _groundTrack.LastTag;
            // A raw fit failure that the tracker still accepted is reported as "hold": the
            // returned plane comes from the tracked state, not from this frame's points.
            gstat.GroundFitSrc = fitOk ? fresh : "hold";
            if (!fitOk) fresh = "hold";
        }
        else
        {
            // Resetting every frame while tracking is off means that turning tracking back on
            // starts from an unconfirmed state instead of resuming an old plane.
            _groundTrack.Reset();
            if (!fitOk)
            {
                ClearDiagnostics(gstat, "地面拟合失败，本帧无扫描", true, true);
                gstat.GroundFitSrc = fresh;
                FillCameraNearCount(gstat, car);
                return PaddedEmpty(gstat);
            }
            fFit = rawFit;
            gstat.GroundTrackTag = "raw";
            gstat.GroundFitSrc = fresh;
        }

        gstat.GroundA = fFit.A;
        gstat.GroundB = fFit.B;
        gstat.GroundC = fFit.C;
        gstat.GroundValid = true;
        gstat.GroundRmsMm = fFit.Rms;
        gstat.GroundTiltDeg = fFit.TiltDeg;

        int sin = 0;
        // Counts sampled points whose height above the chosen plane lies inside the slice band,
        // using the same inclusive test as Project, so it equals the slice point count Project
        // will report.
        foreach (var p0 in car) { float hgt = fFit.Height(p0); if (hgt >= SliceHeightMinMm && hgt <= SliceHeightMaxMm) sin++; }
        gstat.CameraInSliceCount = sin;
        // Lets the tracker compare slice size across frames; with GroundTrackSliceCollapseNeed at
        // 0 the field comment calls this collapse relock disabled.
        if (EnableGroundTrack) _groundTrack.ObserveSliceCount(sin, GroundTrackSliceCollapseRatio, GroundTrackSliceCollapseNeed);

        var points0 = Project(car, fFit, gstat);
        // Taken before padding so the status line and ScanPointCount show only real scan points.
        var scanCount = points0.Count;
        var rejected = gstat.NeighborRejectCount;
        while (points0.Count < 10) points0.Add(new RawLidar { th = 0f, d = 0f, intensity = 0f });
        gstat.PaddedPointCount = points0.Count;
        var tick = NextTick();
        gstat.OutputTick = tick;
        stat.status = $"GA离地 scan={scanCount} rejN={rejected} h=[{SliceHeightMinMm:0},{SliceHeightMaxMm:0}] " +
                      $"rms={fFit.Rms:0.0} fit={fresh} gt={gstat.GroundTrackTag}";
        var output = new LidarOutput { points = points0.ToArray(), tick = tick };
        // Published only after the status text and tick are set, so the snapshot matches the
        // returned output.
        PublishCompletedFrame(gstat);
        return output;
    }

    /// <summary>
    /// Builds the slice set and the angular bins, then picks at most one point per bin. Bins are
    /// visited in ascending key order, so the output is sorted by bin angle in the car frame.
    /// Writes SliceCar, LastScan, SlicePointCount, ScanPointCount and NeighborRejectCount to gstat.
    /// </summary>
    private List<RawLidar> Project(List<Vector3> cars, Ga2DGround.Fit ground, Ga2DStat gstat)
    {
        // When the camera sits at negative car X, angles are shifted into 0..360 so that bins on
        // both sides of ±180° sort next to each other; e.g. -170° becomes 190° and key 760 at a
        // 0.25° step.
        var sourceCounterClockwise = _camera.x < 0f;
        var range = RangeMinMm;
        bool neighborOn = NeighborRadiusMm > 0f && NeighborMinPoints > 1;
        float radiusSq = NeighborRadiusMm * NeighborRadiusMm;
        var bins = new Dictionary<int, List<(Vector3 Car, float Depth)>>();
        var sliceCars = new List<Vector3>(Math.Max(16, cars.Count / 4));
        foreach (var p in cars)
        {
            float h = ground.Height(p);
            if (h < SliceHeightMinMm || h > SliceHeightMaxMm) continue;
            // The slice set is collected before the distance and RangeMin filters, so the neighbor
            // gate also counts slice points too close to be binned.
            sliceCars.Add(p);
            var depth = (float)Math.Sqrt(p.X * p.X + p.Y * p.Y);
            if (depth < 1f) continue;
            if (range > 0f && depth < range) continue;
            var angle = (float)(Math.Atan2(p.Y, p.X) * 180d / Math.PI);
            if (sourceCounterClockwise && angle < 0f) angle += 360f;
            // Math.Round uses round-half-to-even, so an exact half step such as 10.125° at 0.25°
            // gives 40.5 and goes to key 40.
            var key = (int)Math.Round(angle / VirtualAngleStepDeg);
            if (!bins.TryGetValue(key, out var values)) bins[key] = values = new List<(Vector3, float)>();
            values.Add((p, depth));
        }
        gstat.SlicePointCount = sliceCars.Count;
        gstat.SliceCar = new CameraCarSnapshot(
            sliceCars.Select(p => p.X).ToArray(),
            sliceCars.Select(p => p.Y).ToArray(),
            sliceCars.Select(p => p.Z).ToArray());
        var cosYaw = Math.Cos(yaw * Math.PI / 180d);
        var sinYaw = Math.Sin(yaw * Math.PI / 180d);
        var scan = new List<RawLidar>(bins.Count);
        // bins.Count is enough room because each bin adds at most one point; the array stays
        // parallel to scan by index.
        var keepCars = new Vector3[bins.Count];
        var rejected = 0;
        foreach (var bin in bins.OrderBy(p => p.Key))
        {
            var sorted = bin.Value.OrderBy(p => p.Depth).ToArray();
            // Scans depth groups from the nearest point outward and keeps the first group with
            // enough support. For depths 800, 810, 825 and 1500 with a 30 mm tolerance and a
            // minimum of 3, the group from 800 ends before 1500 (700 mm away), holds 3 points, and
            // picks the middle one, 810.
            for (var start = 0; start < sorted.Length; start++)
            {
                var end = start + 1;
                while (end < sorted.Length && sorted[end].Depth - sorted[start].Depth <= VirtualBinDepthClusterMm) end++;
                if (end - start < VirtualBinMinSupportPoints) continue;
                // Takes the middle element of the group, which damps single near outliers within
                // the cluster.
                var chosen = sorted[start + (end - start) / 2];
                if (neighborOn && !HasEnoughNeighbors(chosen.Car, sliceCars, radiusSq, NeighborMinPoints))
                {
                    // Counts each rejected group, so one bin can add more than one rejection
                    // before a later start succeeds or the bin runs out.
                    rejected++;
                    continue;
                }
                // Re-expresses the chosen point relative to x and y, rotated by -yaw in degrees,
                // so d and th are measured in that frame rather than from the car origin.
                var dx = chosen.Car.X - x;
                var dy = chosen.Car.Y - y;
                var localX = dx * cosYaw + dy * sinYaw;
                var localY = -dx * sinYaw + dy * cosYaw;
                var depth = Math.Sqrt(localX * localX + localY * localY);
                // A point too close in this frame ends the bin without trying farther groups.
                if (depth < 1d || (range > 0f && depth < range)) break;
                keepCars[scan.Count] = chosen.Car;
                scan.Add(new RawLidar { d = (float)depth, th = (float)(Math.Atan2(localY, localX) / Math.PI * 180d) });
                break;
            }
        }
        gstat.NeighborRejectCount = rejected;
        var count = scan.Count;
        var sd = new float[count];
        var sth = new float[count];
        for (var i = 0; i < count; i++)
        {
            sd[i] = scan[i].d;
            sth[i] = scan[i].th;
        }
        // CarPoints is a window over keepCars limited to the count actually filled, so the unused
        // tail slots stay hidden.
        gstat.LastScan = new ScanSnapshot(sd, sth, keepCars.AsMemory(0, count));
        gstat.ScanPointCount = count;
        return scan;
    }

    /// <summary>统计 chosen 点 XYZ 邻域半径球内的离地切片点；自身计一次，不足则拒绝。</summary>
    private static bool HasEnoughNeighbors(Vector3 chosen, List<Vector3> sliceCars, float radiusSq, int minPoints)
    {
        int n = 0;
        foreach (var q in sliceCars)
        {
            var dx = q.X - chosen.X;
            var dy = q.Y - chosen.Y;
            var dz = q.Z - chosen.Z;
            if (dx * dx + dy * dy + dz * dz > radiusSq) continue;
            if (++n >= minPoints) return true;
        }
        return false;
    }

    /// <summary>
    /// Failure output: 10 zero points with a fresh tick, and the frame is still published, so
    /// consumers see a tick and snapshot even for a frame that yielded no scan.
    /// </summary>
    private LidarOutput PaddedEmpty(Ga2DStat gstat)
    {
        var tick = NextTick();
        gstat.OutputTick = tick;
        gstat.PaddedPointCount = 10;
        gstat.LastScan = ScanSnapshot.Empty;
        gstat.ScanPointCount = 0;
        gstat.SlicePointCount = 0;
        var output = new LidarOutput { points = Enumerable.Range(0, 10).Select(_ => new RawLidar { th = 0f, d = 0f }).ToArray(), tick = tick };
        PublishCompletedFrame(gstat);
        return output;
    }

    /// <summary>
    /// Elapsed time uses the Stopwatch start from ReadLidar; the completion stamp is wall-clock
    /// Unix milliseconds taken here.
    /// </summary>
    private void PublishCompletedFrame(Ga2DStat gstat)
    {
        var processingMs = (Stopwatch.GetTimestamp() - _processingStarted) * 1000.0 / Stopwatch.Frequency;
        gstat.LastCompletedFrame = new FrameSnapshot(gstat, _processingStartedUnixMs,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), processingMs);
    }

    /// <summary>在抽稀候选车体点（<see cref="Ga2D"/> 地面 ROI 内）上统计相机 Z 范围。</summary>
    private static void FillCameraZStats(Ga2DStat gstat, List<Vector3> cars)
    {
        // CameraInSliceCount is zeroed here and filled in by ReadLidar only once a ground plane is
        // available.
        if (cars == null || cars.Count == 0)
        {
            gstat.CameraInSliceCount = 0;
            gstat.CameraZMinMm = 0f;
            gstat.CameraZMaxMm = 0f;
            gstat.CameraZMeanMm = 0f;
            return;
        }

        var zMin = float.PositiveInfinity;
        var zMax = float.NegativeInfinity;
        double zSum = 0;
        foreach (var p in cars)
        {
            zSum += p.Z;
            if (p.Z < zMin) zMin = p.Z;
            if (p.Z > zMax) zMax = p.Z;
        }

        gstat.CameraZMinMm = zMin;
        gstat.CameraZMaxMm = zMax;
        // The mean is summed in double to limit rounding error over thousands of float heights.
        gstat.CameraZMeanMm = (float)(zSum / cars.Count);
        gstat.CameraInSliceCount = 0;
    }

    private void FillCameraNearCount(Ga2DStat gstat, List<Vector3> cars)
    {
        if (cars == null || cars.Count == 0)
        {
            gstat.CameraNearCount = 0;
            return;
        }

        int near = 0;
        float cx = x, cy = y;
        // Radius of 1.5 m squared and expressed in mm², i.e. 2,250,000; distances are horizontal,
        // measured from x and y.
        float nearSq = 1.5f * 1.5f * 1e6f;
        foreach (var p in cars)
        {
            float dx = p.X - cx, dy = p.Y - cy;
            if (dx * dx + dy * dy < nearSq) near++;
        }
        gstat.CameraNearCount = near;
    }

    private static void StoreCameraCarPoints(Ga2DStat gstat, List<Vector3> cars)
    {
        var n = cars.Count;
        if (n == 0)
        {
            gstat.LastCameraCar = CameraCarSnapshot.Empty;
            gstat.CameraCarStoredCount = 0;
            return;
        }

        // Uniform decimation to at most MaxRecordCameraCarPoints: for 10000 points, stride =
        // (10000+3999)/4000 = 3 and m = (10000+2)/3 = 3334, which is exactly the number of indices
        // 0, 3, …, 9999 visited. At 4000 or fewer points the stride is 1.
        int stride = Math.Max(1, (n + MaxRecordCameraCarPoints - 1) / MaxRecordCameraCarPoints);
        int m = (n + stride - 1) / stride;
        var x = new float[m];
        var y = new float[m];
        var z = new float[m];
        for (int i = 0, j = 0; i < n; i += stride, j++)
        {
            var p = cars[i];
            x[j] = p.X;
            y[j] = p.Y;
            z[j] = p.Z;
        }
        gstat.LastCameraCar = new CameraCarSnapshot(x, y, z);
        gstat.CameraCarStoredCount = m;
    }

    /// <summary>
    /// Zeroes scan, slice and ground diagnostics. keepCounts keeps the sampled point count and Z
    /// statistics, and keepCamera keeps the recorded camera points, which the fit-failure paths
    /// need because sampling already ran.
    /// </summary>
    private static void ClearDiagnostics(Ga2DStat gstat, string status, bool keepCounts = false, bool keepCamera = false)
    {
        gstat.SlicePointCount = 0;
        gstat.ScanPointCount = 0;
        gstat.NeighborRejectCount = 0;
        gstat.LastScan = ScanSnapshot.Empty;
        gstat.CameraInSliceCount = 0;
        gstat.CameraNearCount = 0;
        gstat.GroundValid = false;
        gstat.GroundRmsMm = 0f;
        gstat.GroundTiltDeg = 0f;
        gstat.GroundTrackConfirmed = false;
        gstat.GroundFitSrc = "";
        if (!keepCounts)
        {
            gstat.CarPointCount = 0;
            gstat.CameraZMinMm = gstat.CameraZMaxMm = gstat.CameraZMeanMm = 0f;
        }
        if (!keepCamera) { gstat.LastCameraCar = CameraCarSnapshot.Empty; gstat.CameraCarStoredCount = 0; }
        gstat.status = status;
    }

    private void EnsureStatus() { if (!(stat is Ga2DStat)) stat = new Ga2DStat(); }
    /// <summary>
    /// Wraps from int.MaxValue back to 1, never to 0 or a negative value, so ticks after the first
    /// stay positive.
    /// </summary>
    private int NextTick() => _outputTick = _outputTick == int.MaxValue ? 1 : _outputTick + 1;

    /// <summary>
    /// Rejects NaN or infinite components and the all-zero point.
    /// </summary>
    private static bool Finite(Vector3 point)
        => !float.IsNaN(point.X) && !float.IsNaN(point.Y) && !float.IsNaN(point.Z) &&
           !float.IsInfinity(point.X) && !float.IsInfinity(point.Y) && !float.IsInfinity(point.Z) && (point.X != 0 || point.Y != 0 || point.Z != 0);

    /// <summary>
    /// Converts the camera's angles from degrees and rotates about X by roll, then about Y by
    /// pitch, then about Z by camera.th, then adds the camera position; with all angles zero the
    /// point is only shifted by (camera.x, camera.y, camera.z).
    /// </summary>
    private static Vector3 ToCar(Vector3 point, Source camera)
    {
        const float deg2Rad = 0.017453292f;
        float roll = camera.roll * deg2Rad, pitch = camera.pitch * deg2Rad, th = camera.th * deg2Rad;
        float cx = (float)Math.Cos(roll), sx = (float)Math.Sin(roll);
        float cy = (float)Math.Cos(pitch), sy = (float)Math.Sin(pitch);
        float cz = (float)Math.Cos(th), sz = (float)Math.Sin(th);
        float x0 = point.X, y0 = point.Y * cx - point.Z * sx, z0 = point.Y * sx + point.Z * cx;
        float x1 = x0 * cy + z0 * sy, z1 = -x0 * sy + z0 * cy;
        return new Vector3(camera.x + x1 * cz - y0 * sz, camera.y + x1 * sz + y0 * cz, camera.z + z1);
    }
}
