// Stand-in for the lower "cart" host's CartActivator.Button (see README.md, "Stand-ins"): a push button of a manual controller.
namespace CartActivator;

public class Button
{
    public bool pressed;
}
