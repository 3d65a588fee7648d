// Stand-in for the lower "cart" host's CartActivator.SpeedPad (see README.md, "Stand-ins"): the two-axis pad of a manual
// controller, x and y in -1..1.
namespace CartActivator;

public class SpeedPad
{
    public float x, y;
}
