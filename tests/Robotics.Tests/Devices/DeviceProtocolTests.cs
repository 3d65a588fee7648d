/*
 * These tests call the codecs directly, with no CartRuntime. BatteryPack builds Modbus-RTU replies
 * for BatteryCommunication to parse, and RemoteTransmitter.Frame builds frames for
 * RemoteCommunication.TryDecodeFrame to accept or reject. NetworkIoModbusProtocol is run once
 * against a NetworkIoModule and once against a listener that accepts connections but never
 * replies. Nothing here changes the working directory or the environment.
 */
using System.Net;
using System.Net.Sockets;
using Devices;
using MedullaAdapter;

namespace Robotics.Tests.Devices;

/// <summary>The protocol rules the device jobs rest on, through 004's own codecs: Modbus-RTU CRC and exception
/// replies, the remote's frame validation, Modbus-TCP exchange and its timeout.</summary>
public class DeviceProtocolTests
{
    [Fact]
    public void BatteryReplyIsTrustedOnlyWithItsCrcAndExceptionsAreReported()
    {
        // The SerialPort is never opened; Answer works as a pure function from request bytes to
        // reply bytes.
        var pack = new BatteryPack(new System.IO.Ports.SerialPort()) { Voltage = 52.3f, Current = 1.5f, Soc = 70, Soh = 99 };
        var reply = pack.Answer(BatteryCommunication.CreateReadRequest());
        var sample = BatteryCommunication.ParseResponse(reply);
        Assert.Equal((52.3f, 1.5f, 70f, 99f), (sample.Voltage, sample.ElectricCurrent, sample.Soc, sample.SOH));
        // Flipping one bit of the payload makes the CRC mismatch, so ParseResponse must refuse the
        // reply rather than return wrong values.
        reply[4] ^= 1;
        Assert.Throws<InvalidDataException>(() => BatteryCommunication.ParseResponse(reply));
        // This Modbus-RTU request reads 4 registers from address 20 on unit 1 using function 3,
        // and the pack answers it with an exception reply.
        byte[] outside = [1, 3, 0, 20, 0, 4, 0, 0];
        // The CRC goes in as host byte order, which on little-endian machines puts the low byte
        // first, as Modbus RTU sends it.
        BitConverter.TryWriteBytes(outside.AsSpan(6), BatteryPack.Crc(outside.AsSpan(0, 6)));
        Assert.Throws<IOException>(() => BatteryCommunication.ParseResponse(pack.Answer(outside)));
    }

    [Theory]
    [InlineData(1024, 700, 1024, 0, 1, true)]   // valid: SA on, right stick forward
    [InlineData(1024, 300, 1024, 0, 0, false)]  // stick below 353
    [InlineData(1024, 1024, 1024, 1, 0, false)] // SA in the middle
    public void RemoteFramesAreCheckedForStickRangeAndSwitchEnds(short rx, short ry, short lx, int sa, int sd, bool valid)
    {
        // The sd flag becomes 2 or 0 for the last switch argument; a stick value of 300 fails the
        // range check, and SA = 1 fails the switch-end check.
        var frame = RemoteTransmitter.Frame(rx, ry, lx, sa, 0, 0, sd == 1 ? 2 : 0);
        Assert.Equal(valid, RemoteCommunication.TryDecodeFrame(frame, out var decoded));
        // The decoder flips the sign: raw 700 normalizes to −324/670 ≈ −0.4836, so RightJoystickY
        // is expected to be +0.4836.
        if (valid) Assert.Equal((true, -Normalize(ry)), (decoded.SA, decoded.RightJoystickY));
        // A corrupted first byte must fail every row, including the valid one.
        frame[0] = 0x0E;
        Assert.False(RemoteCommunication.TryDecodeFrame(frame, out _));
    }

    /// <summary>
    /// The two halves use different spans: 1024 maps to 0, 1695 maps to 1, and values below 1024
    /// are divided by 670.
    /// </summary>
    private static float Normalize(int raw) => raw >= 1024 ? (raw - 1024) / 671.0f : -(1024 - raw) / 670.0f;

    [Fact]
    public async Task NetworkIoExchangesCoilsAndTimesOutOnASilentModule()
    {
        using var module = new NetworkIoModule { Inputs = 0x00A5 };
        using (var protocol = new NetworkIoModbusProtocol())
        {
            await protocol.ConnectAsync("127.0.0.1", module.Port, default);
            // The read returns input coils 0..15 as one 16-bit value, and the write lands on
            // output coils 0x40..0x4F, which the module reports as Outputs.
            Assert.Equal(0x00A5, await protocol.ReadInputBitsAsync(1, default));
            await protocol.WriteMultipleCoilsAsync(1, 0x0105, default);
            Assert.Equal(0x0105, module.Outputs);
        }
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            using var protocol = new NetworkIoModbusProtocol();
            // The 200 ms token covers both connect and read; connect succeeds through the
            // listener's backlog, and only the unanswered read is expected to be cancelled.
            using var timeout = new CancellationTokenSource(200);
            await protocol.ConnectAsync("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port, timeout.Token);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => protocol.ReadInputBitsAsync(1, timeout.Token));
        }
        finally { silent.Stop(); }
    }
}
