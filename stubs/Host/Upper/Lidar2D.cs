// Stand-in for the upper host's ClumsyCore.Sensors.Lidar.Lidar2D: a layout lidar with the host's capture loop.
// Hook: StartCapture() runs InitReadLidar() once and then a capture thread (stat.th) looping on capture().
using System.Threading;

namespace ClumsyCore.Sensors.Lidar
{
    public class Lidar2D : LayoutDefinition.Component
    {
        public class RawLidar { public float th, d, intensity; }

        public class LidarOutput { public RawLidar[] points; public int tick; }

        public float yaw;
        public bool filterChassis = true, isCircle = true;
        public Lidar2DStat stat = new();
        private volatile bool _stop;

        public override object getStatus() => stat;

        public virtual void InitReadLidar() { }

        /// <summary>A plain lidar has no device here; the plug-in's virtual lidars override this.</summary>
        public virtual LidarOutput ReadLidar()
        {
            Thread.Sleep(100);
            return null;
        }

        /// <summary>Reads one scan and publishes it: lastFrame (lidar frame, mm), lidar_tick, lastCapture; pulses notify.</summary>
        public void capture()
        {
            var output = ReadLidar();
            if (output?.points == null) return;
            var frame = output.points.Where(p => p != null && p.d > 0).Select(p =>
            {
                float rad = p.th * MathF.PI / 180f;
                return new LidarPoint2D { x = p.d * MathF.Cos(rad), y = p.d * MathF.Sin(rad), d = p.d, th = p.th };
            }).ToArray();
            var s = stat;
            Volatile.Write(ref s.lastFrame, frame);
            Volatile.Write(ref s.lidar_tick, output.tick);
            s.lastCapture = new LidarCapture { counter = output.tick };
            lock (s.notify) Monitor.PulseAll(s.notify);
        }

        public void StartCapture()
        {
            if (stat.th != null && stat.th.IsAlive) return;
            _stop = false;
            var th = new Thread(() =>
            {
                try { InitReadLidar(); }
                catch (Exception e) { stat.status = "init failed: " + e.Message; return; }
                while (!_stop)
                {
                    try { capture(); }
                    catch (Exception e) { stat.status = e.Message; Thread.Sleep(100); }
                }
            }) { IsBackground = true, Name = "Lidar2D " + name };
            stat.th = th;
            th.Start();
        }

        public void StopCapture() => _stop = true;
    }
}
