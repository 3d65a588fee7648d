// Stand-in for the lower "cart" host's type of this name (see README.md, "Stand-ins"): only what 004 uses.
namespace CartActivator;

/// <summary>Marks a cart field written by the upper host (C layer); timeOutReset clears it when the link times out.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class AsUpperIO : Attribute
{
    public string desc;
    public bool timeOutReset;
}
