/*
 * Records Ga2D obstacle-avoidance output as a movement coroutine. Once the pilot exists, it opens
 * a timestamped CSV under log/ga2d and a companion .g2d input recording, then writes comment lines
 * and a fixed header. On each resume it polls every configured Ga2D source and appends one row for
 * each newly completed frame. A dictionary of the last OutputTick per source removes duplicate
 * frames, and a source missing from the layout yields a single "missing" row. Buffers are flushed
 * periodically and in the finally block, which also ends input capture and sets the stopped
 * status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Pilot;
using ClumsyCore.Sensors.Lidar;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Avoidance.GeneralAvoid;
using static MultiWheelC.Avoidance.GeneralAvoid.Ga2D;

namespace MultiWheelC
{
    /// <summary>
    /// GA2D 监测记录，路径固定 log/ga2d/ga2d_yyyyMMdd_HHmmss_fff_CarN.csv。
    /// 每行 = 一个 GA2D 完成帧快照（FrameSnapshot，completed snapshot），仅在 OutputTick 变化时写出。
    /// </summary>
    public sealed class Ga2DMonitorRecording : MovementDefinition
    {
        /// <summary>
        /// Set only when enumeration of Get starts, so it is null before the first MoveNext; the
        /// .g2d path is derived from it by changing the extension.
        /// </summary>
        internal string FilePath { get; private set; }

        /// <summary>
        /// An iterator, so nothing runs until the first MoveNext; each yield hands control back to
        /// the caller, and disposing the enumerator runs the finally and using blocks.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            // Throws on the first MoveNext, before any directory or file is created.
            var pilot = PilotDefinition.Self
                ?? throw new InvalidOperationException("Pilot 未就绪，无法记录 Ga2D。");

            // Local time names the file and the start comment; every row timestamp below uses UTC
            // instead.
            var startLocal = DateTime.Now;
            var directory = Path.Combine(AppContext.BaseDirectory, "log", "ga2d");
            Directory.CreateDirectory(directory);
            // Millisecond precision keeps two recordings started in the same second apart, and the
            // Car suffix separates vehicles sharing one log folder.
            FilePath = Path.Combine(directory, $"ga2d_{startLocal:yyyyMMdd_HHmmss_fff}_Car{pilot.CarNum}.csv");
            string[] sourceNames = ResolveSourceNames();
            // Value -1 marks a source already reported missing; an absent key means no frame has
            // been written for that source yet.
            Dictionary<string, int> lastTick = new(StringComparer.Ordinal);

            using StreamWriter writer = new(FilePath, false, new UTF8Encoding(false));
            using Ga2DInputRecording inputs = new(Path.ChangeExtension(FilePath, ".g2d"));
            writer.WriteLine($"# Ga2DMonitor start={startLocal:yyyy-MM-dd HH:mm:ss.fff} Car={pilot.CarNum} " +
                             $"sources={string.Join("|", sourceNames)} mode=AboveGround");
            writer.WriteLine("# 仅 OutputTick 变化写行(去重同帧)。Camera*=摘要；"
                           + "CameraCarPoints=相机ToCar点云(最多4000等距抽稀)；"
                           + "Ga2DScanPoints=二维化d:th；Ga2DScanCarPoints=同序车体系x:y:z(mm)，不含垫零；"
                           + "Ga2DLastFramePoints=避障帧x:y。"
                           + " CameraNear=相对安装点<1500mm");
            writer.WriteLine("# UtcTime/UnixMs=C墙钟UTC; schema=6; " +
                             "Ground=height-ransac→LS+Track; Ga2D fields=completed snapshot");
            writer.WriteLine("# Ga2DLastFrame*/GaSpeed/GaMergePts/GaClearEmpty/GaUntrustEmpty/GaEmptySticky/GaStop*/GaSlow*=asynchronous observation, not matched to OutputTick; ProcessingMs excludes waiting for camera and CSV serialization");
            writer.WriteLine("# GaEmptySticky=1 means GeneralAvoid kept old GaSpeed (untrusted empty); ClearEmpty=Ga2D GroundValid&&Scan==0 sources");
            writer.WriteLine("# GroundAlgorithm=height-ransac-ls-track-v1; Status含fit=/gt=; InputFile=" + Path.GetFileName(Path.ChangeExtension(FilePath, ".g2d")));
            writer.WriteLine("# InputFile=complete GA2D pre-slice input after PixelStep/ROI, original pixel indices; not full-resolution raw camera.");
            // Column positions are a contract: missing rows write by index (2 = Source, 10 =
            // Status), and the data row array must follow this exact order and count, so a new
            // column belongs at the end.
            string[] header =
            {
                "UtcTime",
                "UnixMs",
                "Source",
                "Camera3DName",
                "PoseX",
                "PoseY",
                "PoseYaw",
                "SourceCounter",
                "SourceTimeMs",
                "OutputTick",
                "Status",
                "CameraCarPointCount",
                "CameraCarStoredCount",
                "CameraInSliceCount",
                "CameraNearCount",
                "CameraZMinMm",
                "CameraZMaxMm",
                "CameraZMeanMm",
                "SliceHeightMinMm",
                "SliceHeightMaxMm",
                "RangeMinMm",
                "SlicePointCount",
                "GroundValid",
                "GroundRmsMm",
                "GroundTiltDeg",
                "Ga2DScanPointCount",
                "Ga2DPaddedPointCount",
                "Ga2DLastFrameCount",
                "GaSpeed",
                "GaMergePts",
                "GaClearEmpty",
                "GaUntrustEmpty",
                "GaEmptySticky",
                "GaStopDots",
                "GaStopTriggered",
                "GaStopVal",
                "GaSlowDots",
                "GaSlowTriggered",
                "GaSlowVal",
                "CameraCarPoints",
                "Ga2DScanPoints",
                "Ga2DLastFramePoints",
                "ProcessingStartedUnixMs",
                "ProcessingCompletedUnixMs",
                "ProcessingMs",
                "GroundA",
                "GroundB",
                "GroundC",
                "NeighborRadiusMm",
                "NeighborMinPoints",
                "NeighborRejectCount",
                "SliceCarPoints",
                "InputRecordOffset",
                "InputPointCount",
                "ObservedTickGap", "Ga2DScanCarPoints",
            };
            writer.WriteLine(string.Join(",", header));
            // Flushing here puts the header on disk even if recording stops before the first
            // periodic flush.
            writer.Flush();

            // Paired with EndInputCapture in finally, so capture ends even when the enumerator is
            // disposed mid-loop or a write throws.
            BeginInputCapture();
            pilot.Ga2DMonitorStatus = "正在记录：" + FilePath;
            // Counts both data rows and missing rows, and drives the flush cadence and the status
            // text.
            int rows = 0;
            try
            {
                while (true)
                {
                    // The first pass yields before sampling, so the first rows come from the
                    // second MoveNext.
                    yield return true;
                    DateTime utcNow = DateTime.UtcNow;
                    long unixMs = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds();
                    // Read once per pass and shared by every source's row in that pass.
                    var (stopDots, stopTrig, stopVal, slowDots, slowTrig, slowVal) = ReadSsc();
                    foreach (string sourceName in sourceNames)
                    {
                        // Looked up on every pass, so a source that appears or disappears in the
                        // layout is picked up without restarting.
                        Ga2D? ga = Configuration.conf?.layout?.FindByName<Ga2D>(sourceName);
                        if (ga is null)
                        {
                            // Only the first pass after a source disappears writes a row; a source
                            // missing for 50 passes yields one "missing" row.
                            if (lastTick.TryGetValue(sourceName, out int missTick) && missTick == -1)
                                continue;
                            lastTick[sourceName] = -1;
                            // Unset entries are null, and string.Join writes them as empty fields,
                            // leaving only time, source and status filled.
                            string[] missing = new string[header.Length];
                            missing[0] = utcNow.ToString("O");
                            missing[1] = unixMs.ToString(CultureInfo.InvariantCulture);
                            missing[2] = Csv(sourceName);
                            missing[10] = "missing";
                            writer.WriteLine(string.Join(",", missing));
                            rows++;
                            continue;
                        }
                        // If the status is not a Ga2DStat or no frame has completed yet, the
                        // source is skipped without touching lastTick.
                        var liveStatus = ga.getStatus() as Ga2DStat;
                        var gstat = liveStatus?.LastCompletedFrame;
                        if (gstat is null)
                            continue;
                        // Refreshed per source so the row time reflects when this frame was read,
                        // not when the pass began.
                        utcNow = DateTime.UtcNow;
                        unixMs = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds();
                        int tick = gstat.OutputTick;
                        // When TryGetValue fails, the short-circuit skips the comparison and prev
                        // stays 0.
                        if (lastTick.TryGetValue(sourceName, out int prev) && prev == tick)
                            continue;
                        // Counts frames skipped between writes: prev 10 and tick 13 give 2. A
                        // first frame, a frame after a missing marker (prev ≤ 0) or a tick that
                        // went backwards gives 0.
                        int gap = prev > 0 && tick > prev ? Math.Max(0, tick - prev - 1) : 0;
                        lastTick[sourceName] = tick;
                        // -1 means no input was stored; otherwise the value returned by
                        // inputs.Write links this row to its record in the .g2d file.
                        long inputOffset = gstat.Input.Points.Length == 0
                            ? -1 : inputs.Write(sourceName, gstat);

                        // Taken from the live status, not the snapshot, so it may belong to a
                        // different tick than the row.
                        LidarPoint2D[]? lastFrame = liveStatus?.lastFrame;
                        int lastFrameCount = lastFrame?.Length ?? 0;

                        // Pose comes from the live Ga2D object, frame fields from the completed
                        // snapshot, and speed fields from the pilot; the order must match the
                        // header.
                        writer.WriteLine(string.Join(",", new[]
                        {
                            utcNow.ToString("O"),
                            unixMs.ToString(CultureInfo.InvariantCulture),
                            Csv(sourceName),
                            Csv(ga.Camera3DName ?? ""),
                            F(ga.x),
                            F(ga.y),
                            F(ga.yaw),
                            (gstat?.SourceCounter ?? 0L).ToString(CultureInfo.InvariantCulture),
                            (gstat?.SourceTimeMs ?? 0L).ToString(CultureInfo.InvariantCulture),
                            tick.ToString(CultureInfo.InvariantCulture),
                            Csv(gstat?.Status ?? ""),
                            (gstat?.CarPointCount ?? 0).ToString(CultureInfo.InvariantCulture),
                            (gstat?.CameraCarStoredCount ?? 0).ToString(CultureInfo.InvariantCulture),
                            (gstat?.CameraInSliceCount ?? 0).ToString(CultureInfo.InvariantCulture),
                            (gstat?.CameraNearCount ?? 0).ToString(CultureInfo.InvariantCulture),
                            F(gstat?.CameraZMinMm ?? 0f),
                            F(gstat?.CameraZMaxMm ?? 0f),
                            F(gstat?.CameraZMeanMm ?? 0f),
                            F(gstat?.SliceHeightMinMm ?? ga.SliceHeightMinMm),
                            F(gstat?.SliceHeightMaxMm ?? ga.SliceHeightMaxMm),
                            F(gstat?.RangeMinMm ?? ga.RangeMinMm),
                            (gstat?.SlicePointCount ?? 0).ToString(CultureInfo.InvariantCulture),
                            (gstat?.GroundValid ?? false) ? "1" : "0",
                            F(gstat?.GroundRmsMm ?? 0f),
                            F(gstat?.GroundTiltDeg ?? 0f),
                            (gstat?.ScanPointCount ?? 0).ToString(CultureInfo.InvariantCulture),
                            (gstat?.PaddedPointCount ?? 0).ToString(CultureInfo.InvariantCulture),
                            lastFrameCount.ToString(CultureInfo.InvariantCulture),
                            F(pilot.GaSpeed),
                            pilot.GaMergePointCount.ToString(CultureInfo.InvariantCulture),
                            pilot.GaTrustedClearEmpty.ToString(CultureInfo.InvariantCulture),
                            pilot.GaUntrustedEmpty.ToString(CultureInfo.InvariantCulture),
                            pilot.GaEmptySticky ? "1" : "0",
                            stopDots.ToString(CultureInfo.InvariantCulture),
                            stopTrig ? "1" : "0",
                            F(stopVal),
                            slowDots.ToString(CultureInfo.InvariantCulture),
                            slowTrig ? "1" : "0",
                            F(slowVal),
                            Csv(FormatCameraCar(gstat!.LastCameraCar)),
                            Csv(FormatGa2DScan(gstat)),
                            Csv(FormatGa2DFrame(lastFrame)),
                            gstat!.ProcessingStartedUnixMs.ToString(CultureInfo.InvariantCulture),
                            gstat.ProcessingCompletedUnixMs.ToString(CultureInfo.InvariantCulture),
                            gstat.ProcessingMs.ToString("G9", CultureInfo.InvariantCulture),
                            gstat.GroundA.ToString("G17", CultureInfo.InvariantCulture),
                            gstat.GroundB.ToString("G17", CultureInfo.InvariantCulture),
                            gstat.GroundC.ToString("G17", CultureInfo.InvariantCulture),
                            F(gstat.NeighborRadiusMm),
                            gstat.NeighborMinPoints.ToString(CultureInfo.InvariantCulture),
                            gstat.NeighborRejectCount.ToString(CultureInfo.InvariantCulture),
                            Csv(FormatCameraCar(gstat.SliceCar)),
                            inputOffset.ToString(CultureInfo.InvariantCulture),
                            gstat.Input.Points.Length.ToString(CultureInfo.InvariantCulture),
                            gap.ToString(CultureInfo.InvariantCulture), Csv(FormatScanCar(gstat.LastScan)),
                        }));
                        rows++;
                    }
                    // A multiple of 16 is checked once per pass, so if a pass moves rows from 15
                    // to 17 this flush is stepped over; while rows stays at 0, every pass flushes.
                    if ((rows & 15) == 0)
                    {
                        inputs.Flush();
                        writer.Flush();
                    }
                    // Updated every pass, even when no row was written.
                    pilot.Ga2DMonitorStatus = $"记录中（{rows}行）：{FilePath}";
                }
            }
            finally
            {
                // Runs on disposal or on an exception; the flushes happen before the using
                // statements close both files.
                EndInputCapture();
                inputs.Flush();
                writer.Flush();
                pilot.Ga2DMonitorStatus = $"已停止（{rows}行）：{FilePath}";
            }
        }

        /// <summary>
        /// Splits the configured comma list, trims entries and drops empty ones: " a , ,b" becomes
        /// ["a","b"]. A blank setting falls back to the two default names. Duplicates are kept, but
        /// they share one lastTick entry, so a repeat is skipped in the same pass.
        /// </summary>
        private static string[] ResolveSourceNames()
        {
            var pconf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf;
            string? source = pconf?.GeneralAvoidSourceNames;
            if (string.IsNullOrWhiteSpace(source))
                source = "gatirecam2d,gamaincam2d";
            return source.Split(',').Select(s => s.Trim())
                .Where(s => s.Length > 0).ToArray();
        }

        /// <summary>
        /// Looks up the fixed names gaStop and gaSlow; a missing object or a status of another type
        /// yields 0 and false for that half.
        /// </summary>
        private static (int dots, bool trig, float val, int slowDots, bool slowTrig, float slowVal) ReadSsc()
        {
            var stop = Configuration.conf?.layout?
                .FindByName<GeneralAvoidSsc>("gaStop");
            var slow = Configuration.conf?.layout?
                .FindByName<GeneralAvoidSsc>("gaSlow");
            var stopStat = stop?.getStatus() as GeneralAvoidSscStat;
            var slowStat = slow?.getStatus() as GeneralAvoidSscStat;
            return (stopStat?.dots ?? 0,
                stopStat?.triggered ?? false,
                stopStat?.triggeredVal ?? 0,
                slowStat?.dots ?? 0,
                slowStat?.triggered ?? false,
                slowStat?.triggeredVal ?? 0);
        }
        /// <summary>
        /// Writes points as "x:y:z" joined by ';' using only the first Count entries of the arrays;
        /// null or empty input gives "".
        /// </summary>
        private static string FormatCameraCar(
            Ga2D.CameraCarSnapshot? snap)
        {
            if (snap is null)
                return "";
            int count = snap.Count;
            if (count == 0)
                return "";
            var xs = snap.X; var ys = snap.Y; var zs = snap.Z;
            var sb = new StringBuilder(count * 24);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(';');
                AppendCarPoint(sb, xs[i], ys[i], zs[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// scan must be non-null; the span's length, not a Count field, sets how many points are
        /// written, in the same x:y:z format.
        /// </summary>
        private static string FormatScanCar(Ga2D.ScanSnapshot scan)
        {
            var points = scan.CarPoints.Span;
            if (points.IsEmpty) return "";
            var sb = new StringBuilder(points.Length * 24);
            for (int i = 0; i < points.Length; i++)
            {
                if (i > 0) sb.Append(';');
                Vector3 p = points[i];
                AppendCarPoint(sb, p.X, p.Y, p.Z);
            }
            return sb.ToString();
        }

        /// <summary>
        /// G9 round-trips a float exactly, and the invariant culture keeps '.' as the decimal mark,
        /// so ':' and ';' stay the only separators inside a field.
        /// </summary>
        private static void AppendCarPoint(StringBuilder sb, float x, float y, float z)
        {
            sb.Append(x.ToString("G9", CultureInfo.InvariantCulture));
            sb.Append(':');
            sb.Append(y.ToString("G9", CultureInfo.InvariantCulture));
            sb.Append(':');
            sb.Append(z.ToString("G9", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Emits the 2D scan as distance:angle pairs, with "" when there is no snapshot.
        /// </summary>
        private static string FormatGa2DScan(Ga2D.FrameSnapshot? gstat) =>
            FormatScan(gstat?.LastScan);

        /// <summary>
        /// Iterates up to Count, so entries past Count in D or Th are not written.
        /// </summary>
        private static string FormatScan(Ga2D.ScanSnapshot? snap)
        {
            if (snap is null)
                return "";
            int count = snap.Count;
            if (count == 0)
                return "";
            float[] ds = snap.D;
            float[] ths = snap.Th;
            var sb = new StringBuilder(count * 12);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(ds[i].ToString("G9", CultureInfo.InvariantCulture));
                sb.Append(':');
                sb.Append(ths[i].ToString("G9", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the avoidance frame as x:y pairs; null or empty frames give "".
        /// </summary>
        private static string FormatGa2DFrame(LidarPoint2D[]? frame)
        {
            if (frame is null || frame.Length == 0)
                return "";
            var sb = new StringBuilder(frame.Length * 16);
            for (int i = 0; i < frame.Length; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(frame[i].x.ToString("G9", CultureInfo.InvariantCulture));
                sb.Append(':');
                sb.Append(frame[i].y.ToString("G9", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The same G9 invariant format as the point writers, applied to scalar columns.
        /// </summary>
        private static string F(float v) => v.ToString("G9", CultureInfo.InvariantCulture);

        /// <summary>
        /// Quotes a field only if it contains a comma, quote or line break, doubling inner quotes,
        /// so a"b,c becomes "a""b,c"; null or empty gives an empty field.
        /// </summary>
        private static string Csv(string? s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
                ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
