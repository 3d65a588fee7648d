// Stand-in for the upper host's ClumsyCore.Interfaces.DetourInterface (localization source).
// Hook: the PilotHost simulator writes DetourInterface.lastLocation every cycle.
namespace ClumsyCore.Interfaces
{
    public static class DetourInterface
    {
        public static volatile Location lastLocation;

        public static Location getCartLocation() => lastLocation;
    }
}
