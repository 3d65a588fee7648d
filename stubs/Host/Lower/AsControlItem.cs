// Stand-in for the lower "cart" host's type of this name (see README.md, "Stand-ins"): only what 004 uses.
namespace CartActivator;

/// <summary>Marks a control (Button, Throttle) of a manual controller.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class AsControlItem : Attribute
{
    public string Name;
}
