/*
 * Defines the types that carry AprilTag results and camera frames between the Python worker, the
 * perception code and its callers, plus a small PNG writer for diagnostics. DiagnosticPng.Write
 * turns a DownCameraFrame's BGR buffer into an 8-bit RGB PNG, zlib-compressing unfiltered rows and
 * closing each chunk with a CRC from a table built once when the class is first used.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Text;

namespace MultiWheelC.Perception.AprilTag;

/// <summary>单Tag数据来自合并RGBD。</summary>
public readonly struct AprilTagObservation
{
    public int Id { get; }
    /// <summary>小车本体系米制位置。</summary>
    public Vector3 PositionMeters { get; }
    /// <summary>Tag平面坐标到小车本体系的关系。</summary>
    public Quaternion OrientationInBody { get; }
    public AprilTagPoseSource PoseSource { get; }

    /// <summary>
    /// When source is omitted the observation is marked Rgbd.
    /// </summary>
    internal AprilTagObservation(
        int id, Vector3 position, Quaternion orientation,
        AprilTagPoseSource source = AprilTagPoseSource.Rgbd)
    {
        Id = id;
        PositionMeters = position;
        OrientationInBody = orientation;
        PoseSource = source;
    }
}

/// <summary>整车航向的来源。</summary>
public enum AprilTagHeadingSource
{
    DualRgbd,
    DualRgbFallback,
    SingleHeld,
}

/// <summary>参评Tag的深度来源；RGB只代表深度缺失时的单目补点。</summary>
public enum AprilTagPoseSource
{
    Rgbd,
    Rgb,
}

public sealed class ApriltagFrameResult
{
    public DateTime? CapturedAtUtc { get; }
    public IReadOnlyList<AprilTagObservation> Tags { get; }

    internal ApriltagFrameResult(DateTime? capturedAtUtc, IEnumerable<AprilTagObservation> tags)
    {
        CapturedAtUtc = capturedAtUtc;
        // The tags are copied into a new list before wrapping, so later changes to the source
        // sequence do not alter this result.
        Tags = new List<AprilTagObservation>(tags).AsReadOnly();
    }
}

internal sealed class DownCameraFrame
{
    /// <summary>
    /// Row-major, three bytes per pixel in B, G, R order, as DiagnosticPng.Write reads it; it must
    /// hold at least Width*Height*3 bytes.
    /// </summary>
    internal byte[] BgrBytes = null!;
    internal float[] Depths = null!;
    internal int Width;
    internal int Height;
    internal long Sequence;
    internal long CaptureSession;
    internal DateTime? CapturedAtUtc;
    internal object? SourceIdentity;
    internal Vector3 CameraPositionMeters;
    internal Vector3 MountRollPitchYawDegrees;
}

/// <summary>Python识别端返回的单个Tag结果。</summary>
internal struct QRDetectedPy
{
    public int id;
    public AprilTagPoseSource pose_source;
    public float x1, x2, x3, x4, y1, y2, y3, y4;
    public float phy_x, phy_y, phy_z;
    public float roll, pitch, yaw;
}

/// <summary>仅为识别诊断写出8位RGB PNG；图像来自现有原始缓冲，不执行额外相机曝光。</summary>
internal static class DiagnosticPng
{
    private static readonly uint[] CrcTable = CreateCrcTable();

    internal static void Write(string path, DownCameraFrame frame)
    {
        using var stream = File.Create(path);
        // Fixed PNG file signature, which must come before the IHDR chunk.
        stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0), (uint)frame.Width);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)frame.Height);
        // Bit depth 8 and colour type 2 (truecolour RGB); bytes 10 to 12 stay 0 for default
        // compression, default filter method and no interlace.
        header[8] = 8; header[9] = 2;
        WriteChunk(stream, "IHDR", header);

        using var idat = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionLevel.Fastest, true))
        {
            // Byte 0 of each row is the filter type and stays 0, meaning no filter; checked makes
            // an oversized width throw OverflowException. For width 1280 a row is 3841 bytes.
            var scanline = new byte[checked(frame.Width * 3 + 1)];
            for (var y = 0; y < frame.Height; y++)
            {
                for (var x = 0; x < frame.Width; x++)
                {
                    // Reorders BGR to RGB: for x=1, y=0 the source index is 3, so BgrBytes[5]
                    // becomes red at scanline[4] and BgrBytes[3] becomes blue at scanline[6].
                    var source = (y * frame.Width + x) * 3;
                    scanline[1 + x * 3] = frame.BgrBytes[source + 2];
                    scanline[2 + x * 3] = frame.BgrBytes[source + 1];
                    scanline[3 + x * 3] = frame.BgrBytes[source];
                }
                zlib.Write(scanline);
            }
        }
        // Runs after the zlib stream is disposed, which flushes its last block into idat;
        // leaveOpen keeps idat usable.
        WriteChunk(stream, "IDAT", idat.ToArray());
        WriteChunk(stream, "IEND", Array.Empty<byte>());
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        Span<byte> lengthBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(lengthBytes, (uint)data.Length);
        stream.Write(lengthBytes);
        stream.Write(typeBytes);
        stream.Write(data);
        // CRC-32 covers the type and data but not the length, starts from all ones and is inverted
        // at the end, as PNG requires.
        var crc = 0xffffffffu;
        foreach (var value in typeBytes) crc = CrcTable[(crc ^ value) & 0xff] ^ (crc >> 8);
        foreach (var value in data) crc = CrcTable[(crc ^ value) & 0xff] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(lengthBytes, ~crc);
        stream.Write(lengthBytes);
    }

    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < table.Length; n++)
        {
            var c = n;
            // Builds the reflected CRC-32 lookup table with one entry per byte value.
            for (var k = 0; k < 8; k++) c = (c & 1) == 0 ? c >> 1 : 0xedb88320u ^ (c >> 1);
            table[n] = c;
        }
        return table;
    }
}
