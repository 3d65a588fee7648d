/*
 * Writes a smoothing result's status, method, points and direction segments into a fixed byte
 * sequence, hashes it with SHA-256 and returns lowercase hex. Each value is written in a fixed
 * order with explicit little-endian encoding, so equal inputs give the same digest whatever the
 * machine's byte order. Timing never enters the bytes. SmoothingTimingSummary compares these
 * digests to judge whether repeated runs produced identical geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ParkingRobot.Planning.PathSmoothing;

namespace MultiWheelC.Experiments.TrajectoryPlanning.PathSmoothing.Comparison;

/// <summary>
/// Deterministic geometry/status digest. It includes every public point and direction-segment
/// coordinate and flag, but no timing. Floating-point values are serialized as their exact
/// IEEE-754 double bits in little-endian byte order, so +0.0 and -0.0 are distinct.
/// </summary>
public static class StableGeometryDigest
{
    public static string Compute(PathSmoothingResult result)
    {
        if (result is null) throw new ArgumentNullException(nameof(result));
        return Compute(result.Status, result.Method, result.Path, result.Segments);
    }

    public static string Compute(
        PathSmoothingStatus status,
        SmoothingMethod? method,
        IReadOnlyList<SmoothedPathPoint> path,
        IReadOnlyList<SmoothedPathSegment> segments)
    {
        using var stream = new MemoryStream();

        WriteInt32(stream, 1); // digest preimage version
        WriteInt32(stream, (int)status);
        // The presence flag comes before the method value, so a null method and a method whose
        // numeric value is 0 produce different byte streams.
        WriteBoolean(stream, method.HasValue);
        if (method.HasValue)
            WriteInt32(stream, (int)method.Value);

        // Each list is prefixed with its count, which keeps point bytes separate from segment
        // bytes. A null list writes count 0 just as an empty one does, so the two hash the same.
        WriteInt32(stream, path?.Count ?? 0);
        if (path is not null)
        {
            for (var index = 0; index < path.Count; index++)
                WritePoint(stream, path[index]);
        }

        WriteInt32(stream, segments?.Count ?? 0);
        if (segments is not null)
        {
            for (var index = 0; index < segments.Count; index++)
                WriteSegment(stream, segments[index]);
        }

        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(stream.ToArray());
        var builder = new StringBuilder(bytes.Length * 2);
        for (var i = 0; i < bytes.Length; i++)
            builder.Append(bytes[i].ToString("x2"));
        return builder.ToString();
    }

    private static void WritePoint(Stream stream, SmoothedPathPoint point)
    {
        // A null point or segment aborts the whole digest with ArgumentException instead of being
        // skipped.
        if (point is null) throw new ArgumentException("稳定路径摘要不能包含空点。", nameof(point));

        WriteDouble(stream, point.X);
        WriteDouble(stream, point.Y);
        WriteDouble(stream, point.Heading);
        WriteDouble(stream, point.UnwrappedHeading);
        WriteDouble(stream, point.ArcLength);
        WriteInt32(stream, (int)point.Direction);
        WriteDouble(stream, point.GeometricCurvature);
        WriteDouble(stream, point.VehicleCurvature);
        WriteDouble(stream, point.BodyClearance);
        WriteBoolean(stream, point.IsGearSwitchPoint);
        WriteInt32(stream, (int)point.Source);
    }

    private static void WriteSegment(Stream stream, SmoothedPathSegment segment)
    {
        if (segment is null) throw new ArgumentException("稳定路径摘要不能包含空方向段。", nameof(segment));

        WriteInt32(stream, segment.SegmentIndex);
        WriteInt32(stream, (int)segment.Direction);
        WriteInt32(stream, segment.StartIndex);
        WriteInt32(stream, segment.EndIndex);
        WriteBoolean(stream, segment.StartsAtGearSwitch);
        WriteBoolean(stream, segment.EndsAtGearSwitch);
    }

    /// <summary>
    /// Hashing the raw bit pattern applies no rounding, so -0.0 and 0.0 differ, as do NaNs with
    /// different bits.
    /// </summary>
    private static void WriteDouble(Stream stream, double value) => WriteInt64(stream, BitConverter.DoubleToInt64Bits(value));

    private static void WriteBoolean(Stream stream, bool value) => stream.WriteByte(value ? (byte)1 : (byte)0);

    private static void WriteInt32(Stream stream, int value)
    {
        // Lowest byte first, so 1 becomes 01 00 00 00 and -1 becomes FF FF FF FF.
        stream.WriteByte((byte)value);
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 24));
    }

    private static void WriteInt64(Stream stream, long value)
    {
        var unsigned = (ulong)value;
        for (var shift = 0; shift < 64; shift += 8)
            stream.WriteByte((byte)(unsigned >> shift));
    }
}
