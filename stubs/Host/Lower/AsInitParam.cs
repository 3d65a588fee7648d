// Stand-in for the lower "cart" host's type of this name (see README.md, "Stand-ins"): only what 004 uses.
namespace CartActivator;

/// <summary>Marks a cart field for the host's AsInitParam list; desc is the text shown beside it.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class AsInitParam : Attribute
{
    public string desc;
}
