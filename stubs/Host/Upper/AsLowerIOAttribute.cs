// Stand-in for the upper host's ClumsyCore.Pilot.AsLowerIOAttribute (field written by the lower layer, read by the pilot).
namespace ClumsyCore.Pilot
{
    [AttributeUsage(AttributeTargets.Field)]
    public class AsLowerIOAttribute : Attribute
    {
        public string desc;
    }
}
