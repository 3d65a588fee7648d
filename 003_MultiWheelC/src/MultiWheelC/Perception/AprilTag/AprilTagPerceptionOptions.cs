/*
 * Holds per-camera settings for AprilTag detection and its diagnostic capture, and turns them into
 * checked, detached copies. AprilTagPerceptionOptions.ValidatedCopy rejects bad camera, intrinsic,
 * distortion, timeout and spacing values, then clones itself and validates the nested diagnostic
 * settings through AprilTagDiagnosticOptions.ValidatedCopy. The copies own their arrays and
 * absolute paths, so later edits to the originals do not reach them.
 */
using System;
using System.IO;
using System.Numerics;

namespace MultiWheelC.Perception.AprilTag;

/// <summary>逐台RGBD相机的四角位姿识别配置。Python进程归本模块所有。</summary>
public sealed class AprilTagPerceptionOptions
{
    public string CameraName { get; set; } = "maincam";
    public string PythonExecutable { get; set; } = "python";
    public string ScriptPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "AprilTagPerception", "apriltag-RGBD.py");
    public int ImageWidth { get; set; } = 1280;
    public int ImageHeight { get; set; } = 360;
    /// <summary>fx，必须来自本台相机逐机标定。</summary>
    public double Fx { get; set; }
    /// <summary>fy，必须来自本台相机逐机标定。</summary>
    public double Fy { get; set; }
    /// <summary>cx，必须来自本台相机逐机标定。</summary>
    public double Cx { get; set; }
    /// <summary>cy，必须来自本台相机逐机标定。</summary>
    public double Cy { get; set; }
    /// <summary>
    /// Defaults to null, so ValidatedCopy throws until exactly 8 finite coefficients are supplied.
    /// </summary>
    public double[] DistortionCoefficients { get; set; } = null!;
    public double TagSizeMeters { get; set; } = 0.075;
    public float DepthScaleToMeters { get; set; } = 0.001f;
    /// <summary>
    /// The worker uses this as the per-request limit; ValidatedCopy keeps it positive and no larger
    /// than int.MaxValue milliseconds.
    /// </summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(90);
    /// <summary>小车头部两侧各固定一个同尺寸标签时的左侧标签ID。</summary>
    public int LeftTagId { get; set; } = 1;
    public int RightTagId { get; set; } = 2;
    /// <summary>两Tag中心点距离。0表示尚未标定；开启时必须为有限正米。</summary>
    public double TargetTagSpacingMeters { get; set; } = 0.345;
    public double TargetTagSpacingToleranceMeters { get; set; } = 0.010;
    public TimeSpan TargetPoseMaxAge { get; set; } = TimeSpan.FromMilliseconds(500);
    /// <summary>两Tag同发后只凭单个新鲜位姿最多保持的时间。</summary>
    public TimeSpan TargetSingleHold { get; set; } = TimeSpan.FromMilliseconds(250);
    /// <summary>相机画面和日志相关的故障复盘配置。</summary>
    public AprilTagDiagnosticOptions Diagnostics { get; set; } = new();

    /// <summary>复制并锁定配置，防止客户端在启动后修改正在使用的参数。</summary>
    internal AprilTagPerceptionOptions ValidatedCopy()
    {
        // Any one failing condition throws the same ArgumentException; Cx and Cy need only be
        // finite, while Fx and Fy must also be positive.
        if (string.IsNullOrWhiteSpace(CameraName)
            || string.IsNullOrWhiteSpace(PythonExecutable)
            || string.IsNullOrWhiteSpace(ScriptPath)
            || ImageWidth <= 0
            || ImageHeight <= 0
            || !double.IsFinite(Fx) || Fx <= 0
            || !double.IsFinite(Fy) || Fy <= 0
            || !double.IsFinite(Cx)
            || !double.IsFinite(Cy)
            || !double.IsFinite(TagSizeMeters) || TagSizeMeters <= 0
            || !float.IsFinite(DepthScaleToMeters) || DepthScaleToMeters <= 0
            || RequestTimeout <= TimeSpan.Zero
            || RequestTimeout.TotalMilliseconds > int.MaxValue
            || DistortionCoefficients is not { Length: 8 }
            || Array.Exists(DistortionCoefficients, x => !double.IsFinite(x)))
        {
            throw new ArgumentException("请提供有效的相机名、解释器、输出分辨率、逐机内参/8项畸变及标签尺寸。");
        }

        // Negative, NaN or infinite spacing is rejected; 0 passes and means no calibrated spacing.
        if (!double.IsFinite(TargetTagSpacingMeters) || TargetTagSpacingMeters < 0)
        {
            throw new ArgumentException("标签中心距必须为非负有限值；0表示尚未标定。");
        }
        // Tag IDs, tolerance, max age and single hold are checked here only through the tracker
        // constructor, so with spacing 0 they go unchecked.
        if (TargetTagSpacingMeters > 0)
        {
            // 这里只做配置合法性校验；真正运行时继续创建独立Tracker。
            _ = new AprilTagRelativePoseTracker(
                LeftTagId, RightTagId,
                TargetTagSpacingMeters, TargetTagSpacingToleranceMeters,
                TargetPoseMaxAge, TargetSingleHold);
        }

        // MemberwiseClone copies references, so the distortion array and Diagnostics are replaced
        // below; otherwise the copy would share them with the caller's object.
        var copy = (AprilTagPerceptionOptions)MemberwiseClone();
        copy.DistortionCoefficients = (double[])DistortionCoefficients.Clone();
        // Resolved against the current working directory at validation time, so a later directory
        // change does not move the script.
        copy.ScriptPath = Path.GetFullPath(ScriptPath);
        // A null Diagnostics falls back to defaults, which are validated like any supplied value.
        copy.Diagnostics = (Diagnostics ?? new AprilTagDiagnosticOptions()).ValidatedCopy();
        return copy;
    }
}

/// <summary>
/// Settings for saving frames and logs for fault review; ValidatedCopy checks them whether or not
/// Enabled is set.
/// </summary>
public sealed class AprilTagDiagnosticOptions
{
    /// <summary>总开关；默认关闭，避免未显式启用时产生画面和日志I/O。</summary>
    public bool Enabled { get; set; }
    public string DirectoryPath { get; set; }
        = Path.Combine(AppContext.BaseDirectory, "logs", "apriltag");
    /// <summary>触发前环形帧数量，0～30。</summary>
    public int FramesBefore { get; set; } = 10;
    /// <summary>触发后固定帧数量，0～30；0表示不再等待后帧。</summary>
    public int FramesAfter { get; set; } = 10;
    /// <summary>复盘要求检测到的标签ID；空集合表示不限定标签。</summary>
    public int[] RequiredTagIds { get; set; } = Array.Empty<int>();
    /// <summary>单次运行最多写出的异常事件数；防止反复丢图造成无限磁盘写入。</summary>
    public int MaximumEventsPerRun { get; set; } = 20;
    /// <summary>触发后的有限等待时间。</summary>
    public TimeSpan PostTriggerTimeout { get; set; } = TimeSpan.FromSeconds(5);

    internal AprilTagDiagnosticOptions ValidatedCopy()
    {
        // Frame counts must lie in 0..30, the event limit must be at least 1, the wait must be
        // positive and finite, and RequiredTagIds must be non-null with no negative IDs, though
        // empty is allowed.
        if (string.IsNullOrWhiteSpace(DirectoryPath)
            || FramesBefore is < 0 or > 30
            || FramesAfter is < 0 or > 30
            || MaximumEventsPerRun <= 0
            || PostTriggerTimeout <= TimeSpan.Zero || !double.IsFinite(PostTriggerTimeout.TotalSeconds)
            || RequiredTagIds is null || Array.Exists(RequiredTagIds, id => id < 0))
        {
            throw new ArgumentException("相机诊断目录、前后帧数(0～30)、事件上限、等待时间或标签ID无效。");
        }
        // The tag array is cloned and the directory made absolute so the copy is detached from the
        // caller's instance.
        var copy = (AprilTagDiagnosticOptions)MemberwiseClone();
        copy.RequiredTagIds = (int[])RequiredTagIds.Clone();
        copy.DirectoryPath = Path.GetFullPath(DirectoryPath);
        return copy;
    }
}
