/*
 * Decodes angle frames whose CAN id is 0x180 plus a node id from 0x09 to 0x0C into the node id,
 * the raw count and the steering angle in degrees.
 */
using System.Buffers.Binary;

namespace MedullaAdapter;

internal static class SteeringEncoderProtocol
{
    public const int PayloadLength = 8;
    private const uint FeedbackIdBase = 0x180;
    private const byte FirstNodeId = 0x09;
    private const byte LastNodeId = 0x0C;
    private const double CountsPerEncoderRevolution = 4096.0;
    private const double SteeringReductionRatio = 5.0;

    public static bool TryReadAngle(uint canId, byte[] payload, out AngleFeedback feedback)
    {
        feedback = default;
        if (canId is < FeedbackIdBase + FirstNodeId or > FeedbackIdBase + LastNodeId
            || payload is null
            || (payload.Length != 4 && payload.Length != 6 && payload.Length != PayloadLength))
        {
            return false;
        }

        // Four-, six- and eight-byte payloads are accepted, but only the first four bytes are
        // read.
        var rawCount = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(0, 4));
        // The count is divided by counts per encoder turn and by the reduction ratio, so 4096
        // counts give 72 degrees, and larger counts go past 360 without wrapping.
        var angleDegrees = rawCount / CountsPerEncoderRevolution / SteeringReductionRatio * 360d;
        feedback = new AngleFeedback((byte)(canId - FeedbackIdBase), rawCount, angleDegrees);
        return true;
    }

    public readonly struct AngleFeedback
    {
        public AngleFeedback(byte nodeId, uint rawCount, double angleDegrees)
        {
            NodeId = nodeId;
            RawCount = rawCount;
            AngleDegrees = angleDegrees;
        }

        public byte NodeId { get; }
        public uint RawCount { get; }
        public double AngleDegrees { get; }
    }
}
