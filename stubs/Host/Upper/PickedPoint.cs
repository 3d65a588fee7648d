// Stand-in for the point returned by the upper host's UI.GetPoint (position in mm).
using System.Numerics;

namespace ClumsyCore
{
    public class PickedPoint
    {
        public Vector2 Vector2;
    }
}
