/*
 * Runs the car-access and tire-camera jobs on a simulated vehicle and checks them by its final
 * pose and by the JSON or CSV logs the jobs write. Start, Run and NewFiles set the pattern: start
 * a host from a layout, feed dialog answers line by line through the static UI.Input, run the job
 * with an optional cancellation deadline, then pick out log files written since a timestamp taken
 * before the run. Some tests call the AGV entry point instead of a job and read the pose as soon
 * as InvokeAgv returns. The last tests use pieces directly: wheel odometry beside a rotation job,
 * scan building on an empty frame, and the pose gate's accept, reject and relock sequence.
 */
using System.Numerics;
using ClumsyCore;
using ClumsyCore.Pilot;
using ClumsyDance.Sensors;
using MultiWheelC;
using MultiWheelC.Avoidance.GeneralAvoid;
using MultiWheelC.CarAccess;
using Newtonsoft.Json.Linq;
using PilotHost;

namespace Robotics.Tests.MultiWheelC.CarAccess;

/// <summary>
/// The car-access and tire-camera jobs as PilotHost runs them, on its car scene (layout-car.json:
/// parked cars with tire faces at x = ±2000 mm, frames/cars.txt; layout-carout.json starts at x = 4500,
/// under the car ahead). Each test starts its own host so the vehicle starts from the layout's pose.
/// </summary>
[Collection("PilotHostCar")]
public sealed class CarAccessJobTests
{
    static HostRuntime Start(string layout = "layout-car.json") => HostRuntime.Start(
        Path.Combine(AppContext.BaseDirectory, "pilot-config.json"), Path.Combine(AppContext.BaseDirectory, layout));

    /// <summary>
    /// stopAfterMs of -1 sets no deadline, so the job runs until it returns by itself; 0 cancels
    /// the token at once.
    /// </summary>
    static bool Run(HostRuntime host, MovementTest test, string input = "", int stopAfterMs = -1)
    {
        UI.Input = new StringReader(input);
        using var stop = new CancellationTokenSource();
        if (stopAfterMs >= 0) stop.CancelAfter(stopAfterMs);
        return host.RunTest(test, stop.Token);
    }

    /// <summary>
    /// The since filter keeps earlier runs' files out of the check; a missing directory gives an
    /// empty array instead of an exception, so the assertion reports the failure.
    /// </summary>
    static string[] NewFiles(DateTime since, params string[] dir)
    {
        string path = Path.Combine([AppContext.BaseDirectory, .. dir]);
        return Directory.Exists(path) ? Directory.GetFiles(path, "*.csv").Where(p => File.GetLastWriteTimeUtc(p) >= since).ToArray() : [];
    }

    static double X(HostRuntime host) => host.Simulator.Pose.X;

    [Fact]
    public void TireDetection_FrontAndBackCamera_PublishPairAtCarTires()
    {
        using var host = Start();
        // Both cameras run on one host, one after the other; the expected tire x is +2000 for the
        // front camera and -2000 for the back camera.
        foreach (var (test, camera, x) in new (MovementTest, string, double)[]
                 { (new TestFrontTireCameraDetection(), "tirecam", 2000), (new TestBackTireCameraDetection(), "maincam", -2000) })
        {
            // Taken again for each camera so that Single finds only the session file this run
            // wrote.
            var since = DateTime.UtcNow;
            Assert.True(Run(host, test, stopAfterMs: 1500));
            // GetFullPath resolves this relative path against the process's current directory, not
            // AppContext.BaseDirectory as the other log lookups do.
            string session = Directory.GetFiles(Path.GetFullPath("Logs/TireCameraDetect"), camera + "_session_*.json")
                .Single(p => File.GetLastWriteTimeUtc(p) >= since);
            var hits = JObject.Parse(File.ReadAllText(session))["frames"].Where(f => (string)f["status"] == "detected").ToList();
            Assert.NotEmpty(hits);
            // Every detected frame must put the tire center within 30 mm of the tire face, e.g.
            // 1970 to 2030 for the front camera.
            Assert.All(hits, f => Assert.InRange((double)f["center"]["x"], x - 30, x + 30));
        }
    }

    [Fact]
    public void TestCarIn_BacksUnderCarBehindUpToItsTires()
    {
        using var host = Start();
        var since = DateTime.UtcNow;
        Assert.True(Run(host, new TestCarIn(), "1\n"));
        // The vehicle must end between the tire face at -2000 and 250 mm short of it.
        Assert.InRange(X(host), -2000, -1750);
        Assert.NotEmpty(NewFiles(since, "log", "carin", "success"));
    }

    [Fact]
    public void AgvCarIn_Scheduled_LocksAlignsAndBacksUnderCar()
    {
        using var host = Start();
        var since = DateTime.UtcNow;
        // The pose is read right after this call, so the check relies on InvokeAgv returning only
        // once the job has ended.
        host.InvokeAgv("CarIn", ["0", "0", "11", "-3000", "0", "12", "1"]);
        Assert.InRange(X(host), -2000, -1750);
        Assert.NotEmpty(NewFiles(since, "log", "carin_simple", "success"));
    }

    [Fact]
    public void TestCarOut_DrivesOutFromUnderCarWithoutWorldExit()
    {
        using var host = Start("layout-carout.json");
        var since = DateTime.UtcNow;
        // From the layout's start at x = 4500, an away phase of 2000 mm ends near 6500; the range
        // allows for the odometry scale.
        Assert.True(Run(host, new TestCarOut(), "1\n"));
        // The away phase drives CarAccOutAwayBlindMm (2000) by odometry scaled by CarAccOdomScale.
        Assert.InRange(X(host), 6200, 6700);
        Assert.NotEmpty(NewFiles(since, "log", "carout", "success"));
    }

    [Fact]
    public void AgvCarOut_LeavesCarThenWorldExitReachesDestination()
    {
        using var host = Start("layout-carout.json");
        var since = DateTime.UtcNow;
        host.InvokeAgv("CarOut", ["1", "7000", "300"]);
        var pose = host.Simulator.Pose;
        // Planar distance to the destination (7000, 300) must be at most 80 mm.
        Assert.InRange(Math.Sqrt(Math.Pow(pose.X - 7000, 2) + Math.Pow(pose.Y - 300, 2)), 0, 80);
        string log = NewFiles(since, "log", "carout_simple", "success").Single();
        // The success log must hold this pair of quoted fields, which shows the world-exit stage
        // ran through to its end.
        Assert.Contains("\"Arrived\",\"CarAccGo\"", File.ReadAllText(log));
    }

    [Fact]
    public void GeneralAvoidance_TiresInCameraView_LowerGaSpeed_SscButtonsCaptureAndReset()
    {
        using var host = Start();
        var pilot = (PilotDefinition)host.Pilot;
        // Gives the avoidance loop 1.5 s to see the parked car's tires before GaSpeed is read.
        Thread.Sleep(1500);
        Assert.True(pilot.GaSpeed < 1);
        // Four x,y pairs in order make a rectangle from x 1500 to 3000 and y -1000 to 1000.
        var ssc = new GeneralAvoidSsc { name = "tires", usingSources = "gatirecam2d", contour = [3000, 1000, 3000, -1000, 1500, -1000, 1500, 1000] };
        // The status object is taken before capture and read after it, so the asserts depend on it
        // being the live object that capture and reset change.
        var stat = (GeneralAvoidSscStat)ssc.getStatus();
        ssc.capture();
        Thread.Sleep(300);
        Assert.True(stat.triggered && stat.dots > 0);
        ssc.reset();
        Assert.False(stat.triggered);
    }

    [Fact]
    public void CarIn_RefusesBadTireCountAndPreAlignmentWithoutLateralRoom_VehicleStays()
    {
        using var host = Start();
        var conf = (PilotConfig)host.Config;
        // A tire count of 3 is refused but the job still returns true; the second run, with no
        // lateral room allowed for pre-alignment, returns false.
        Assert.True(Run(host, new TestCarIn(), "3\n"));
        float lateral = conf.CarAccPreAlignMaxLateralMm;
        conf.CarAccPreAlignMaxLateralMm = 0;
        var since = DateTime.UtcNow;
        // The finally puts back the lateral limit whether or not the assert fails.
        try { Assert.False(Run(host, new TestCarIn(), "1\n")); }
        finally { conf.CarAccPreAlignMaxLateralMm = lateral; }
        // Neither refusal moves the vehicle: x stays within 1 mm of the start at 0.
        Assert.InRange(X(host), -1, 1);
        Assert.Contains("PreAlignFailed", File.ReadAllText(NewFiles(since, "log", "carin", "fail").Single()));
    }

    /// <summary>The car-access wheel odometry (TempWorldOdom) follows an in-place quarter turn without a false translation.</summary>
    [Fact]
    public void WheelOdometry_InPlaceQuarterTurn_TurnsWithoutMoving()
    {
        using var host = Start();
        var pilot = (PilotDefinition)host.Pilot;
        var odometry = new TempWorldOdom(new BlindOdometry());
        // CaptureZero fixes the reference before any motion; the task then integrates every 20 ms
        // while the rotation job runs.
        odometry.CaptureZero(pilot);
        using var done = new CancellationTokenSource();
        var integrate = Task.Run(() => { while (!done.IsCancellationRequested) { odometry.Integrate(pilot); Thread.Sleep(20); } });
        Assert.True(Run(host, new TestRotate90()));
        done.Cancel();
        // Waiting for the task to end means no Integrate call is still running when the snapshot
        // is read.
        integrate.Wait();
        var (x, y, th) = odometry.SnapshotMm();
        // Heading in degrees must be 85 to 95, and the drift from the origin at most 20 mm.
        Assert.InRange(th, 85, 95);
        Assert.InRange(Math.Sqrt(x * x + y * y), 0, 20);
    }

    [Fact]
    public void EmptyFrame_GivesNoGroundAndNoScan()
    {
        using var host = Start();
        var camera = Configuration.conf.layout.FindByName<Camera3D>("maincam");
        // 8 by 4 gives 32 points, all NaN, so no point can hold ground or tire data.
        var frame = new Camera3D.Camera3DFrame { width = 8, height = 4, XYZs = Enumerable.Repeat(new Vector3(float.NaN), 32).ToArray() };
        var scan = TireCameraDetect.BuildScan(frame, camera, -2000, null, out int slice, out var ground);
        Assert.Empty(scan);
        Assert.Null(ground);
        Assert.Equal(0, slice);
    }

    [Fact]
    public void PoseGate_AcceptsHoldsSameFrameRejectsJumpRelocksAfterFiveConsistentFrames()
    {
        var gate = new PoseConditioner(3);
        PoseGateKind Step(float x, long frame, bool seen = true)
        {
            // The frame number times 100 serves as the timestamp; only the gate's verdict is kept.
            gate.TryStep(seen, x, 0, 0, frame, frame * 100, false, out _, out _, out _, out var kind, out _, out _, out _, out _);
            return kind;
        }
        // Not seen: no observation. First x seen: accepted. Frame 1 again, even with a 1000 mm
        // jump: SameFrame. A 10 mm step on frame 2: accepted.
        Assert.Equal(PoseGateKind.NoObservation, Step(-2000, 1, seen: false));
        Assert.Equal(PoseGateKind.Accepted, Step(-2000, 1));
        Assert.Equal(PoseGateKind.SameFrame, Step(-1000, 1));
        Assert.Equal(PoseGateKind.Accepted, Step(-1990, 2));
        // A 490 mm jump is rejected on frames 3 to 6; the fifth frame in a row at the same x
        // relocks, and that x becomes the accepted one.
        for (long f = 3; f < 7; f++) Assert.Equal(PoseGateKind.Rejected, Step(-1500, f));
        Assert.Equal(PoseGateKind.Relocked, Step(-1500, 7));
        Assert.Equal(-1500, gate.LastAcceptedX);
    }
}
