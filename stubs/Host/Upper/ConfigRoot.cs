// Stand-in for the upper host's configuration root (the type of Configuration.conf; its real name is unknown).
namespace ClumsyCore
{
    public class ConfigRoot
    {
        public LayoutDefinition.Layout layout;
    }
}
