// Stand-in for the upper host's ClumsyDance.Sensors.Camera3D (RGB-D camera layout component).
// Whoever plays the camera driver sets stat.lastCapture under lock(stat.notify) and pulses notify.
namespace ClumsyDance.Sensors
{
    public class Camera3D : ClumsyCore.LayoutDefinition.Component
    {
        /// <summary>Mounting height (mm) and roll/pitch (degrees); x, y, th come from Component.</summary>
        public float z, roll, pitch;
        public Camera3DStat stat = new();

        public override object getStatus() => stat;

        public class Camera3DStat
        {
            public object notify = new();
            public Camera3DFrame lastCapture;
            public int width, height;
        }

        public class Camera3DFrame
        {
            /// <summary>Row by row, width*height entries each.</summary>
            public (int R, int G, int B)[] colors;
            public float[] depths;
            /// <summary>Camera-frame points in mm (X forward), width*height entries.</summary>
            public System.Numerics.Vector3[] XYZs;
            public int width, height;
            /// <summary>counter increases per frame; st_time is ms on the G.watch clock.</summary>
            public long counter, st_time;
        }
    }
}
