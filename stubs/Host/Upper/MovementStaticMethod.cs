// Stand-in for the upper host's ClumsyCore.Pilot.MovementStaticMethod (imported with `using static`; no member is used).
namespace ClumsyCore.Pilot
{
    public static class MovementStaticMethod { }
}
