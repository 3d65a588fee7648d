/*
 * Receives remote-control frames from a serial port and copies the newest valid one onto the cart.
 * ReadFeedback is the per-cycle entry point. It closes the port when the transmitter is disabled
 * or unconfigured, opens it at most once per second, calls TryRead and publishes any frame found.
 * TryRead drains the queued bytes into readBuffer. TryAssembleLatestFrame then builds 35-byte
 * frames that start with the header byte, keeping a partial frame in frameBuffer between calls,
 * and TryDecodeFrame range-checks their channels. Every member that touches the port or the
 * assembly state holds one lock, and a read or open failure disposes the port so that a later
 * cycle reopens it.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Linq;
using CartActivator;
using MDCSToolBox.Medulla.Chassis;

namespace MedullaAdapter;

internal sealed class RemoteCommunication : IDisposable
{
    /// <summary>
    /// One header byte plus 34 bytes; channels are read as big-endian 16-bit values at offsets 1 to
    /// 16.
    /// </summary>
    public const int FrameLength = 35;
    /// <summary>
    /// Used as the limit for the age of feedback, the gap between TryRead calls, and the age of a
    /// partial frame.
    /// </summary>
    public const int FeedbackTimeoutMilliseconds = 200;
    private const byte FrameHeader = 0x0F;
    private readonly object sync = new();
    /// <summary>
    /// Holds up to 32 frames (1120 bytes); a larger backlog is discarded rather than read.
    /// </summary>
    private readonly byte[] readBuffer = new byte[FrameLength * 32];
    /// <summary>
    /// The frame under assembly. Only the first bufferedCount bytes are valid, and they carry over
    /// between TryRead calls.
    /// </summary>
    private readonly byte[] frameBuffer = new byte[FrameLength];
    private SerialCommunication? serial;
    private int bufferedCount;
    /// <summary>
    /// Stopwatch timestamps for the current partial frame's header, the previous TryRead, the last
    /// open attempt and the last accepted frame; zero means unset.
    /// </summary>
    private long partialStarted, lastServiceTimestamp, lastOpenAttempt, lastFeedbackTimestamp;
    private bool disposed;

    internal void ReadFeedback(ParkingCartDefinition cart)
    {
        lock (sync)
        {
            try
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (!cart.UseLinuxTransmitter || cart.GhostMode || string.IsNullOrWhiteSpace(cart.RemotePortName))
                {
                    Close(cart); cart.RemoteCommunicationStatus = "未启用或未配置遥控串口"; return;
                }
                if (serial is null)
                {
                    // Throttles reopening to one attempt per second; lastOpenAttempt is stamped
                    // before Open, so a failed open also counts.
                    if (lastOpenAttempt is not 0
                        && Stopwatch.GetElapsedTime(lastOpenAttempt).TotalSeconds < 1) return;
                    lastOpenAttempt = Stopwatch.GetTimestamp();
                    Open(cart.RemotePortName);
                }
                if (TryRead(out RemoteFrame frame)) PublishFrame(cart, frame);
                // FeedbackValid takes sync again, which is allowed on the same thread.
                cart.TransmitterConnected = FeedbackValid;
                if (!cart.TransmitterConnected) cart.TransmitterControlEnable = false;
                cart.RemoteCommunicationStatus = cart.TransmitterConnected ? "正常" : "等待有效遥控帧";
            }
            catch (Exception error)
            {
                cart.TransmitterConnected = cart.TransmitterControlEnable = false;
                cart.RemoteCommunicationStatus = $"遥控接收失败：{error.Message}";
                try { Disconnect(error); }
                catch (AggregateException closeError)
                {
                    cart.RemoteCommunicationStatus = $"遥控接收失败：{closeError.Message}";
                    if (!IsCommunicationError(closeError)) throw;
                    return;
                }
                if (!IsCommunicationError(error)) throw;
            }
        }
    }

    private static void PublishFrame(ParkingCartDefinition cart, RemoteFrame frame)
    {
        cart.Transmitter_SA = frame.SA;
        cart.Transmitter_SB = (ParkingCartDefinition.TransmitterState)frame.SB;
        cart.Transmitter_SC = frame.SC;
        cart.Transmitter_SD = (ParkingCartDefinition.TransmitterState)frame.SD;
        cart.TransmitterRightJoystickValXRaw = frame.RightJoystickXRaw;
        cart.TransmitterRightJoystickValYRaw = frame.RightJoystickYRaw;
        cart.TransmitterLeftJoystickValXRaw = frame.LeftJoystickXRaw;
        cart.TransmitterRightJoystickValX = frame.RightJoystickX;
        cart.TransmitterRightJoystickValY = frame.RightJoystickY;
        cart.TransmitterLeftJoystickValX = frame.LeftJoystickX;
        cart.RecordTransmitterFeedback(frame.ReceivedTimestamp);
    }

    /// <summary>
    /// An AggregateException counts only when every inner exception does, and an
    /// ObjectDisposedException never counts, so use after Dispose propagates.
    /// </summary>
    private static bool IsCommunicationError(Exception error) => error switch
    {
        ObjectDisposedException => false,
        AggregateException aggregate => aggregate.InnerExceptions.All(IsCommunicationError),
        IOException or TimeoutException or UnauthorizedAccessException or ArgumentException or InvalidOperationException => true,
        _ => false
    };

    internal void Close(ParkingCartDefinition cart)
    {
        lock (sync)
        {
            cart.TransmitterConnected = cart.TransmitterControlEnable = false;
            Disconnect();
        }
    }

    internal RemoteCommunication(RemoteReceiveDiagnostics? diagnostics = null) =>
        Diagnostics = diagnostics ?? new RemoteReceiveDiagnostics();
    internal RemoteReceiveDiagnostics Diagnostics { get; }

    public bool FeedbackValid
    {
        get
        {
            lock (sync)
            {
                // For example, a frame accepted 150 ms ago is valid, one accepted 210 ms ago is
                // not, and none is valid while the port is closed.
                return serial?.IsOpen is true && lastFeedbackTimestamp is not 0
                    && Stopwatch.GetElapsedTime(lastFeedbackTimestamp).TotalMilliseconds
                    < FeedbackTimeoutMilliseconds;
            }
        }
    }

    public void Open(string portName)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ArgumentException.ThrowIfNullOrWhiteSpace(portName);
            // Reopening the same open port does nothing; asking for a different port while one is
            // open throws instead of switching.
            if (serial?.IsOpen is true)
            {
                if (serial.PortName == portName) return;
                throw new InvalidOperationException("遥控串口已打开，请先释放旧连接再更换设备。");
            }
            Disconnect();
            // The port is set to 115200 baud, no parity, 8 data bits and one stop bit.
            serial = new SerialCommunication(portName, 115200, Parity.None, 8, StopBits.One);
            try
            {
                serial.Open();
                // Bytes queued before the open are dropped, and the service timestamp starts here,
                // so the first TryRead measures its gap from the open.
                serial.DiscardInBuffer();
                lastServiceTimestamp = Stopwatch.GetTimestamp();
                Diagnostics.OpenCount++;
            }
            catch (Exception error)
            {
                Diagnostics.RecordError(error, Stopwatch.GetTimestamp(), opening: true);
                // If closing also fails, Disconnect throws an AggregateException in place of the
                // rethrow below.
                Disconnect(error);
                throw;
            }
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            Disconnect();
        }
    }

    public bool TryRead(out RemoteFrame frame)
    {
        lock (sync)
        {
            frame = default;
            ObjectDisposedException.ThrowIf(disposed, this);
            if (serial?.IsOpen is not true) throw new InvalidOperationException("请先打开遥控串口。");
            try
            {
                long now = Stopwatch.GetTimestamp();
                // The gap is measured between successive TryRead calls: a 250 ms pause between two
                // calls discards the queue, even if the bytes in it are valid.
                double serviceGap = Stopwatch.GetElapsedTime(lastServiceTimestamp, now).TotalMilliseconds;
                lastServiceTimestamp = now;
                Diagnostics.RecordService(now, serviceGap);
                int available = serial.BytesToRead;
                Diagnostics.LastBufferedBytes = available;
                // A service-loop gap or a backlog beyond the read buffer means the
                // queued bytes are stale and are discarded.
                if (serviceGap >= FeedbackTimeoutMilliseconds || available > readBuffer.Length)
                {
                    Diagnostics.RecordQueueClear(now, available,
                        serviceGap >= FeedbackTimeoutMilliseconds
                            ? "ServiceGapTimeout" : "ReceiveBacklog");
                    serial.DiscardInBuffer();
                    // This also drops any partial frame, and FeedbackValid stays false until a new
                    // frame is accepted.
                    ResetFeedback();
                    return false;
                }
                if (available is 0) return false;
                int received = 0;
                // Reads exactly the count BytesToRead reported, looping on short reads; a return
                // of zero or less is treated as an I/O failure.
                while (received < available)
                {
                    int count = serial.Receive(readBuffer, received, available - received, 20);
                    if (count <= 0) throw new IOException("遥控串口未返回数据。");
                    received += count;
                    Diagnostics.RecordBytesRead(count);
                }
                // When one batch holds several valid frames, only the last is returned; the
                // earlier ones are counted as accepted in Diagnostics.
                if (!TryAssembleLatestFrame(received, out frame)) return false;
                lastFeedbackTimestamp = frame.ReceivedTimestamp;
                return true;
            }
            catch (Exception error)
            {
                Diagnostics.RecordError(error, Stopwatch.GetTimestamp());
                Disconnect(error);
                throw;
            }
        }
    }

    private bool TryAssembleLatestFrame(int received, out RemoteFrame frame)
    {
        frame = default;
        bool found = false;
        for (int i = 0; i < received; i++)
        {
            // A partial frame older than 200 ms is dropped before the next byte is taken.
            if (bufferedCount > 0 && Stopwatch.GetElapsedTime(partialStarted).TotalMilliseconds
                >= FeedbackTimeoutMilliseconds)
            {
                bufferedCount = 0;
                Diagnostics.PartialTimeoutCount++;
            }
            if (bufferedCount is 0)
            {
                // While nothing is buffered, bytes are skipped until a header byte starts a new
                // frame.
                if (readBuffer[i] != FrameHeader) continue;
                partialStarted = Stopwatch.GetTimestamp();
            }
            frameBuffer[bufferedCount++] = readBuffer[i];
            if (bufferedCount < FrameLength) continue;
            if (TryDecodeFrame(frameBuffer, out RemoteFrame candidate, out string? rejection))
            {
                Diagnostics.RecordAccepted(candidate.ReceivedTimestamp);
                frame = candidate;
                found = true; bufferedCount = 0; continue;
            }
            Diagnostics.RecordRejected(frameBuffer, rejection!, Stopwatch.GetTimestamp());
            // On rejection, assembly resumes at the next header byte after index 0: a header found
            // at index 10 keeps 25 bytes, shifted to the front. If none is found, the buffer
            // empties.
            int next = Array.IndexOf(frameBuffer, FrameHeader, 1);
            bufferedCount = next < 0 ? 0 : FrameLength - next;
            if (bufferedCount > 0) Buffer.BlockCopy(frameBuffer, next, frameBuffer, 0, bufferedCount);
        }
        return found;
    }

    private void ResetFeedback()
    {
        bufferedCount = 0; partialStarted = 0; lastFeedbackTimestamp = 0;
    }

    private void Disconnect(Exception? originalError = null)
    {
        ResetFeedback();
        lastServiceTimestamp = 0;
        // The field is cleared before disposal, so the old port is released even if closing
        // throws.
        SerialCommunication? old = serial;
        serial = null;
        try { old?.Dispose(); }
        catch (IOException closeError) when (originalError is not null)
        {
            Diagnostics.RecordCloseError(closeError, originalError, Stopwatch.GetTimestamp());
            throw new AggregateException("遥控通信与串口关闭均失败。", originalError, closeError);
        }
        catch (IOException closeError)
        {
            Diagnostics.RecordCloseError(closeError, originalError, Stopwatch.GetTimestamp());
            throw;
        }
    }

    internal static bool TryDecodeFrame(byte[] payload, out RemoteFrame frame)
        => TryDecodeFrame(payload, out frame, out _);

    private static bool TryDecodeFrame(byte[] payload, out RemoteFrame frame, out string? rejection)
    {
        frame = default;
        rejection = "FrameShape";
        // A wrong length or a missing header byte is rejected as FrameShape.
        if (payload is not { Length: FrameLength } || payload[0] is not FrameHeader) return false;
        // Bytes 5–6 and 17–34 are not read.
        short rx = ReadChannel(payload, 1), ry = ReadChannel(payload, 3), lx = ReadChannel(payload, 7);
        int sa = ReadSwitch(ReadChannel(payload, 9));
        int sb = ReadSwitch(ReadChannel(payload, 11));
        int sc = ReadSwitch(ReadChannel(payload, 13));
        int sd = ReadSwitch(ReadChannel(payload, 15));
        // Each joystick channel must lie within 353 to 1694, inclusive.
        if (rx is < 353 or > 1694 || ry is < 353 or > 1694 || lx is < 353 or > 1694)
        { rejection = "JoystickRange"; return false; }
        // SA and SD must be at an end position (0 or 2); SB and SC may take any of the three, and
        // -1 rejects all four.
        if (sa is not (0 or 2) || sb < 0 || sc < 0 || sd is not (0 or 2))
        { rejection = "SwitchValue"; return false; }
        // SA is true at position 0, SC is shifted to 1–3, and SD becomes 0 or 1. A raw SC of 1024
        // gives position 1 and SC = 2.
        frame = new RemoteFrame(rx, ry, lx, sa is 0, sb, sc + 1, sd is 0 ? 0 : 1,
            Stopwatch.GetTimestamp());
        rejection = "";
        return true;
    }

    private static short ReadChannel(byte[] payload, int offset) =>
        BinaryPrimitives.ReadInt16BigEndian(payload.AsSpan(offset, 2));

    /// <summary>
    /// Only the exact values 353, 1024 and 1694 map to a position; any other value gives -1.
    /// </summary>
    private static int ReadSwitch(int value) => value switch
    {
        353 => 0, 1024 => 1, 1694 => 2, _ => -1
    };

    public readonly struct RemoteFrame
    {
        public int RightJoystickXRaw { get; }
        public int RightJoystickYRaw { get; }
        public int LeftJoystickXRaw { get; }
        public bool SA { get; }
        public int SB { get; }
        public int SC { get; }
        public int SD { get; }
        public long ReceivedTimestamp { get; }
        public float RightJoystickX => -Normalize(RightJoystickXRaw);
        public float RightJoystickY => -Normalize(RightJoystickYRaw);
        public float LeftJoystickX => Normalize(LeftJoystickXRaw);
        /// <summary>
        /// For example, 1024 maps to 0, 1694 to 670/671 ≈ 0.9985 and 353 to -671/670 ≈ -1.0015; the
        /// right-stick axes are then negated.
        /// </summary>
        private static float Normalize(int raw) => raw >= 1024
            ? (raw - 1024) / 671.0f : -(1024 - raw) / 670.0f;
        public RemoteFrame(int rightX, int rightY, int leftX, bool sa, int sb, int sc, int sd, long receivedTimestamp)
        {
            RightJoystickXRaw = rightX;
            RightJoystickYRaw = rightY;
            LeftJoystickXRaw = leftX;
            SA = sa; SB = sb; SC = sc; SD = sd;
            ReceivedTimestamp = receivedTimestamp;
        }
    }
}
