/*
 * Runs a random back-and-forth drive along one line. Each round picks a direction and a step
 * length that keep the accumulated offset s inside [min, max], drives that step with a BlindWalk,
 * then adds the signed step to s. Get is an iterator: it yields true while a step runs and false
 * once every round is done. It throws to end the run when no step fits or the M layer reports
 * alarm level 2. Alarm state is sampled at each round start and about once a second while driving,
 * and each change goes to the optional Diagnostics logger with velocity and wheel-position
 * snapshots.
 */
using System;
using ClumsyCore;
using ClumsyCore.Pilot;
using Foundation;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.BlindWalk
{
    /// <summary>
    /// 压力盲走：在区间 [min, max] 内按随机方向、随机距离 [minStep, maxStep] 往复行驶，
    /// 循环直到手动停止（或达到最大轮数）。
    /// </summary>
    public sealed class BlindWalkStress : MovementDefinition
    {
        /// <summary>
        /// Alarm checks happen only when the step yields, so the real spacing can be longer than
        /// this interval.
        /// </summary>
        private const double WatchIntervalSeconds = 1.0;
        private readonly float _minMm;
        private readonly float _maxMm;
        private readonly float _minStepMm;
        private readonly float _maxStepMm;
        private readonly int _maxRounds;

        // 程序启动时预创建，禁止每轮从 0 播种新建 Random（避免计时分辨率等问题导致顺序重复）。
        private readonly Random _random = new Random();

        /// <summary>诊断落盘器（由 TestBlindWalkStress.RunTest 注入）。</summary>
        internal MotionDiagnosticLogger Diagnostics { get; set; }

        /// <param name="minMm">区间下界（相对起始点的 X 偏移 mm，允许为负）。</param>
        /// <param name="maxMm">区间上界。</param>
        /// <param name="minStepMm">单步最短长度 mm。</param>
        /// <param name="maxStepMm">单步最长长度 mm。</param>
        /// <param name="maxRounds">最大轮数；0 = 一直跑到手动停。</param>
        public BlindWalkStress(float minMm, float maxMm, float minStepMm, float maxStepMm, int maxRounds)
        {
            // NaN and infinity are rejected, and the constructor enforces min < max, 0 < minStep ≤
            // maxStep ≤ max − min, and rounds ≥ 0.
            if (!float.IsFinite(minMm) || !float.IsFinite(maxMm) || maxMm <= minMm)
                throw new ArgumentOutOfRangeException(nameof(maxMm), "区间上界须大于下界。");
            if (!float.IsFinite(minStepMm) || minStepMm <= 0f || !float.IsFinite(maxStepMm) || maxStepMm < minStepMm)
                throw new ArgumentOutOfRangeException(nameof(maxStepMm), "单步长度配置无效。");
            if (maxStepMm > maxMm - minMm)
                throw new ArgumentOutOfRangeException(nameof(maxStepMm), "单步最长不能超过区间长度。");
            if (maxRounds < 0)
                throw new ArgumentOutOfRangeException(nameof(maxRounds), "最大轮数不能为负。");

            _minMm = minMm;
            _maxMm = maxMm;
            _minStepMm = minStepMm;
            _maxStepMm = maxStepMm;
            _maxRounds = maxRounds;
        }

        /// <summary>
        /// 在不越界的前提下挑一段方向与单步长度：dir=0 表示往远端 max 走（dx>0），dir=180 往 min。
        /// </summary>
        private bool TryPickStep(float s, out float distMm, out float dir)
        {
            distMm = 0f;
            dir = 0f;
            // Example: interval [-1000, 1000], steps 200–800, s = 900. roomFwd is 100 < 200, so
            // only backward fits: dir is 180, hi = min(800, 1900) = 800, and the step is drawn
            // uniformly from [200, 800).
            float roomFwd = _maxMm - s;
            float roomBack = s - _minMm;
            bool canFwd = roomFwd >= _minStepMm;
            bool canBack = roomBack >= _minStepMm;
            if (!canFwd && !canBack)
                return false;

            // When both sides fit, each direction has equal odds.
            if (canFwd && canBack)
                dir = _random.Next(2) == 0 ? 0f : 180f;
            else
                dir = canFwd ? 0f : 180f;

            float room = dir == 0f ? roomFwd : roomBack;
            float hi = Math.Min(_maxStepMm, room);
            if (hi < _minStepMm)
                return false;

            distMm = (float)(_minStepMm + _random.NextDouble() * (hi - _minStepMm));
            float sign = dir == 0f ? 1f : -1f;
            float newS = s + sign * distMm;
            // 钳位到区间边界，确保里程不越界
            if (newS < _minMm) distMm = s - _minMm;
            if (newS > _maxMm) distMm = _maxMm - s;
            return distMm >= _minStepMm - 0.5f;
        }

        /// <summary>
        /// 按轮执行：每轮在区间内挑方向与步长，用一段 BlindWalk 走完后累加偏移 s；
        /// 每轮开始与行驶中每 WatchIntervalSeconds 检查一次 M 层报警。
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            // A missing config or pilot throws before anything moves.
            PilotConfig conf = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
                ?? throw new InvalidOperationException("C层配置尚未加载。");
            PilotDefinition self = PilotDefinition.Self ?? throw new InvalidOperationException("C层尚未初始化。");
            // s is the offset from the start point along the start heading, in mm.
            float s = 0f;
            // Last reported alarm level and text, so ThrowIfMAlarm logs and toasts only on change.
            int lastLevel = 0;
            string lastInfo = "";
            Diagnostics?.Record(nameof(BlindWalkStress), 0d, extra: FormattableString.Invariant(
                    $"min={_minMm:F1};max={_maxMm:F1};minStep={_minStepMm:F1};maxStep={_maxStepMm:F1};rounds={_maxRounds}") +
                ";" + FormatPilotSnapshot(self), disposition: "Start");

            // With maxRounds 0 the loop never finishes on its own; the run then ends only by an
            // exception or by the consumer abandoning the iterator.
            for (int round = 1; _maxRounds == 0 || round <= _maxRounds; round++)
            {
                // Re-read each round so alarms come from the current PilotDefinition.
                self = PilotDefinition.Self ?? throw new InvalidOperationException("C层尚未初始化。");
                ThrowIfMAlarm(self, ref lastLevel, ref lastInfo, round, s, "RoundStart");
                if (!TryPickStep(s, out float distMm, out float dir))
                    throw new InvalidOperationException(FormattableString.Invariant(
                        $"压力盲走第{round}轮无可行步长：s={s:F1}，区间[{_minMm:F1},{_maxMm:F1}]，最短步长{_minStepMm:F1}。"));

                Diagnostics?.Record(nameof(BlindWalkStress), 0d, extra: FormattableString.Invariant(
                        $"round={round};s={s:F1};dist={distMm:F1};dir={dir:F0}") + ";" + FormatPilotSnapshot(self),
                    disposition: "StepStart");
                Chronicle.Toast(FormattableString.Invariant($"压力盲走 第{round}轮 s={s:F0} {(dir == 0f ? "+" : "-")}{distMm:F0}mm"),
                    nameof(BlindWalkStress));

                // Each round gets a fresh BlindWalk that logs through the same Diagnostics
                // instance.
                var walk = new BlindWalk(distMm, dir, conf.BlindWalkOdomScale) { Diagnostics = Diagnostics };
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The step's own false ends it; breaking out disposes it, which stops the chassis.
                foreach (bool running in walk.Get())
                {
                    if (!running)
                        break;
                    if (watch.Elapsed.TotalSeconds >= WatchIntervalSeconds)
                    {
                        watch.Restart();
                        // Falls back to this round's instance if Self has become null.
                        ThrowIfMAlarm(PilotDefinition.Self ?? self, ref lastLevel, ref lastInfo, round, s, "Walking");
                    }
                    yield return true;
                }

                // s advances by the planned signed distance, not by odometry.
                s += dir == 0f ? distMm : -distMm;
                Diagnostics?.Record(nameof(BlindWalkStress), 0d, extra: FormattableString.Invariant(
                        $"round={round};s={s:F1}") + ";" + FormatPilotSnapshot(PilotDefinition.Self ?? self),
                    disposition: "StepDone");
            }

            // Reached only when maxRounds > 0; the final false tells the caller the movement is
            // finished.
            Chronicle.Toast(FormattableString.Invariant($"压力盲走完成 {_maxRounds}轮 s={s:F0}"), nameof(BlindWalkStress));
            yield return false;
        }

        private void ThrowIfMAlarm(PilotDefinition self, ref int lastLevel, ref string lastInfo,
            int round, float s, string where)
        {
            int level = self.AlarmLevel;
            // Null text is treated as empty, so null and "" count as the same info.
            string info = self.AlarmInfo ?? "";

            if (level != lastLevel || !string.Equals(info, lastInfo, StringComparison.Ordinal))
            {
                lastLevel = level;
                lastInfo = info;
                Diagnostics?.Record(nameof(BlindWalkStress), 0d, extra:
                    FormattableString.Invariant(
                        $"where={where};round={round};s={s:F1};AlarmLevel={level};AlarmInfo={info}") + ";" +
                    FormatEncoderSnapshot(self),
                    disposition: "MAlarm");
                Chronicle.Toast($"M报警 L={level} {TrimInfo(info)}", nameof(BlindWalkStress));
            }

            // Only level 2 stops the run; other levels are logged on change and driving continues.
            if (level != 2)
                return;

            Diagnostics?.Record(nameof(BlindWalkStress), 0d, extra:
                FormattableString.Invariant(
                    $"where={where};round={round};s={s:F1};AlarmLevel={level};AlarmInfo={info}") + ";" +
                FormatEncoderSnapshot(self),
                disposition: "StopOnMAlarm");
            // Thrown from inside Get's foreach, so the step's enumerator is disposed as the
            // exception leaves the loop.
            throw new InvalidOperationException($"M层二级报警，停止盲走压力：AlarmLevel={level} AlarmInfo={info}");
        }

        private static string FormatPilotSnapshot(PilotDefinition self)
        {
            // A null pilot still yields the same keys, so log lines keep a uniform shape.
            if (self == null)
                return "AlarmLevel=;AlarmInfo=;enc=-";
            // Invariant culture keeps the decimal point independent of the machine locale.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"AlarmLevel={self.AlarmLevel};AlarmInfo={self.AlarmInfo};" +
                $"vx={self.ActualBodyVx:F4};vy={self.ActualBodyVy:F4};w={self.ActualBodyOmega:F4};" +
                $"vValid={(self.ActualBodyVelocityValid ? 1 : 0)};" +
                $"{FormatEncoderSnapshot(self)}");
        }

        private static string FormatEncoderSnapshot(PilotDefinition self)
        {
            if (self == null)
                return "enc=-";
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"LFL={self.LFLActualPos:F1};LFR={self.LFRActualPos:F1};" +
                $"RFL={self.RFLActualPos:F1};RFR={self.RFRActualPos:F1};" +
                $"LRL={self.LRLActualPos:F1};LRR={self.LRRActualPos:F1};" +
                $"RRL={self.RRLActualPos:F1};RRR={self.RRRActualPos:F1}");
        }

        private static string TrimInfo(string info)
        {
            if (string.IsNullOrEmpty(info))
                return "";
            // Caps toast text at 48 characters plus an ellipsis; the full text still goes to the
            // diagnostic log.
            return info.Length <= 48 ? info : info.Substring(0, 48) + "…";
        }
    }
}
