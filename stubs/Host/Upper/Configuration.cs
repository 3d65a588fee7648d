// Stand-in for the upper host's ClumsyCore.Configuration (access to the loaded layout).
namespace ClumsyCore
{
    public static class Configuration
    {
        public static ConfigRoot conf;
    }
}
