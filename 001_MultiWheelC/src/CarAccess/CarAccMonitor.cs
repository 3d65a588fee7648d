/*
 * Static timeout and fault checks for a car-access sequence that take elapsed seconds or
 * caller-owned stopwatches and either return a failure message (null when nothing has expired) or
 * throw. The only state is held per instance of the nested odometry class, which counts
 * consecutive zero encoder readings while the body moves.
 */
namespace MultiWheelC.CarAccess;

using System;
using System.Diagnostics;

internal static class CarAccMonitor
{
    private const double ConfirmSeconds = 3.0;
    private const double MotionSeconds = 8.0;
    private const double ReacquireSeconds = 0.3;
    internal static void CheckHandoffSettle(double elapsed)
    {
        if (elapsed >= 5.0)
            throw new TimeoutException("世界系交接减速后未能确认停稳。");
    }

    private const double SettleSeconds = 2.0;
    private const double CameraSlowReadSeconds = 0.30;
    private const double CameraReadTimeoutSeconds = 5.0;

    /// <summary>
    /// The camera-read limit is checked first, so it wins when both have expired. A null
    /// confirmation stopwatch never triggers the confirmation timeout, because the lifted
    /// comparison with null is false.
    /// </summary>
    internal static string ConfirmationTimeout(Stopwatch readClock, Stopwatch? confirmation)
    {
        if (readClock.Elapsed.TotalSeconds >= CameraReadTimeoutSeconds)
            return "确认期间轮胎相机读取超时";
        if (confirmation?.Elapsed.TotalSeconds >= ConfirmSeconds)
            return "确认超时，未取得稳定的单侧 L 和有效停稳状态";
        return null;
    }

    /// <summary>
    /// Example: requested at 1.0 s, elapsed 1.3 s gives 0.3 ≥ 0.30, so true.
    /// </summary>
    internal static bool ShouldBrakeForCamera(double elapsed, double requestedAt) =>
        elapsed - requestedAt >= CameraSlowReadSeconds;

    internal static string AlignmentTimeout(double elapsed, double requestedAt)
    {
        if (elapsed >= MotionSeconds)
            return "调整超时，未识别到完整轮对";
        if (elapsed - requestedAt >= CameraReadTimeoutSeconds)
            return "调整期间轮胎相机读取超时";
        return null;
    }

    /// <summary>
    /// The overall 2-second limit is checked before the camera limit, and the camera limit applies
    /// only while a read is pending.
    /// </summary>
    internal static string AlignmentSettleTimeout(
        double elapsed,
        double requestedAt,
        bool hasPendingRead)
    {
        if (elapsed >= SettleSeconds)
            return "停车后未能确认停稳并取得新的同轴轮对";
        if (hasPendingRead && elapsed - requestedAt >= CameraReadTimeoutSeconds)
            return "停车后轮胎相机读取超时";
        return null;
    }

    /// <summary>
    /// Example: stationary since 4.0 s, elapsed 4.3 s and no same axle found gives true.
    /// </summary>
    internal static bool ReacquireTimedOut(double elapsed, double stationarySince, bool foundSameAxle) =>
        !foundSameAxle && elapsed - stationarySince >= ReacquireSeconds;

    internal static void CheckTerminal(
        bool enabled, bool completed, Stopwatch clock, double timeoutSeconds)
    {
        // Throws only while enabled and not yet completed.
        if (enabled && !completed && clock.Elapsed.TotalSeconds >= timeoutSeconds)
            throw new TimeoutException(
                $"轨迹终点收尾超过 {timeoutSeconds:g} 秒，未能到达并停稳，已停止动作。");
    }

    internal sealed class WheelOdometry
    {
        private const int ZeroSamplesToFail = 5;
        /// <summary>
        /// One counter per wheel, indexed in the order Check passes the wheels.
        /// </summary>
        private readonly int[] _zeroSamples = new int[8];

        internal void Check(
           bool moving,
           float lfl, float lfr, float rfl, float rfr,
           float lrl, float lrr, float rrl, float rrr)
        {
            if (!moving)
            {
                // Resetting when stopped means only zero readings that are consecutive while
                // moving count toward a failure.
                Array.Clear(_zeroSamples);
                return;
            }
            CheckWheel(0, "LFL", lfl);
            CheckWheel(1, "LFR", lfr);
            CheckWheel(2, "RFL", rfl);
            CheckWheel(3, "RFR", rfr);
            CheckWheel(4, "LRL", lrl);
            CheckWheel(5, "LRR", lrr);
            CheckWheel(6, "RRL", rrl);
            CheckWheel(7, "RRR", rrr);
        }

        private void CheckWheel(int index, string wheel, float position)
        {
            // Only an exact 0f increments; any other value resets. The fifth zero in a row throws.
            _zeroSamples[index] = position == 0f ? _zeroSamples[index] + 1 : 0;
            if (_zeroSamples[index] >= ZeroSamplesToFail)
                throw new InvalidOperationException(
                    $"轮编码器 {wheel} 失效：车体运动时位置反馈连续 {ZeroSamplesToFail} 拍为 0。");
        }
    }
}
