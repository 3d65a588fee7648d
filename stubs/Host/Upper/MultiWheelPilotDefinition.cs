// Stand-in for the upper host's MDCSToolBox.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<TConfig, TDef> (generic pilot base).
// Hook: the PilotHost program sets Self and Conf before StandardInit().
namespace MDCSToolBox.Clumsy.Pilot.MultiWheel
{
    public abstract class MultiWheelPilotDefinition<TConfig, TDef> : BasicPilotBase
        where TConfig : MultiWheelPilotConfig
        where TDef : MultiWheelPilotDefinition<TConfig, TDef>
    {
        public static TDef Self;
        public static TConfig Conf;
    }
}
