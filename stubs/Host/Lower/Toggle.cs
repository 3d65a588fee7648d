// Stand-in for the lower "cart" host's CartActivator.Toggle (see README.md, "Stand-ins"): an on/off switch of a manual controller.
namespace CartActivator;

public class Toggle
{
    public bool on;
}
