// Stand-in for the lower "cart" host's MDCSToolBox.Medulla.Chassis.BasicCartDefinition (see README.md, "Stand-ins"):
// the fields every cart inherits (state and safety, C-layer control, energy, radio transmitter).
using CartActivator;

namespace MDCSToolBox.Medulla.Chassis;

public abstract class BasicCartDefinition : CartDefinition
{
    /// <summary>Switch positions of the transmitter's three-way switches: 0 low, 1 middle, 2 high.</summary>
    public enum TransmitterState { BaseWorkMode = 0, ArmWorkMode = 1, FcsWorkMode = 2 }

    [IOObjectMonitor(desc = "车辆状态，-1未就绪")] public int State = -1;
    [AsInitParam(desc = "仿真模式，不连接硬件")] public bool GhostMode;
    [IOObjectMonitor(desc = "报警级别")] public int AlarmLevel;
    [IOObjectMonitor(desc = "报警信息")] public string AlarmInfo = "";
    [IOObjectMonitor(desc = "等待启动")] public bool WaitStart;
    [IOObjectMonitor(desc = "准备启动")] public bool PreparaStart;
    [IOObjectMonitor(desc = "急停")] public int EmergencyPressed;
    [IOObjectMonitor(desc = "复位按下")] public bool ResetPressed;
    [AsUpperIO(desc = "简易复位")] public bool SimpleReset;

    [AsUpperIO(desc = "安全限速")] public float ThresSpeed = 1;
    [IOObjectMonitor(desc = "当前发送限速")] public float SendThresSpeed;
    [IOObjectMonitor(desc = "C层控车")] public bool ClumsyControl;
    [IOObjectMonitor(desc = "车辆状态描述")] public string CarStatu = "";
    [IOObjectMonitor(desc = "手动模式")] public int ManualMode;
    [AsInitParam(desc = "手动角速度指数")] public float ManualThetaPow = 1;
    [IOObjectMonitor(desc = "多车遥控使能")] public bool MultiVehicleRemoteManualEnabled;

    [AsLowerIO(desc = "充电口")] public bool ChargePort;
    [AsLowerIO(desc = "电量%")] public float Soc;
    [AsLowerIO(desc = "电压V")] public float Voltage;
    [AsLowerIO(desc = "电流A")] public float ElectricCurrent;
    [AsInitParam(desc = "低电量报警阈值%")] public float LowBatteryAlarmThreshold = 20;

    [AsInitParam(desc = "使用遥控器")] public bool UseTransmitter = true;
    [IOObjectMonitor(desc = "遥控器已连接")] public bool TransmitterConnected;
    [IOObjectMonitor(desc = "遥控器控车使能")] public bool TransmitterControlEnable;
    [IOObjectMonitor] public bool Transmitter_SA;
    [IOObjectMonitor] public TransmitterState Transmitter_SB;
    [IOObjectMonitor] public int Transmitter_SC;
    [IOObjectMonitor] public TransmitterState Transmitter_SD;
    [IOObjectMonitor] public float TransmitterRightJoystickValX, TransmitterRightJoystickValY;
    [IOObjectMonitor] public float TransmitterLeftJoystickValX, TransmitterLeftJoystickValY;
    [IOObjectMonitor] public int TransmitterRightJoystickValXRaw, TransmitterRightJoystickValYRaw;
    [IOObjectMonitor] public int TransmitterLeftJoystickValXRaw, TransmitterLeftJoystickValYRaw;
}
