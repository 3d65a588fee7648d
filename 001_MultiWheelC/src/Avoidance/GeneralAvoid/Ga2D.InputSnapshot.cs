using System.Collections.Generic;
using System.Numerics;

namespace MultiWheelC.Avoidance.GeneralAvoid;

public partial class Ga2D
{
    public sealed partial class InputSnapshot
    {
        /// <summary>
        /// Copies one frame's projection input: the car-frame points kept by ReadLidar with their
        /// pixel indices, and the settings the scan was built with, so a .g2d dump can be replayed.
        /// </summary>
        internal InputSnapshot(Ga2D source, int width, int height, List<Vector3> car, List<int> pixels)
        {
            Width = width;
            Height = height;
            PixelStep = source.PixelStep;
            MinSupport = source.VirtualBinMinSupportPoints;
            NeighborMinPoints = source.NeighborMinPoints;
            PoseX = source.x;
            PoseY = source.y;
            PoseYaw = source.yaw;
            SliceMin = source.SliceHeightMinMm;
            SliceMax = source.SliceHeightMaxMm;
            RangeMin = source.RangeMinMm;
            AngleStep = source.VirtualAngleStepDeg;
            ClusterMm = source.VirtualBinDepthClusterMm;
            NeighborRadius = source.NeighborRadiusMm;
            // A camera behind the origin looks rearwards; ReadLidar wraps its angles the same way.
            RearView = source._camera.x < 0f;
            CameraOrigin = new Vector3(source._camera.x, source._camera.y, source._camera.z);
            Points = car.ToArray();
            Pixels = pixels?.ToArray() ?? new int[Points.Length];
        }
    }
}
