/*
 * Writes captured frames to a binary file: an 8-byte header, then one length-prefixed record per
 * Write holding a source label, frame counters, input settings and points.
 */
namespace MultiWheelC.Avoidance.GeneralAvoid;

using System;
using System.IO;
using System.Text;

internal sealed class Ga2DInputRecording : IDisposable
{
    private readonly BinaryWriter writer;

    internal Ga2DInputRecording(string path)
    {
        // CreateNew throws if the file already exists. Strings are written as UTF-8 with a 7-bit
        // encoded length prefix.
        writer = new BinaryWriter(new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.Read, 65536), Encoding.UTF8);
        writer.Write(Encoding.ASCII.GetBytes("GA2DIN03")); // 8-byte format magic
    }

    /// <summary>
    /// Returns the record's starting offset. Seeking back to patch the length needs the seekable
    /// FileStream.
    /// </summary>
    internal long Write(string source, Ga2D.FrameSnapshot frame)
    {
        var stream = writer.BaseStream;
        var start = stream.Position;
        writer.Write(0); // payload length placeholder
        writer.Write(source);
        writer.Write(frame.SourceCounter);
        writer.Write(frame.SourceTimeMs);
        writer.Write(frame.OutputTick);
        var input = frame.Input;
        writer.Write(input.Width);
        writer.Write(input.Height);
        writer.Write(input.PixelStep);
        writer.Write(input.PoseX);
        writer.Write(input.PoseY);
        writer.Write(input.PoseYaw);
        writer.Write(input.SliceMin);
        writer.Write(input.SliceMax);
        writer.Write(input.RangeMin);
        writer.Write(input.AngleStep);
        writer.Write(input.ClusterMm);
        writer.Write(input.NeighborRadius);
        writer.Write(input.MinSupport);
        writer.Write(input.NeighborMinPoints);
        writer.Write(input.RearView);
        // Each point is written as its pixel entry followed by X, Y and Z, so Pixels needs at
        // least as many entries as Points.
        writer.Write(input.Points.Length);
        for (var i = 0; i < input.Points.Length; i++)
        {
            writer.Write(input.Pixels[i]);
            var point = input.Points[i];
            writer.Write(point.X);
            writer.Write(point.Y);
            writer.Write(point.Z);
        }

        var end = stream.Position;
        stream.Position = start;
        // The prefix counts only the bytes after it: a record ending 1004 bytes past start stores
        // 1000. The checked cast throws if a record passes int range.
        writer.Write(checked((int)(end - start - 4L)));
        stream.Position = end;
        return start;
    }

    internal void Flush() => writer.Flush();

    public void Dispose() => writer.Dispose();
}
