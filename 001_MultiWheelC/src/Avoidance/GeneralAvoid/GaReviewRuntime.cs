/*
 * Collects the evidence used to review general-avoidance stop and slow decisions. Sonar and
 * wheel-speed packets are read from paired 64-bit words on the pilot, and wheel velocity is
 * integrated into a short pose track. Camera scan points are matched to the host's point list,
 * grouped into clusters and handed to GaStopReview together with a sonar echo. Evaluate is the
 * main path: it advances odometry, decides which sources trigger which areas, builds frames for
 * sources whose timing and pose check out, and counts the remaining points directly.
 * ObserveFeedbackArrival and camera publish callbacks signal the event that Wait blocks on.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Utilities;
using ClumsyDance.Avoidance;
using ClumsyDance.Configuration.LayoutComponentData;
using ClumsyDance.Pilot;
using Foundation;
using MultiWheelC.Avoidance.Ultrasonic;
using MultiWheelC.CarAccess;

namespace MultiWheelC.Avoidance.GeneralAvoid;

/// <summary>止停复核的运行时证据。</summary>
internal sealed class GaReviewRuntime {
    /// <summary>
    /// Keeps the low 48 bits of a word; the top 16 bits act as a tag that TryReadPacket requires to
    /// be nonzero and equal on the data and time words.
    /// </summary>
    private const ulong WordMask = (1UL << 48) - 1;
    private readonly PilotDefinition _pilot;
    private readonly GaStopReviewSettings _settings;
    private readonly GaStopReview _review;
    private readonly int _latencyMs;
    private readonly int _maxGapMs;
    private readonly AutoResetEvent _newEvidence = new(false);
    private readonly List<MotionSample> _motion = [];
    /// <summary>
    /// Last accepted frame per source, used to reject capture times that go backward and to keep
    /// feeding the review while odometry catches up.
    /// </summary>
    private readonly Dictionary<string, GaStopReview.Frame> _lastReviewFrame = new(StringComparer.Ordinal);
    /// <summary>
    /// Last logged rejection reason per source, so a reason is logged again only when it changes or
    /// after a frame passes.
    /// </summary>
    private readonly Dictionary<string, string> _frameIssues = new(StringComparer.Ordinal);
    /// <summary>
    /// Timestamps of the last sonar and odometry packets that caused a wake, so polling the same
    /// packet twice does not signal again.
    /// </summary>
    private long _notifiedSonar;
    private long _notifiedOdom;
    private string? _limitMode;
    private bool _reportedStationary;
    private readonly float _odomScale;

    internal GaReviewRuntime(PilotDefinition pilot, GaStopReviewSettings? settings, int latencyMs, int maxGapMs,
        float odomScale) {
        // Without settings, the defaults are applied first; a latency of -1 becomes 0 and a gap of
        // 0 becomes 100. The check below then requires latency in [0, FrameMaxAgeMs) and gap in
        // (0, FrameMaxAgeMs].
        if (settings == null) {
            settings = GaStopReviewSettings.Simple();
            if (latencyMs == -1)
                latencyMs = 0;
            if (maxGapMs == 0)
                maxGapMs = 100;
        }
        if (latencyMs < 0 || latencyMs >= settings.FrameMaxAgeMs || maxGapMs <= 0 ||
            maxGapMs > settings.FrameMaxAgeMs)
            throw new ArgumentException("须配置轮速观测延迟和复核允许的反馈最大间隔。");
        _pilot = pilot;
        _settings = settings.ValidatedCopy();
        _review = new GaStopReview(_settings) { OnTransition = detail => Chronicle.Log("GA复核 " + detail) };
        _latencyMs = latencyMs;
        _maxGapMs = maxGapMs;
        // Checked after the other fields are set, but the exception still aborts construction.
        if (!float.IsFinite(odomScale) || odomScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(odomScale));
        _odomScale = odomScale;
    }

    /// <summary>
    /// Returns after at most 50 ms, or earlier once any evidence signal is set; the auto-reset
    /// event clears itself when it releases the wait.
    /// </summary>
    internal void Wait() => _newEvidence.WaitOne(50);

    internal void ObserveFeedbackArrival() {
        // The sonar packet only counts if ReadSonarPacket finds it fresh; each packet is compared
        // with the last notified time so it wakes the loop once.
        var sonar = ReadSonarPacket(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var sonarArrived = sonar is { } packet && packet.Time != _notifiedSonar;
        var odomArrived = TryReadPacket(ref _pilot.GaReviewOdomData, ref _pilot.GaReviewOdomTime,
                              out var odomTime, out _) && odomTime != _notifiedOdom;
        if (!sonarArrived && !odomArrived)
            return;
        if (sonarArrived)
            _notifiedSonar = sonar!.Value.Time;
        if (odomArrived)
            _notifiedOdom = odomTime;
        _newEvidence.Set();
    }

    internal void Subscribe(Ga2D camera) {
        // Hooks the camera only when its frames can be reviewed, either through directional echo
        // or because it has a capture offset, and never replaces a handler that is already
        // attached.
        if ((_settings.UseDirectionalEcho || camera.GaReviewCaptureToUtcOffsetMs != long.MinValue) &&
            camera.GaReviewFramePublished == null)
            camera.GaReviewFramePublished = Wake;
    }

    private void Wake() => _newEvidence.Set();

    internal void ObserveLimit(string? mode, float speed) {
        // A branch change resets the stationary flag, so the stop-settled message is logged at
        // most once per entry into the branch compared below.
        if (mode != _limitMode) {
            Chronicle.Log($"GA复核 输出分支={mode ?? "结束限速分支"} 上一分支={_limitMode ?? "无"} GaSpeed={speed:F3}");
            _limitMode = mode;
            _reportedStationary = false;
        }

        if (mode == "复核停车" && !_reportedStationary && speed == 0 && RelativeLineGeometry.IsBodyStationary(_pilot)) {
            _reportedStationary = true;
            Chronicle.Log(
                $"GA复核 实速反馈停稳 utc={DateTime.UtcNow:O}");
        }
    }

    /// <summary>
    /// Sources null means counts from all sources are pooled; otherwise each listed source must
    /// reach Minimum on its own.
    /// </summary>
    internal sealed record Area(PointF[] Contour, int Minimum, bool Stop, HashSet<string>? Sources) {
        internal bool AppliesTo(string source) => Sources == null || Sources.Contains(source);
    }

    internal sealed record Source(string Name, Ga2D Camera, Ga2D.FrameSnapshot Snapshot, List<PointF> Points);

    internal readonly record struct Decision(bool Stop, bool Slow, bool HasFreshSource, bool Holding, bool HoldingSlow);

    /// <summary>
    /// Picks layout components whose group contains the area number as text. Each group entry of a
    /// known kind adds one area: plain stop and slow always apply, and the f, b, l and r kinds
    /// apply only when vx is positive, vx negative, vy positive or vy negative respectively.
    /// Minimum is thresDot + 1, so thresDot 2 needs 3 points. Areas built here always carry a
    /// source set, and an empty set applies to no source.
    /// </summary>
    internal static Area[] ConfiguredAreas(int area, float vx, float vy, out HashSet<string> scannedSources) {
        var label = area.ToString();
        var result = new List<Area>();
        scannedSources = new HashSet<string>(StringComparer.Ordinal);
        foreach (var component in Configuration.conf.layout.components.OfType<GeneralAvoidSsc>()) {
            if (component.group == null || !component.group.Contains(label))
                continue;
            var sources = component.usingSources.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet(StringComparer.Ordinal);
            scannedSources.UnionWith(sources);
            foreach (var item in component.group) {
                var active = item switch {
                    "stop" or "slow" => true,
                    "fstop" or "fslow" => vx > 0f,
                    "bstop" or "bslow" => vx < 0f,
                    "lstop" or "lslow" => vy > 0f,
                    "rstop" or "rslow" => vy < 0f,
                    _ => false
                };
                if (active)
                    result.Add(new Area(component.getContour(), component.thresDot + 1,
                        item.EndsWith("stop", StringComparison.Ordinal), sources));
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Two passes. The first records, per source and area, whether enough unmasked points fall
    /// inside the contour. For pooled areas, a pooled count reaching Minimum marks every source.
    /// These memberships decide later whether near points count as review evidence.
    /// </summary>
    internal Decision Evaluate(IReadOnlyList<Source> sources, Area[] areas, PointF[][] masks,
        float halfLength, float halfWidth, float vx, float vy, float w, long now) {
        var packet = ReadSonarPacket(now);
        ObserveOdometry(now);
        var frames = new List<GaStopReview.Frame>();
        var unreviewed = new int[areas.Length];
        var stop = false;
        var slow = false;
        var anyFresh = false;
        var memberships = new Dictionary<(string, Area), bool>();
        foreach (var area in areas) {
            var broad = 0;
            foreach (var source in sources) {
                if (!area.AppliesTo(source.Name))
                    continue;
                var unmasked = source.Points.Count(point => Contains(area, point) && !IsMasked(point, masks));
                broad += unmasked;
                // Requiring unmasked > 0 keeps a Minimum of 0 from marking a source with no
                // points.
                memberships[(source.Name, area)] = unmasked > 0 && unmasked >= area.Minimum;
            }

            if (area.Sources == null && broad > 0 && broad >= area.Minimum)
                foreach (var source in sources)
                    memberships[(source.Name, area)] = true;
        }

        // Second pass: a source with a verified frame and fully matched points is classified. Any
        // other source is logged, may reuse its retained frame, and has its points counted
        // directly.
        foreach (var source in sources) {
            var snapshot = source.Snapshot;
            if (TryReadFrame(source, now, out var capture, out var pose, out var awaitingOdometry) &&
                MatchHostPoints(snapshot!.LastScan, source.Points, out var accepted)) {
                var sourceCounts = new int[areas.Length];
                var candidates = Classify(source.Name, snapshot.LastScan, accepted, areas, masks,
                    halfLength, halfWidth, sourceCounts, memberships);
                var frame = new GaStopReview.Frame(source.Name, snapshot.OutputTick, capture, pose,
                    snapshot.Input.CameraOrigin, snapshot.Input.Points, candidates);
                _lastReviewFrame[source.Name] = frame;
                _frameIssues.Remove(source.Name);
                frames.Add(frame);
                anyFresh = true;
                // Only far points end up in sourceCounts. They decide directly: pooled areas
                // accumulate across sources, and per-source areas trigger as soon as one source
                // reaches Minimum.
                for (var area = 0; area < areas.Length; area++) {
                    if (areas[area].Sources == null)
                        unreviewed[area] += sourceCounts[area];
                    else if (sourceCounts[area] > 0 && sourceCounts[area] >= areas[area].Minimum) {
                        if (areas[area].Stop)
                            stop = true;
                        else
                            slow = true;
                    }
                }

                continue;
            }

            // Only camera sources that reported points are logged, and only when the reason
            // differs from the last one logged for that source.
            if (source.Camera != null && source.Points.Count > 0) {
                var issue = snapshot == null ? "缺少同拍相机快照" : awaitingOdometry ? "等待轮速对齐" : "帧或位姿校验未通过";
                if (!_frameIssues.TryGetValue(source.Name, out var previous) || previous != issue)
                    Chronicle.Log($"GA复核 近点暂不采信 相机={source.Name} 帧={snapshot?.OutputTick} 宿主点数={source.Points.Count} 原因={issue}");
                _frameIssues[source.Name] = issue;
            }

            // While waiting for odometry to cover the capture time, the last good frame is still
            // offered to the review as long as it is within FrameMaxAgeMs.
            if (awaitingOdometry && _lastReviewFrame.TryGetValue(source.Name, out var retained) &&
                now - retained.CaptureMs <= _settings.FrameMaxAgeMs)
                frames.Add(retained);
            CountUnreviewedPoints(source, areas, masks, halfLength, halfWidth, unreviewed, ref stop, ref slow);
        }

        // Pooled areas are decided only after every source has added its far or directly counted
        // points.
        for (var area = 0; area < areas.Length; area++) {
            if (areas[area].Sources != null || unreviewed[area] == 0 || unreviewed[area] < areas[area].Minimum)
                continue;
            if (areas[area].Stop)
                stop = true;
            else
                slow = true;
        }

        // The returned flags OR the count-based result with the review's holding state, so a held
        // stop persists even when no area is triggered this cycle.
        _review.Evaluate(frames, ReadEcho(packet, vx, vy, w), now, halfLength, halfWidth);
        return new Decision(stop || _review.HoldingStop, slow || _review.HoldingSlow, anyFresh, _review.HoldingStop,
            _review.HoldingSlow);
    }

    /// <summary>
    /// Capture time comes from the camera's source time plus its UTC offset, with an overflow
    /// guard. Only under directional echo with no known offset does it fall back to the processing
    /// start time.
    /// </summary>
    private bool TryReadFrame(Source source, long now, out long capture, out GaStopReview.TrackPose pose,
        out bool awaitingOdometry) {
        var snapshot = source.Snapshot;
        capture = 0;
        pose = default;
        awaitingOdometry = false;
        // A snapshot without valid ground or without input points never forms a frame.
        if (snapshot is not { GroundValid: true } || snapshot.Input.Points.Length == 0)
            return false;
        var offset = source.Camera.GaReviewCaptureToUtcOffsetMs;
        if (_settings.UseDirectionalEcho && offset == long.MinValue) {
            capture = snapshot.ProcessingStartedUnixMs;
        }
        else {
            if (offset == long.MinValue || snapshot.SourceTimeMs <= 0 || offset > long.MaxValue - snapshot.SourceTimeMs)
                return false;
            capture = snapshot.SourceTimeMs + offset;
        }
        // Rejects a capture time earlier than the retained frame. It also rejects a mismatch
        // between time and tick: the same capture time with a new tick, or a new capture time with
        // the same tick.
        if (_lastReviewFrame.TryGetValue(source.Name, out var previous) && (capture < previous.CaptureMs ||
            (capture == previous.CaptureMs) != (snapshot.OutputTick == previous.Tick)))
            return false;
        // The capture must be positive, not in the future, not after processing started, and no
        // older than FrameMaxAgeMs.
        if (capture <= 0 || capture > now || capture > snapshot.ProcessingStartedUnixMs ||
            now - capture > _settings.FrameMaxAgeMs)
            return false;
        if (TryPoseAt(capture, out pose))
            return true;
        // A pose lookup that fails only because the capture is newer than the last wheel sample is
        // reported as awaiting odometry rather than as a bad frame.
        awaitingOdometry = _motion.Count > 0 && capture > _motion[^1].UnixMs;
        return false;
    }

    /// <summary>
    /// Pairs each host point one-to-one with an unused scan point at distance less than 1, taking
    /// the nearest available one. An empty host list matches only an empty scan, and more host
    /// points than scan points always fails.
    /// </summary>
    private static bool MatchHostPoints(Ga2D.ScanSnapshot scan, List<PointF> hostPoints, out bool[] accepted) {
        var carPoints = scan.CarPoints.Span;
        accepted = new bool[carPoints.Length];
        if (hostPoints.Count == 0)
            return carPoints.IsEmpty;
        if (hostPoints.Count > carPoints.Length)
            return false;
        // Scan points are bucketed by floored coordinates, so searching the 3x3 cells around a
        // host point covers every point within distance 1. For a host point at (2.3, 4.9), cells x
        // 1..3 and y 3..5 are searched.
        var grid = new Dictionary<(int X, int Y), List<int>>();
        for (var index = 0; index < carPoints.Length; index++) {
            var key = ((int)MathF.Floor(carPoints[index].X), (int)MathF.Floor(carPoints[index].Y));
            if (!grid.TryGetValue(key, out var indices))
                grid.Add(key, indices = new List<int>(1));
            indices.Add(index);
        }

        foreach (var hostPoint in hostPoints) {
            if (!float.IsFinite(hostPoint.X) || !float.IsFinite(hostPoint.Y))
                return false;
            var baseX = (int)MathF.Floor(hostPoint.X);
            var baseY = (int)MathF.Floor(hostPoint.Y);
            var bestIndex = -1;
            // Starting at 1 makes a scan point at distance exactly 1 or more unacceptable.
            var bestDistanceSquared = 1f;
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++) {
                    if (!grid.TryGetValue((baseX + dx, baseY + dy), out var indices))
                        continue;
                    foreach (var index in indices) {
                        if (accepted[index])
                            continue;
                        var distance = Vector2.DistanceSquared(
                            new Vector2(hostPoint.X, hostPoint.Y), new Vector2(carPoints[index].X, carPoints[index].Y));
                        if (distance >= bestDistanceSquared)
                            continue;
                        bestDistanceSquared = distance;
                        bestIndex = index;
                    }
                }

            if (bestIndex < 0)
                return false;
            accepted[bestIndex] = true;
        }

        return true;
    }

    /// <summary>
    /// Walks scan points in order and starts a new cluster whenever a point is farther than
    /// ClusterGapMm from the previous point. Accepted, unmasked points inside an area count toward
    /// counts if their clearance is at least 1000. Nearer points become cluster evidence only if
    /// the source triggered that area in Evaluate's first pass.
    /// </summary>
    private List<GaStopReview.Candidate> Classify(string name, Ga2D.ScanSnapshot scan, bool[] accepted, Area[] areas,
        PointF[][] masks, float halfLength, float halfWidth, int[] counts,
        Dictionary<(string source, Area area), bool> triggered) {
        var candidates = new List<GaStopReview.Candidate>();
        var cluster = new List<Vector3>();
        var evidence = new List<Vector3>();
        var clusterCounts = new int[areas.Length];
        var clearance = float.PositiveInfinity;
        var anyClearance = float.PositiveInfinity;
        var maxGapSquared = _settings.ClusterGapMm * _settings.ClusterGapMm;
        // A cluster's clearance comes from its evidence points, or from its nearest point when it
        // has none. The evidence array is null when every point is evidence, and stopEvidence is
        // set if any stop area contributed.
        void Finish() {
            if (cluster.Count == 0)
                return;
            var evidenceCluster = false;
            var stopEvidence = false;
            for (var area = 0; area < areas.Length; area++)
                if (clusterCounts[area] > 0) {
                    evidenceCluster = true;
                    stopEvidence |= areas[area].Stop;
                }

            var independentClearance = float.IsFinite(clearance) ? clearance : anyClearance;
            candidates.Add(new GaStopReview.Candidate(cluster.ToArray(), independentClearance,
                evidenceCluster, evidence.Count == cluster.Count ? null : evidence.ToArray(), stopEvidence));
            cluster.Clear();
            evidence.Clear();
            Array.Clear(clusterCounts);
            clearance = float.PositiveInfinity;
            anyClearance = float.PositiveInfinity;
        }
        var carPoints = scan.CarPoints.Span;
        for (var index = 0; index < carPoints.Length; index++) {
            var point = carPoints[index];
            // The gap is measured in 3D against the last added point, so a cluster is a chain of
            // close neighbours rather than a compact blob.
            if (cluster.Count > 0 && Vector3.DistanceSquared(cluster[^1], point) > maxGapSquared)
                Finish();
            var flat = new PointF(point.X, point.Y);
            cluster.Add(point);
            var pointClearance = MathF.Sqrt(GaStopReview.PointClearanceSquared(point, halfLength, halfWidth));
            // Every point, including unaccepted or masked ones, feeds the fallback clearance.
            anyClearance = Math.Min(anyClearance, pointClearance);
            if (!accepted[index] || IsMasked(flat, masks))
                continue;
            var contributesEvidence = false;
            for (var area = 0; area < areas.Length; area++) {
                if (!areas[area].AppliesTo(name) || !Contains(areas[area], flat))
                    continue;
                // 1000 is the same bound that CountUnreviewedPoints applies as 1_000_000 on the
                // squared clearance.
                if (pointClearance >= 1000f) {
                    counts[area]++;
                    continue;
                }
                if (!triggered[(name, areas[area])])
                    continue;
                clusterCounts[area]++;
                contributesEvidence = true;
            }

            if (!contributesEvidence)
                continue;
            evidence.Add(point);
            clearance = Math.Min(clearance, pointClearance);
        }

        Finish();
        return candidates;
    }

    /// <summary>
    /// Counts host points for a source without a verified frame. For camera sources, only points
    /// with clearance of at least 1000 count, so near camera points can only act through a reviewed
    /// frame. Sources without a camera count every contained, unmasked point.
    /// </summary>
    private static void CountUnreviewedPoints(Source source, Area[] areas, PointF[][] masks, float halfLength,
        float halfWidth, int[] counts, ref bool stop, ref bool slow) {
        for (var area = 0; area < areas.Length; area++) {
            if (!areas[area].AppliesTo(source.Name))
                continue;
            var count = source.Points.Count(point => Contains(areas[area], point) && !IsMasked(point, masks) &&
                (source.Camera == null || GaStopReview.PointClearanceSquared(new Vector3(point.X, point.Y, 0f),
                    halfLength, halfWidth) >= 1_000_000f));
            if (areas[area].Sources == null)
                counts[area] += count;
            else if (count > 0 && count >= areas[area].Minimum) {
                if (areas[area].Stop)
                    stop = true;
                else
                    slow = true;
            }
        }
    }

    /// <summary>
    /// A contour with fewer than 3 vertices contains nothing.
    /// </summary>
    private static bool Contains(Area area, PointF point) =>
        area.Contour.Length >= 3 && LessMath.IsPointInPolygon4(area.Contour, point);

    private static bool IsMasked(PointF point, PointF[][] masks) =>
        masks.Any(mask => mask.Length >= 3 && LessMath.IsPointInPolygon4(mask, point));

    /// <summary>
    /// The sonar packet must not be in the future and must be no older than FrameMaxAgeMs.
    /// </summary>
    private (long Time, ulong Data)? ReadSonarPacket(long now) {
        if (!TryReadPacket(ref _pilot.GaReviewSonarData, ref _pilot.GaReviewSonarTime, out var time, out var data))
            return null;
        return time <= now && now - time <= _settings.FrameMaxAgeMs ? (time, data) : null;
    }

    /// <summary>
    /// Reads data, then time, then data again. The packet is accepted only if both tags are nonzero
    /// and equal, the timestamp is positive, and the data word did not change in between, which
    /// discards a read that overlapped a writer's update.
    /// </summary>
    private static bool TryReadPacket(ref long dataWord, ref long timeWord, out long timestamp, out ulong payload) {
        var data = (ulong)Volatile.Read(in dataWord);
        var time = (ulong)Volatile.Read(in timeWord);
        timestamp = (long)(time & WordMask);
        payload = data & WordMask;
        return data >> 48 != 0 && data >> 48 == time >> 48 && timestamp > 0 && (long)data == Volatile.Read(in dataWord);
    }

    private GaStopReview.Echo? ReadEcho((long Time, ulong Data)? packet, float vx, float vy, float w) {
        // An echo needs a fresh packet, ultrasonic avoidance enabled and not shielded, and a pose
        // at the echo time.
        if (packet is not { } echoPacket || !_pilot.UseUltrasonicAvoidance || _pilot.ShieldUltrasonicAvoid ||
            !TryPoseAt(echoPacket.Time, out var pose))
            return null;
        var mask = UltrasonicAvoidance.BuildActiveMask(vx, vy, w, 0.02f, 3f);
        if (_pilot.FleetFormationActive)
            mask &= ~56;
        return new GaStopReview.Echo(echoPacket.Time, echoPacket.Data, mask, pose);
    }

    private void ObserveOdometry(long now) {
        // A failed read breaks the track only when odometry was never written or the newest sample
        // has exceeded the allowed gap.
        if (!TryReadPacket(ref _pilot.GaReviewOdomData, ref _pilot.GaReviewOdomTime, out var source,
                out var payload)) {
            if (Volatile.Read(in _pilot.GaReviewOdomTime) == 0 || WheelFeedbackExpired(now))
                BreakHistory();
            return;
        }
        if (source > now || now - source > _maxGapMs) {
            BreakHistory();
            return;
        }
        // The sample is stamped earlier by the configured latency, and a repeat of the newest
        // sample's time is ignored.
        var time = source - _latencyMs;
        if (_motion.Count > 0 && time == _motion[^1].UnixMs)
            return;
        // The payload holds three signed 16-bit values, divided by 1000 and scaled: a raw x of 500
        // with scale 1 gives 0.5.
        var velocity = new Vector3(unchecked((short)payload),
            unchecked((short)(payload >> 16)), unchecked((short)(payload >> 32))) / 1000f * _odomScale;
        var currentPose = new GaStopReview.TrackPose();
        if (_motion.Count > 0) {
            var previous = _motion[^1];
            var elapsedMs = time - previous.UnixMs;
            // A gap that is non-positive or too long clears the track, and this sample then
            // restarts it at the default pose.
            if (elapsedMs <= 0 || elapsedMs > _maxGapMs) {
                BreakHistory();
            }
            else {
                // Trapezoidal step: the average velocity is rotated by the yaw at mid-step.
                // Rotation uses seconds but displacement uses milliseconds. At yaw 0, velocities
                // 0.4 and 0.6 over 20 ms give average 0.5 and a displacement of (10, 0).
                var elapsed = elapsedMs / 1000f;
                var averageVelocity = (previous.Velocity + velocity) / 2f;
                var rotation = averageVelocity.Z * elapsed;
                var yaw = previous.Pose.YawRadians + rotation / 2f;
                var cos = MathF.Cos(yaw);
                var sin = MathF.Sin(yaw);
                var displacement = new Vector2(averageVelocity.X * cos - averageVelocity.Y * sin,
                    averageVelocity.X * sin + averageVelocity.Y * cos) * elapsedMs;
                currentPose = new GaStopReview.TrackPose(previous.Pose.PositionMm + displacement,
                    previous.Pose.YawRadians + rotation);
            }
        }
        _motion.Add(new MotionSample(time, currentPose, velocity));
        // At least two samples are kept. The oldest is dropped only while the second-oldest is
        // also older than FrameMaxAgeMs, so the remaining pair still brackets the oldest
        // acceptable capture time.
        while (_motion.Count > 2 && now - _motion[1].UnixMs > _settings.FrameMaxAgeMs)
            _motion.RemoveAt(0);
    }

    /// <summary>
    /// Compares the latency-adjusted current time with the newest sample time.
    /// </summary>
    private bool WheelFeedbackExpired(long now) =>
        _motion.Count > 0 && now - _latencyMs - _motion[^1].UnixMs > _maxGapMs;

    /// <summary>
    /// Resets all per-session state, including the logging flags, so a new session starts without a
    /// track, retained frames or held review state.
    /// </summary>
    internal void EndAutomaticSession() {
        _motion.Clear();
        _lastReviewFrame.Clear();
        _review.EndAutomaticSession();
        _frameIssues.Clear();
        _limitMode = null;
        _reportedStationary = false;
    }

    /// <summary>
    /// Does nothing on an empty track, so repeated failures invalidate the review only once.
    /// Retained frames go too, because their poses belong to the discarded track.
    /// </summary>
    private void BreakHistory() {
        if (_motion.Count == 0)
            return;
        _motion.Clear();
        _lastReviewFrame.Clear();
        _review.InvalidateOdometry();
    }

    /// <summary>
    /// Searches the newest sample pairs first and interpolates position and yaw linearly. Sample
    /// times strictly increase, so the divisor is positive. With samples at 100 and 120, a query at
    /// 105 gives a fraction of 0.25. Times outside the kept span fail.
    /// </summary>
    internal bool TryPoseAt(long unixMs, out GaStopReview.TrackPose pose) {
        pose = default;
        for (var index = _motion.Count - 1; index > 0; index--) {
            var end = _motion[index];
            var start = _motion[index - 1];
            if (unixMs < start.UnixMs || unixMs > end.UnixMs)
                continue;
            var fraction = (float)(unixMs - start.UnixMs) / (end.UnixMs - start.UnixMs);
            pose = new GaStopReview.TrackPose(Vector2.Lerp(start.Pose.PositionMm, end.Pose.PositionMm, fraction),
                start.Pose.YawRadians + fraction * (end.Pose.YawRadians - start.Pose.YawRadians));
            return true;
        }

        return false;
    }

    private readonly record struct MotionSample(long UnixMs, GaStopReview.TrackPose Pose, Vector3 Velocity);
}
