// Stand-in for the lower "cart" host's type of this name (see README.md, "Stand-ins"): only what 004 uses.
namespace CartActivator;

/// <summary>Registers the on-screen manual controller of a cart definition.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class UseManualController : Attribute
{
    public Type manualController;
}
