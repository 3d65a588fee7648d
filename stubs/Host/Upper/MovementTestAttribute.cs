// Stand-in for the upper host's ClumsyCore.Pilot.MovementTestAttribute (registers a MovementTest under a button name).
namespace ClumsyCore.Pilot
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MovementTestAttribute : Attribute
    {
        public MovementTestAttribute() { }
        public MovementTestAttribute(string name) { this.name = name; }
        public string name;
    }
}
