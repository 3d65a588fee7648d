/*
 * Tests the fleet link over real loopback sockets. One test sends an HTTP channel exchange to a
 * peer that accepts the connection but never replies. The other starts two PilotHost processes
 * with dotnet from the test output folder, a serving follower first and then the leader running
 * the layout-establish test, and reads the leader's console output. Ports come from FreePort,
 * which binds port 0 and then releases it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MultiWheelC.Fleet;

namespace Robotics.Tests.MultiWheelC.Fleet;

public sealed class FleetPairTests
{
    [Fact]
    public async Task HttpChannel_PeerDoesNotAnswer_ExchangeTimesOutAndChannelStaysUp()
    {
        // The peer accepts the connection but never replies.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            // The third argument is the exchange timeout in milliseconds: 300 here. Our own listen
            // address is a free port, and the peer address is the silent listener.
            using var channel = new FleetHttpChannel($"http://127.0.0.1:{FreePort()}/", $"http://127.0.0.1:{Port(silent)}/", 300);
            channel.Start(payload => payload);
            await Assert.ThrowsAsync<TimeoutException>(() => channel.ExchangeAsync([1]));
            // The timeout fails only that one exchange; the channel's own listener keeps running.
            Assert.True(channel.IsRunning);
        }
        finally { silent.Stop(); }
    }

    /// <summary>
    /// Two PilotHost processes (car 2 serving, car 1 the leader) on loopback: the standby exchanges
    /// reports, and EstablishFleetLayoutTest gets through the leadership and PrepareLayout handshake
    /// to the capture, which here ends for want of tag poses (none are read on Linux).
    /// </summary>
    [Fact]
    public void TwoPilotHosts_StandbyAndEstablish_ReachLayoutCapture()
    {
        string dir = Directory.CreateTempSubdirectory("fleet-pair").FullName;
        string config = Path.Combine(dir, "fleet.json");
        // The config copy in a temp folder replaces both fixed ports with free ones, so the two
        // processes do not collide with ports already in use.
        File.WriteAllText(config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "fleet-pair.json"))
            .Replace("18180", FreePort().ToString()).Replace("18181", FreePort().ToString()));
        using Process follower = PilotHost(config, false, "--car", "2", "serve", "40");
        try
        {
            // Gives the follower 3 s to start and listen before the leader connects to it.
            Thread.Sleep(3000);
            using Process leader = PilotHost(config, true, "--car", "1", "run", "EstablishFleetLayoutTest");
            // Reading stdout asynchronously before WaitForExit keeps a full output pipe from
            // blocking the leader before it exits.
            Task<string> output = leader.StandardOutput.ReadToEndAsync();
            Assert.True(leader.WaitForExit(40000));
            Assert.Contains("对车状态报告新鲜", output.Result);
            Assert.Contains("布局采集超时", output.Result);
        }
        finally { follower.Kill(entireProcessTree: true); }
    }

    /// <summary>
    /// Runs PilotHost.dll with the given config and the shared layout.json, then adds the per-car
    /// arguments.
    /// </summary>
    static Process PilotHost(string config, bool readOutput, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = readOutput, RedirectStandardInput = true };
        foreach (string arg in (string[])[Path.Combine(AppContext.BaseDirectory, "PilotHost.dll"), "--config", config,
                     "--layout", Path.Combine(AppContext.BaseDirectory, "layout.json"), .. args])
            start.ArgumentList.Add(arg);
        Process process = Process.Start(start);
        // Closing the redirected stdin at once means any console read in the host sees end of
        // input rather than waiting.
        process.StandardInput.Close();
        return process;
    }

    static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = Port(listener);
        listener.Stop();
        return port;
    }
}
