/*
 * Turns six ultrasonic probe readings into a speed cap. A FrameCache takes each numbered frame of
 * six raw bytes and skips repeated sequence numbers. If the previous accepted frame is at least
 * FrameFailStopSeconds old, it resets its ProbeFilter set; it then stores each filter's smoothed
 * distance. BuildActiveMask picks the probes relevant to the current vx, vy and w, and Minimum
 * reduces the cached distances under that mask to one nearest distance. Evaluate maps that
 * distance to 0, VCrawl, VSlow or NoLimitSpeed through a stop band with hysteresis. The band's
 * counts live in a State object, which must be kept and passed back on every call for them to
 * accumulate.
 */
using System;
using System.Diagnostics;

namespace MultiWheelC.Avoidance.Ultrasonic
{
    /// <summary>
    /// 超声避障：按运动方向选取活跃探头掩码，逐路滤波，并将最小距离映射为速度上限 sonicSpeed。
    /// </summary>
    internal static class UltrasonicAvoidance
    {
        /// <summary>放行速度：无有效距离或距离充足时的速度上限。</summary>
        public const float NoLimitSpeed = 1.0f;

        /// <summary>探头路数（每帧 6 字节，每路一字节）。</summary>
        public const int ProbeCount = 6;

        /// <summary>平移速度（vx/vy）的静止判据容差。</summary>
        public const float StationaryEps = 0.02f;

        /// <summary>角速度 ω 的静止判据容差；|w| 超过时取全部探头。</summary>
        public const float AngularEps = 3.0f;

        /// <summary>通信失败回执码。</summary>
        public const byte CodeCommFail = 0;

        /// <summary>盲区回执码。</summary>
        public const byte CodeBlind = 2;

        /// <summary>业务总开关。</summary>
        public const bool BusinessEnabled = true;

        /// <summary>断帧保持时长上限（秒）。</summary>
        public const double FrameHoldReuseSeconds = 0.1;

        /// <summary>超过此时长（秒）未收到新帧，下一帧到来时先重置滤波器。</summary>
        public const double FrameFailStopSeconds = 0.2;

        /// <summary>mask_plus_vx：0、1、2 位。</summary>
        public const int MaskPlusVx = (1 << 0) | (1 << 1) | (1 << 2);

        /// <summary>mask_minus_vx：3、4、5 位。</summary>
        public const int MaskMinusVx = (1 << 3) | (1 << 4) | (1 << 5);

        /// <summary>mask_plus_vy：0、3 位。</summary>
        public const int MaskPlusVy = (1 << 0) | (1 << 3);

        /// <summary>mask_minus_vy：2、5 位。</summary>
        public const int MaskMinusVy = (1 << 2) | (1 << 5);

        /// <summary>mask_all = plus_vx | minus_vx | plus_vy | minus_vy。</summary>
        public const int MaskAll = MaskPlusVx | MaskMinusVx | MaskPlusVy | MaskMinusVy;

        /// <summary>
        /// 按速度方向选取活跃探头掩码；|w| 超过 angularEps 时取全部探头。
        /// </summary>
        public static int BuildActiveMask(float vx, float vy, float w,
            float eps = StationaryEps, float angularEps = AngularEps)
        {
            // Rotation sweeps every side of the body, so a turn rate above angularEps selects all
            // six probes whatever the translation is.
            if (Math.Abs(w) > angularEps)
                return MaskAll;

            // Each axis adds at most one of its two masks, and a component within ±eps adds
            // nothing, so a stationary body gets mask 0 and Minimum then returns null. Example:
            // vx=0.5, vy=-0.1, w=0 gives MaskPlusVx|MaskMinusVy = 7|36 = 39 (bits 0, 1, 2 and 5).
            int mask = 0;
            if (vx > eps) mask |= MaskPlusVx;
            else if (vx < -eps) mask |= MaskMinusVx;

            if (vy > eps) mask |= MaskPlusVy;
            else if (vy < -eps) mask |= MaskMinusVy;

            return mask;
        }

        /// <summary>
        /// Bounds here are inclusive while BuildActiveMask compares strictly, so a component
        /// exactly at eps counts as stationary and also contributes no mask bits.
        /// </summary>
        public static bool IsStationary(float vx, float vy, float w,
            float eps = StationaryEps, float angularEps = AngularEps) =>
            Math.Abs(vx) <= eps && Math.Abs(vy) <= eps && Math.Abs(w) <= angularEps;

        /// <summary>新开一组 6 路滤波器。</summary>
        public static ProbeFilter[] CreateProbeFilters()
        {
            // Each probe needs its own instance because a filter carries that probe's track,
            // candidate and median history.
            var filters = new ProbeFilter[ProbeCount];
            ProbeFiltConfig cfg = ProbeFiltConfig.Default;
            for (int i = 0; i < ProbeCount; i++)
                filters[i] = new ProbeFilter(cfg);
            return filters;
        }

        /// <summary>
        /// 速度映射（默认配置）：
        ///   D &lt; 25 cm 进入硬停（带迟滞，&gt; 30 cm 退出）；
        ///   &lt; 35 cm VCrawl；35–50 cm VSlow；&gt; 50 cm NoLimitSpeed。
        /// </summary>
        public static Result Evaluate(float? minCm, Config cfg, State state,
            float planarSpeed)
        {
            // A State created here is lost after the call, so counts start at zero. The band can
            // then be entered only when planarSpeed exceeds SoftStopSpeed or HoldStopTicks is at
            // most 1.
            if (state == null) state = new State();

            if (minCm == null)
            {
                // A missing distance releases the stop band at once, without waiting for the
                // HoldClearStopTicks exit confirmation.
                state.Reset();   // 无距离 → 带状态清零
                return new Result { SonicSpeed = NoLimitSpeed, HasMinDist = false };
            }

            float d = minCm.Value;
            // cfg is a by-value copy of the struct, so this repair affects only this evaluation
            // and never the caller's Config.
            NormalizeDistances(ref cfg);
            // The band is updated before the speed is chosen, so the frame that completes the
            // entry count already yields 0.
            UpdateStopBand(state, d, cfg, planarSpeed);

            float sonic;
            // Precedence is band, then clear, then flat band. With defaults and outside the band:
            // d=28 gives VCrawl 0.1, d=42 gives VSlow 0.4, d=50 is not above 50 so it also gives
            // VSlow, and d=60 gives 1.0. Between 25 and 30 the result depends on history, because
            // once the band is entered, 28 keeps 0 until readings exceed 30.
            if (state.InStopBand)
                sonic = 0f;
            else if (d > cfg.DistClearCm)
                sonic = NoLimitSpeed;
            else
                sonic = EvalFlatBand(d, cfg);

            return new Result { SonicSpeed = sonic, MinDistCm = d, HasMinDist = true };
        }

        /// <summary>越界配置自愈（滞环/档位逆序会毁掉决策结构）。</summary>
        private static void NormalizeDistances(ref Config cfg)
        {
            // Order matters: exit is raised to at least stop, crawl to at least stop, then clear
            // to at least the possibly raised crawl, giving stop ≤ exit and stop ≤ crawl ≤ clear.
            // Example: stop 25, crawl 20, clear 15 becomes crawl 25, clear 25.
            if (cfg.DistStopExitCm < cfg.DistStopCm) cfg.DistStopExitCm = cfg.DistStopCm;
            if (cfg.DistCrawlCm < cfg.DistStopCm) cfg.DistCrawlCm = cfg.DistStopCm;
            if (cfg.DistClearCm < cfg.DistCrawlCm) cfg.DistClearCm = cfg.DistCrawlCm;
            // Only non-positive speeds are replaced; values above NoLimitSpeed pass through
            // unchanged.
            if (cfg.VCrawl <= 0f) cfg.VCrawl = 0.1f;
            if (cfg.VSlow <= 0f) cfg.VSlow = 0.4f;
        }

        /// <summary>
        /// 硬停带状态机：
        ///   进入：距离 &lt; DistStopCm 连续满足所需帧数（planarSpeed &gt; SoftStopSpeed 时 1 帧，否则 HoldStopTicks 帧）；
        ///   退出：距离 &gt; DistStopExitCm 连续满 HoldClearStopTicks 帧。
        /// </summary>
        private static void UpdateStopBand(State state, float d, Config cfg, float planarSpeed)
        {
            if (state.InStopBand)
            {
                // Only consecutive frames above DistStopExitCm count toward exit. With
                // HoldClearStopTicks 5, the readings 31, 32, 29 reset the count at 29, so five
                // more frames above 30 are needed.
                if (d > cfg.DistStopExitCm)
                {
                    state.StopExitCount++;
                    if (state.StopExitCount >= cfg.HoldClearStopTicks)
                    {
                        state.InStopBand = false;
                        // Both counters are cleared on exit so a later entry starts counting from
                        // zero.
                        state.StopExitCount = 0;
                        state.StopEnterCount = 0;
                    }
                }
                else
                    state.StopExitCount = 0;
            }
            else
            {
                // Consecutive frames below DistStopCm are counted, and any frame at or above it
                // restarts the count.
                if (d < cfg.DistStopCm)
                {
                    state.StopEnterCount++;
                    // Faster than SoftStopSpeed, the first close frame enters the band. Example
                    // with defaults at planarSpeed 0.2 and d=20 every frame: the count goes 1, 2,
                    // 3 and the band is entered on the third frame.
                    int need = planarSpeed > cfg.SoftStopSpeed ? 1 : cfg.HoldStopTicks;
                    // A zero or negative HoldStopTicks still requires one frame.
                    if (need < 1) need = 1;
                    if (state.StopEnterCount >= need)
                    {
                        state.InStopBand = true;
                        state.StopExitCount = 0;
                    }
                }
                else
                    state.StopEnterCount = 0;
            }
        }

        /// <summary>非硬停带：d &lt; DistCrawlCm → VCrawl，否则 VSlow。</summary>
        private static float EvalFlatBand(float dCm, Config cfg)
        {
            // Reached only when d ≤ DistClearCm and outside the band; d exactly at DistCrawlCm
            // gets VSlow.
            if (dCm < cfg.DistCrawlCm)
                return cfg.VCrawl;
            return cfg.VSlow;
        }

        /// <summary>可调参数（单位 cm / m/s）。</summary>
        public struct Config
        {
            public float DistStopCm;       // 25：进入硬停的距离
            public float DistStopExitCm;   // 30：退出硬停的距离
            public float DistCrawlCm;      // 35：爬行档阈值（< → VCrawl）
            public float DistClearCm;      // 50：放行档阈值（> → NoLimitSpeed）
            public float VCrawl;           // 0.1
            public float VSlow;            // 0.4
            public float SoftStopSpeed;    // 0.3：超过此速度时 1 帧即进入硬停
            public int HoldStopTicks;      // 3
            public int HoldClearStopTicks; // 5

            /// <summary>默认参数。</summary>
            public static Config BlueCarDefault => new Config
            {
                DistStopCm = 25f,
                DistStopExitCm = 30f,
                DistCrawlCm = 35f,
                DistClearCm = 50f,
                VCrawl = 0.1f,
                VSlow = 0.4f,
                SoftStopSpeed = 0.3f,
                HoldStopTicks = 3,
                HoldClearStopTicks = 5,
            };
        }

        /// <summary>单路超声滤波参数。</summary>
        public struct ProbeFiltConfig
        {
            /// <summary>粘轨容差（cm）：|d−track| ≤ tol → 吸收为在轨值。</summary>
            public float StickyTolCm;
            /// <summary>跳变确认帧数：新值连续 N 帧命中候选 ±tol 才换轨。</summary>
            public int SwitchFrames;
            /// <summary>median 窗口长度（帧数）。</summary>
            public int MedianLen;
            public static ProbeFiltConfig Default => new ProbeFiltConfig
            {
                StickyTolCm = 8f,
                SwitchFrames = 3,
                MedianLen = 3,
            };
        }

        /// <summary>
        /// 单路超声滤波器：粘轨 + 换轨确认 + median。
        /// 偏离在轨值的新值须连续 SwitchFrames 帧命中候选才换轨，单帧尖刺不入 median。
        /// </summary>
        public sealed class ProbeFilter
        {
            private readonly ProbeFiltConfig _cfg;
            /// <summary>
            /// Ring buffer of track values: _medianWrite is the next slot, and _medianCount stops
            /// growing at the buffer length.
            /// </summary>
            private readonly float[] _median;
            private int _medianCount;
            private int _medianWrite;

            private float? _track;       // 在轨测量值（cm）
            private float? _candidate;   // 跳变候选（cm）
            /// <summary>
            /// Counts consecutive off-track readings that each lie within StickyTolCm of the
            /// previous candidate, so a slowly moving candidate still accumulates.
            /// </summary>
            private int _candCount;

            public ProbeFilter(ProbeFiltConfig cfg = default)
            {
                // Any config with MedianLen ≤ 0, including default(ProbeFiltConfig) from the
                // parameterless call, is replaced wholesale by Default, so its other fields are
                // ignored too.
                _cfg = cfg.MedianLen > 0 ? cfg : ProbeFiltConfig.Default;
                int len = _cfg.MedianLen < 1 ? 1 : _cfg.MedianLen;
                _median = new float[len];
            }

            /// <summary>清零滤波状态。</summary>
            public void Reset()
            {
                // Old buffer values stay in memory but cannot be read, since writes restart at
                // slot 0 and MedianNow reads only slots already rewritten.
                _track = null;
                _candidate = null;
                _candCount = 0;
                _medianCount = 0;
                _medianWrite = 0;
            }

            /// <summary>
            /// 消费单路回执（cm）：0 = 通信失败（按 18 cm 处理）、2 = 盲区（按 19 cm 处理）、其他 = 实测距离。
            /// 返回 median 平滑后的距离（cm）。
            /// </summary>
            public float? Update(byte raw)
            {
                // Codes 0 and 2 become 18 and 19 cm, which fall inside the default 25 cm stop
                // distance. Every other byte is taken as centimetres, so readings top out at 255.
                float rawCm = raw switch
                {
                    2 => 19f,
                    0 => 18f,
                    _ => raw
                };

                // The first reading after construction or Reset becomes the track directly.
                if (_track == null)
                {
                    _track = rawCm;
                    _candidate = null;
                    _candCount = 0;
                }
                else if (Math.Abs(rawCm - _track.Value) <= _cfg.StickyTolCm)
                {
                    // A reading within StickyTolCm follows the track, so gradual changes pass
                    // straight through.
                    _track = rawCm;
                    _candidate = null;
                    _candCount = 0;
                }
                else
                {
                    // off-track：候选连续 N 帧命中（Abs ≤ tol）才换轨
                    if (_candidate != null && Math.Abs(rawCm - _candidate.Value) <= _cfg.StickyTolCm)
                    {
                        // A reading near the previous candidate extends the run, and the candidate
                        // moves to it.
                        _candCount++;
                        _candidate = rawCm;
                    }
                    else
                    {
                        // Otherwise this reading starts a new run of one.
                        _candidate = rawCm;
                        _candCount = 1;
                    }

                    // Example with defaults and track 100: readings 40, 42, 45 give counts 1, 2, 3
                    // and the track switches to 45. Readings 40, 100, 42 never switch, because 100
                    // is on track and clears the candidate. Until a switch, the old track is
                    // pushed, so the median never sees the candidate.
                    if (_candCount >= _cfg.SwitchFrames)
                    {
                        _track = _candidate;
                        _candidate = null;
                        _candCount = 0;
                    }
                }

                // 设 _track 之后再 Push 新 median
                PushMedian(_track.Value);
                // Always has a value, since a track value was pushed just before.
                return MedianNow();
            }

            /// <summary>写 ring median（满覆盖丢最旧）。</summary>
            private void PushMedian(float v)
            {
                // Once the buffer is full, each write overwrites the oldest slot; with length 3,
                // pushes a, b, c, d leave [d, b, c].
                _median[_medianWrite] = v;
                _medianWrite++;
                if (_medianWrite >= _median.Length) _medianWrite = 0;
                if (_medianCount < _median.Length) _medianCount++;
            }

            /// <summary>返当前 median：1 个样本取该值，2 个取较小者，≥3 个取前三个的中位；无样本时返 _track（无则 0）。</summary>
            private float MedianNow()
            {
                // Only slots 0–2 are read, so with the default length the result is the median of
                // the last three tracks whatever the write position. Three compare-swaps sort the
                // values: 50, 20, 30 becomes 20, 50, 30, then 20, 30, 50, and returns 30.
                int n = _medianCount;
                if (n <= 0) return _track.GetValueOrDefault();
                float a = _median[0];
                float b = n > 1 ? _median[1] : a;
                float c = n > 2 ? _median[2] : b;
                if (n == 1) return a;
                if (n == 2) return a <= b ? a : b;
                // n >= 3 sort 中位
                if (a > b) { float t = a; a = b; b = t; }
                if (b > c) { float t = b; b = c; c = t; }
                if (a > b) { float t = a; a = b; b = t; }
                return b;
            }
        }

        /// <summary>硬停带状态。</summary>
        public sealed class State
        {
            public bool InStopBand;       // 硬停带：true 时 sonicSpeed = 0
            public int StopEnterCount;    // 进硬停的确认帧计数
            public int StopExitCount;     // 退硬停的确认帧计数

            public void Reset()
            {
                InStopBand = false;
                StopEnterCount = 0;
                StopExitCount = 0;
            }
        }

        /// <summary>
        /// 超声帧缓存：按帧序号去重，逐路滤波；距上一帧超过 FrameFailStopSeconds 时先重置滤波器。
        /// </summary>
        public sealed class FrameCache
        {
            public void Observe(int sequence, byte[] raw, long now)
            {
                lastSequence ??= sequence;
                // Sequence 0 is never processed, and a repeated sequence is ignored so one frame
                // cannot advance the filters' confirmation counts twice.
                if (sequence == 0 || sequence == lastSequence)
                    return;

                // Age is measured against the previous accepted frame, before observedAt is
                // updated.
                bool stale = AgeSeconds(now) >= FrameFailStopSeconds;
                for (int i = 0; i < ProbeCount; i++)
                {
                    if (stale)
                        filters[i].Reset();
                    // raw must hold at least ProbeCount bytes; after this loop every entry of
                    // distances has a value.
                    distances[i] = filters[i].Update(raw[i]);
                }
                lastSequence = sequence;
                observedAt = now;
            }

            /// <summary>
            /// mask 选中探头中的最小距离（cm）；无有效测量返回 null。
            /// </summary>
            public float? Minimum(int mask)
            {
                // Probes outside the mask or not yet filtered are skipped. An empty mask or no
                // processed frame gives null, which Evaluate treats as no limit.
                float? min = null;
                for (int i = 0; i < ProbeCount; i++)
                {
                    if ((mask & (1 << i)) == 0 || distances[i] == null)
                        continue;
                    if (min == null || distances[i]!.Value < min.Value)
                        min = distances[i];
                }
                return min;
            }

            /// <summary>最近一次观察距今秒数（从未观察时为正无穷）。</summary>
            public double AgeSeconds(long now) =>
                observedAt is long t
                    ? (double)(now - t) / Stopwatch.Frequency
                    : double.PositiveInfinity;

            /// <summary>
            /// Field initializers run per instance, so each cache owns its own six filters.
            /// </summary>
            private readonly ProbeFilter[] filters = CreateProbeFilters();
            private readonly float?[] distances = new float?[ProbeCount];
            private int? lastSequence;
            private long? observedAt;
        }

        /// <summary>评估产出。</summary>
        public struct Result
        {
            public float SonicSpeed;   // 速度上限系数
            /// <summary>
            /// Meaningful only when HasMinDist is true; otherwise it stays 0.
            /// </summary>
            public float MinDistCm;
            public bool HasMinDist;
        }
    }
}
