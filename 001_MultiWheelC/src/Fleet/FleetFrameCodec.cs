using System.Buffers.Binary;
using System.Diagnostics;

namespace MultiWheelC.Fleet;

/// <summary>
/// Byte framing of the wireless serial link. A frame is 25 bytes around the payload:
/// magic A5 5A, request id (16), response flag (1), payload length (int32 LE), payload, and a
/// CRC-16/CCITT (big endian) over everything between the magic and the CRC.
/// </summary>
public static class FleetFrameCodec
{
    public const int Overhead = 25;
    public const int MaximumPayloadLength = 64 * 1024;
    private const byte Magic0 = 0xA5, Magic1 = 0x5A;
    private const int HeaderLength = 2 + 16 + 1 + 4;

    public readonly record struct Frame(Guid RequestId, bool IsResponse, byte[] Payload);

    public static byte[] Encode(Guid requestId, bool isResponse, byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (payload.Length > MaximumPayloadLength)
            throw new ArgumentOutOfRangeException(nameof(payload), "车队串口帧负载过长。");
        var frame = new byte[payload.Length + Overhead];
        frame[0] = Magic0;
        frame[1] = Magic1;
        requestId.TryWriteBytes(frame.AsSpan(2, 16));
        frame[18] = isResponse ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(19, 4), payload.Length);
        payload.CopyTo(frame, HeaderLength);
        ushort crc = Crc16(frame.AsSpan(2, HeaderLength - 2 + payload.Length));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(HeaderLength + payload.Length), crc);
        return frame;
    }

    /// <summary>
    /// Collects bytes into frames. A corrupt frame is skipped by searching for the next magic; a
    /// partial frame left waiting longer than the timeout is dropped. Both count as rejected.
    /// </summary>
    public sealed class Decoder
    {
        private readonly long _timeoutTicks;
        private readonly List<byte> _buffer = new();
        private long _partialSince;
        // Set after a rejected frame, so the rest of that frame skipped on the way to the next
        // magic is not counted a second time.
        private bool _resyncing;

        public Decoder(int timeoutMilliseconds)
        {
            if (timeoutMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
            _timeoutTicks = timeoutMilliseconds * Stopwatch.Frequency / 1000;
        }

        public long RejectedFrames { get; private set; }

        public List<Frame> Feed(ReadOnlySpan<byte> bytes)
        {
            long now = Stopwatch.GetTimestamp();
            if (_buffer.Count > 0 && now - _partialSince > _timeoutTicks)
            {
                _buffer.Clear();
                RejectedFrames++;
            }
            if (_buffer.Count == 0) _partialSince = now;
            foreach (byte b in bytes) _buffer.Add(b);

            var frames = new List<Frame>();
            while (true)
            {
                int start = FindMagic();
                if (start < 0)
                {
                    // Keeps a trailing A5, which may be the first half of the next magic.
                    bool keep = _buffer.Count > 0 && _buffer[^1] == Magic0;
                    _buffer.RemoveRange(0, _buffer.Count - (keep ? 1 : 0));
                    break;
                }
                if (start > 0)
                {
                    _buffer.RemoveRange(0, start);
                    if (!_resyncing) RejectedFrames++;
                }
                _resyncing = false;
                if (_buffer.Count < HeaderLength) break;
                int length = BinaryPrimitives.ReadInt32LittleEndian(Slice(19, 4));
                if (length < 0 || length > MaximumPayloadLength || _buffer[18] > 1)
                {
                    _buffer.RemoveRange(0, 2);
                    RejectedFrames++;
                    _resyncing = true;
                    continue;
                }
                if (_buffer.Count < length + Overhead) break;
                byte[] frame = Slice(0, length + Overhead);
                ushort expected = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(HeaderLength + length));
                if (Crc16(frame.AsSpan(2, HeaderLength - 2 + length)) != expected)
                {
                    _buffer.RemoveRange(0, 2);
                    RejectedFrames++;
                    _resyncing = true;
                    continue;
                }
                _buffer.RemoveRange(0, length + Overhead);
                frames.Add(new Frame(new Guid(frame.AsSpan(2, 16)), frame[18] == 1,
                    frame.AsSpan(HeaderLength, length).ToArray()));
                _partialSince = now;
            }
            return frames;
        }

        private int FindMagic()
        {
            for (int i = 0; i + 1 < _buffer.Count; i++)
                if (_buffer[i] == Magic0 && _buffer[i + 1] == Magic1) return i;
            return -1;
        }

        private byte[] Slice(int offset, int count)
        {
            var result = new byte[count];
            _buffer.CopyTo(offset, result, 0, count);
            return result;
        }
    }

    private static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
}
