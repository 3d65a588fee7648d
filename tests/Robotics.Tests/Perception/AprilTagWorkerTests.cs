using System.Numerics;
using System.Runtime.InteropServices;
using ClumsyCore;
using ClumsyCore.LayoutDefinition;
using ClumsyDance.Sensors;
using MultiWheelC.Perception.AprilTag;

namespace Robotics.Tests.Perception;

/// <summary>The perception loop end to end: layout camera, Python worker (Debian python3-apriltag), body poses.</summary>
public class AprilTagWorkerTests
{
    private const int W = 400, H = 200, Module = 5;

    [DllImport("libapriltag.so.3")] private static extern IntPtr tag36h11_create();
    [DllImport("libapriltag.so.3")] private static extern IntPtr apriltag_to_image(IntPtr family, uint id);

    /// <summary>Draws tag36h11 code <paramref name="id"/> (10x10 cells with its white border), Module px per cell.</summary>
    private static void DrawTag(byte[] gray, uint id, int left, int top)
    {
        IntPtr image = apriltag_to_image(tag36h11_create(), id);
        int size = Marshal.ReadInt32(image), stride = Marshal.ReadInt32(image, 8);
        IntPtr pixels = Marshal.ReadIntPtr(image, 16);
        for (int y = 0; y < size * Module; y++)
            for (int x = 0; x < size * Module; x++)
                gray[(top + y) * W + left + x] = Marshal.ReadByte(pixels, y / Module * stride + x / Module);
    }

    private static ApriltagFrameResult Detect(string camera, byte[] gray, float[] depths)
    {
        var cam = new Camera3D { name = camera };
        cam.stat.width = W;
        cam.stat.height = H;
        cam.stat.lastCapture = new Camera3D.Camera3DFrame
        {
            colors = gray.Select(g => ((int)g, (int)g, (int)g)).ToArray(),
            depths = depths,
            counter = 1,
        };
        using var perception = new AprilTagPerception(new AprilTagPerceptionOptions
        {
            CameraName = camera,
            PythonExecutable = "/usr/bin/python3",
            ImageWidth = W, ImageHeight = H,
            Fx = 400, Fy = 400, Cx = 200, Cy = 100,
            DistortionCoefficients = new double[8],
            TagSizeMeters = 0.1,
        });
        Register(cam);
        perception.Start();
        ApriltagFrameResult frame = null;
        for (int i = 0; i < 300 && (frame = perception.LatestFrame) is null; i++)
        {
            Thread.Sleep(50);
            Register(cam);
        }
        Assert.True(frame != null, perception.LastError);
        return frame;
    }

    /// <summary>Adds the camera to the host layout, again if another test replaced the layout meanwhile.</summary>
    private static void Register(Camera3D cam)
    {
        Configuration.conf ??= new ConfigRoot();
        var layout = Configuration.conf.layout ??= new Layout();
        lock (layout.components)
            if (!layout.components.Contains(cam)) layout.components.Add(cam);
    }

    [Fact]
    public void TwoTagsComeBackWithIdsAndBodyPositions()
    {
        var gray = Enumerable.Repeat((byte)255, W * H).ToArray();
        // Camera at the body origin looking along +X; 40 px black square = 0.1 m at 1 m.
        DrawTag(gray, 1, 95, 75);
        DrawTag(gray, 2, 255, 75);
        // Depth 1 m (mm with scale 0.001) under tag 1 only: tag 2 falls back to the tag size (RGB).
        var depths = Enumerable.Range(0, W * H).Select(i => i % W < W / 2 ? 1000f : 0f).ToArray();

        var tags = Detect("perception-two-tags", gray, depths).Tags.OrderBy(t => t.Id).ToArray();

        Assert.Equal(new[] { 1, 2 }, tags.Select(t => t.Id));
        Assert.Equal(new[] { AprilTagPoseSource.Rgbd, AprilTagPoseSource.Rgb }, tags.Select(t => t.PoseSource));
        Assert.True(Vector3.Distance(new Vector3(1f, 0.2f, 0f), tags[0].PositionMeters) < 0.02f, tags[0].PositionMeters.ToString());
        Assert.True(Vector3.Distance(new Vector3(1f, -0.2f, 0f), tags[1].PositionMeters) < 0.02f, tags[1].PositionMeters.ToString());
    }

    [Fact]
    public void FrameWithoutTagsGivesEmptyResult()
    {
        var frame = Detect("perception-no-tags", Enumerable.Repeat((byte)128, W * H).ToArray(), new float[W * H]);

        Assert.NotNull(frame);
        Assert.Empty(frame.Tags);
    }
}
