// Stand-in for the cart's battery management board: a Modbus-RTU server (station 1, 9600 8N1) answering read
// holding registers (0x03) from a bank of 16 registers: 3 voltage x0.1 V (signed), 4 SOC %, 5 SOH %, 6 current
// x0.1 A (signed, discharge positive). CRC-16 0xA001, low byte first; frames with a bad CRC or another station get
// no reply, other function codes exception 1, registers outside the bank exception 2.
using System.Buffers.Binary;
using System.IO.Ports;

namespace Devices;

public sealed class BatteryPack : IDisposable
{
    private readonly SerialPort port;
    private readonly Thread thread;
    private volatile bool stop;

    public BatteryPack(SerialPort port)
    {
        this.port = port;
        thread = new Thread(Serve) { IsBackground = true, Name = "battery" };
        thread.Start();
    }

    public volatile float Voltage = 51.2f, Current = 2.5f, Soc = 80, Soh = 95;

    public static ushort Crc(ReadOnlySpan<byte> bytes)
    {
        ushort crc = 0xFFFF;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }

    /// <summary>The reply to one request frame, or null when the frame gets none.</summary>
    public byte[] Answer(ReadOnlySpan<byte> request)
    {
        if (request.Length != 8 || request[0] != 1 || Crc(request[..6]) != BinaryPrimitives.ReadUInt16LittleEndian(request[6..])) return null;
        int start = BinaryPrimitives.ReadUInt16BigEndian(request[2..]), count = BinaryPrimitives.ReadUInt16BigEndian(request[4..]);
        byte[] reply;
        if (request[1] != 3) reply = [1, (byte)(request[1] | 0x80), 1, 0, 0];
        else if (count is < 1 or > 125 || start + count > 16) reply = [1, 0x83, 2, 0, 0];
        else
        {
            var bank = new short[16];
            bank[3] = (short)MathF.Round(Voltage * 10); bank[4] = (short)Soc; bank[5] = (short)Soh; bank[6] = (short)MathF.Round(-Current * 10);
            reply = new byte[5 + 2 * count];
            reply[0] = 1; reply[1] = 3; reply[2] = (byte)(2 * count);
            for (int i = 0; i < count; i++) BinaryPrimitives.WriteInt16BigEndian(reply.AsSpan(3 + 2 * i), bank[start + i]);
        }
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(reply.Length - 2), Crc(reply.AsSpan(0, reply.Length - 2)));
        return reply;
    }

    private void Serve()
    {
        var buffer = new List<byte>();
        var chunk = new byte[64];
        while (!stop)
        {
            int n;
            try { n = port.Read(chunk, 0, chunk.Length); }
            catch (TimeoutException) { buffer.Clear(); continue; } // a silent gap ends a frame
            catch (Exception e) when (e is IOException or InvalidOperationException or OperationCanceledException) { return; }
            buffer.AddRange(chunk.AsSpan(0, n).ToArray());
            while (buffer.Count >= 8)
            {
                var reply = Answer(buffer.GetRange(0, 8).ToArray());
                if (reply is null) { buffer.RemoveAt(0); continue; }
                buffer.RemoveRange(0, 8);
                try { port.Write(reply, 0, reply.Length); } catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException) { }
            }
        }
    }

    public void Dispose() { stop = true; port.Dispose(); }
}
