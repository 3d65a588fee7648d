/*
 * The constructor brings up the cart as in the device tests, adding arm limits of 0 and 300000. It
 * frees a loopback port for PilotLink and writes the same port into the pilot's CartLinkAddress. A
 * background thread scans the cart in 50 ms steps until stop is cancelled, and the pilot starts
 * one second later. The test thread drives only the pilot and the IO module's inputs, while the
 * scan thread drives the cart. Dispose stops the scan thread first and then disposes the link, the
 * pilot and the cart.
 */
using System.Net;
using System.Net.Sockets;
using CartHost;
using Devices;
using MedullaAdapter;
using MultiWheelC;
using Newtonsoft.Json.Linq;
using PilotHost;

namespace Robotics.Tests.JoinedHosts;

/// <summary>PilotHost joined to CartHost in one process, as the two hosts join over 127.0.0.1: the cart (GhostMode off,
/// CAN and IO stand-ins) serves its PilotLink, the pilot's CartLink replaces the simulated chassis.</summary>
[Collection("CartHost")]
public sealed class JoinedHostTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "joined-" + Guid.NewGuid().ToString("N"));
    readonly NetworkIoModule netio = new() { Inputs = 0x0001 };
    readonly CartRuntime cart = new(typeof(ParkingCartDefinition), _ => { });
    readonly CancellationTokenSource stop = new();
    readonly Thread scan;
    readonly HostRuntime pilot;

    public JoinedHostTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "run"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "chassis.json"), Path.Combine(dir, "chassis.json"));
        cart.ApplyInitParams(JObject.FromObject(new
        {
            GhostMode = false, DriveCanChannel = 0, ArmCanChannel = 1, NetworkIoAddress = "127.0.0.1", NetworkIoPort = netio.Port,
            ThBiasLeftFront = 180, ThBiasLeftRear = 180, ThBiasRightFront = 180, ThBiasRightRear = 180,
            EnableWheelSpeedDiagnosticAtStartup = false, LeftArmLowerPos = 0, LeftArmUpperPos = 300000, RightArmLowerPos = 0, RightArmUpperPos = 300000,
        }));
        string previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Path.Combine(dir, "run"));
        try { cart.Initialize(); }
        finally { Directory.SetCurrentDirectory(previous); }
        // Binding port 0 makes the OS pick a free port; the listener is stopped at once so
        // PilotLink can bind that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        cart.Link = new PilotLink((ParkingCartDefinition)cart.Cart, port, _ => { });
        // Only this thread calls cart.Run; being a background thread, it cannot keep the test
        // process alive.
        scan = new Thread(() => { while (!stop.IsCancellationRequested) cart.Run(50); }) { IsBackground = true };
        scan.Start();
        // One second of cart scans runs before the pilot starts and connects to the link.
        Thread.Sleep(1000);
        var config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pilot-config-joined.json")));
        // The shipped pilot config is copied with only the link address changed and written into
        // the temporary directory.
        config["CartLinkAddress"] = "127.0.0.1:" + port;
        File.WriteAllText(Path.Combine(dir, "pilot.json"), config.ToString());
        pilot = HostRuntime.Start(Path.Combine(dir, "pilot.json"), Path.Combine(AppContext.BaseDirectory, "layout-joined.json"));
    }

    public void Dispose()
    {
        // Joining before disposing makes sure no Run call is still in progress on the link or the
        // cart.
        stop.Cancel();
        scan.Join();
        cart.Link.Dispose();
        pilot.Dispose();
        cart.Dispose();
        netio.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ClampRequest_AcceptedArmsDrivenToTheirLimitsByTheCart_RefusedUnderEmergencyStop()
    {
        var c = (ParkingCartDefinition)cart.Cart;
        var p = (PilotDefinition)pilot.Pilot;
        // Closing drives both arms to the 300000 upper limit given in the init params; the cart's
        // own position and the pilot's mirrored one are both checked, and the interlock stage must
        // have returned to 0.
        Assert.True(pilot.RunTest(typeof(TestClampCloseMovement), CancellationToken.None));
        Assert.Equal("夹臂已到位", p.ClampActionStatus);
        Assert.InRange(c.LeftArmActualPos, 298000, 320000);
        Assert.InRange(p.RightArmActualPos, 298000, 320000);
        Assert.Equal(0, c.WheelArmInterlockStage);

        // Clearing all inputs opens the e-stop circuit, so the open request is refused and the
        // left arm stays where the close left it.
        netio.Inputs = 0;
        Assert.False(pilot.RunTest(typeof(TestClampOpenMovement), CancellationToken.None));
        Assert.StartsWith("M已阻止本次夹臂动作", p.ClampActionStatus);
        Assert.InRange(c.LeftArmActualPos, 298000, 320000);
    }
}
