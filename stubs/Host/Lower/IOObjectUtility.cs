// Stand-in for the lower "cart" host's type of this name (see README.md, "Stand-ins"): only what 004 uses.
namespace CartActivator;

/// <summary>Marks a parameterless cart method as an operator button.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class IOObjectUtility : Attribute
{
}
