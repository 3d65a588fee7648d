// Stand-in for the upper host's MDCSToolBox.Clumsy.Pilot.BasicPilotBase (pilot base and host state fields).
// Hook: BasicPilotBase.ChassisFactory (static) builds the chassis that StandardInit() puts into Chassis.
using CommonUsage.Chassis;

namespace MDCSToolBox.Clumsy.Pilot
{
    public abstract class BasicPilotBase
    {
        public static AbstractChassis Chassis;
        public static Func<AbstractChassis> ChassisFactory;

        public int AlarmLevel, ChassisMode, AreaChoose;
        public string AlarmInfo;
        public float ThresSpeed = 1, SlowDistance = -1, StopDistance = -1;
        public bool ClumsyControl, GhostMode, StartingMission, OpenChargeByClumsy;
        public float ClumsySpeedX, ClumsySpeedY, ClumsySpeedW, ManualSpeedX, ManualSpeedY, ManualSpeedW;

        /// <summary>Creates the host chassis; the chassis exists only after this.</summary>
        public virtual void StandardInit()
        {
            Chassis = ChassisFactory?.Invoke() ?? Chassis
                ?? throw new InvalidOperationException("No chassis: set BasicPilotBase.ChassisFactory before StandardInit.");
        }
    }
}
