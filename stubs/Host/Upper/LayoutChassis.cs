// Stand-in for the upper host's layout chassis outline (length and width in mm).
namespace ClumsyCore.LayoutDefinition
{
    public class LayoutChassis
    {
        public float length, width;
    }
}
