using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyDance;
using MultiWheelC;
using MultiWheelC.TaskExecution;
using PilotHost;
using Robotics.Tests.MultiWheelC;

namespace Robotics.Tests.MultiWheelC.Planned;

/// <summary>001's planned motions (EM closed loop, under-car, AckermannGo, SingleRotate, charge request) as PilotHost runs them.</summary>
[Collection("PilotHost")]
public sealed class PlannedMotionTests(PilotHostFixture f)
{
    static Location Pose() => DetourInterface.getCartLocation();

    static double Distance(double x, double y) => Math.Sqrt(Math.Pow(Pose().x - x, 2) + Math.Pow(Pose().y - y, 2));

    static readonly string Experiments = Path.Combine(AppContext.BaseDirectory, "TrackingExperiments");

    static string WaitForFile(string pattern, DateTime sinceUtc, int timeoutMs)
    {
        string found = null;
        SpinWait.SpinUntil(() => (found = Directory.Exists(Experiments)
            ? Directory.GetFiles(Experiments, pattern).FirstOrDefault(p => File.GetLastWriteTimeUtc(p) >= sinceUtc)
            : null) != null, timeoutMs);
        return found;
    }

    /// <summary>Waits until the previous EM session has stopped writing its outputs, so that its cleanup is done.</summary>
    static void WaitQuiet() => SpinWait.SpinUntil(() => !Directory.Exists(Experiments)
        || Directory.GetFiles(Experiments).All(p => File.GetLastWriteTimeUtc(p) < DateTime.UtcNow.AddSeconds(-3)), 60000);

    bool Run(MovementTest test, string input)
    {
        UI.Input = new StringReader(input);
        return f.Host.RunTest(test, CancellationToken.None);
    }

    /// <summary>A point <paramref name="aheadMm"/> along the current heading, in mm.</summary>
    static (float X, float Y) Ahead(double aheadMm)
    {
        var p = Pose();
        double th = p.th * Math.PI / 180;
        return ((float)(p.x + aheadMm * Math.Cos(th)), (float)(p.y + aheadMm * Math.Sin(th)));
    }

    static void Go(AGV agv, (float X, float Y) src, int srcId, (float X, float Y) dst, int dstId) =>
        agv.AckermannGo(src.X, src.Y, srcId, dst.X, dst.Y, dstId, 1, 0.5f, false, 0, false, 0, false, 0, 0, 0);

    static bool Held(int id) { lock (SimpleAgvInterface.Stations) return SimpleAgvInterface.Stations.Contains(id); }

    /// <summary>The script calls return once their phases are queued; the task ends when those phases have ended.</summary>
    static Task Queued(Action calls) => SimpleAgvInterface.Track("AGV", calls);

    static void Done(Action calls) => Queued(calls).GetAwaiter().GetResult();

    /// <summary>Waits for the drive to end; the slowest forward speed seen more than 500 mm from both ends.</summary>
    double SlowestUntilDone(Task drive, (float X, float Y) from, (float X, float Y) to)
    {
        double slowest = double.MaxValue;
        while (!drive.IsCompleted)
        {
            if (Distance(from.X, from.Y) > 500 && Distance(to.X, to.Y) > 500) slowest = Math.Min(slowest, f.Pilot.ActualBodyVx);
            Thread.Sleep(20);
        }
        drive.GetAwaiter().GetResult();
        return slowest;
    }

    [Fact]
    public void EmClosedLoop_PlansAroundObstacleTracksToGoal_SavesCsvAndPlot()
    {
        WaitQuiet();
        var since = DateTime.UtcNow;
        var goal = Ahead(3500);
        var obstacle = Ahead(1500);
        Assert.True(Run(new EmClosedLoopMovementTest { EnableTrackingErrorPlot = true },
            $"1\n{obstacle.X:F0},{obstacle.Y + 150:F0}\n{goal.X:F0},{goal.Y:F0}\n{Pose().th:F1}\n"));
        Assert.NotNull(WaitForFile("EmClosedLoop_*.csv", since, 90000));
        // The coarse path may end within its 0.15 m goal tolerance.
        Assert.InRange(Distance(goal.X, goal.Y), 0, 200);
        Assert.NotNull(WaitForFile("EmClosedLoop_*_summary_6plots.png", since, 60000));
    }

    [Fact]
    public void UnderCar_DrivesFourMetresToFrontAxleCentre()
    {
        WaitQuiet();
        var since = DateTime.UtcNow;
        var goal = Ahead(4000);
        Assert.True(Run(new UnderCarMovementTest(), "0\n0\n"));
        Assert.NotNull(WaitForFile("EmClosedLoop_*.csv", since, 90000));
        Assert.InRange(Distance(goal.X, goal.Y), 0, 60);
    }

    [Fact]
    public void AckermannGo_DrivesToStation_ReleasesSourceKeepsTarget_ServesPathMeanwhile()
    {
        // The pilot's /getOptimizedPath on the host's HTTP server (pilot-config.json "PicoHttpPort").
        using var http = new HttpClient();
        string OptimizedPath() => http.GetStringAsync("http://127.0.0.1:18090/getOptimizedPath").GetAwaiter().GetResult();
        Assert.Equal("{\"points\":[]}", OptimizedPath());
        var src = Ahead(0);
        var dst = Ahead(2000);
        var go = Queued(() => Go(new AGV(), src, 811, dst, 812));
        Assert.True(SpinWait.SpinUntil(() => OptimizedPath().StartsWith("{\"points\":[["), 30000));
        go.GetAwaiter().GetResult();
        Assert.Equal("{\"points\":[]}", OptimizedPath());
        Assert.InRange(Distance(dst.X, dst.Y), 0, 60);
        Assert.False(Held(811));
        Assert.True(Held(812));
    }

    [Fact]
    public void AckermannQueue_SegmentAddedWhileDriving_ContinuesWithoutStopping()
    {
        // The scheduler queues the calls and runs them later; here each call's phases start at once.
        var held = new HashSet<int>();
        var runtime = AckermannHostRuntime.Create(id => { lock (held) return held.Add(id); }, id => { lock (held) held.Remove(id); });
        var s = new[] { Ahead(0), Ahead(1500), Ahead(3000), Ahead(4500) };
        var done = new List<Task>();
        void Enqueue(int i) => runtime.Enqueue(AckermannSegment.Create(s[i].X, s[i].Y, 841 + i, s[i + 1].X, s[i + 1].Y, 842 + i, 1, 0.5f, false, 0, false, 0, false, 0, 0, 0),
            (prepare, execute) => { lock (done) { done.Add(prepare()); done.Add(execute()); } });
        Enqueue(0);
        Enqueue(1);
        // The third segment arrives while the first plan runs: the runtime plans a continuation from a handoff point.
        Assert.True(SpinWait.SpinUntil(() => Distance(s[0].X, s[0].Y) > 300, 30000));
        Enqueue(2);
        Task drive;
        lock (done) drive = Task.WhenAll(done);
        double slowest = SlowestUntilDone(drive, s[0], s[3]);
        Assert.InRange(Distance(s[3].X, s[3].Y), 0, 60);
        // The continuation joined the running reference exactly: no stop at station 843.
        Assert.True(slowest > 0.1, $"stopped on the way (slowest {slowest} m/s)");
        lock (held) Assert.Equal(new[] { 844 }, held.ToArray());
    }

    [Fact]
    public void AgvAckermannGo_TwoCallsBackToBack_PassTheMiddleStationWithoutStopping()
    {
        var agv = new AGV();
        var s = new[] { Ahead(0), Ahead(1500), Ahead(3000) };
        // The second call's prepare authorizes 863 while the first drives, so the plan runs on through 862.
        var drive = Queued(() =>
        {
            Go(agv, s[0], 861, s[1], 862);
            Go(agv, s[1], 862, s[2], 863);
        });
        double slowest = SlowestUntilDone(drive, s[0], s[2]);
        Assert.InRange(Distance(s[2].X, s[2].Y), 0, 60);
        Assert.True(slowest > 0.1, $"stopped on the way (slowest {slowest} m/s)");
        Assert.False(Held(862));
        Assert.True(Held(863));
    }

    [Fact]
    public void StopAckermann_StopsOnTheWay_RetainsBothStations()
    {
        var agv = new AGV();
        var src = Ahead(0);
        var dst = Ahead(3000);
        var go = Queued(() => Go(agv, src, 821, dst, 822));
        Assert.True(SpinWait.SpinUntil(() => Distance(src.X, src.Y) > 300, 30000));
        agv.StopAckermann();
        Assert.ThrowsAny<Exception>(() => go.GetAwaiter().GetResult());
        Location last = Pose();
        Assert.True(SpinWait.SpinUntil(() =>
        {
            Thread.Sleep(300);
            bool still = Distance(last.x, last.y) < 1;
            last = Pose();
            return still;
        }, 3000));
        Assert.True(Distance(dst.X, dst.Y) > 500);
        Assert.True(Held(821) && Held(822));
    }

    [Fact]
    public void EarlyFinish_StopsAtAllowedStation_WithdrawsLaterSegment()
    {
        var agv = new AGV();
        var s1 = Ahead(0);
        var s2 = Ahead(1000);
        var s3 = Ahead(3000);
        var s4 = Ahead(5000);
        // Unavailable before any segment has run: no bound script.
        Assert.Throws<InvalidOperationException>(agv.RequestAckermannEarlyFinish);
        // Given back to back, the calls are prepared ahead: while 831→832 runs, 833 is one station beyond its target,
        // and the script was bound when its first call was queued.
        var drive = Queued(() =>
        {
            Go(agv, s1, 831, s2, 832);
            Go(agv, s2, 832, s3, 833);
            Go(agv, s3, 833, s4, 834);
        });
        Thread.Sleep(300);
        f.Pilot.AckermannTaskForEarlyFinish(agv.token, "833").RequestAckermannEarlyFinish();
        Assert.True(drive.Wait(60000));
        Assert.InRange(Distance(s3.X, s3.Y), 0, 60);
        Assert.True(SpinWait.SpinUntil(() => f.Pilot.AckermannEarlyFinishStatus.Contains("\"stopped\""), 5000));
        Assert.Contains("\"stationId\":833", f.Pilot.AckermannEarlyFinishStatus);
        // 834's prepare locked it before the landing was chosen; 001 hands it to the scheduler as withdrawn.
        Assert.Contains("\"withdrawStationIds\":[834]", f.Pilot.AckermannEarlyFinishStatus);
    }

    [Fact]
    public void SingleRotate_RelativeAndAbsolute_RefusedWhileResetPending()
    {
        double start = Pose().th;
        Done(() => new AGV().SingleRotate(false, 60));
        Assert.InRange(Math.IEEERemainder(Pose().th - start - 60, 360), -4, 4);
        Done(() => new AGV().SingleRotate(true, -30));
        Assert.InRange(Math.IEEERemainder(Pose().th + 30, 360), -4, 4);

        f.Pilot.MotionResetPending = true;
        try
        {
            Assert.Throws<OperationCanceledException>(() => new AGV().SingleRotate(false, 30));
            Assert.Throws<OperationCanceledException>(() => new AGV().SetChargeRequest(true));
            // The pilot acknowledges once old motions have drained, and resumes when M clears the flag.
            Assert.True(SpinWait.SpinUntil(() => f.Pilot.MotionResetStatus.StartsWith("旧动作已退出"), 5000));
        }
        finally { f.Pilot.MotionResetPending = false; }
        Assert.True(SpinWait.SpinUntil(() => f.Pilot.MotionResetStatus.StartsWith("复位交接完成"), 5000));
    }

    [Fact]
    public void SetChargeRequest_SetsHostFlagAtStandstill()
    {
        Done(() => new AGV().SetChargeRequest(true));
        Assert.True(f.Pilot.OpenChargeByClumsy);
        Done(() => new AGV().SetChargeRequest(false));
        Assert.False(f.Pilot.OpenChargeByClumsy);
    }
}
