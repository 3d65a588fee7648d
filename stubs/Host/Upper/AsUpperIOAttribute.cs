// Stand-in for the upper host's ClumsyCore.Pilot.AsUpperIOAttribute (field written by the pilot, read by the lower layer).
namespace ClumsyCore.Pilot
{
    [AttributeUsage(AttributeTargets.Field)]
    public class AsUpperIOAttribute : Attribute
    {
        public string desc;
        public bool upload;
    }
}
