// Stand-in for the upper host's ClumsyCore.SensorStatusMemberAttribute (sensor status field shown by the host).
namespace ClumsyCore
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SensorStatusMemberAttribute : Attribute
    {
        public string name;
    }
}
