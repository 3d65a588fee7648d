// Stand-in for the lower "cart" host's CartActivator.Throttle (see README.md, "Stand-ins"): a slider of a manual controller.
namespace CartActivator;

public class Throttle
{
    public float val;
}
