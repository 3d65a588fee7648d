// Stand-in for the cart's network IO module: a Modbus-TCP server on 127.0.0.1 with 0x50 coils. Coils 0..15 are the
// module's inputs (bit 0 e-stop circuit closed, 1 reset, 2-3 wheel sensors, 4-7 clamp sensors), set through Inputs;
// coils 0x40..0x4F are its outputs (bit 0 charge, 1 red, 2 green, 3 yellow light), written by the client.
// Function codes 0x01 (read coils) and 0x0F (write multiple coils); others get exception 1, bad ranges exception 2.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Devices;

/// <summary>
/// A quantity of 0 or above 0x7D0 gets exception 2 here, the same as a range past coil 0x4F,
/// whereas the Modbus spec answers a bad quantity with exception 3 and caps function 0x0F at 0x7B0
/// coils.
/// </summary>
public sealed class NetworkIoModule : IDisposable
{
    private const int CoilCount = 0x50, OutputBase = 0x40;
    private readonly bool[] coils = new bool[CoilCount];
    private readonly TcpListener listener;
    private readonly object sync = new();

    public NetworkIoModule(int port = 0)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = AcceptLoop();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public event Action<ushort> OutputsWritten;

    public ushort Inputs { get => Read(0); set => Write(0, value); }
    public ushort Outputs => Read(OutputBase);

    private ushort Read(int first) { lock (sync) { ushort v = 0; for (int i = 0; i < 16; i++) if (coils[first + i]) v |= (ushort)(1 << i); return v; } }
    private void Write(int first, ushort v) { lock (sync) for (int i = 0; i < 16; i++) coils[first + i] = (v >> i & 1) != 0; }

    private async Task AcceptLoop()
    {
        try { while (true) _ = Serve(await listener.AcceptTcpClientAsync()); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[7];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                    if (header[2] != 0 || header[3] != 0 || length is < 2 or > 254) return; // not Modbus-TCP: drop the link
                    var pdu = new byte[length - 1];
                    await stream.ReadExactlyAsync(pdu);
                    var reply = Handle(pdu);
                    var adu = new byte[7 + reply.Length];
                    header.AsSpan(0, 4).CopyTo(adu);
                    BinaryPrimitives.WriteUInt16BigEndian(adu.AsSpan(4), (ushort)(reply.Length + 1));
                    adu[6] = header[6];
                    reply.CopyTo(adu, 7);
                    await stream.WriteAsync(adu);
                }
            }
            catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException) { }
        }
    }

    private byte[] Handle(byte[] pdu)
    {
        byte function = pdu[0];
        if (function is not (0x01 or 0x0F)) return [(byte)(function | 0x80), 0x01];
        if (pdu.Length < 5) return [(byte)(function | 0x80), 0x03];
        int start = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1)), count = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        if (count is < 1 or > 0x7D0 || start + count > CoilCount) return [(byte)(function | 0x80), 0x02];
        int bytes = (count + 7) / 8;
        if (function == 0x01)
        {
            var reply = new byte[2 + bytes];
            reply[0] = 0x01; reply[1] = (byte)bytes;
            lock (sync) for (int i = 0; i < count; i++) if (coils[start + i]) reply[2 + i / 8] |= (byte)(1 << (i % 8));
            return reply;
        }
        if (pdu.Length != 6 + bytes || pdu[5] != bytes) return [0x8F, 0x03];
        lock (sync) for (int i = 0; i < count; i++) coils[start + i] = (pdu[6 + i / 8] >> (i % 8) & 1) != 0;
        OutputsWritten?.Invoke(Outputs);
        return pdu[..5];
    }

    public void Dispose() => listener.Stop();
}
