/*
 * Detects sudden jumps in a vehicle's reported pose and logs each one to a text file. Each
 * `Observe` call predicts where the last stored pose should be by now, using the velocity supplied
 * with the previous call. It then measures the straight-line distance between that prediction and
 * the new sample's pose. When the gap reaches `ThresholdMeters`, `Record` writes the before and
 * after poses under the application's log folder. It also updates the pilot's `DetourJumpStatus`
 * text. `Reset` makes the next sample a fresh baseline.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using VehicleMotionControl.Primitives;

namespace MultiWheelC
{
    internal sealed class DetourJumpRecorder
    {
        /// <summary>
        /// Jump threshold in metres: a position gap of 5 cm or more between prediction and sample
        /// is logged.
        /// </summary>
        internal const double ThresholdMeters = 0.05;
        const double MaximumPredictionSeconds = 1.0;

        bool _hasSample;
        Pose2D _pose;
        /// <summary>
        /// Tick of the stored pose. Tick differences are divided by 1e7 to get seconds, so ticks
        /// are 100 ns units.
        /// </summary>
        long _tick;
        Twist2D _velocity;

        internal void Reset() => _hasSample = false;
        internal void Observe(PilotDefinition pilot, DetourSample sample, Twist2D velocity)
        {
            var current = sample.Pose;
            if (_hasSample && sample.Tick > _tick)
            {
                // Example: ticks 10,000,000 apart give dt = 1.0 s, which is still compared. A gap
                // over 1 s skips the comparison but still moves the baseline forward.
                var dt = (sample.Tick - _tick) / 1e7;
                if (dt > 0 && dt <= MaximumPredictionSeconds)
                {
                    var predicted = Predict(_pose, _velocity, dt);
                    var xError = current.XMeters - predicted.XMeters;
                    var yError = current.YMeters - predicted.YMeters;
                    var error = Math.Sqrt(xError * xError + yError * yError);
                    if (error >= ThresholdMeters)
                    {
                        Record(pilot, _pose, current, error, velocity, DateTime.Now, sample.Tick);
                    }
                }
            }
            else if (!_hasSample)
            {
                pilot.DetourJumpStatus = "监视中";
            }
            // A repeated tick leaves the baseline pose untouched, so several samples with the same
            // tick are all compared against one pose. A tick earlier than the stored one skips the
            // check but replaces the baseline.
            if (!_hasSample || sample.Tick != _tick)
            {
                _pose = current;
                _tick = sample.Tick;
            }
            // The velocity is refreshed on every call, so the next prediction uses the most recent
            // twist even when the pose is not replaced.
            _velocity = velocity;
            _hasSample = true;
        }

        /// <summary>
        /// Integrates a constant body-frame twist (vx forward, vy sideways, omega yaw rate) for dt
        /// seconds from the given world pose.
        /// </summary>
        internal static Pose2D Predict(Pose2D pose, Twist2D velocity, double dt)
        {
            var theta = pose.YawRadians;
            var vx = velocity.VxMetersPerSecond;
            var vy = velocity.VyMetersPerSecond;
            var omega = velocity.OmegaRadiansPerSecond;
            double x, y;
            double theta2;
            // Near-zero yaw rate: straight-line motion along the current heading. Example: pose
            // (0,0,0), vx=1, dt=0.5 gives x=0.5, y=0.
            if (Math.Abs(omega) < 1e-6)
            {
                var cos = Math.Cos(theta);
                var sin = Math.Sin(theta);
                x = pose.XMeters + (vx * cos - vy * sin) * dt;
                y = pose.YMeters + (vx * sin + vy * cos) * dt;
                theta2 = theta;
            }
            else
            {
                // Arc motion, using the exact integral of the rotating velocity. Example: yaw 0,
                // vx=1, omega=π/2, dt=1 gives yaw π/2 and x = y ≈ 0.637.
                theta2 = theta + omega * dt;
                var oldSin = Math.Sin(theta);
                var oldCos = Math.Cos(theta);
                var newSin = Math.Sin(theta2);
                var newCos = Math.Cos(theta2);
                x = pose.XMeters + (vx * (newSin - oldSin) + vy * (newCos - oldCos)) / omega;
                y = pose.YMeters + (vx * (oldCos - newCos) + vy * (newSin - oldSin)) / omega;
            }
            return new Pose2D(x, y, theta2);
        }

        static void Record(PilotDefinition pilot, Pose2D before, Pose2D after, double error,
            Twist2D velocity, DateTime time, long tick)
        {
            var directory = Path.Combine(AppContext.BaseDirectory, "log", "detour-jump");
            // The file name combines wall-clock time to the millisecond, the sample tick and the
            // car number.
            var path = Path.Combine(directory, FormattableString.Invariant(
                $"jump_{time:yyyyMMdd_HHmmss_fff}_{tick}_Car{pilot.CarNum}.txt"));
            var text = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"时间: {time:yyyy-MM-dd HH:mm:ss.fff}\r\n" +
                $"跳变: {error:F3} m\r\n" +
                $"跳变前: x={before.XMeters:F3} y={before.YMeters:F3} m\r\n" +
                $"跳变后: x={after.XMeters:F3} y={after.YMeters:F3} m\r\n" +
                $"朝向: {after.YawRadians * 180.0 / Math.PI:F1}°\r\n" +
                $"速度: vx={velocity.VxMetersPerSecond:F3} vy={velocity.VyMetersPerSecond:F3} m/s\r\n");
            // The status is set before the write finishes, so it names the path even while the
            // file is still pending.
            pilot.DetourJumpStatus = "已记录 " + path;
            // The write runs on the thread pool so Observe does not block on disk I/O. A failure
            // only replaces the status text with the exception message.
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    File.WriteAllText(path, text, new UTF8Encoding(false));
                }
                catch (Exception exception)
                {
                    pilot.DetourJumpStatus = "记录失败 " + exception.Message;
                }
            });
        }
    }
}
