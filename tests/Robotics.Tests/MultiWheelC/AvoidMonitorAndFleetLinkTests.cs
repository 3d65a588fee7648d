using System.Net;
using System.Net.Sockets;
using ClumsyCore;
using MultiWheelC;
using MultiWheelC.BlindWalk;
using MultiWheelC.Fleet;
using Newtonsoft.Json;
using PilotHost;
using VehicleMotionControl.Primitives;

namespace Robotics.Tests.MultiWheelC;

/// <summary>
/// General avoidance on the box scene (layout-box.json: a box's near face 3 m ahead of the start): the GA review
/// confirms the approaching box, GaSpeed falls to 0 and the lower layer stops the vehicle before it.
/// </summary>
[Collection("PilotHostCar")]
public sealed class GaBoxTests
{
    [Fact]
    public void BlindWalkTowardBox_GaStopsBeforeIt()
    {
        using var host = HostRuntime.Start(Path.Combine(AppContext.BaseDirectory, "pilot-config.json"), Path.Combine(AppContext.BaseDirectory, "layout-box.json"));
        UI.Input = new StringReader("3000\n0\n");
        using var stop = new CancellationTokenSource(20000);
        Assert.True(host.RunTest(new TestBlindWalk(), stop.Token));
        Assert.Equal(0f, ((PilotDefinition)host.Pilot).GaSpeed);
        // The front (x + 1000 mm) stays short of the box, after slowing from 1 m on.
        Assert.InRange(host.Simulator.Pose.X, 1000, 1999);
    }

    /// <summary>A host slow distance equal to the stop distance still leaves a slow band before the stop zone.</summary>
    [Fact]
    public void BlindWalkTowardBox_SlowDistanceAtStopDistance_SlowsBeforeStopping()
    {
        using var host = HostRuntime.Start(Path.Combine(AppContext.BaseDirectory, "pilot-config.json"), Path.Combine(AppContext.BaseDirectory, "layout-box.json"));
        var pilot = (PilotDefinition)host.Pilot;
        pilot.SlowDistance = PilotDefinition.Conf.ObstacleStopDistance;
        UI.Input = new StringReader("3000\n0\n");
        using var stop = new CancellationTokenSource(20000);
        float firstLimit = 1f;
        var watch = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested && pilot.GaSpeed != 0f)
            {
                if (firstLimit == 1f) firstLimit = pilot.GaSpeed;
                Thread.Sleep(2);
            }
            stop.Cancel();
        });
        Assert.True(host.RunTest(new TestBlindWalk(), stop.Token));
        watch.Wait();
        // The slow branch sets 0.1 at once; a stop without a slow band first steps down to 0.9.
        Assert.Equal(0.1f, firstLimit);
        Assert.Equal(0f, pilot.GaSpeed);
    }

    /// <summary>A second StandardInit replaces the avoidance thread: the first config no longer limits the walk.</summary>
    [Fact]
    public void BlindWalkTowardBox_AfterReinit_OnlyTheNewConfigLimits()
    {
        string configPath = Path.Combine(AppContext.BaseDirectory, "pilot-config.json");
        using var host = HostRuntime.Start(configPath, Path.Combine(AppContext.BaseDirectory, "layout-box.json"));
        var pilot = (PilotDefinition)host.Pilot;
        var first = PilotDefinition.Conf;
        PilotDefinition.Conf = JsonConvert.DeserializeObject<PilotConfig>(File.ReadAllText(configPath));
        pilot.StandardInit();
        // Read only by an avoidance thread left from the first init: its zones hold the box from the start.
        (first.ObstacleSlowDistance, first.ObstacleStopDistance) = (3000, 2500);
        UI.Input = new StringReader("3000\n0\n");
        using var stop = new CancellationTokenSource(20000);
        double firstLimitX = -1;
        var watch = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested && pilot.GaSpeed == 1f) Thread.Sleep(2);
            firstLimitX = host.Simulator.Pose.X;
            stop.Cancel();
        });
        Assert.True(host.RunTest(new TestBlindWalk(), stop.Token));
        watch.Wait();
        // The new config's slow zone (1500 mm before the front at x + 1000 mm) first reaches the box at x = 500.
        Assert.InRange(firstLimitX, 450, 1000);
    }
}

[Collection("PilotHost")]
public sealed class AvoidMonitorTests(PilotHostFixture f)
{
    /// <summary>StandardInit's avoid monitor: once a host limit appears, every row lines up with the header.</summary>
    [Fact]
    public void AvoidMonitor_HostLimit_WritesRowsUnderTheHeader()
    {
        var conf = PilotDefinition.Conf;
        var since = DateTime.UtcNow.AddSeconds(-1);
        conf.AvoidMonitorRecordingEnabled = true;
        f.Pilot.ThresSpeed = 0.5f;
        try { Thread.Sleep(300); }
        finally { f.Pilot.ThresSpeed = 1f; conf.AvoidMonitorRecordingEnabled = false; }
        Thread.Sleep(200);
        string file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "log", "avoid"), $"*_Car{f.Pilot.CarNum}.csv")
            .Single(p => File.GetLastWriteTimeUtc(p) >= since);
        string[] lines = File.ReadAllLines(file);
        string[] header = lines[1].Split(',');
        string[][] rows = lines.Skip(2).Select(l => l.Split(',')).ToArray();
        Assert.NotEmpty(rows);
        Assert.All(rows, r => Assert.Equal(header.Length, r.Length));
        Assert.Contains(rows, r => r[Array.IndexOf(header, "LimitMask")] == "1" && r[Array.IndexOf(header, "ThresSpeed")] == "0.5");
    }
}

public sealed class FleetLinkTests
{
    [Fact]
    public void FrameCodec_SplitAndCorruptInput_DecodesOnlyIntactFrames()
    {
        var id = Guid.NewGuid();
        byte[] bad = FleetFrameCodec.Encode(Guid.NewGuid(), false, [9, 9]);
        bad[^1] ^= 0xFF;
        byte[] stream = [.. bad, .. FleetFrameCodec.Encode(id, true, [1, 2, 3])];
        var decoder = new FleetFrameCodec.Decoder(1000);
        var frames = decoder.Feed(stream.AsSpan(0, 30)).Concat(decoder.Feed(stream.AsSpan(30))).ToList();
        var frame = Assert.Single(frames);
        Assert.Equal((id, true), (frame.RequestId, frame.IsResponse));
        Assert.Equal([1, 2, 3], frame.Payload);
        Assert.Equal(1, decoder.RejectedFrames);
    }

    [Fact]
    public void Kinematics_FleetTurn_GivesEachVehicleItsRigidBodyVelocity()
    {
        // The follower sits 1 m behind the origin facing backwards: fleet Vy -0.5 m/s is body Vy +0.5 m/s.
        var layout = new FleetLayout(1, new Pose2D(1, 0, 0), 2, new Pose2D(-1, 0, Math.PI));
        var (leader, follower) = FleetKinematics.Decompose(layout, new Twist2D(0, 0, 0.5));
        Assert.Equal((0, 0.5), (Math.Round(leader.VxMetersPerSecond, 9), Math.Round(leader.VyMetersPerSecond, 9)));
        Assert.Equal((0, 0.5), (Math.Round(follower.VxMetersPerSecond, 9), Math.Round(follower.VyMetersPerSecond, 9)));
    }

    [Fact]
    public async Task HttpChannel_ExchangesWithPeerOnLoopback()
    {
        int portA = FreePort(), portB = FreePort();
        using var a = new FleetHttpChannel($"http://127.0.0.1:{portA}/", $"http://127.0.0.1:{portB}/", 2000);
        using var b = new FleetHttpChannel($"http://127.0.0.1:{portB}/", $"http://127.0.0.1:{portA}/", 2000);
        a.Start(payload => payload);
        b.Start(payload => [.. payload, 42]);
        Assert.Equal([7, 42], await a.ExchangeAsync([7]));
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
