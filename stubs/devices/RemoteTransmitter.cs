// Stand-in for the cart's radio remote (receiver behind an RS-485 converter): sends a 35-byte frame every 20 ms,
// header 0x0F, big-endian channels at offsets 1 (right X), 3 (right Y), 5 (left Y), 7 (left X), 9 (SA), 11 (SB),
// 13 (SC), 15 (SD), 17.. (the rest); sticks 353..1694 around 1024, switch positions 353 / 1024 / 1694.
using System.Buffers.Binary;
using System.IO.Ports;

namespace Devices;

public sealed class RemoteTransmitter : IDisposable
{
    public static readonly short[] SwitchRaw = [353, 1024, 1694];
    private readonly SerialPort port;
    private readonly Timer timer;

    public RemoteTransmitter(SerialPort port)
    {
        this.port = port;
        timer = new Timer(_ => Send(), null, 0, 20);
    }

    public bool On { get; set; } = true;
    /// <summary>Stick raw values and switch positions (0, 1, 2); SA at 0 and SD at 0 or 2 are what the cart accepts.</summary>
    public volatile short RightX = 1024, RightY = 1024, LeftX = 1024;
    public volatile int SA = 2, SB = 0, SC = 0, SD = 0;

    public static byte[] Frame(short rightX, short rightY, short leftX, int sa, int sb, int sc, int sd)
    {
        var frame = new byte[35];
        frame[0] = 0x0F;
        for (int offset = 1; offset + 1 < 33; offset += 2) BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(offset), 1024);
        short[] values = [rightX, rightY, 1024, leftX, SwitchRaw[sa], SwitchRaw[sb], SwitchRaw[sc], SwitchRaw[sd]];
        for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(1 + 2 * i), values[i]);
        return frame;
    }

    private void Send()
    {
        if (!On) return;
        var frame = Frame(RightX, RightY, LeftX, SA, SB, SC, SD);
        try { port.Write(frame, 0, frame.Length); } catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException) { }
    }

    public void Dispose() { timer.Dispose(); port.Dispose(); }
}
