/*
 * Computes an obstacle speed limit for a wheeled cart from 2D lidar points, in a polling loop that
 * writes the limit through a ref parameter. Each cycle, Run reads velocity and settings through
 * bound delegates and gathers points from the named lidar sources into the chassis frame.
 * GeneratePoints sweeps the cart footprint along the commanded motion to build stop and slow
 * outlines, and PublishContour writes them to the gaStop and gaSlow layout regions. Hits come from
 * counting points inside those regions, from region group names, or from an optional review
 * runtime. A stop hit steps the limit down, a slow hit caps it, and after a quiet RecoveryTime the
 * limit ramps back toward the target speed; empty-scan diagnostics go to the pilot singleton.
 */
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using CommonUsage.Mathematics;
using Foundation;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using Point = System.Drawing.Point;

namespace MultiWheelC.Avoidance.GeneralAvoid
{
    /// <summary>
    /// Inputs and tunables arrive as delegates the host binds before calling Run. Those invoked
    /// without a null check throw inside the loop's try when unbound, so that cycle is logged and
    /// retried instead of producing a limit.
    /// </summary>
    public class GeneralAvoidance
    {
        /// <summary>
        /// Serves as the sweep step along the motion in GeneratePoints and, when a nonzero area is
        /// chosen, as the distance at or below which a point's d value is left out of the review
        /// contour.
        /// </summary>
        private const float LinearStep = 10;
        /// <summary>
        /// Doubles as the dead band below which |w| counts as no rotation, as the angular step of a
        /// pure rotation sweep, and as the |w| above which RotateAreaChoose replaces AreaChoose.
        /// </summary>
        private const float ThStep = 3;
        /// <summary>
        /// Caps the elapsed seconds fed into one recovery step: with a target speed of 1.0, one
        /// step adds at most 1.0 / 5 * 0.05 = 0.01.
        /// </summary>
        private const double MaxConfiguredRecoveryStepSeconds = 0.05;
        /// <summary>
        /// Written to thresSpeed whenever no obstacle limit applies: automatic control off, no
        /// active source without review, or recovery having reached the target speed.
        /// </summary>
        private const float NoLimitGaSpeed = 1f;
        
        /// <summary>
        /// Commanded velocity read once per cycle. vx and vy set the sweep direction and, in the
        /// group branch, pick the f/b/l/r suffixes; w sets the rotation.
        /// </summary>
        public Func<float> SendVx = null;
        public Func<float> SendVy = null;
        public Func<float> SendW = null;
        /// <summary>
        /// When true, neither the contour count nor the group names can trigger stop or slow, but a
        /// review Holding decision still stops.
        /// </summary>
        public Func<bool> ShieldObstacle = null;
        /// <summary>
        /// 冗余障碍盾牌：true 则轮胎(GaTire)障碍不参与本周期 GA 压速（与 ShieldObstacle 同语义）；
        /// 仅作用于 GeneralAvoidSourceNames 中名称含 gatire 的源。默认 false（兼容未显式绑定的场景）。
        /// </summary>
        public Func<bool> ShieldGaTire = () => false;
        /// <summary>冗余障碍盾牌：true 则主雷达(GaMain)障碍不参与本周期 GA 压速。</summary>
        public Func<bool> ShieldGaMain = () => false;
        /// <summary>
        /// Zero selects the gaStop/gaSlow point-counting path. Any other value is passed as a group
        /// name to GetGroupGeneralAvoidSsc, and the returned names decide stop and slow.
        /// </summary>
        public Func<int> AreaChoose = null;

        /// <summary>
        /// 旋转专用区域选择（仅 |w| 大于 ThStep 时使用）。
        /// </summary>
        public Func<int> RotateAreaChoose = () => 0;

        /// <summary>
        /// The speed the recovery ramp climbs toward after MaxSpeed caps it; GeneratePoints
        /// receives the uncapped value and uses it to scale the slow sweep.
        /// </summary>
        public Func<float> TargetSpeed = null;
        public Func<float> StopDistance = null;
        public Func<float> SlowDistance = null;
        public Func<float> SlowPow = null;
        /// <summary>
        /// Amounts subtracted from thresSpeed on each accepted stop hit or group-path slow hit. The
        /// result is clamped at 0, and the slow case also floors it at 0.1.
        /// </summary>
        public Func<float> ObstacleStopDec = null;
        public Func<float> ObstacleSlowDec = null;
        public Func<float> InflationFactor = null;
        public Func<float> RotateStopFac = null;
        public Func<float> RotateSlowFac = null;
        /// <summary>
        /// When true, no lidar source is read, so no points are collected and review gets no
        /// sources; only a review decision or recovery can change the limit.
        /// </summary>
        public Func<bool> GhostMode = null;
        /// <summary>
        /// Milliseconds after the last hit that restarts the wait before the limit may recover;
        /// during that window Starting receives true.
        /// </summary>
        public Func<int> RecoveryTime = () => 2000;
        /// <summary>
        /// 恢复加速率的速度上限（单位 m/s）。仅影响恢复/加速阶段；触发 Stop/Slow 与障碍减速不受影响。
        /// </summary>
        public Func<float> MaxSpeed = () => 1.0f;
        /// <summary>
        /// Checked first each cycle. When false, the limit is released to NoLimitGaSpeed, and the
        /// trigger and review state are reset on the first such cycle after control was on.
        /// </summary>
        public Func<bool> AutoControl = null;

        /// <summary>
        /// Returning true runs the cycle without StopReview, which brings back the fixed 50 ms
        /// sleep and the raw judgments.
        /// </summary>
        internal Func<bool> BypassReview { get; set; }
        /// <summary>
        /// Used unless BypassReview is true. Switching to or away from it ends the previous
        /// automatic session and clears both rate fences.
        /// </summary>
        internal GaReviewRuntime StopReview { get; set; }
        /// <summary>
        /// Receives true while a hit's RecoveryTime window is still running, and false when
        /// recovery steps happen or automatic control is dropped.
        /// </summary>
        public Action<bool> Starting = null;
        /// <summary>Run's loop ends once this turns false, so a newer avoidance thread writes alone.</summary>
        internal Func<bool> Running { get; set; } = () => true;
        /// <summary>
        /// Returns (stop, slow) outlines, each the union of cart rectangles placed along the motion
        /// path, as integer points with the union's final coordinate dropped. While moving, the
        /// footprint advances in LinearStep steps up to the stop or slow distance and turns by
        /// thStepLength each step. In pure rotation it turns in ThStep steps over a range of 30 for
        /// stop and 60 for slow.
        /// </summary>
        private (Point[], Point[]) GeneratePoints(float vx, float vy, float w, float targetSpeed, float cartWidth, float cartLength, float stopDistance, float slowDistance, bool trigger, float fac = 0)
        {
            #region 生成限速区域

            // Small rates fall in the dead band: with ThStep 3, w = 2.5 becomes 0 and the sweep is
            // a straight line.
            if (Math.Abs(w) < ThStep) w = 0;
            
            float absLinearV = (float)Math.Sqrt(vx * vx + vy * vy);
            // No motion yields two empty arrays, which PublishContour turns into two-element
            // placeholders.
            if (absLinearV == 0 && w == 0) return ([], []);
            double speedDirection = Math.Atan2(vy, vx);

            Foundation.Chronicle.Toast($"absLinearV:{absLinearV:f1}, LinearStep:{LinearStep:f1}, ThStep:{ThStep:f1}, w:{w:f1}", "GeneralAvoidance-thStepLength");
            
            // While moving, the turn per step scales with w over speed. In pure rotation, each
            // step turns a full ThStep in the sign of w, so w = -10 gives -3.
            float thStepLength = absLinearV > 0 ? 0.01f / absLinearV * w : ThStep * Math.Sign(w);
            // Limits the linear sweep. The 0.0001 keeps the division finite at w = 0, where the
            // cap becomes too large to bind. With |w| = 10 and speed 0.5, the cap is about 175 /
            // 10 * 0.5 * 1000 = 8750.
            float maxDistance = 175 / (Math.Abs(w) + 0.0001f) * absLinearV * 1000;
            // Cart footprint centred on the origin, as a closed ring whose fifth vertex repeats
            // the first, as LinearRing requires.
            List<Vector2> init = [
                new Vector2(-cartLength / 2, cartWidth / 2),
                new Vector2(cartLength / 2, cartWidth / 2),
                new Vector2(cartLength / 2, -cartWidth / 2),
                new Vector2(-cartLength / 2, -cartWidth / 2),
                new Vector2(-cartLength / 2, cartWidth / 2)
            ];
            // Seeds the union with the rest footprint, so the outline always covers the cart
            // itself.
            List<Geometry> polys = [new Polygon(new LinearRing(init.Select(p => new Coordinate(p.X, p.Y)).ToArray()))];
            float deltaThUpper = 0;
            // The angular range matters only for pure rotation, because a moving sweep is bounded
            // by distance.
            if (vx == 0 && vy == 0 && w != 0) deltaThUpper = 30;
            else deltaThUpper = 5;

            // Appends one moved footprint per step to polys. The loop runs while the accumulated
            // amount is at or below the range, so it takes one step beyond it: a range of 500 with
            // step 10 gives 51 steps, and a range of 30 with step 3 gives 11.
            void GenerateAll(float distanceRange, float thRange)
            {
                float loopTh = 0;
                float loopDistance = 0;
                var tsCenter = Tuple.Create(0f, 0f, 0f);
                // The sweep never exceeds maxDistance, which shortens it as rotation grows
                // relative to speed.
                if (distanceRange > maxDistance) distanceRange = maxDistance;
                if (absLinearV > 0)
                {
                    while (loopDistance <= distanceRange)
                    {
                        loopDistance += LinearStep;
                        GenerateSingle(LinearStep, thStepLength);
                    }

                    if (loopDistance < distanceRange)
                    {
                        GenerateSingle(distanceRange - loopDistance, thStepLength);
                        loopDistance = distanceRange;
                    }
                }
                else
                {
                    while (loopTh <= thRange)
                    {
                        loopTh += ThStep;
                        GenerateSingle(0, thStepLength);
                    }
                
                    if (loopTh < thRange)
                    {
                        GenerateSingle(0, thRange - loopTh);
                        loopTh = thRange;
                    }
                }

                return;

                void GenerateSingle(float linearStep, float thStep)
                {
                    // speedDirection is computed once, so each step moves the running pose the
                    // same distance along the same direction plus the turn; the footprint corners
                    // are then placed at that pose.
                    tsCenter = CommonMath.Transform2D(tsCenter,
                        Tuple.Create(linearStep * (float)Math.Cos(speedDirection),
                            linearStep * (float)Math.Sin(speedDirection), thStep));
                    var points = init.Select(p =>
                    {
                        var tmp = CommonMath.Transform2D(tsCenter, Tuple.Create(p.X, p.Y, 0f));
                        return new Vector2(tmp.Item1, tmp.Item2);
                    }).ToList();
                
                    polys.Add(new Polygon(new LinearRing(points.Select(p => new Coordinate(p.X, p.Y)).ToArray())));
                }
            }
            #endregion

            #region 生成最大投影点
            GenerateAll(stopDistance, deltaThUpper);

            // Merges the overlapping rectangles into one geometry. Its Coordinates lists the
            // vertices of every ring and becomes the stop outline.
            Geometry overallPolygon = CascadedPolygonUnion.Union(polys);

            List<Vector2> stopPoints = overallPolygon.Coordinates.Select(p => new Vector2((float)p.X, (float)p.Y)).ToList();
            float slowDistanceExtend = absLinearV / targetSpeed < 1 ? slowDistance * absLinearV / targetSpeed : slowDistance;
            // Example: a stop distance of 500 and a slow distance of 400 give a slow sweep of 650.
            if (slowDistance <= stopDistance) slowDistanceExtend = stopDistance + 150;
            // The slow sweep restarts from the rest footprint and uses twice the angular range of
            // the stop sweep. A slow distance no longer than the stop distance is extended past it.
            polys = [new Polygon(new LinearRing(init.Select(p => new Coordinate(p.X, p.Y)).ToArray()))];
            GenerateAll(slowDistance <= stopDistance ? slowDistanceExtend : slowDistance, deltaThUpper * 2);
            overallPolygon = CascadedPolygonUnion.Union(polys);

            List<Vector2> slowPoints = overallPolygon.Coordinates.Select(p => new Vector2((float)p.X, (float)p.Y)).ToList();
            #endregion

            #region 实现
            // Count - 1 drops the last coordinate, which for a single ring repeats the first. The
            // guards stop an empty list from giving a negative array size.
            int length1 = slowPoints.Count - 1;
            int length2 = stopPoints.Count - 1;
            if (slowPoints.Count == 0) {
                length1 = 0;
            }
            if (stopPoints.Count == 0) {
                length2 = 0;
            }
            Point[] point1 = new Point[length1];
            Point[] point2 = new Point[length2];
            for (int i = 0; i < length1; i++)
            {
                point1[i] = new Point((int)slowPoints[i].X, (int)slowPoints[i].Y);
            }

            for (int i = 0; i < length2; i++)
            {
                point2[i] = new Point((int)stopPoints[i].X, (int)stopPoints[i].Y);
            }
            // Stop comes first and slow second, matching the deconstruction in Run.
            return (point2, point1);
            #endregion
        }

        /// <summary>
        /// The rear lidars skipped during fleet formation are exactly the GaMain sources, so the
        /// main shield and the fleet skip act on the same names.
        /// </summary>
        private static bool IsFleetSkippedRearLidar(string name) => IsGaMainSource(name);

        internal static bool IsGaTireSource(string name) =>
            name.IndexOf("gatire", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Matches any name containing gamain, ignoring case, plus two rear names compared exactly.
        /// </summary>
        internal static bool IsGaMainSource(string name) =>
            name.IndexOf("gamain", StringComparison.OrdinalIgnoreCase) >= 0
            || name.Equals("gaRear2d", StringComparison.OrdinalIgnoreCase)
            || name.Equals("gaRear", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An empty scan counts as a trusted clear view only from a Ga2D stat with valid ground and
        /// zero scan points; Run counts any other empty source as untrusted.
        /// </summary>
        private static bool IsGa2DTrustedClearEmpty(Lidar2DStat lidarStat)
        {
            Ga2D.Ga2DStat stat = lidarStat as Ga2D.Ga2DStat;
            return stat != null && stat.GroundValid && stat.ScanPointCount == 0;
        }

        /// <summary>
        /// Writes the empty-scan counters to the pilot singleton and does nothing when there is no
        /// pilot.
        /// </summary>
        private static void PublishGaEmptyDiag(int mergePoints, int trustedClear, int untrusted, bool sticky)
        {
            PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
            if (pilot == null) return;
            pilot.GaMergePointCount = mergePoints;
            pilot.GaTrustedClearEmpty = trustedClear;
            pilot.GaUntrustedEmpty = untrusted;
            pilot.GaEmptySticky = sticky;
        }

        /// <summary>
        /// Writes pts to the region as a flat x,y array that never shrinks below the region's
        /// previous contour length, with extra slots repeating the last point. For example, 5
        /// points with a previous length of 14 fill 10 values and repeat the fifth point twice.
        /// Fewer than 3 points reset the contour to a two-element zero array.
        /// </summary>
        private static void PublishContour(GeneralAvoidSsc target, Point[] pts)
        {
            if (pts == null || pts.Length < 3)
            {
                target.contour = new float[2];
                return;
            }
            int sz = pts.Length * 2;
            int outputSize = Math.Max(sz, target.contour?.Length ?? 0);
            // Rounds an odd previous length up, so the padding loop always writes whole pairs.
            if ((outputSize & 1) != 0) outputSize++;
            float[] contourOutput = new float[outputSize];
            for (int i = 0; i < pts.Length; i++)
            {
                contourOutput[i * 2] = pts[i].X;
                contourOutput[i * 2 + 1] = pts[i].Y;
            }
            float ex = pts[pts.Length - 1].X, ey = pts[pts.Length - 1].Y;
            for (int k = pts.Length * 2; k + 1 < outputSize; k += 2)
            {
                contourOutput[k] = ex;
                contourOutput[k + 1] = ey;
            }
            target.contour = contourOutput;
        }

        /// <summary>
        /// Even-odd ray cast toward +X, where a point on any edge counts as inside. Wrapping to
        /// index 0 closes the ring, so a repeated closing vertex only adds a zero-length edge.
        /// </summary>
        private static bool IsPointInPolygon(List<Vector2> polygon, Vector2 point)
        {
            int crossings = 0;
            int count = polygon.Count;
            for (int i = 0; i < count; i++)
            {
                Vector2 v1 = polygon[i];
                Vector2 v2 = polygon[(i + 1) % count];
                if (IsPointOnLineSegment(v1, v2, point)) return true;
                if ((v1.Y > point.Y) != (v2.Y > point.Y))
                {
                    // This branch runs only when the endpoints lie on opposite sides of point.Y,
                    // so v2.Y - v1.Y is never zero here.
                    float slope = (v2.X - v1.X) / (v2.Y - v1.Y);
                    float crossX = v1.X + slope * (point.Y - v1.Y);
                    if (point.X < crossX) crossings++;
                }
            }
            return crossings % 2 != 0;
        }

        /// <summary>
        /// The cross product must be within float.Epsilon, so only practically exact collinearity
        /// counts. The dot product must then lie between 0 and the squared length, which puts the
        /// point between the endpoints.
        /// </summary>
        private static bool IsPointOnLineSegment(Vector2 v1, Vector2 v2, Vector2 point)
        {
            float cross = (point.Y - v1.Y) * (v2.X - v1.X) - (point.X - v1.X) * (v2.Y - v1.Y);
            if (Math.Abs(cross) > float.Epsilon) return false;
            float dot = (point.X - v1.X) * (v2.X - v1.X) + (point.Y - v1.Y) * (v2.Y - v1.Y);
            if (dot < 0) return false;
            float squaredLength = (v2.X - v1.X) * (v2.X - v1.X) + (v2.Y - v1.Y) * (v2.Y - v1.Y);
            return dot <= squaredLength;
        }

        /// <summary>
        /// Blocks the calling thread. It polls every 100 ms until both gaStop and gaSlow exist and
        /// sets them up, then loops until Running returns false, writing the limit into thresSpeed.
        /// On cycles that write a limit, outputConfirmed receives the cycle's start time and the
        /// current UTC time.
        /// </summary>
        public void Run(string generalAvoidSourceNames, ref float thresSpeed, Action<DateTime, DateTime> outputConfirmed = null)
        { 
            GeneralAvoidSsc stopSsc = null;
            GeneralAvoidSsc slowSsc = null;
            List<Component> maskList = null;
            bool hasMaskList = false;
            while (true)
            {
                stopSsc = Configuration.conf.layout.FindByName<GeneralAvoidSsc>("gaStop");
                slowSsc = Configuration.conf.layout.FindByName<GeneralAvoidSsc>("gaSlow");
                if(slowSsc == null || stopSsc == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                else
                {
                    break;
                }
            }
            var chassis = Configuration.conf.layout.chassis;
            // Both regions join group 0 with their role, take the configured sources and sit at
            // the chassis origin. Then capture is called on them and on every other
            // GeneralAvoidSsc.
            stopSsc.group = ["0" , "stop"];
            slowSsc.group = ["0" , "slow"];
            slowSsc.usingSources = generalAvoidSourceNames;
            stopSsc.usingSources = generalAvoidSourceNames;
            stopSsc.x = 0;
            stopSsc.y = 0;
            slowSsc.x = 0;
            slowSsc.y = 0;
            stopSsc.capture();
            slowSsc.capture();
            var layouts = Configuration.conf.layout.components.OfType<GeneralAvoidSsc>();
            foreach (var layout in layouts)
            {
                if (layout == stopSsc || layout == slowSsc) {
                    continue;
                }
                layout.capture();
            }

            // State kept across cycles: wasTriggered records that automatic control was on,
            // delayCounter marks a hit since the last recovery step, preTime is the last hit that
            // restarts the recovery wait, and outputDateTime anchors the recovery ramp's elapsed
            // time.
            bool wasTriggered = false;
            bool delayCounter = false;
            DateTime preTime = DateTime.MinValue;
            DateTime outputDateTime = DateTime.Now;
            // Timestamps of the last accepted stop and slow decrements, read by CanAccept, where 0
            // means none yet.
            long reviewStopFence = 0;
            long reviewSlowFence = 0;
            GaReviewRuntime activeReview = null;

            #region 素数方案初始化

            int stride = 1;
            int offset = 0;
            int sampleCount = 0;
            int[] primes = { 13, 17, 19, 23, 29, 31 };
            #endregion

            // 选取不整除采样点数量的素数作为步长，使遍历顺序被打散但不重复
            void InitSampling(int number)
            {
                // Because each candidate is prime, one that does not divide number is coprime to
                // it, so SampleIndex visits every index exactly once. Example: 10 points pick 13
                // and visit 1, 4, 7, 0, 3 and so on. If every prime divides number, including
                // number 0, stride 1 and offset 0 keep the plain order.
                stride = 1;
                offset = 0;
                sampleCount = number;
                foreach (int prime in primes)
                {
                    if (number % prime != 0)
                    {
                        stride = prime;
                        offset = 11;
                        break;
                    }
                }
            }

            // 计算打散后的真实点的序号
            int SampleIndex(int index) => (index * stride + offset) % sampleCount;

            // 复核启用时，同一类降速步之间至少间隔 50 ms
            bool CanAccept(ref long previous)
            {
                // Without a review runtime, every decrement is accepted and no timestamp is kept.
                if (activeReview == null) return true;
                long now = Stopwatch.GetTimestamp();
                if (previous != 0 && Stopwatch.GetElapsedTime(previous, now).TotalMilliseconds < 50)
                    return false;
                previous = now;
                return true;
            }

            while (Running())
            {
                try
                {
                    // The review runtime paces the cycle when active; otherwise a fixed 50 ms
                    // sleep does.
                    if (activeReview == null) Thread.Sleep(50);
                    else activeReview.Wait();
                    DateTime cycleStartUtc = DateTime.UtcNow;
                    GaReviewRuntime requestedReview = BypassReview?.Invoke() == true
                        ? null
                        : StopReview;
                    // Resetting both fences on a switch keeps the new runtime from being
                    // rate-limited by the old timestamps.
                    if (!ReferenceEquals(activeReview, requestedReview))
                    {
                        activeReview?.EndAutomaticSession();
                        activeReview = requestedReview;
                        reviewStopFence = reviewSlowFence = 0;
                    }

                    // Releasing control writes no limit every cycle, but the reset of review
                    // session, timers and diagnostics runs only once, on the first cycle after
                    // control was on.
                    if(!AutoControl())
                    {
                        thresSpeed = NoLimitGaSpeed;
                        outputConfirmed?.Invoke(cycleStartUtc, DateTime.UtcNow);
                        if (wasTriggered)
                        {
                            activeReview?.EndAutomaticSession();
                            delayCounter = false;
                            preTime = DateTime.MinValue;
                            outputDateTime = DateTime.Now;
                            reviewStopFence = reviewSlowFence = 0;
                            PublishGaEmptyDiag(0, 0, 0, sticky: false);
                            Starting?.Invoke(false);
                        }
                        wasTriggered = false;
                        continue;
                    }
                    else
                    {
                        wasTriggered = true;
                    }

                    float vx = SendVx();
                    float vy = SendVy();
                    float w = SendW();
                    int areaChoose = AreaChoose();
                    // |w| > ThStep 时改用独立的旋转区域选择
                    if (Math.Abs(w) > ThStep) areaChoose = RotateAreaChoose();
                    float targetSpeed = TargetSpeed();
                    float cartLength = chassis.length;
                    float cartWidth = chassis.width;
                    float fac = InflationFactor();
                    List<PointF> totalPoints = [];
                    PointF[] slowContour = slowSsc.getContour();
                    PointF[] stopContour = stopSsc.getContour();
                    // Review sources are collected only while a review runtime is active. A
                    // nonzero area also asks it for configured areas and for the extra geometry
                    // source names they need.
                    List<GaReviewRuntime.Source> reviewSources = activeReview == null
                        ? null : [];
                    GaReviewRuntime.Area[] reviewAreas = null;
                    HashSet<string> reviewGeometryNames = null;
                    if (activeReview != null && areaChoose != 0)
                    {
                        reviewAreas = GaReviewRuntime.ConfiguredAreas(
                            areaChoose, vx, vy, out reviewGeometryNames);
                    }
                    bool reviewOnlyEmpty = false;
                    bool reviewedEmpty = false;

                    if (!GhostMode())
                    {
                        // With review active, names are trimmed, deduplicated and extended with
                        // the review geometry names. Without review, a repeated name is read again
                        // and adds its points twice.
                        IEnumerable<string> sourceNames = generalAvoidSourceNames.Split(',');
                        if (activeReview != null) sourceNames = sourceNames
                            .Select(name => name.Trim()).Distinct(StringComparer.Ordinal);
                        if (reviewGeometryNames != null) sourceNames = sourceNames.Union(
                            reviewGeometryNames, StringComparer.Ordinal);
                        // 仅车队活跃时跳过后部主雷达源。
                        bool fleetActive = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self?.FleetFormationActive ?? false;
                        // 冗余盾牌：轮胎(GaTire)/主雷达(GaMain) 各自留出的判定抑制条件（每轮评估一次）。
                        bool skipGaTire = ShieldGaTire?.Invoke() ?? false;
                        bool skipGaMain = ShieldGaMain?.Invoke() ?? false;
                        int activeSourceCount = 0;
                        int trustedEmpty = 0, invalidEmpty = 0;
                        var activeSources = new List<string>();
                        // Each name must pass the fleet and shield filters before it counts as
                        // active, so a shielded or skipped source neither adds points nor counts
                        // as empty.
                        foreach (string name in sourceNames)
                        {
                            string n = name.Trim();
                            if (n.Length == 0) continue;
                            if (fleetActive && IsFleetSkippedRearLidar(n)) continue;
                            // GA 压速面冗余盾牌：对应源被盾牌则本周期不纳入点云与区域采集。
                            if (IsGaTireSource(n) && skipGaTire) continue;
                            if (IsGaMainSource(n) && skipGaMain) continue;
                            activeSourceCount++;
                            activeSources.Add(n);
                            Lidar2D lidar = Configuration.conf.layout.FindByName<Lidar2D>(n);
                            // A missing lidar or missing status counts as an untrusted empty
                            // source.
                            if (lidar == null)
                            {
                                invalidEmpty++;
                                continue;
                            }
                            Lidar2DStat lidarStat = lidar.getStatus() as Lidar2DStat;
                            if (lidarStat == null)
                            {
                                invalidEmpty++;
                                continue;
                            }
                            // Only Ga2D lidars take part in review; other lidars still feed
                            // totalPoints.
                            Ga2D reviewLidar = activeReview == null ? null : lidar as Ga2D;
                            if (reviewLidar != null)
                                activeReview.Subscribe(reviewLidar);
                            Ga2D.FrameSnapshot reviewed = reviewLidar == null
                                ? null
                                : ((Ga2D.Ga2DStat)lidarStat).LastCompletedFrame;
                            long acquisitionTick = reviewLidar == null ? 0L : Volatile.Read(ref lidarStat.lidar_tick);
                            LidarPoint2D[] lidarFrame = Volatile.Read(ref lidarStat.lastFrame);
                            List<PointF> reviewSourceContour = reviewSources == null ? null : [];
                            if (reviewSources != null)
                            {
                                // The reviewed snapshot is kept only if it comes from the same
                                // tick as the frame just read and neither the tick nor the frame
                                // changed during the reads. Otherwise the source joins review
                                // without a snapshot.
                                bool reviewMatchesAtomicFrame = reviewed is not null
                                    && reviewed.OutputTick == acquisitionTick
                                    && lidarFrame is not null
                                    && acquisitionTick == Volatile.Read(ref lidarStat.lidar_tick)
                                    && ReferenceEquals(lidarFrame, Volatile.Read(ref lidarStat.lastFrame));
                                if (!reviewMatchesAtomicFrame)
                                    reviewed = null;
                                reviewSources.Add(new GaReviewRuntime.Source(n, reviewLidar, reviewed, reviewSourceContour));
                            }
                            // An empty frame is counted as trusted clear or untrusted and adds no
                            // points.
                            if (lidarFrame == null || lidarFrame.Length == 0)
                            {
                                if (IsGa2DTrustedClearEmpty(lidarStat))
                                    trustedEmpty++;
                                else
                                    invalidEmpty++;
                                continue;
                            }
                            foreach (LidarPoint2D point in lidarFrame)
                            {
                                // Each point is moved from the lidar's pose into the chassis frame
                                // before it joins totalPoints, which every judgment in the cycle
                                // shares.
                                Tuple<float, float, float> transformed =
                                    LessMath.Transform2D(
                                        Tuple.Create(lidar.x, lidar.y, lidar.th),
                                        Tuple.Create(point.x, point.y, 0f));
                                PointF pointF = new PointF { X = transformed.Item1, Y = transformed.Item2 };
                                totalPoints.Add(pointF);
                                // With a nonzero area, points whose d is at most LinearStep stay
                                // in totalPoints but are left out of this source's review contour.
                                if (areaChoose != 0 && point.d <= LinearStep)
                                    continue;
                                reviewSourceContour?.Add(pointF);
                            }
                        }
                        string usedSources = string.Join(",", activeSources);
                        // The regions report only the sources that passed the filters this cycle.
                        slowSsc.usingSources = usedSources;
                        stopSsc.usingSources = usedSources;
                        // When every source is filtered out, the limit is released unless review
                        // is active; with review, its decision decides whether to release it.
                        if (activeSourceCount == 0)
                        {
                            PublishGaEmptyDiag(0, trustedEmpty, invalidEmpty, sticky: false);
                            if (activeReview == null)
                            {
                                thresSpeed = NoLimitGaSpeed;
                                outputConfirmed?.Invoke(cycleStartUtc, DateTime.UtcNow);
                                continue;
                            }
                            reviewOnlyEmpty = true;
                        }
                        // When no points were collected, the emptiness is sticky if any source was
                        // untrusted or none reported a trusted clear view. Without review, a
                        // sticky cycle ends here and thresSpeed keeps its previous value. A cycle
                        // whose empty sources were all trusted clear goes on and finds no hits.
                        if (totalPoints.Count == 0 && !reviewOnlyEmpty)
                        {
                            bool sticky = invalidEmpty > 0 || trustedEmpty == 0;
                            PublishGaEmptyDiag(0, trustedEmpty, invalidEmpty, sticky);
                            if (sticky && activeReview == null) continue;
                            reviewedEmpty = sticky;
                        }
                        else
                        {
                            PublishGaEmptyDiag(totalPoints.Count, trustedEmpty, invalidEmpty, sticky: false);
                        }
                    }
                    else
                    {
                        PublishGaEmptyDiag(0, 0, 0, sticky: false);
                    }

                    Foundation.Chronicle.Toast($"vx:{vx:f1} vy:{vy:f1} w:{w:f1}", "GeneralAvoidance-vxyw");
                    
                    (Point[] stopPoint, Point[] slowPoint) = GeneratePoints(vx, vy, w, targetSpeed, cartWidth, cartLength, StopDistance(), SlowDistance(), delayCounter, fac);
                    
                    Foundation.Chronicle.Toast($"stopPoint.Length:{stopPoint.Length} slowPoint:{slowPoint.Length}",
                        "GeneralAvoidance-Point");

                    PublishContour(stopSsc, stopPoint);
                    PublishContour(slowSsc, slowPoint);
                    GaReviewRuntime.Decision? review = null;
                    if (activeReview != null)
                    {
                        // Mask regions are passed to review only on the contour path; the group
                        // path passes none.
                        PointF[][] reviewMasks = areaChoose != 0 ? [] : Configuration.conf.layout.components
                            .OfType<GeneralAvoidSsc>()
                            .Where(region => region.group is ["0", "gaMask", ..])
                            .Select(region => region.getContour()).ToArray();
                        // Without configured areas, review judges the stop and slow contours read
                        // at the start of this cycle, each with its thresDot, and the flag is true
                        // only for the stop area.
                        GaReviewRuntime.Area[] decisionAreas = reviewAreas ?? [
                            new(stopContour, stopSsc.thresDot, true, null),
                            new(slowContour, slowSsc.thresDot, false, null),
                        ];
                        var decision = activeReview.Evaluate(
                            reviewSources, decisionAreas, reviewMasks,
                            cartLength / 2f, cartWidth / 2f, vx, vy, w,
                            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        review = decision;
                        // If every source was filtered out and review holds nothing, the limit is
                        // released and the cycle ends.
                        if ((!decision.Holding && !decision.HoldingSlow) && reviewOnlyEmpty)
                        {
                            activeReview.ObserveLimit(null, thresSpeed);
                            thresSpeed = NoLimitGaSpeed;
                            outputConfirmed?.Invoke(cycleStartUtc, DateTime.UtcNow);
                            continue;
                        }
                        // On a sticky empty cycle under review, thresSpeed stays unchanged unless
                        // review still reports a stop or a held slow.
                        if (reviewedEmpty
                            && !decision.Stop && !decision.HoldingSlow)
                        {
                            activeReview.ObserveLimit(null, thresSpeed);
                            continue;
                        }
                    }

                    string reviewReason = null;
                    // The cap affects only the recovery ramp; GeneratePoints has already received
                    // the uncapped value.
                    targetSpeed = Math.Min(targetSpeed, MaxSpeed());
                    if (areaChoose == 0)
                    {
                        // Masks are regions in group 0 whose second group entry is gaMask, and the
                        // contour count ignores points inside any of them.
                        maskList = Configuration.conf.layout.components.FindAll(layout =>
                        {
                            return layout is GeneralAvoidSsc && layout.group is { Length: >= 2 } &&
                                   layout.group[0] == "0" && layout.group[1] == "gaMask";
                        });
                        Foundation.Chronicle.Toast(
                            $"mask?{maskList is { Count: > 0 }}, disable?{ShieldObstacle()}",
                            "GeneralAvoidance-condition");
                        Foundation.Chronicle.Toast($"areaChoose = {areaChoose}", "GeneralAvoidance-areaChoose");
                        hasMaskList = maskList is { Count: > 0 };
                        // A review Holding stops even when ShieldObstacle is set. Otherwise, a
                        // review decision's Stop replaces the raw count, and the raw count runs
                        // only when there is no decision.
                        if (review?.Holding == true
                            || (!ShieldObstacle() && (review?.Stop
                                ?? JudgeOrNotInSingle(false, false, out _))))
                        {
                            Foundation.Chronicle.Toast("stop!", "GeneralAvoidance-trigger");
                            reviewReason = review?.Holding == true ? "复核停车" : "原始停车";
                            // Each accepted stop lowers the limit by ObstacleStopDec, so repeated
                            // hits walk it down to 0. Rejected steps still refresh preTime and
                            // delayCounter, so the recovery wait restarts on every hit.
                            if (CanAccept(ref reviewStopFence))
                            {
                                thresSpeed = Math.Max(0f, thresSpeed - ObstacleStopDec());
                                if (outputConfirmed == null) {} else outputConfirmed(cycleStartUtc, DateTime.UtcNow);
                            }
                            preTime = DateTime.Now;
                            delayCounter = true;
                        }
                        else if (!ShieldObstacle() && (review?.Slow
                                     ?? JudgeOrNotInSingle(true, true, out _)))
                        {
                            Foundation.Chronicle.Toast("slow!", "GeneralAvoidance-trigger");
                            reviewReason = review?.HoldingSlow == true ? "复核慢行" : "原始慢行";
                            // The contour-path slow sets the limit to exactly 0.1, whatever its
                            // previous value, without the rate fence; after stops have driven it
                            // to 0, a slow hit raises it to 0.1.
                            thresSpeed = 0.1f;
                            if (outputConfirmed == null) {} else outputConfirmed(cycleStartUtc, DateTime.UtcNow);
                            preTime = DateTime.Now;
                            delayCounter = true;
                        }
                        else if ((DateTime.Now - preTime).TotalMilliseconds > RecoveryTime())
                        {
                            if (delayCounter)
                            {
                                outputDateTime = DateTime.Now;
                            }

                            delayCounter = false;
                            if (Math.Abs(targetSpeed) > Math.Abs(thresSpeed))
                            {
                                thresSpeed = Math.Min(targetSpeed,
                                    thresSpeed + targetSpeed / 5 * (float)Math.Clamp((DateTime.Now - outputDateTime).TotalSeconds,
                                        0,
                                        MaxConfiguredRecoveryStepSeconds));
                                if (outputConfirmed == null) {} else outputConfirmed(cycleStartUtc, DateTime.UtcNow);
                            }
                            else
                            {
                                thresSpeed = NoLimitGaSpeed;
                                if (outputConfirmed == null) {} else outputConfirmed(cycleStartUtc, DateTime.UtcNow);
                            }
                        
                            Starting?.Invoke(false);
                            outputDateTime = DateTime.Now;
                        }
                        else if ((DateTime.Now - preTime).TotalMilliseconds <= RecoveryTime())
                        {
                            Starting?.Invoke(true);
                        }
                    }
                    else
                    {
                        // Group names are fetched only when there is no review decision, and only
                        // then does the ?? fall back to JudgeOrNotInDouble.
                        string[] ls = review == null
                            ? GeneralAvoidSsc.GetGroupGeneralAvoidSsc(new[]{areaChoose.ToString()})
                            : null;
                        if (review?.Holding == true
                            || (!ShieldObstacle()
                                && (review?.Stop ?? JudgeOrNotInDouble("stop"))))
                        {
                            reviewReason = review?.Holding == true ? "复核停车" : "原始停车";
                            if (CanAccept(ref reviewStopFence))
                            {
                                thresSpeed = Math.Max(0f, thresSpeed - ObstacleStopDec());
                                if (outputConfirmed == null) {} else outputConfirmed(cycleStartUtc, DateTime.UtcNow);
                            }
                            preTime = DateTime.Now;
                            delayCounter = true;
                        }
                        else if (!ShieldObstacle()
                            && (review?.Slow ?? JudgeOrNotInDouble("slow")))
                        {
                            reviewReason = review?.HoldingSlow == true ? "复核慢行" : "原始慢行";
                            // The group-path slow lowers the limit by ObstacleSlowDec but not
                            // below 0.1, and leaves preTime unchanged, so the recovery wait still
                            // runs from the last stop hit.
                            if (CanAccept(ref reviewSlowFence))
                            {
                                thresSpeed = Math.Max(0f, thresSpeed - ObstacleSlowDec());
                                thresSpeed = Math.Max(thresSpeed, 0.1f);
                                if (outputConfirmed == null) {} else outputConfirmed(cycleStartUtc, DateTime.UtcNow);
                            }
                            delayCounter = true;
                        }
                        else if ((DateTime.Now - preTime).TotalMilliseconds > RecoveryTime())
                        {
                            // Here the first cycle after a hit adds zero seconds through
                            // delayCounter instead of resetting the anchor first; the anchor then
                            // moves to now.
                            DateTime recoveryNow = DateTime.Now;
                            // A negative wall-clock step must not become a negative acceleration factor.
                            float recoverySeconds = delayCounter
                                ? 0f
                                : (float)Math.Clamp((recoveryNow - outputDateTime).TotalSeconds,
                                    0,
                                    MaxConfiguredRecoveryStepSeconds);
                            delayCounter = false;
                            if (Math.Abs(targetSpeed) > Math.Abs(thresSpeed))
                            {
                                thresSpeed = Math.Min(targetSpeed,
                                    thresSpeed + targetSpeed / 5 * recoverySeconds);
                                if (outputConfirmed == null) {} else outputConfirmed(cycleStartUtc, DateTime.UtcNow);
                            }
                            else
                            {
                                thresSpeed = NoLimitGaSpeed;
                                if (outputConfirmed == null) {} else outputConfirmed(cycleStartUtc, DateTime.UtcNow);
                            }
                            outputDateTime = recoveryNow;
                        
                            Starting?.Invoke(false);
                        }
                        else if ((DateTime.Now - preTime).TotalMilliseconds <= RecoveryTime())
                        {
                            Starting?.Invoke(true);
                        }

                        // 按区域组名判断：通用后缀，或与当前运动方向对应的 f/b/l/r 前缀后缀
                        bool JudgeOrNotInDouble(string suffix)
                        {
                            // Example: with vx > 0 and vy < 0, a stop matches on stop, fstop or
                            // rstop. A zero component adds no prefix.
                            return ls.Contains(suffix)
                                   || (vx > 0 && ls.Contains("f" + suffix))
                                   || (vx < 0 && ls.Contains("b" + suffix))
                                   || (vy > 0 && ls.Contains("l" + suffix))
                                   || (vy < 0 && ls.Contains("r" + suffix));
                        }
                    }

                    // The review runtime receives the cycle's final limit and reason label, which
                    // is null when nothing triggered.
                    activeReview?.ObserveLimit(reviewReason, thresSpeed);

                    // 统计落入停止/慢速区域（且不在屏蔽区域内）的点数，达到 thresDot 即判定命中
                    bool JudgeOrNotInSingle(bool slowRegion, bool outputAll, out List<PointF> allPoints)
                    {
                        PointF[] contour = slowRegion ? slowContour : stopContour;
                        int thresDot = slowRegion ? slowSsc.thresDot : stopSsc.thresDot;
                        int hitCount = 0;
                        allPoints = [];
                        // An empty contour never hits. The bounding box rejects far points before
                        // the costlier mask and polygon tests. A thresDot of 0 or less makes any
                        // non-empty contour a hit.
                        if (contour == null || contour.Length == 0) return false;
                        float xMax = contour.Max(pp => pp.X);
                        float xMin = contour.Min(pp => pp.X);
                        float yMax = contour.Max(pp => pp.Y);
                        float yMin = contour.Min(pp => pp.Y);
                        // Because points are visited in the scattered order, an early stop at
                        // thresDot samples the whole point list rather than only its start.
                        InitSampling(totalPoints.Count);
                        for (int ii = 0; ii < totalPoints.Count; ii++)
                        {
                            PointF candidate = totalPoints[SampleIndex(ii)];
                            if (candidate.X > xMax || candidate.X < xMin || candidate.Y > yMax || candidate.Y < yMin)
                                continue;
                            bool masked = false;
                            if (hasMaskList)
                            {
                                foreach (GeneralAvoidSsc mask in maskList)
                                {
                                    if (LessMath.IsPointInPolygon4(mask.getContour(), candidate))
                                    {
                                        masked = true;
                                        break;
                                    }
                                }
                            }
                            if (masked) continue;
                            if (LessMath.IsPointInPolygon4(contour, candidate))
                            {
                                hitCount++;
                                if (outputAll) allPoints.Add(candidate);
                                else if (hitCount >= thresDot) break;
                            }
                        }
                        return hitCount >= thresDot;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in a cycle is logged with its stack trace, and the loop retries
                    // after 50 ms with thresSpeed left at its last value.
                    Foundation.Chronicle.Log($"GeneralAvoidance Error:{ex.Message}{ex.StackTrace}");
                    Thread.Sleep(50);
                }
            }
        }
    }
}
