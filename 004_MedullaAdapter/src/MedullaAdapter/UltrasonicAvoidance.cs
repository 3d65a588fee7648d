/*
 * Builds fixed eight-byte payloads and sends each through RunOnMCU.WriteEvent on port 0 with id
 * CmdId. A beam setup spans three frames, and its XOR checksum is placed in the last one; a beam
 * read fits in a single frame.
 */
using CartActivator;

namespace MedullaAdapter;

internal static class UltrasonicAvoidance
{
    public const bool MatrixReadEnabled = true;
    public const float NoLimitSpeed = 1.0f;
    public const int CanPort = 0;
    public const int CmdId = 0x301, MatrixId = 0x6df, ReplyId = 0x401;
    public const int ScanIntervalMs = 20, ExitRetryMaxCycles = 500;
    public const int BeamWriteFrameCount = 3;

    public static void WriteEnterMatrix() =>
        RunOnMCU.WriteEvent(
            [0xE8, 0x99, 0xAD, 0x4C, 0x4C, 0x60, 0x17, 0xAB], 0, CmdId);

    public static void WriteExitMatrix() =>
        RunOnMCU.WriteEvent(
            [0xE8, 0x99, 0xAD, 0x4C, 0x4C, 0x60, 0x18, 0xA4], 0, CmdId);

    /// <summary>
    /// Out-of-range probe or frame numbers send nothing. The checksum folds 0x71 with every byte
    /// after the two-byte header of frame 0. It is computed on every call but sent only in frame 2.
    /// </summary>
    public static void WriteBeamH50V16Frame(int probe1to6, int frame0to2)
    {
        if (probe1to6 is < 1 or > 6 || frame0to2 is < 0 or > 2) return;
        // a ranges from 0x81 for probe 1 to 0x86 for probe 6.
        byte a = (byte)(0x80 + probe1to6), b = 0x1F, c = 0x1F, d = 0x1F;
        byte e = 0x1E, f = 0x1A, g = 0x15, h = 0x10, i = 0x10, j = 0x0D;
        byte k = 0, l = 0, m = 0, n = 0, seq = 0x03, ack = 0x01;
        byte shortMask = 0, extra = 0x01;
        byte cs = (byte)(0x71 ^ a ^ b ^ c ^ d ^ e ^ f ^ g ^ h ^ i ^ j ^ k ^
                         l ^ m ^ n ^ seq ^ ack ^ shortMask ^ extra);
        if (frame0to2 == 0)
            RunOnMCU.WriteEvent([0xE8, 0x99, a, b, c, d, e, f], 0, CmdId);
        else if (frame0to2 == 1)
            RunOnMCU.WriteEvent(
                [g, h, i, j, k, l, m, n], 0, CmdId);
        else
            RunOnMCU.WriteEvent(
                [seq, ack, shortMask, extra, cs, 0, 0, 0], 0, CmdId);
    }

    public static void WriteBeamRead(int probe1to6)
    {
        if (probe1to6 is < 1 or > 6) return;
        // For probe 3, a is 0x43 and cs is 0x71 ^ 0x43 = 0x32.
        byte a = (byte)(0x40 + probe1to6), cs = (byte)(0x71 ^ a);
        RunOnMCU.WriteEvent([0xE8, 0x99, a, cs, 0, 0, 0, 0], 0, CmdId);
    }
}
