/*
 * Converts Detour's latest location into a Pose2D, dividing x and y by 1000 and turning heading
 * degrees into radians. It throws instead of returning when the fix is missing, reports an error,
 * holds non-finite values, is stamped in the future, or is a second or more old. Read returns only
 * the pose, while ReadSample also keeps the location tick.
 */
using System;

namespace MultiWheelC
{
    public static class DetourPoseReader
    {
        private const double MaximumAgeSeconds = 1.0;

        public static VehicleMotionControl.Primitives.Pose2D Read()
        {
            return ReadSample().Pose;
        }

        internal static DetourSample ReadSample()
        {
            ClumsyCore.Interfaces.Location loc = ClumsyCore.Interfaces.DetourInterface.lastLocation;
            // A tick of zero or less means no fix has arrived yet.
            if (loc == null || loc.tick <= 0)
                throw new InvalidOperationException("Detour尚无有效定位，请等待定位就绪后重新启动动作。");
            if (!string.IsNullOrEmpty(loc.error))
                throw new InvalidOperationException("Detour定位无效：" + loc.error);
            if (!double.IsFinite(loc.x) || !double.IsFinite(loc.y) || !double.IsFinite(loc.th))
                throw new InvalidOperationException("Detour定位包含非有限坐标或航向。");
            // The tick is compared against local DateTime.Now ticks, so both must come from the
            // same local clock.
            long now = DateTime.Now.Ticks;
            if (loc.tick > DateTime.MaxValue.Ticks || loc.tick > now)
                throw new InvalidOperationException("Detour定位时间戳异常，请检查定位与宿主时钟。");
            // For example, a tick 5,000,000 ticks old gives 0.5 s and passes, while 10,000,000
            // ticks gives exactly 1.0 s and is rejected.
            double ageSeconds = (now - loc.tick) / (double)TimeSpan.TicksPerSecond;
            if (ageSeconds >= MaximumAgeSeconds)
                throw new TimeoutException($"Detour定位已过期 {ageSeconds:F3} 秒（上限 {MaximumAgeSeconds:F3} 秒），停止本次动作。");
            // For example, a heading of 90 becomes π/2 radians.
            return new DetourSample(new VehicleMotionControl.Primitives.Pose2D(loc.x / 1000.0, loc.y / 1000.0, loc.th * Math.PI / 180.0), loc.tick);
        }
    }

    internal readonly struct DetourSample
    {
        internal DetourSample(VehicleMotionControl.Primitives.Pose2D pose, long tick)
        {
            Pose = pose;
            Tick = tick;
        }

        internal VehicleMotionControl.Primitives.Pose2D Pose { get; }
        internal long Tick { get; }
    }
}
