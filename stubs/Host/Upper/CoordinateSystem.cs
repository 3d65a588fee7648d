// Stand-in for the upper host's ClumsyDance.ClumsyWalk.Detectors.CoordinateSystem (frame of a detect filter).
namespace ClumsyDance.ClumsyWalk.Detectors
{
    public enum CoordinateSystem
    {
        Body,
        Car2D,
        Camera,
        World
    }
}
