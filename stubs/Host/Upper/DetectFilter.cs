// Stand-in for the upper host's ClumsyDance.ClumsyWalk.Detectors.DetectFilter (point filter in a frame).
using System.Numerics;

namespace ClumsyDance.ClumsyWalk.Detectors
{
    public class DetectFilter
    {
        public DetectFilter(CoordinateSystem cs, Func<Vector2, bool> test)
        {
            coordinateSystem = cs;
            testFunction = test;
        }

        public CoordinateSystem coordinateSystem;
        public Func<Vector2, bool> testFunction;
    }
}
