// Stand-in for the lower "cart" host's type of this name (see README.md, "Stand-ins"): only what 004 uses.
namespace CartActivator;

/// <summary>Registers a ladder-logic routine that the host runs every scanInterval milliseconds.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class UseLadderLogic : Attribute
{
    public Type logic;
    public int scanInterval;
}
