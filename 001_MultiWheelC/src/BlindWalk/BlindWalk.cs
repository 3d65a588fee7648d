/*
 * Drives the vehicle a fixed distance along one of four world axes using encoder odometry. Get
 * checks the configuration and places a target that distance away on the chosen axis. Each tick,
 * BlindOdometry updates the target and heading, a straight reference line ending at the target is
 * rebuilt, and the line goes to a nested session. The session starts line tracking once and
 * afterwards only requests trajectory updates. The loop ends when a short average of the remaining
 * distance reaches the configured finish distance; tracking and the chassis are then stopped, and
 * the finally block repeats that cleanup on errors or early disposal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.CarAccess;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC.BlindWalk
{
    /// <summary>
    /// 固定世界系纯盲走动作。
    ///
    /// 仅在 <see cref="Get"/> 内部使用 GeneralFollowing 绘图；MotionChassis 只消费本次会话的 Trajectory2D。
    /// </summary>
    public sealed class BlindWalk : MovementDefinition
    {
        /// <summary>
        /// End speed passed to every trajectory; Get rejects a configured max speed below this
        /// value.
        /// </summary>
        private const float FinishSpeed = 0.02f;
        /// <summary>
        /// Number of latest remaining-distance samples averaged before the arrival check.
        /// </summary>
        private const int RemainDistanceAverageCount = 3;

        internal MotionDiagnosticLogger Diagnostics { get; set; }

        /// <summary>
        /// Holds the one tracking instance that all ticks of a single Get call share; owner and
        /// maxSpeed must be set before the first RunSession call.
        /// </summary>
        private sealed class SessionScope
        {
            public DynamicRelativeLineTracking tracking;

            public float maxSpeed;

            public BlindWalk owner;

            /// <summary>
            /// Nulls tracking after stopping it, so a second call (normal finish, then finally)
            /// skips the tracking stop but still stops the chassis.
            /// </summary>
            public void Close()
            {
                tracking?.Stop();
                tracking = null;

                MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.MotionChassis?.Stop();
            }

            /// <summary>
            /// The first call creates tracking and yields its Start sequence; later calls only
            /// submit the new trajectory and yield nothing, so Get goes straight on to Tick. A
            /// rejected update throws, which ends Get through its finally block.
            /// </summary>
            public IEnumerable<bool> RunSession(Trajectory2D trajectory)
            {
                if (tracking != null)
                {
                    if (!tracking.RequestTrajectoryUpdate(trajectory))
                    {
                        throw new InvalidOperationException("盲走轨迹更新被拒绝。");
                    }

                    yield break;
                }

                tracking = new DynamicRelativeLineTracking(maxSpeed) { Diagnostics = owner.Diagnostics };

                foreach (var running in tracking.Start(trajectory))
                {
                    yield return running;
                }
            }
        }

        private readonly float _distanceMm;
        private readonly float _travelDir;
        private readonly float _trackBias;
        private readonly float _odometryScale;

        public BlindWalk(float distanceMm, float carDirection, float odometryScale = 1f)
        {
            // Rejects NaN, infinities, zero and negative distances.
            if (!float.IsFinite(distanceMm) || distanceMm <= 0f)
                throw new ArgumentOutOfRangeException(nameof(distanceMm), "盲走距离必须为正有限值。");

            if (!TryNormalizeTravelDir(carDirection, out var travelDir, out var trackBias))
                throw new ArgumentOutOfRangeException(
                    nameof(carDirection), "方向须为 0/90/180/270（或 -90）。");

            if (!float.IsFinite(odometryScale) || odometryScale <= 0f)
                throw new ArgumentOutOfRangeException(
                    nameof(odometryScale), "BlindOdometry.Scale 须为正有限值。");

            _distanceMm = distanceMm;
            _travelDir = travelDir;
            _trackBias = trackBias;
            _odometryScale = odometryScale;
        }

        /// <summary>
        /// 将原始方向规范为行驶方向与轨迹偏角；非法方向返回 false。
        /// </summary>
        internal static bool TryNormalizeTravelDir(float rawDir, out float travelDir, out float trackBias)
        {
            travelDir = 0f;
            trackBias = 0f;
            if (!float.IsFinite(rawDir))
                return false;

            // Only exactly -90 is folded to 270; other negative angles such as -180 reach the
            // default branch and fail.
            var d = rawDir == -90f ? 270f : rawDir;

            // Each direction also fixes the bias passed to CreateTrackTrajectory, e.g. 90 gives
            // bias -90, 270 gives 90 and 180 gives 180.
            switch (d)
            {
                case 0f:
                    travelDir = 0f; trackBias = 0f; return true;
                case 90f:
                    travelDir = 90f; trackBias = -90f; return true;
                case 180f:
                    travelDir = 180f; trackBias = 180f; return true;
                case 270f:
                    travelDir = 270f; trackBias = 90f; return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 以世界方向表达初始目标。
        /// 0 指向世界 +X；90 指向 +Y；180 指向 -X；270 指向 -Y。
        /// </summary>
        private static void InitialTarget(float travelDir, float distanceMm, out float x, out float y)
        {
            // Only the four normalized directions reach here, so the default branch serves
            // direction 0.
            switch (travelDir)
            {
                case 90f:
                    x = 0f;
                    y = distanceMm;
                    return;
                case 180f:
                    x = -distanceMm;
                    y = 0f;
                    return;
                case 270f:
                    x = 0f;
                    y = -distanceMm;
                    return;
                default:
                    x = distanceMm;
                    y = 0f;
                    return;
            }
        }

        /// <summary>
        /// 路径起点相对目标位姿的局部偏移。
        /// </summary>
        private static (float ToStartX, float ToStartY) PathStartLocalOffset(float travelDir)
        {
            // The start lies 3000 mm behind the target along the travel direction, so every
            // rebuilt reference line has this fixed length and ends at the target.
            const float offsetMm = 3000f;

            return travelDir switch
            {
                90f => (0f, -offsetMm),   // 前进方向 +Y。
                180f => (offsetMm, 0f),  // 前进方向 -X。
                270f => (0f, offsetMm),   // 前进方向 -Y。
                _ => (-offsetMm, 0f),   // 前进方向 +X。
            };
        }

        /// <summary>
        /// 盲走通过 GeneralFollowing 绘参考线，每拍按里程计更新目标并下发轨迹。
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            var session = new SessionScope();
            session.owner = this;

            var conf = MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
                ?? throw new InvalidOperationException("C层配置尚未加载。");
            session.maxSpeed = conf.BlindWalkMaxSpeed;
            var slowDistance = conf.BlindWalkSlowMm;
            var finishDistance = conf.BlindWalkFinishMm;
            // Slow distance may be zero, but finish distance must be positive and max speed at
            // least FinishSpeed.
            if (!float.IsFinite(session.maxSpeed) || session.maxSpeed <= 0f
                || !float.IsFinite(slowDistance) || slowDistance < 0f
                || !float.IsFinite(finishDistance) || finishDistance <= 0f
                || FinishSpeed > session.maxSpeed)
            {
                throw new InvalidOperationException("BlindWalk 速度/减速/到位配置无效。");
            }

            // Example: distance 1500 and direction 180 give target (-1500, 0) with heading 0.
            InitialTarget(_travelDir, _distanceMm, out var targetX, out var targetY);

            var headingDeg = 0f;
            var pathStartLocalOffset = PathStartLocalOffset(_travelDir);

            var painter = UI.GetPainter("GeneralFollowing");
            // Left null so the first RunSession call creates and starts tracking.
            session.tracking = null;

            var movingAverageWindow = new List<float>();

            var odometry = new BlindOdometry { Scale = _odometryScale };

            try
            {
                PilotDefinition pilot;

                // Encoder zero is captured before the loop so odometry measures from the start of
                // this move.
                odometry.CaptureEncoderZero(pilot = PilotDefinition.Self ?? throw new InvalidOperationException("C层尚未初始化。"));
                global::Foundation.Chronicle.Toast($"纯盲走 {_distanceMm:F0}mm dir={_travelDir:F0} scale={_odometryScale:F3}", "BlindWalk");
                if (Diagnostics is { } diagnostics)
                {
                    var diagnosticDetail = FormattableString.Invariant($"dist={_distanceMm:F0};dir={_travelDir:F0};bias={_trackBias:F0};x0={targetX:F1};y0={targetY:F1};scale={_odometryScale:F3}");
                    diagnostics.Record("BlindWalk", 0, null, null, null, "", diagnosticDetail, "Body", null,
                        "Start", null, null, null, null, null, false, null, null, null);
                }

                // 每拍按里程计更新目标，重建参考线并下发轨迹。
                while (true)
                {
                    // Surfaces a tracking fault before the next trajectory is built; the exception
                    // passes through the finally cleanup.
                    session.tracking?.ThrowIfFaulted();
                    painter.Clear();

                    PilotDefinition currentPilot = PilotDefinition.Self
                        ?? throw new InvalidOperationException("C层尚未初始化。");

                    (targetX, targetY, headingDeg) =
                        odometry.UpdateTarget(currentPilot, targetX, targetY, headingDeg);
                    var world = System.Tuple.Create(targetX, targetY, headingDeg);
                    // Places the local start offset relative to the current target pose, so the
                    // line stays aligned with the updated heading.
                    var worldPilotStart = LessMath.Transform2D(
                        world, System.Tuple.Create(pathStartLocalOffset.Item1, pathStartLocalOffset.Item2, 0f));

                    var pathStart = new Vector2(worldPilotStart.Item1, worldPilotStart.Item2);
                    var pathEnd = new Vector2(targetX, targetY);

                    painter.DrawLine(Color.GreenYellow, pathStart, pathEnd, false, true, 1);
                    var trajectory = RelativeLineGeometry.CreateTrackTrajectory(
                        pathStart, pathEnd, _trackBias,
                        session.maxSpeed, FinishSpeed, Math.Max(0f, slowDistance));

                    // On the first tick this yields the tracking start sequence; on later ticks it
                    // yields nothing.
                    foreach (var running in session.RunSession(trajectory))
                    {
                        yield return running;
                    }

                    // Tick only after tracking reports ready, so it is never driven while still
                    // starting.
                    if (session.tracking != null && session.tracking.IsReady)
                    {
                        session.tracking.Tick();
                    }

                    // Remaining distance is taken from the freshly rebuilt line on each tick.
                    var rawRemainMm = RelativeLineGeometry.ProjectRemainDistanceMm(pathStart, pathEnd);
                    movingAverageWindow.Add(rawRemainMm);
                    // 对剩余距离做短窗口平均，抑制单拍投影抖动。
                    while (movingAverageWindow.Count > RemainDistanceAverageCount)
                    {
                        movingAverageWindow.RemoveAt(0);
                    }

                    var remainMm = movingAverageWindow.Average();
                    if (Diagnostics is { } detail)
                    {
                        var diagnosticDetail = FormattableString.Invariant($"x={targetX:F1};y={targetY:F1};th={headingDeg:F1};remainRaw={rawRemainMm:F1};remain={remainMm:F1};vx={currentPilot.ActualBodyVx:F4};vy={currentPilot.ActualBodyVy:F4};w={currentPilot.ActualBodyOmega:F4};vValid={(currentPilot.ActualBodyVelocityValid ? 1 : 0)}");
                        detail.Record("BlindWalk", 0, null, null, null, "", diagnosticDetail, "Body", null,
                            "Blind", null, null, null, null, null, false, null, null, null);
                    }
                    // Arrival uses the average: with finish 20, one raw 15 after 40 and 30
                    // averages about 28 and does not stop.
                    if (remainMm <= finishDistance)
                    {
                        if (Diagnostics is { } onceDetail)
                        {
                            var diagnosticDetail = FormattableString.Invariant($"x={targetX:F1};y={targetY:F1};rd={remainMm:F1};onceArrived={finishDistance:F0}");
                            onceDetail.Record("BlindWalk", 0, null, null, null, "", diagnosticDetail, "Body", null,
                                "OnceArrived", null, null, null, null, null, false, null, null, null);
                        }

                        global::Foundation.Chronicle.Toast("纯盲走到位", "BlindWalk");
                        break;
                    }

                    // True keeps the caller running another tick; the single false after stopping
                    // marks completion.
                    yield return true;
                }

                // Stops tracking and the chassis before the HardStop record and the final false.
                session.Close();

                if (Diagnostics is { } stopDetail)
                {
                    stopDetail.Record("BlindWalk", 0, null, null, null, "", "", "Body", null,
                        "HardStop", null, null, null, null, null, false, null, null, null);
                }

                yield return false;
            }
            finally
            {
                // Runs on exceptions and when the consumer abandons the enumeration; clearing the
                // painter removes the last reference line.
                session.Close();
                painter.Clear();
            }
        }
    }
}
