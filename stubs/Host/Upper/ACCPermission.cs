// Stand-in for the upper host's CommonUsage.ACCPermission (access level of a config field).
namespace CommonUsage
{
    public enum ACCPermission
    {
        Operator,
        Maintenance,
        Administrator
    }
}
