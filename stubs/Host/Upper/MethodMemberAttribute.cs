// Stand-in for the upper host's ClumsyCore.MethodMemberAttribute (layout component method shown as a UI button).
namespace ClumsyCore
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MethodMemberAttribute : Attribute
    {
        public string name;
    }
}
