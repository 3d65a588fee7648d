/*
 * Encodes control frames for the motor drives and decodes their status and motion frames, all
 * little-endian, and converts between motor rpm, velocity counts and position counts. The
 * status-word helpers classify a drive's state with bit masks. NextEnableWord picks the control
 * word that moves a drive one step toward operation enabled, and callers repeat it each cycle
 * until IsOperationEnabled holds.
 */
using System.Buffers.Binary;

namespace MedullaAdapter;

internal static class MotorProtocol
{
    public const int PayloadLength = 8;
    public const sbyte VelocityMode = -3;

    public const ushort ShutdownControlWord = 0x0006;
    public const ushort SwitchOnControlWord = 0x0007;
    public const ushort EnableOperationControlWord = 0x000F;
    public const ushort FaultResetControlWord = 0x0086;
    private const double PositionCountsPerMotorRevolution = 65536.0;
    private const double VelocityNumerator = 33554432.0;
    private const double VelocityDenominator = 1875.0;

    /// <summary>
    /// Operation enabled means bits 0, 1, 2 and 5 are set and bits 3 and 6 are clear.
    /// </summary>
    public static bool IsOperationEnabled(ushort state)
        => (state & 0b0000_0000_0110_1111) == 0b0000_0000_0010_0111;

    /// <summary>
    /// Tests bit 3 alone, while IsFaultState requires bit 3 set with bits 0 to 2 and bit 6 clear.
    /// </summary>
    public static bool HasFaultBit(ushort state) => (state & 0b1000) != 0;

    public static bool IsFaultState(ushort state)
        => (state & 0b0000_0000_0100_1111) == 0b0000_0000_0000_1000;

    public static bool IsShutdownState(ushort state)
        => (state & 0b0000_0000_0110_1111) == 0b0000_0000_0010_0001
           || (state & 0b0000_0000_0100_1111) == 0b0000_0000_0100_0000
           || IsFaultState(state);

    /// <summary>
    /// Only bits 0 to 3, 5 and 6 are compared; any state that matches no listed pattern, faults
    /// included, gets the shutdown word.
    /// </summary>
    public static ushort NextEnableWord(ushort state)
        => (state & 0b0000_0000_0110_1111) switch
        {
            0b0000_0000_0010_0001 => SwitchOnControlWord,
            0b0000_0000_0010_0011 or 0b0000_0000_0010_0111 => EnableOperationControlWord,
            _ => ShutdownControlWord
        };

    public static byte[] CreateControlPayload(ushort controlWord, int targetVelocityRaw)
    {
        // Layout: bytes 0 and 1 hold the control word, byte 2 the velocity mode value, bytes 3 to
        // 6 the target velocity, and byte 7 is left zero.
        var payload = new byte[PayloadLength];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(0, 2), controlWord);
        payload[2] = unchecked((byte)VelocityMode);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(3, 4), targetVelocityRaw);
        return payload;
    }

    public static bool TryReadStatus(byte[] payload, out StatusFeedback feedback)
    {
        feedback = default;
        // Seven- and eight-byte frames decode the same seven bytes; any eighth byte is ignored.
        if (payload is null || (payload.Length != 7 && payload.Length != PayloadLength)) return false;
        feedback = new StatusFeedback(
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(0, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(2, 2)),
            unchecked((sbyte)payload[4]),
            BinaryPrimitives.ReadInt16LittleEndian(payload.AsSpan(5, 2)));
        return true;
    }

    public static bool TryReadMotion(byte[] payload, out MotionFeedback feedback)
    {
        feedback = default;
        if (payload is null || payload.Length != PayloadLength) return false;
        feedback = new MotionFeedback(
            BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4, 4)));
        return true;
    }

    public static int RpmToVelocityRaw(double motorRpm)
    {
        if (!double.IsFinite(motorRpm))
            throw new ArgumentOutOfRangeException(nameof(motorRpm), "电机RPM必须是有限数值。");

        // For example, 1875 rpm gives exactly 33554432 counts, and 1 rpm gives 17895.697, which
        // rounds to 17896.
        var raw = motorRpm * VelocityNumerator / VelocityDenominator;
        // The range is checked before the cast, so an oversized rpm raises this message instead of
        // an overflow.
        if (raw is < int.MinValue or > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(motorRpm), "电机RPM超出协议速度的Int32表示范围。");

        return checked((int)Math.Round(raw, MidpointRounding.AwayFromZero));
    }

    public static double VelocityRawToRpm(int velocityRaw)
        => velocityRaw * VelocityDenominator / VelocityNumerator;

    /// <summary>
    /// For example, 131072 counts are 2.0 motor revolutions.
    /// </summary>
    public static double PositionRawToMotorRevolutions(int positionRaw)
        => positionRaw / PositionCountsPerMotorRevolution;

    public readonly struct StatusFeedback
    {
        public StatusFeedback(ushort statusWord, ushort errorCode, sbyte operationMode, short currentRaw)
        {
            StatusWord = statusWord;
            ErrorCode = errorCode;
            OperationMode = operationMode;
            CurrentRaw = currentRaw;
        }

        public ushort StatusWord { get; }
        public ushort ErrorCode { get; }
        public sbyte OperationMode { get; }
        public short CurrentRaw { get; }
    }

    public readonly struct MotionFeedback
    {
        public MotionFeedback(int positionRaw, int velocityRaw)
        {
            PositionRaw = positionRaw;
            VelocityRaw = velocityRaw;
        }

        public int PositionRaw { get; }
        public int VelocityRaw { get; }
    }
}
