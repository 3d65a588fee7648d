// Stand-in for the upper host's ClumsyCore.LayoutDefinition.Component (base of layout items; pose in mm/deg).
namespace ClumsyCore.LayoutDefinition
{
    public class Component
    {
        public string name;
        public string[] group;
        public float x, y, th;

        public virtual object getStatus() => null;
    }
}
