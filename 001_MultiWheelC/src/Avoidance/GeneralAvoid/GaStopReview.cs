/*
 * Keeps the vehicle stopped or slowed for obstacle candidates inside a 1000 mm stop range, but
 * only after confirming them, and releases each confirmed target once visibility evidence shows it
 * has gone. Each Evaluate call takes per-camera frames and an optional ultrasonic reading. Frames
 * are filtered per source for freshness and order, and their candidates become world-frame
 * observations. UpdateHeld then re-matches held targets and may release them. Remaining eligible
 * candidates are confirmed either by UpdateApproach, when the measured approach between frames
 * agrees with the approach predicted from the pose, or by ConfirmEcho, when a probe's range fits
 * exactly one candidate. Per-camera SourceState and the held list persist across calls;
 * InvalidateOdometry turns held targets into sticky unlocated flags, and EndAutomaticSession wipes
 * all state.
 */
using System.Numerics;
using ClumsyDance;

namespace MultiWheelC.Avoidance.GeneralAvoid;

/// <summary>
/// 以里程计接近趋势或超声回波确认停区内的障碍，并在可见性证据显示目标离开后解除。
/// 只有复核值说明目标还在停区内时才继续停止。
/// </summary>
internal sealed class GaStopReview
{
    /// <summary>
    /// Stop-range boundary in millimetres, applied to both candidate clearance and surface
    /// clearance.
    /// </summary>
    internal const float StopRangeMm = 1000f;

    // 探头朝向和视角用度保存；单位换算保留在这个边界内。
    private const float DegreesToRadians = 0.017453292f;
    /// <summary>
    /// Private copy returned by ValidatedCopy, so later changes to the caller's settings object
    /// have no effect here.
    /// </summary>
    private readonly GaStopReviewSettings _settings;
    /// <summary>
    /// One entry per configured probe, indexed by probe number; used only when directional echo
    /// mode is off.
    /// </summary>
    private readonly ProbeBeam[] _beams;
    /// <summary>
    /// Squared so that IsSameCluster can compare squared centre distances without a square root.
    /// </summary>
    private readonly float _matchDistanceSquared;
    /// <summary>
    /// Squared cosine of the ray cone half-angle, so the angle test in ReadRayEvidence can stay
    /// free of square roots.
    /// </summary>
    private readonly float _clearRayCosineSquared;
    /// <summary>
    /// A held target counts as seen only while its surface clearance is below this value, which is
    /// the stop range plus hysteresis.
    /// </summary>
    private readonly float _clearRangeMm;
    /// <summary>
    /// The smaller of hysteresis and ClearBehindMm, so the occupied band in ReadRayEvidence always
    /// ends at or before the clear band begins.
    /// </summary>
    private readonly float _occupiedRayMarginMm;
    /// <summary>
    /// Per probe, the timestamp of the last echo that confirmed a candidate; an echo with the same
    /// or an older time cannot confirm again on that probe.
    /// </summary>
    private readonly long[] _usedEchoMs = new long[6];
    /// <summary>
    /// Frame ordering and approach tracks, keyed by camera source with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, SourceState> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Confirmed targets; each stays until its clear run completes or the session or odometry is
    /// reset.
    /// </summary>
    private readonly List<HeldTarget> _held = [];
    /// <summary>
    /// Sticky flags set by InvalidateOdometry when held targets can no longer be located; only
    /// EndAutomaticSession clears them.
    /// </summary>
    private bool _hasUnlocatedStop;
    private bool _hasUnlocatedSlow;

    /// <summary>
    /// A held target holds a stop when its current occupied observation has Stop set.
    /// </summary>
    internal bool HoldingStop => _hasUnlocatedStop || _held.Any(target => target.Occupied.Stop);
    /// <summary>
    /// Held targets without Stop only require slowing.
    /// </summary>
    internal bool HoldingSlow => _hasUnlocatedSlow || _held.Any(target => !target.Occupied.Stop);
    internal Action<string>? OnTransition { get; set; }

    public GaStopReview(GaStopReviewSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Validation happens once in the copy, so later reads of _settings need no further checks.
        _settings = settings.ValidatedCopy();
        // Falls back to the approach tolerance when no separate clearing hysteresis is configured.
        var hysteresis = _settings.ClearHysteresisMm ?? _settings.ApproachToleranceMm;
        // For example, a 150 mm hysteresis gives a 1150 mm release boundary, so a target hovering
        // near 1000 mm does not flicker between seen and unseen.
        _clearRangeMm = StopRangeMm + hysteresis;
        _occupiedRayMarginMm = Math.Min(hysteresis, _settings.ClearBehindMm);
        _beams = _settings.Probes?.Select(probe =>
        {
            // IEEERemainder wraps the yaw into the range -180 to 180 degrees before conversion;
            // the axis is the unit vector (cos, sin) in the body XY plane.
            var (sin, cos) = MathF.SinCos(MathF.IEEERemainder(probe.YawDegrees, 360f) * DegreesToRadians);
            return new ProbeBeam(
                new Vector3(probe.XMm, probe.YMm, probe.ZMm),
                new Vector2(cos, sin),
                MathF.Tan(probe.HorizontalHalfAngleDegrees * DegreesToRadians),
                MathF.Tan(probe.VerticalHalfAngleDegrees * DegreesToRadians));
        }).ToArray()!;
        // For example, a 200 mm tolerance is stored as 40000.
        _matchDistanceSquared = _settings.MatchToleranceMm * _settings.MatchToleranceMm;
        var cosine = MathF.Cos(_settings.ClearRayAngleDegrees * DegreesToRadians);
        _clearRayCosineSquared = cosine * cosine;
    }

    /// <summary>
    /// stop-and-go 模式只保存上一轮停车的确认。代表画面和里程计
    /// 都不能延续到下一次地图规划中。
    /// </summary>
    internal void EndAutomaticSession()
    {
        // Held targets, tracks and frame ordering are all cleared, so the next session starts with
        // no confirmed stop.
        _held.Clear();
        _sources.Clear();
        _hasUnlocatedStop = _hasUnlocatedSlow = false;
    }

    // 旧里程计坐标和代表画面只能证明旧绑定；清除后不跨会话继续参与比对。
    public void InvalidateOdometry()
    {
        // The count is taken first so that the report can say how many targets were dropped.
        var cleared = _held.Count;
        // Both flags are read before _held is cleared, because HoldingSlow and HoldingStop derive
        // from the held list.
        _hasUnlocatedSlow |= HoldingSlow;
        _hasUnlocatedStop |= HoldingStop;
        _held.Clear();
        _sources.Clear();
        if (cleared != 0) OnTransition?.Invoke($"保持限速 停车={_hasUnlocatedStop} 慢行={_hasUnlocatedSlow} 里程计中断 已确认目标={cleared}");
    }

    /// <summary>每个循环传入各相机已合成地面的独立代表画面。候选格需先带有队列可追踪的地面证明。</summary>
    public bool Evaluate(
        IReadOnlyList<Frame> frames, Echo? echo, long utcNow, float halfLengthMm, float halfWidthMm)
    {
        // An unlocated stop short-circuits everything: frames are not even consumed, so source
        // state stays untouched until the session ends.
        if (_hasUnlocatedStop) return true;
        var currentFrames = new Dictionary<string, CurrentFrame>(StringComparer.Ordinal);
        foreach (var frame in frames)
        {
            // Stale, future-dated or unplaced frames are dropped before they can create or change
            // source state.
            if (!IsFresh(frame.CaptureMs, utcNow) || !frame.Pose.IsFinite) continue;
            if (!_sources.TryGetValue(frame.Source, out var state)) _sources.Add(frame.Source, state = new());
            if (frame.CaptureMs < state.CaptureMs)
                continue;
            var newer = frame.CaptureMs > state.CaptureMs;
            var sameTick = frame.Tick == state.Tick;
            // After the first frame from a source, only two cases pass: a newer capture with a new
            // tick, or an exact repeat with the same capture time and tick, which then enters as
            // non-new.
            if (state.CaptureMs != 0 && newer == sameTick) continue;
            // A newer capture whose tick went backwards marks a restarted camera counter, which
            // breaks approach chains and clear runs.
            var restarted = state.CaptureMs != 0 && newer && frame.Tick - state.Tick < 0;
            currentFrames.Add(frame.Source, new(
                frame, Observe(frame, halfLengthMm, halfWidthMm), newer, restarted));
        }
        foreach (var (source, state) in _sources)
            if (!currentFrames.ContainsKey(source)) state.Approaches = [];
        // Held targets are processed first; observations they claim are excluded from new
        // confirmation below.
        var attached = UpdateHeld(currentFrames);
        var newStops = new Dictionary<Observation, StopEvidence>();
        foreach (var current in currentFrames.Values)
        {
            // Repeated frames do not advance approach tracks, because the same capture would
            // measure zero approach.
            if (!current.IsNew) continue;
            UpdateApproach(current, _sources[current.Frame.Source], attached, newStops, halfLengthMm, halfWidthMm);
        }
        // The echo needs its own freshness and pose checks; it is matched against all current
        // frames, including repeated ones.
        if (echo is { } measured && IsFresh(measured.UnixMs, utcNow) && measured.Pose.IsFinite)
            ConfirmEcho(currentFrames.Values, measured, attached, newStops, halfLengthMm, halfWidthMm);
        foreach (var current in currentFrames.Values)
        {
            var source = _sources[current.Frame.Source];
            var pending = current.Observations.FirstOrDefault(candidate =>
                candidate.IsEligible && !attached.Contains(candidate) && !newStops.ContainsKey(candidate));
            // Reported once per source when a candidate starts waiting; ReportedPending resets as
            // soon as nothing is pending.
            if (pending != null && !source.ReportedPending)
                OnTransition?.Invoke(
                    $"等待复核 相机={current.Frame.Source} 帧={current.Frame.Tick} 采集ms={current.Frame.CaptureMs} 停区={pending.Stop} 净距mm={pending.ClearanceMm:F1} 原因=超声和里程计尚未确认");
            source.ReportedPending = pending != null;
        }
        // New stops join the held list only after UpdateHeld has run, so they cannot be cleared in
        // the same call that confirms them.
        foreach (var (observation, evidence) in newStops)
            _held.Add(new(observation, evidence.OccupiedMs));
        if (OnTransition is { } report)
            foreach (var evidence in newStops.Values)
                report(evidence.Detail!);
        // True while any target is held or an unlocated slow remains; an unlocated stop has
        // already returned true at the top.
        return _held.Count != 0 || _hasUnlocatedSlow;
    }

    /// <summary>
    /// 同一相机前后帧中一一对应的候选簇，实测接近量与里程计预测一致时确认停车。
    /// </summary>
    private void UpdateApproach(
        CurrentFrame current,
        SourceState source,
        HashSet<Observation> attached,
        Dictionary<Observation, StopEvidence> newStops,
        float halfLengthMm,
        float halfWidthMm)
    {
        // Tracks are reused only when the camera did not restart and its previous capture is still
        // within the frame age limit of this one.
        var frame = current.Frame;
        var sameUnbrokenChain = !current.Restarted && IsFresh(source.CaptureMs, frame.CaptureMs);
        var previousTracks = sameUnbrokenChain ? source.Approaches : [];
        var (previousMatches, currentMatches) = Associate(
            Array.ConvertAll(previousTracks, track => track.Latest), current.Observations);
        var tracks = new List<ApproachTrack>();
        for (var i = 0; i < current.Observations.Length; i++)
        {
            var candidate = current.Observations[i];
            if (!candidate.IsEligible || attached.Contains(candidate)) continue;
            var match = currentMatches[i];
            // Only a one-to-one match continues a track; ambiguous or unmatched candidates start
            // fresh tracks.
            if (match.Count == 1 && previousMatches[match.Index].Count == 1)
            {
                var previous = previousTracks[match.Index];
                var sameChain = IsFresh(previous.BaselineMs, frame.CaptureMs) && IsSameCluster(previous.Baseline, candidate);
                // Adjacent means the track matched in the previous frame and the tick advanced by
                // exactly one, so the latest observation is the best reference.
                var adjacent = previous.Misses == 0 && frame.Tick - source.Tick == 1;
                var referenceObservation = adjacent ? previous.Latest : previous.Baseline;
                var referenceTick = adjacent ? source.Tick : previous.BaselineTick;
                var referenceMs = adjacent ? source.CaptureMs : previous.BaselineMs;
                float measured = 0, predicted = 0;
                var confirm = (adjacent || sameChain) && ConfirmsApproach(
                    referenceObservation, candidate, frame.Pose, halfLengthMm, halfWidthMm,
                    out measured, out predicted);
                // When the short step fails, the retry against the older baseline uses a longer
                // interval with more accumulated approach, for example 30 mm per frame over four
                // frames gives 120 mm.
                if (!confirm && adjacent && sameChain && referenceTick != previous.BaselineTick)
                {
                    referenceTick = previous.BaselineTick;
                    referenceMs = previous.BaselineMs;
                    confirm = ConfirmsApproach(
                        previous.Baseline, candidate, frame.Pose, halfLengthMm, halfWidthMm, out measured, out predicted);
                }
                // The detail string is built only when a transition handler is attached.
                if (confirm) newStops.Add(candidate, new(frame.CaptureMs, OnTransition is null ? null :
                    $"确认障碍 里程计 停区={candidate.Stop} 相机={frame.Source} 帧={referenceTick}->{frame.Tick} " +
                    $"采集ms={referenceMs}->{frame.CaptureMs} 净距mm={candidate.ClearanceMm:F1} " +
                    $"实测接近mm={measured:F1} 预测接近mm={predicted:F1}"));
                // When the baseline no longer matches the candidate, the track is replaced by a
                // new one that starts at this candidate.
                if (sameChain)
                {
                    // 簇心按命中次数累积平均。
                    var center = previous.Latest.Center + (candidate.Center - previous.Latest.Center) / (previous.Hits + 1);
                    // For example, centres 0 and then 100 with Hits 1 give 50; a third centre of
                    // 110 with Hits 2 gives 50 + 60 / 3 = 70, the mean of all three.
                    tracks.Add(previous with { Latest = candidate with { Center = center }, Hits = previous.Hits + 1, Misses = 0 });
                    continue;
                }
            }
            // A new track uses the candidate as both latest and baseline.
            tracks.Add(new(candidate, candidate, frame.Tick, frame.CaptureMs));
        }
        // A track with no match in this frame survives one miss if its baseline is fresh; a second
        // miss, or any ambiguous match, drops it.
        for (var old = 0; old < previousTracks.Length; old++)
            if (previousMatches[old].Count == 0 && previousTracks[old].Misses == 0 && IsFresh(previousTracks[old].BaselineMs, frame.CaptureMs))
                tracks.Add(previousTracks[old] with { Misses = 1 });
        source.Approaches = tracks.ToArray();
        // Only new frames reach this method, so Tick and CaptureMs always describe the last new
        // frame processed.
        source.Tick = frame.Tick;
        source.CaptureMs = frame.CaptureMs;
    }

    /// <summary>候选格相连的数千个地表点转为唯一障碍簇；车身和天花点已在合成阶段移除。</summary>
    private static Observation[] Observe(Frame frame, float halfLengthMm, float halfWidthMm)
    {
        // Candidate points arrive in body coordinates; observations keep world coordinates so they
        // can be compared across poses.
        var observations = new List<Observation>(frame.Candidates.Count);
        foreach (var candidate in frame.Candidates)
        {
            // Empty, non-finite or negative-clearance candidates are dropped before any transform.
            if (candidate.SurfacePoints.Length == 0 || !float.IsFinite(candidate.ClearanceMm) || candidate.ClearanceMm < 0) continue;
            var world = new Vector3[candidate.SurfacePoints.Length];
            var center = Vector3.Zero;
            var surfaceClearance = float.PositiveInfinity;
            for (var i = 0; i < world.Length; i++)
            {
                var p = candidate.SurfacePoints[i];
                world[i] = frame.Pose.ToWorld(p);
                // Each point contributes a 1/n share, so the mean is built without a separate sum.
                center += world[i] / world.Length;
                // Clearance is measured on the body-frame point against the vehicle rectangle and
                // kept squared until the end.
                surfaceClearance = MathF.Min(surfaceClearance, PointClearanceSquared(p, halfLengthMm, halfWidthMm));
            }
            // A non-finite centre would make matching meaningless, so such a candidate is dropped.
            if (float.IsFinite(center.X) && float.IsFinite(center.Y) && float.IsFinite(center.Z))
                observations.Add(new(
                    world, center, candidate.ClearanceMm, MathF.Sqrt(surfaceClearance), candidate.CanConfirm,
                    candidate.EvidencePoints is null ? world : Array.ConvertAll(candidate.EvidencePoints, frame.Pose.ToWorld),
                    candidate.Stop));
        }
        return observations.ToArray();
    }

    /// <summary>锁定目标只检查画中的同一可见面位置，不拿对边或其它候选改判。</summary>
    private HashSet<Observation> UpdateHeld(Dictionary<string, CurrentFrame> frames)
    {
        // Collects observations already claimed by held targets; an empty set means every
        // candidate may be confirmed anew.
        var attached = new HashSet<Observation>();
        if (_held.Count == 0) return attached;
        // Snapshot of the held observations, so association indices match held indices while the
        // loop below removes entries.
        var occupied = _held.Select(target => target.Occupied).ToArray();
        var frameMatches = frames.Values.Select(current =>
        {
            var (previousMatches, currentMatches) = Associate(occupied, current.Observations);
            return (current, previousMatches, currentMatches);
        }).ToArray();
        var evidence = new RayEvidence[frameMatches.Length];
        // Iterates backwards, so RemoveAt only shifts entries that have already been processed.
        for (var held = _held.Count - 1; held >= 0; held--)
        {
            var target = _held[held];
            var found = false;
            foreach (var (current, heldMatches, currentMatches) in frameMatches)
            {
                if (heldMatches[held].Count == 0) continue;
                // Ambiguous matches keep the target alive without attaching or updating it.
                if (heldMatches[held].Count > 1 || currentMatches[heldMatches[held].Index].Count > 1) { found = true; continue; }
                var observation = current.Observations[heldMatches[held].Index];
                // A match beyond the release boundary does not count as seeing the target, but it
                // can still feed a clear run below.
                if (observation.SurfaceClearanceMm >= _clearRangeMm)
                    continue;
                attached.Add(observation);
                found = true;
                // The occupied observation moves only to a near match from a newer frame than the
                // one it already holds.
                if (!observation.IsNear || !current.IsNew || current.Frame.CaptureMs <= target.OccupiedMs) continue;
                // A candidate that cannot confirm takes over the geometry but keeps the earlier
                // stop decision.
                target.Occupied = observation.CanConfirm
                    ? observation
                    : observation with { Stop = target.Occupied.Stop };
                target.OccupiedMs = current.Frame.CaptureMs;
            }
            if (found)
            {
                // Seeing the target resets every camera's clear count, so clearing needs an
                // unbroken run.
                target.ClearBySource.Clear();
                continue;
            }
            // 本轮没有画面的相机不再延续清空计数。
            foreach (var source in target.ClearBySource.Keys.ToArray())
                if (!frames.ContainsKey(source)) target.ClearBySource.Remove(source);
            // 任一相机的射线显示原区域仍被占用时不计清空。
            var contested = false;
            for (var i = 0; i < frameMatches.Length; i++)
            {
                var frame = frameMatches[i].current.Frame;
                // Frames no newer than the occupied observation give no evidence either way.
                evidence[i] = frame.CaptureMs <= target.OccupiedMs
                    ? RayEvidence.Unknown
                    : ReadRayEvidence(frame, target.Occupied.WorldPoints);
                if (evidence[i] != RayEvidence.Occupied) continue;
                contested = true;
                break;
            }
            if (contested)
            {
                target.ClearBySource.Clear();
                continue;
            }

            // Clearing is counted per camera, and one camera alone must reach both the frame and
            // the duration thresholds.
            for (var i = 0; i < frameMatches.Length; i++)
            {
                var (current, matches, _) = frameMatches[i];
                var frame = current.Frame;
                if (!current.IsNew || frame.CaptureMs <= target.OccupiedMs) continue;
                var matched = matches[held].Count == 1;
                // Here matched means the target was seen beyond the release boundary; otherwise
                // only a Clear ray reading extends the run.
                if (!matched && evidence[i] != RayEvidence.Clear) { target.ClearBySource.Remove(frame.Source); continue; }
                target.ClearBySource.TryGetValue(frame.Source, out var run);
                // A default run has LastMs 0, which IsFresh rejects, so the first qualifying frame
                // always starts a new run of one.
                run = current.Restarted || !IsFresh(run.LastMs, frame.CaptureMs)
                    ? new(frame.CaptureMs, frame.CaptureMs, 1)
                    : run with { LastMs = frame.CaptureMs, Count = run.Count + 1 };
                target.ClearBySource[frame.Source] = run;
                // For example, with ClearFrames 3 and ClearDurationMs 200, frames at 1000, 1100
                // and 1200 ms release the target and frames at 1000, 1050 and 1100 ms do not.
                if (run.Count < _settings.ClearFrames || run.LastMs - run.FirstMs < _settings.ClearDurationMs) continue;
                _held.RemoveAt(held);
                var clearDetail = matched
                    ? $"目标净距mm={current.Observations[matches[held].Index].SurfaceClearanceMm:F1}"
                    : "原占用区域有连续背景回波";
                OnTransition?.Invoke(
                    $"解除目标 停区={target.Occupied.Stop} 相机={frame.Source} 帧={frame.Tick} 采集ms={frame.CaptureMs} " +
                    $"清空帧数={run.Count} 持续ms={run.LastMs - run.FirstMs} {clearDetail}");
                // The target is gone, so the remaining frames are not checked for it.
                break;
            }
        }
        return attached;
    }

    /// <summary>
    /// 按簇心距离建立双向匹配，只记录匹配数和最后一个匹配下标。
    /// </summary>
    private (Match[] Previous, Match[] Current) Associate(Observation[] previous, Observation[] current)
    {
        // A Count of 1 means Index is the only partner; Count above 1 keeps only the last index.
        var previousMatches = new Match[previous.Length];
        var currentMatches = new Match[current.Length];
        for (var p = 0; p < previous.Length; p++)
            for (var c = 0; c < current.Length; c++)
            {
                if (!IsSameCluster(previous[p], current[c])) continue;
                previousMatches[p].Add(c);
                currentMatches[c].Add(p);
            }
        return (previousMatches, currentMatches);
    }

    /// <summary>
    /// 簇心距离在匹配容差内即视为同一簇。
    /// </summary>
    private bool IsSameCluster(Observation a, Observation b) =>
        Vector3.DistanceSquared(a.Center, b.Center) <= _matchDistanceSquared;

    /// <summary>
    /// 实测接近量和按当前位姿预测的接近量都须达到阈值，且两者之差在容差内。
    /// </summary>
    private bool ConfirmsApproach(
        Observation old, Observation current, TrackPose pose, float halfLengthMm, float halfWidthMm,
        out float measured, out float predicted)
    {
        // Positive when the candidate's reported clearance shrank since the reference observation.
        measured = old.ClearanceMm - current.ClearanceMm;
        predicted = 0;
        if (measured < _settings.MinApproachMm) return false;
        var nearest = float.PositiveInfinity;
        foreach (var worldPoint in old.WorldPoints)
        {
            var body = pose.ToBody(worldPoint);
            nearest = MathF.Min(nearest, PointClearanceSquared(body, halfLengthMm, halfWidthMm));
        }
        // Predicted approach is how much closer the reference points come once they are
        // re-expressed in the current pose. For example, a surface clearance of 880 and a new
        // nearest distance of 785 give 95, which confirms a measured 100 when the tolerance is at
        // least 5 and the minimum approach at most 95.
        predicted = old.SurfaceClearanceMm - MathF.Sqrt(nearest);
        return predicted >= _settings.MinApproachMm && MathF.Abs(predicted - measured) <= _settings.ApproachToleranceMm;
    }

    /// <summary>
    /// Squared XY distance from a body-frame point to the vehicle rectangle centred on the origin;
    /// zero inside, and Z is ignored. For example, (1300, 200) with half sizes 1000 and 500 gives
    /// 300² = 90000.
    /// </summary>
    internal static float PointClearanceSquared(Vector3 point, float halfLengthMm, float halfWidthMm)
    {
        var dx = MathF.Max(0, MathF.Abs(point.X) - halfLengthMm);
        var dy = MathF.Max(0, MathF.Abs(point.Y) - halfWidthMm);
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// 某探头的读数只与唯一一个候选的预测距离吻合时，才以超声波确认该候选。
    /// </summary>
    private void ConfirmEcho(
        IEnumerable<CurrentFrame> frames, Echo echo, HashSet<Observation> attached,
        Dictionary<Observation, StopEvidence> newStops, float halfLength, float halfWidth)
    {
        // One probe per entry of _usedEchoMs; bit n of ActiveMask and byte n of Data belong to
        // probe n.
        for (var probe = 0; probe < _usedEchoMs.Length; probe++)
        {
            if ((echo.ActiveMask & (1 << probe)) == 0 || echo.UnixMs <= _usedEchoMs[probe]) continue;
            var value = (byte)(echo.Data >> (8 * probe));
            // 只接受 20-50 厘米的读数。
            if (value is < 20 or > 50) continue;
            Observation? match = null;
            Frame? matchedFrame = null;
            var matches = 0;
            float distance = 0;
            foreach (var current in frames)
            {
                // Only frames captured within the allowed skew of the echo time are compared.
                if (Math.Abs(echo.UnixMs - current.Frame.CaptureMs) > _settings.EchoMaxSkewMs) continue;
                foreach (var observation in current.Observations)
                {
                    var predicted = EchoDistance(
                        observation.WorldPoints, echo.Pose, probe, halfLength, halfWidth);
                    // The reading is in centimetres, so it is multiplied by ten before comparison
                    // with millimetre predictions.
                    if (MathF.Abs(predicted - value * 10) > _settings.EchoToleranceMm) continue;
                    match = observation;
                    matchedFrame = current.Frame;
                    distance = predicted;
                    matches++;
                }
            }
            // Matches are counted over all observations in all frames, ineligible ones included,
            // so any second fit rejects the probe; the evidence points must fit as well.
            if (matches != 1 || !match!.IsEligible ||
                MathF.Abs(EchoDistance(match.EchoPoints, echo.Pose, probe, halfLength, halfWidth) - value * 10) >
                _settings.EchoToleranceMm)
                continue;
            // The echo is marked as used only on success, so an unused echo may be tried again on
            // later calls while it stays fresh.
            _usedEchoMs[probe] = echo.UnixMs;
            // TryAdd leaves an approach confirmation from the same call in place.
            if (!attached.Contains(match)) newStops.TryAdd(match, new(
                Math.Max(echo.UnixMs, matchedFrame!.CaptureMs), OnTransition is null ? null :
                $"确认障碍 超声波 停区={match.Stop} 相机={matchedFrame.Source} 帧={matchedFrame.Tick} 采集ms={matchedFrame.CaptureMs} 净距mm={match.ClearanceMm:F1} " +
                $"探头={probe + 1} 回波ms={echo.UnixMs} 测距cm={value} 预测mm={distance:F1}"));
        }
    }

    /// <summary>
    /// Returns positive infinity when no point is assigned to the probe, which can never fall
    /// within the tolerance.
    /// </summary>
    private float EchoDistance(Vector3[] points, TrackPose pose, int probe, float halfLength, float halfWidth)
    {
        var nearest = float.PositiveInfinity;
        foreach (var world in points)
        {
            var body = pose.ToBody(world);
            if (_settings.UseDirectionalEcho)
            {
                var x = MathF.Abs(body.X) - halfLength;
                var y = MathF.Abs(body.Y) - halfWidth;
                // 按点相对车身的主要方向归到前后探头或侧方探头。
                var matched = x >= y
                    ? body.X >= 0 == probe < 3
                    : body.Y >= 0 ? probe is 0 or 3 : probe is 2 or 5;
                // In directional mode, probes 0 to 2 take points mainly ahead of the vehicle and
                // probes 3 to 5 points behind it; side points go only to probes 0, 2, 3 and 5.
                if (matched)
                    nearest = MathF.Min(nearest, MathF.Sqrt(PointClearanceSquared(body, halfLength, halfWidth)));
                continue;
            }
            var beam = _beams[probe];
            var rel = body - beam.Origin;
            // Projects the offset onto the probe axis and onto its left normal, which rotates the
            // point into the probe frame.
            var forward = rel.X * beam.Axis.X + rel.Y * beam.Axis.Y;
            var left = -rel.X * beam.Axis.Y + rel.Y * beam.Axis.X;
            // 只统计探头前方视锥内的点。
            if (forward <= 0 || MathF.Abs(left) > forward * beam.HorizontalTan) continue;
            var planar = MathF.Sqrt(forward * forward + left * left);
            if (MathF.Abs(rel.Z) > planar * beam.VerticalTan) continue;
            // Beam mode measures straight-line distance from the probe origin, while directional
            // mode measures clearance to the body rectangle.
            nearest = MathF.Min(nearest, rel.Length());
        }
        return nearest;
    }

    /// <summary>所有覆盖该点的有效遮挡射线都忽略目标后半段时才有权解除停车。</summary>
    private enum RayEvidence { Unknown, Occupied, Clear }
    /// <summary>
    /// A single ray ending too close to any occupied point returns Occupied at once; Clear requires
    /// every point to qualify.
    /// </summary>
    private RayEvidence ReadRayEvidence(Frame frame, Vector3[] occupiedWorldPoints)
    {
        if (frame.VisibilityRays.IsEmpty) return RayEvidence.Unknown;
        var hasClear = true;
        foreach (var world in occupiedWorldPoints)
        {
            var delta = frame.Pose.ToBody(world) - frame.CameraOrigin;
            var distance = delta.Length();
            // A point at or behind the camera origin cannot be proven clear.
            if (!float.IsFinite(distance) || distance <= 0) { hasClear = false; continue; }
            var direction = delta / distance;
            var close = false;
            var far = false;
            foreach (var ray in frame.VisibilityRays.Span)
            {
                var into = ray - frame.CameraOrigin;
                // 必须与该射线方向重合；只靠起点到点的距离会把侧方无关障碍当成证据。
                var projection = Vector3.Dot(into, direction);
                if (projection <= 0) continue;
                var lengthSquared = into.LengthSquared();
                // With a positive projection, this keeps rays within ClearRayAngleDegrees of the
                // point direction.
                if (!float.IsFinite(lengthSquared) || projection * projection < lengthSquared * _clearRayCosineSquared) continue;
                if (projection < distance + _occupiedRayMarginMm) return RayEvidence.Occupied;
                // For example, with the point at 2000 mm, a margin of 100 and ClearBehindMm 300, a
                // ray at 2050 is Occupied, one at 2200 sets far, and one at 2400 sets close.
                if (projection < distance + _settings.ClearBehindMm) far = true;
                else close = true;
            }
            // A point is clear only if some ray reaches past the ClearBehind band and no ray ends
            // inside the band.
            hasClear &= close && !far;
        }
        return hasClear ? RayEvidence.Clear : RayEvidence.Unknown;
    }

    /// <summary>
    /// Zero or negative timestamps are never fresh, which lets zero serve as "no capture yet".
    /// </summary>
    private bool IsFresh(long captureMs, long now) =>
        captureMs > 0 && captureMs <= now && now - captureMs <= _settings.FrameMaxAgeMs;

    /// <summary>
    /// Per-camera state; CaptureMs 0 means no new frame has been processed yet.
    /// </summary>
    private sealed class SourceState
    {
        public int Tick;
        public long CaptureMs;
        public bool ReportedPending;
        public ApproachTrack[] Approaches = [];
    }
    /// <summary>同一相机跨帧的接近跟踪；Latest 的簇心按命中次数累积平均。</summary>
    private sealed record ApproachTrack(
        Observation Latest, Observation Baseline, int BaselineTick, long BaselineMs, int Hits = 1, int Misses = 0);

    /// <summary>代表画面仅用于规划遮挡区和观察；匹配与确认只使用其中的候选。</summary>
    internal sealed record Frame(
        string Source, int Tick, long CaptureMs, TrackPose Pose, Vector3 CameraOrigin,
        ReadOnlyMemory<Vector3> VisibilityRays, IReadOnlyList<Candidate> Candidates);
    /// <summary>代表画面中的一个连通障碍。队列中只留下与前进证据等价的几何数据。</summary>
    /// <param name="EvidencePoints">同一目标的可达复核面。停后一两帧可能因停车角度丢失该面，接触即可结算。</param>
    internal sealed record Candidate(
        Vector3[] SurfacePoints, float ClearanceMm, bool CanConfirm = true, Vector3[]? EvidencePoints = null,
        bool Stop = true);
    /// <summary>保存采集时的机体位姿，用于体坐标与世界坐标的互换。</summary>
    internal readonly record struct TrackPose(Vector2 PositionMm, float YawRadians)
    {
        /// <summary>
        /// A non-finite pose would spread NaN through every transform, so such frames and echoes
        /// are rejected.
        /// </summary>
        internal bool IsFinite => float.IsFinite(PositionMm.X) && float.IsFinite(PositionMm.Y) && float.IsFinite(YawRadians);
        /// <summary>
        /// Rotates by yaw and then translates; Z passes through unchanged.
        /// </summary>
        public Vector3 ToWorld(Vector3 point) =>
            new(Vector2.Transform(new(point.X, point.Y), Matrix3x2.CreateRotation(YawRadians)) + PositionMm, point.Z);
        /// <summary>
        /// Inverse of ToWorld: translates back and then rotates by the negative yaw.
        /// </summary>
        public Vector3 ToBody(Vector3 point) =>
            new(Vector2.Transform(new Vector2(point.X, point.Y) - PositionMm, Matrix3x2.CreateRotation(-YawRadians)), point.Z);
    }

    /// <summary>一个候选转到世界坐标后的观测。</summary>
    private sealed record Observation(
        Vector3[] WorldPoints,
        Vector3 Center,
        float ClearanceMm,
        float SurfaceClearanceMm,
        bool CanConfirm,
        Vector3[] EchoPoints,
        bool Stop)
    {
        /// <summary>
        /// Uses the computed surface clearance; this decides whether a held target takes over the
        /// observation.
        /// </summary>
        public bool IsNear => SurfaceClearanceMm < StopRangeMm;
        /// <summary>
        /// Uses the candidate's own clearance plus its confirm flag; only eligible observations can
        /// start a stop.
        /// </summary>
        public bool IsEligible => ClearanceMm < StopRangeMm && CanConfirm;
    }

    /// <summary>同一相机的本帧与已通过时间和候选位姿检查的观测。</summary>
    private sealed record CurrentFrame(
        Frame Frame,
        Observation[] Observations,
        bool IsNew,
        bool Restarted);

    /// <summary>锁定目标沿用累积的停区结论，并把可见性证据按相机分开计数。</summary>
    private sealed class HeldTarget(Observation observation, long occupiedMs)
    {
        /// <summary>
        /// Replaced as newer near observations arrive; association and ray checks use its points.
        /// </summary>
        public Observation Occupied = observation;
        /// <summary>
        /// Capture time of the occupied observation; only later frames may update it or count
        /// toward clearing.
        /// </summary>
        public long OccupiedMs = occupiedMs;
        /// <summary>
        /// Clear runs keyed by camera source; cleared whenever the target is seen again or any ray
        /// shows it occupied.
        /// </summary>
        public readonly Dictionary<string, ClearRun> ClearBySource = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// First and last capture time of a clearing run plus the number of qualifying frames in it.
    /// </summary>
    private readonly record struct ClearRun(long FirstMs, long LastMs, int Count);

    /// <summary>一侧对象在另一侧的匹配数与最后一个匹配下标。</summary>
    private struct Match
    {
        /// <summary>
        /// Number of matches found on the other side.
        /// </summary>
        public int Count;
        /// <summary>
        /// Index of the last match recorded; meaningful alone only when Count is 1.
        /// </summary>
        public int Index;
        public void Add(int index) { Count++; Index = index; }
    }
    /// <summary>一次超声读数：Data 中每个探头占一个字节，单位厘米。</summary>
    internal readonly record struct Echo(long UnixMs, ulong Data, int ActiveMask, TrackPose Pose);
    /// <summary>
    /// OccupiedMs becomes the held target's start time; Detail is null when no handler is attached.
    /// </summary>
    private readonly record struct StopEvidence(long OccupiedMs, string? Detail);

    /// <summary>探头朝向只有前两个分量；Z 只保留为探头高度与点云高度的检查。</summary>
    private readonly record struct ProbeBeam(Vector3 Origin, Vector2 Axis, float HorizontalTan, float VerticalTan);
}
