// Stand-in for the upper host's CommonUsage.Stuff.BasicPilotBase: forwards Chassis to MDCSToolBox.Clumsy.Pilot.BasicPilotBase.
namespace CommonUsage.Stuff
{
    public static class BasicPilotBase
    {
        public static Chassis.AbstractChassis Chassis => MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis;
    }
}
