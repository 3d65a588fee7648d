using System.Numerics;

namespace MultiWheelC;

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using CommonUsage;

/// <summary>
/// 单个轮胎的局部 2D 点观测。坐标系由 <see cref="TireTrajectoryTracker.TransformPoint"/> 定义：
/// +X 指向 forward（车身 FL 角），+Y 指向 outward（远离车身纵向）。单位 mm。
/// </summary>
internal readonly record struct SingleTireObservation(
    float X,
    float Y,
    float ThetaDegrees,
    bool IsLeft,
    long FrameCounter,
    long FrameTimeMs,
    float InnerRmsMm = 0f,
    float FrontRmsMm = 0f);
