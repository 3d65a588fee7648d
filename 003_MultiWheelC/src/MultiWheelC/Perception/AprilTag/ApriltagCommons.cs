/*
 * Reads the newest color and depth capture from a named 3D camera in the loaded layout and turns
 * it into a BGR frame with its own depth copy. The `cached` ref lets repeated reads of the same
 * capture return the same frame object. `PackRgbdWorkerBinary` packs that frame into a
 * 24-byte-header binary packet. `TryParseAllQRInfo` turns pose text blocks into tag records.
 * `ToBodyObservation` combines each tag with the same frame's camera position and mount angles to
 * give a body-frame position and orientation.
 */
using ClumsyCore;
using ClumsyDance.Sensors;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;

namespace MultiWheelC.Perception.AprilTag;

internal static class ApriltagCommons
{
    internal static DownCameraFrame ReadFrame(AprilTagPerceptionOptions options, ref DownCameraFrame? cached)
    {
        // The camera is looked up by name on every call, so changes to its pose in the
        // configuration show up in later frames and invalidate the cache below.
        string configuredCameraName = options.CameraName;
        if (Configuration.conf?.layout?.FindByName<Camera3D>(configuredCameraName) is not { } camera)
            throw new InvalidOperationException($"未找到Camera3D({configuredCameraName})。");

        Camera3D.Camera3DStat status = (Camera3D.Camera3DStat)camera.getStatus() ??
            throw new InvalidOperationException("相机状态为空。");

        Camera3D.Camera3DFrame? capture;
        int width;
        int height;
        // The capture reference and its reported size are copied under the status lock so that the
        // three values belong to the same update.
        lock (status.notify)
        {
            capture = status.lastCapture;
            width = status.width;
            height = status.height;
        }

        if (capture is null)
            throw new InvalidOperationException("相机尚无图像帧。");

        (int R, int G, int B)[]? colors = capture.colors;
        float[]? depths = capture.depths;
        // When the reported size does not match the color count, the configured size is used
        // instead. For example, a 0x0 status with 307200 colors falls back to 640x480 if that is
        // configured. The result is still validated on the next line.
        if (colors is not null &&
            (width <= 0 || height <= 0 || (long)width * height != colors.Length))
        {
            width = options.ImageWidth;
            height = options.ImageHeight;
        }
        if (width <= 0 || height <= 0 || colors is null || colors.Length != checked(width * height) ||
            depths is null || depths.Length != colors.Length)
            throw new InvalidOperationException("相机RGB/Depth尺寸不匹配。");

        // The session id from the shared timestamp block is part of the cache key, so a restarted
        // producer that reuses counters does not hit a stale frame.
        DateTime? capturedAt = ReadCaptureTime(configuredCameraName, capture.counter, out long captureSession);
        // The camera position is scaled by 0.001 to fill the meters field. The mount angles are
        // taken as roll, pitch and heading in degrees.
        Vector3 cameraPosition = new Vector3(camera.x, camera.y, camera.z) * 0.001f;
        Vector3 mount = new Vector3(camera.roll, camera.pitch, camera.th);
        // The cached frame is returned only when it wraps the identical capture object and every
        // derived value still matches. This skips the per-pixel conversion for an unchanged
        // capture.
        if (cached is not null &&
            ReferenceEquals(cached.SourceIdentity, capture) &&
            cached.Sequence == capture.counter &&
            cached.CaptureSession == captureSession &&
            cached.CapturedAtUtc == capturedAt &&
            cached.Width == width && cached.Height == height &&
            cached.CameraPositionMeters == cameraPosition &&
            cached.MountRollPitchYawDegrees == mount)
            return cached;

        // Channels are reordered from RGB tuples to BGR bytes. Each int is truncated to its low 8
        // bits by the cast.
        byte[] bgr = new byte[checked(colors.Length * 3)];
        for (int i = 0; i < colors.Length; i++)
        {
            (int r, int g, int b) = colors[i];
            bgr[i * 3] = (byte)b;
            bgr[i * 3 + 1] = (byte)g;
            bgr[i * 3 + 2] = (byte)r;
        }

        // The depth array is cloned so the frame does not share storage with the camera's capture.
        // The new frame also replaces the caller's cached reference.
        return cached = new DownCameraFrame
        {
            BgrBytes = bgr,
            Depths = (float[])depths.Clone(),
            Width = width,
            Height = height,
            Sequence = capture.counter,
            CaptureSession = captureSession,
            CapturedAtUtc = capturedAt,
            SourceIdentity = capture,
            CameraPositionMeters = cameraPosition,
            MountRollPitchYawDegrees = mount
        };
    }

    internal static byte[] PackRgbdWorkerBinary(DownCameraFrame frame, AprilTagPerceptionOptions options)
    {
        // The frame must match the configured size exactly, unlike `ReadFrame`, which can fall
        // back to it.
        if (frame.Width != options.ImageWidth || frame.Height != options.ImageHeight)
            throw new InvalidDataException("实际图像尺寸与标定尺寸不一致。");

        int pixelCount = checked(frame.Width * frame.Height);
        if (frame.BgrBytes == null || frame.BgrBytes.Length != checked(pixelCount * 3) ||
            frame.Depths == null || frame.Depths.Length != pixelCount)
            throw new InvalidDataException("RGB-D帧长度无效。");

        // The layout is a 24-byte header, then 3 bytes of BGR per pixel, then 4 bytes of depth
        // float per pixel. For 640x480 that is 24 + 307200*7 = 2150424 bytes. Bytes 5 to 7 stay
        // zero.
        byte[] packet = new byte[checked(24 + pixelCount * 7)];
        packet[0] = (byte)'R';
        packet[1] = (byte)'G';
        packet[2] = (byte)'B';
        packet[3] = (byte)'D';
        packet[4] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), (uint)frame.Width);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)frame.Height);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(16), 1);
        BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(20), options.DepthScaleToMeters);
        Buffer.BlockCopy(frame.BgrBytes, 0, packet, 24, frame.BgrBytes.Length);
        // `BlockCopy` counts bytes, so the float depth length is `pixelCount*4`.
        Buffer.BlockCopy(frame.Depths, 0, packet, 24 + frame.BgrBytes.Length, pixelCount * 4);
        return packet;
    }

    /// <summary>
    /// The tag offset is scaled by 0.001 and mapped into the body frame, then added to the camera
    /// position. Each tag axis is rotated by the tag's own Euler angles and then by the
    /// camera-to-body mapping. The three axes become matrix rows, which `CreateFromRotationMatrix`
    /// reads as a rotation in System.Numerics' row-vector convention.
    /// </summary>
    internal static AprilTagObservation ToBodyObservation(QRDetectedPy tag, DownCameraFrame frame)
    {
        Vector3 mount = frame.MountRollPitchYawDegrees;
        Vector3 ToBody(Vector3 v) => CameraVectorToCar(v, mount.X, mount.Y, mount.Z);
        Vector3 pos = frame.CameraPositionMeters + ToBody(new Vector3(tag.phy_x, tag.phy_y, tag.phy_z) * 0.001f);
        Vector3 xAxis = ToBody(RotateEuler(Vector3.UnitX,tag.roll, tag.pitch, tag.yaw));
        Vector3 yAxis = ToBody(RotateEuler(Vector3.UnitY, tag.roll, tag.pitch, tag.yaw));
        Vector3 zAxis = ToBody(RotateEuler(Vector3.UnitZ, tag.roll, tag.pitch, tag.yaw));
        Matrix4x4 m = new Matrix4x4(
            xAxis.X, xAxis.Y, xAxis.Z, 0f,
            yAxis.X, yAxis.Y, yAxis.Z, 0f,
            zAxis.X, zAxis.Y, zAxis.Z, 0f,
            0f, 0f, 0f, 1f);
        Quaternion q = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(m));
        // A non-finite value from the tag pose or the mount angles is rejected here instead of
        // being passed on.
        if (!float.IsFinite(pos.X) || !float.IsFinite(pos.Y) || !float.IsFinite(pos.Z) ||
            !float.IsFinite(q.X) || !float.IsFinite(q.Y) || !float.IsFinite(q.Z) || !float.IsFinite(q.W))
            throw new InvalidDataException("Tag位姿或相机安装参数包含非有限数。");
        return new AprilTagObservation(tag.id, pos, q, tag.pose_source);
    }

    /// <summary>
    /// A seqlock-style read of a shared-memory ring of 128 slots of 64 bytes after a 32-byte
    /// header. It returns null on a non-Windows system, a missing mapping, a bad header or an
    /// inconsistent slot; `sessionId` stays 0 unless a slot is accepted.
    /// </summary>
    internal static DateTime? ReadCaptureTime(string cameraName, long frameSequence, out long sessionId)
    {
        sessionId = 0;
        if (frameSequence < 0 || !OperatingSystem.IsWindows()) return null;
        try
        {
            using MemoryMappedFile file = MemoryMappedFile.OpenExisting(
                "Local\\Gemini336.FrameTime." + cameraName,
                MemoryMappedFileRights.Read);
            using MemoryMappedViewAccessor view = file.CreateViewAccessor(
                0,
                32 + 128 * 64,
                MemoryMappedFileAccess.Read);
            if (view.ReadInt32(0) != 0x4d495443 || view.ReadInt32(4) != 1) return null;
            // The slot is the sequence modulo 128. For example, sequence 130 gives slot offset 32
            // + 2*64 = 160.
            int slot = 32 + (int)((uint)frameSequence % 128) * 64;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                long writeBefore = view.ReadInt64(8);
                long begin = view.ReadInt64(slot);
                // An odd or zero slot counter means a write is in progress or the slot was never
                // written, so that attempt is skipped. After 4 failed attempts the method returns
                // null.
                if (begin == 0 || (begin & 1) != 0) continue;
                // The barriers keep the payload reads between the two counter reads. The payload
                // is accepted only if both the slot counter and the header write counter are
                // unchanged and the generation equals the write counter.
                Thread.MemoryBarrier();
                long sequence = view.ReadInt64(slot + 8);
                long capturedTicks = view.ReadInt64(slot + 32);
                long lower = view.ReadInt64(slot + 40);
                long upper = view.ReadInt64(slot + 48);
                long generation = view.ReadInt64(slot + 56);
                Thread.MemoryBarrier();
                long end = view.ReadInt64(slot);
                long writeAfter = view.ReadInt64(8);
                if (begin != end || (end & 1) != 0 || writeBefore != writeAfter || generation != writeBefore)
                    continue;
                long now = DateTime.UtcNow.Ticks;
                // The slot must hold this exact sequence with a positive window whose lower bound
                // is not past its upper bound. The upper bound may be at most 1 second ahead of
                // now and at most 3 seconds old (10,000,000 ticks equal 1 second).
                if (sequence != frameSequence || generation <= 0 ||
                    lower <= 0 || lower > upper || upper > now + 10_000_000 ||
                    now - upper > 30_000_000)
                    return null;
                sessionId = generation;
                // The capture time must not be later than the window's lower bound and must not
                // fall before the code's fixed earliest date. Otherwise only the time is dropped
                // and the session id is still reported.
                return capturedTicks >= new DateTime(2000, 1, 1).Ticks &&
                       capturedTicks <= lower &&
                       capturedTicks <= DateTime.MaxValue.Ticks
                    ? new DateTime(capturedTicks, DateTimeKind.Utc)
                    : null;
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                   ex is ArgumentException || ex is PlatformNotSupportedException)
        {
        }
        return null;
    }
    /// <summary>
    /// 从一行文本中拆出所有浮点数（支持负数、无小数点、科学计数）。
    /// </summary>
    private static float[] ParseFloatNumbers(string line)
    {
        // For example, `(-1.5, 2e3)` yields -1.5 and 2000.
        var matches = Regex.Matches(
            line,
            @"[-+]?\d*\.?\d+(?:[eE][-+]?\d+)?");   // 捕获负号、无小数点、科学计数

        var list = new List<float>(matches.Count);
        foreach (Match m in matches)
            if (float.TryParse(m.Value,
                               System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture,
                               out float v))
                list.Add(v);
        return list.ToArray();
    }

    /// <summary>
    /// 解析整段日志，返回所有二维码信息。
    /// 跳过形如 “Average Position:” 之后的统计块。
    /// </summary>
    /// <param name="content">完整的控制台文本</param>
    /// <param name="tags">输出的 QRDetectedPy 列表</param>
    /// <returns>解析是否成功</returns>
    public static bool TryParseAllQRInfo(string content, out List<QRDetectedPy> tags)
    {
        tags = new List<QRDetectedPy>();
        if (string.IsNullOrWhiteSpace(content))
            return false;

        try
        {
            // `"\r\n"` is listed first so a CRLF pair splits once instead of leaving an empty
            // line.
            string[] lines = content.Split(new[] { "\r\n", "\n", "\r" },
                                          StringSplitOptions.None);

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();

                // 遇到 “Average Position:” 直接停止
                if (line.StartsWith("Average Position:", StringComparison.OrdinalIgnoreCase))
                    break;

                // ① 匹配 ID
                var idMatch = Regex.Match(
                    line,
                    @"^QR\s+(\d+)\s+Corners:",
                    RegexOptions.IgnoreCase);
                if (!idMatch.Success) continue;
                int id = int.Parse(idMatch.Groups[1].Value,
                                   System.Globalization.CultureInfo.InvariantCulture);

                // ② 读 4 行角点
                var corners = new float[4, 2];
                int cornerIdx = 0;
                int lineIdx = i + 1;
                // Only lines with at least two numbers count as corners. Missing corners are later
                // written as 0, so a block with fewer than four corners is still accepted.
                for (; lineIdx < lines.Length && cornerIdx < 4; lineIdx++)
                {
                    string t = lines[lineIdx].Trim();
                    if (string.IsNullOrWhiteSpace(t)) continue;

                    // 下一行 Position: / QR/Average → 角点结束
                    if (t.StartsWith("Position:", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("QR ", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("Average ", StringComparison.OrdinalIgnoreCase))
                        break;

                    float[] nums = ParseFloatNumbers(t);
                    if (nums.Length >= 2)
                    {
                        corners[cornerIdx, 0] = nums[0];
                        corners[cornerIdx, 1] = nums[1];
                        cornerIdx++;
                    }
                }

                // ③ 读 Position 行
                int posIdx = Array.FindIndex(lines, lineIdx, l =>
                    l.Trim().StartsWith("Position:", StringComparison.OrdinalIgnoreCase));
                int rotIdx = Array.FindIndex(lines, lineIdx, l =>
                    l.Trim().StartsWith("Rotation:", StringComparison.OrdinalIgnoreCase));

                if (posIdx < 0 || rotIdx < 0 || posIdx + 1 >= lines.Length || rotIdx + 1 >= lines.Length)
                    continue;

                float[] pos = ParseFloatNumbers(lines[posIdx + 1]);
                float[] rot = ParseFloatNumbers(lines[rotIdx + 1]);
                if (pos.Length < 3 || rot.Length < 3)
                    continue;
                // The PoseSource line must directly follow the rotation values. If it is absent or
                // different, Rgbd is assumed.
                AprilTagPoseSource poseSource = (rotIdx + 2 < lines.Length ? lines[rotIdx + 2].Trim() : string.Empty)
                    .Equals("PoseSource: rgb", StringComparison.OrdinalIgnoreCase)
                    ? AprilTagPoseSource.Rgb
                    : AprilTagPoseSource.Rgbd;

                tags.Add(new QRDetectedPy
                {
                    id = id,
                    pose_source = poseSource,
                    x1 = cornerIdx > 0 ? corners[0, 0] : 0,
                    y1 = cornerIdx > 0 ? corners[0, 1] : 0,
                    x2 = cornerIdx > 1 ? corners[1, 0] : 0,
                    y2 = cornerIdx > 1 ? corners[1, 1] : 0,
                    x3 = cornerIdx > 2 ? corners[2, 0] : 0,
                    y3 = cornerIdx > 2 ? corners[2, 1] : 0,
                    x4 = cornerIdx > 3 ? corners[3, 0] : 0,
                    y4 = cornerIdx > 3 ? corners[3, 1] : 0,
                    phy_x = pos[0],
                    phy_y = pos[1],
                    phy_z = pos[2],
                    roll = rot[0],
                    pitch = rot[1],
                    yaw = rot[2]
                });

                // 跳过已解析的块
                i = rotIdx + 1;
            }

            // An input with no complete block returns false even though no error occurred.
            return tags.Count > 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error parsing all QR info: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The axes are remapped so that camera +Z (forward) becomes body +X, camera +X becomes body
    /// -Y, and camera +Y becomes body -Z. For example, (0,0,1) becomes (1,0,0). The mount rotation
    /// is applied after that.
    /// </summary>
    private static Vector3 CameraVectorToCar(Vector3 cameraVector, float rollDeg, float pitchDeg, float yawDeg)
    {
        Vector3 v = new(cameraVector.Z, -cameraVector.X, -cameraVector.Y);
        return RotateEuler(v, rollDeg, pitchDeg, yawDeg);
    }
    /// <summary>
    /// The rotation is applied about X, then Y, then Z, which equals Rz·Ry·Rx on a column vector.
    /// For example, UnitX with yaw 90 and the other angles 0 becomes (0,1,0).
    /// </summary>
    private static Vector3 RotateEuler(Vector3 value, float rollDeg, float pitchDeg, float yawDeg)
    {
        const float RAD = MathF.PI / 180f;
        float r = rollDeg * RAD;   // X
        float p = pitchDeg * RAD;  // Y
        float y = yawDeg * RAD;    // Z

        float cr = (float)Math.Cos(r);
        float sr = (float)Math.Sin(r);
        value = new Vector3(value.X, value.Y * cr - value.Z * sr, value.Y * sr + value.Z * cr);

        float cp = (float)Math.Cos(p);
        float sp = (float)Math.Sin(p);
        value = new Vector3(value.X * cp + value.Z * sp, value.Y, -value.X * sp + value.Z * cp);

        float cy = (float)Math.Cos(y);
        float sy = (float)Math.Sin(y);
        return new Vector3(value.X * cy - value.Y * sy, value.X * sy + value.Y * cy, value.Z);
    }
}
