/*
 * A polygon region watches named Lidar2D sources and raises an avoidance trigger when enough
 * returns fall inside it. Calling capture() once builds one closure per found lidar and registers
 * a combining action in a static table. A single background thread, started by the stat class's
 * static constructor, runs every registered action about every 50 ms. Each run counts in-region
 * points over all sources and writes the dot count, trigger flag and strength (0 to 1) into the
 * instance's stat object, which getStatus exposes and GetGroupGeneralAvoidSsc reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Sensors;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;
using FundamentalLib.Utilities;
using Foundation;

namespace MultiWheelC.Avoidance.GeneralAvoid;

public class GeneralAvoidSscStat
{
    [SensorStatusMember(name = "状态")] public string status = "未开始捕获";
    [SensorStatusMember(name = "检测点数量")] public int dots = 0;
    [SensorStatusMember(name = "已触发")] public bool triggered = false;
    [SensorStatusMember(name = "触发力度")] public float triggeredVal = 1;

    /// <summary>
    /// Keyed by region instance, so a later AddSsc for the same region replaces its action. The
    /// table is shared by every instance and the daemon thread, so every access takes the lock.
    /// </summary>
    private static readonly Dictionary<object, Action> SscDetectors = new();

    public void AddSsc(object ssc, Action act)
    {
        lock (SscDetectors) SscDetectors[ssc] = act;
    }

    /// <summary>
    /// Runs once per process, before the first stat object is created, so the daemon exists as soon
    /// as any region is constructed. The thread loops forever.
    /// </summary>
    static GeneralAvoidSscStat()
    {
        var daemon = new Thread(() =>
        {
            Console.WriteLine("GeneralAvoid-SSC daemon started.");
            while (true)
            {
                Thread.Sleep(50);
                Action[] acts;
                // The actions are copied under the lock and run outside it, so lidar processing
                // never blocks AddSsc.
                lock (SscDetectors) acts = SscDetectors.Values.ToArray();
                // One failing action is logged and skipped; the others and the loop keep running.
                foreach (var a in acts)
                    try { a(); }
                    catch (Exception e) { Console.WriteLine("* generalavoid ssc exception:" + e.FormatEx()); }
            }
        });
        daemon.Name = "GeneralAvoidSsc Tester";
        daemon.Start();
    }
}

public class GeneralAvoidSsc : Region
{
    [FieldMember(desc = "使用的 Lidar2D/Ga2D 名，逗号分隔")]
    public string usingSources = "";

    public float stopDist = 100;
    public float directionX = 1, directionY = 0;
    public int thresDot = 10;

    private readonly GeneralAvoidSscStat _stat = new();

    /// <summary>
    /// Returns the union of the groups of every triggered region that shares at least one group
    /// name with the filter. For example, filter {"A"} and a triggered region with groups {"A","B"}
    /// yields A and B, with duplicates removed. A null filter becomes empty and so matches nothing.
    /// </summary>
    public static string[] GetGroupGeneralAvoidSsc(string[] filter = null)
    {
        filter ??= Array.Empty<string>();
        return
            Configuration.conf.layout.components.OfType<GeneralAvoidSsc>()
                .Where(p => p._stat.triggered && p.group != null && p.group.Intersect(filter).Any())
                .SelectMany(p => p.group)
                .ToImmutableHashSet()
                .ToArray();
    }

    // ReSharper disable once UnusedMember.Global
    [MethodMember(name = "重置状态")]
    public void reset()
    {
        // The daemon rewrites both values on its next cycle once capture has started, so this
        // reset lasts only until then.
        _stat.triggered = false;
        _stat.triggeredVal = 0;
    }

    [MethodMember(name = "捕捉")]
    public void capture()
    {
        // Status only leaves its initial value at the end of capture and nothing shown sets it
        // back, so each region can capture once.
        if (_stat.status != "未开始捕获")
        {
            Console.WriteLine("Already detecting...");
            return;
        }

        var tempTrigger = false;
        var dotsN = 0;
        var tempVal = 0f;

        var als = new List<Action>();
        // Names are trimmed and blank entries skipped. Missing lidars are logged and left out, so
        // a region with no valid source still registers and reports zero dots.
        foreach (var src0 in usingSources.Split(','))
        {
            var src = src0.Trim();
            if (src.Length == 0) continue;
            var lidar = Configuration.conf.layout.FindByName<Lidar2D>(src);
            if (lidar == null)
            {
                Chronicle.Log($"GeneralAvoidSsc-{name}: skip missing Lidar2D '{src}'");
                continue;
            }
            als.Add(() =>
            {
                var status = (lidar.getStatus() as Lidar2DStat);
                // A lidar with no frame yet adds nothing to this cycle.
                if (status == null || status.lastFrame == null) return;

                var allPt = status.lastFrame;
                var contourPts = getContour();
                // contourMin and contourMax give the region's extent along the normalized
                // direction vector.
                var dirLen = Math.Sqrt(directionX * directionX + directionY * directionY);
                var contourMin = contourPts.Min(p => (p.X * directionX + p.Y * directionY) / dirLen);
                var contourMax = contourPts.Max(p => (p.X * directionX + p.Y * directionY) / dirLen);

                var detected =
                    allPt.Where(p =>
                    {
                        // Each return is moved from lidar-local coordinates into layout
                        // coordinates using the lidar pose. Returns with d of 10 or less are
                        // ignored.
                        var val = LessMath.Transform2D(Tuple.Create(lidar.x, lidar.y, lidar.th),
                            Tuple.Create(p.x, p.y, 0f));
                        return p.d > 10 && LessMath.IsPointInPolygon4(contourPts, new PointF(val.Item1, val.Item2));
                    });

                // detected is a lazy query, so Count and the Skip below each run the transform and
                // polygon test again.
                var detectedC = detected.Count();
                // Triggering needs strictly more than thresDot points.
                var trig = detectedC > thresDot;

                var triggeredVal = 0f;
                if (trig)
                {
                    // The point at index thresDot-1, in frame order, sets the trigger strength.
                    var thresPt = detected.Skip(thresDot - 1).First();
                    var thresPtT = LessMath.Transform2D(Tuple.Create(lidar.x, lidar.y, lidar.th),
                        Tuple.Create(thresPt.x, thresPt.y, 0f));
                    var thresPtPos = (thresPtT.Item1 * directionX + thresPtT.Item2 * directionY) / dirLen;
                    
                    // 触发值
                    var totalDistance = contourMax - contourMin - stopDist;
                    // Worked example: the contour spans 0 to 2000 along the direction and stopDist
                    // is 100, so totalDistance is 1900. A point at 1050 leaves 950, giving 1 -
                    // 950/1900 = 0.5. A point at 100 or less gives 1.
                    var distanceLeft = thresPtPos - contourMin - stopDist;
                    if (totalDistance <= 0.1 || distanceLeft <= 0.1)
                    {
                        // 太近了就认为是 1
                        triggeredVal = 1;
                    }
                    else
                    {
                        triggeredVal = 1 - (float)(distanceLeft / totalDistance);
                    }
                }

                // These captured locals are shared by all source closures: dots are summed,
                // trigger flags OR-ed and strength maxed.
                dotsN += detectedC;
                tempTrigger |= trig;
                tempVal = Math.Max(tempVal, triggeredVal);
            });
        }

        Chronicle.Log("started capture GeneralAvoidSsc-" + name);
        _stat.AddSsc(this, () =>
        {
            // Reset before each cycle so the results reflect only the current frames.
            dotsN = 0;
            tempTrigger = false;
            tempVal = 0f;
            foreach (var f in als) f();
            _stat.dots = dotsN;
            _stat.triggered = tempTrigger;
            _stat.triggeredVal = tempVal;
        });
        // Status changes only after registration, which turns away any later capture calls.
        _stat.status = "正在检测";
    }

    public override object getStatus() => _stat;
}
