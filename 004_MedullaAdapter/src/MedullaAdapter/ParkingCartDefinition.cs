/*
 * Defines the parking cart for the host framework and ties its configuration, IO fields and motion
 * control together. Attributes register the scanned ladder routines and the manual controller, and
 * the public fields are exposed as init parameters, upper and lower IO or monitors. ChassisInit
 * builds a NewMotionBinding from the cart's chassis.json and layout. Wheel feedback is then read,
 * checked for age and finiteness, and turned into a body velocity. Wheel targets are written only
 * while NewMotionOwnsOutput is set. A numbered reset handshake with C, a steering-feedback
 * freshness tracker and a wheel-speed logger share the cart's state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using CartActivator;
using ParkingRobot.IO;
using MDCSToolBox.Medulla.Chassis.MultiWheel;
using Medulla.Types;

using CommonUsage.Chassis;
using VehicleMotionControl.Chassis.MultiSteer;

namespace MedullaAdapter;

/// <summary>
/// Each routine type is registered with its own scan interval. Battery communication runs at 200,
/// while alarm, motor and IO logic run at 50.
/// </summary>
[UseLadderLogic(logic = typeof(AlarmRoutine), scanInterval = 50)]
[UseLadderLogic(logic = typeof(MotorRoutine), scanInterval = 50)]
[UseLadderLogic(logic = typeof(IORoutine), scanInterval = 50)]
[UseLadderLogic(logic = typeof(BatteryCommunication), scanInterval = 200)]
[UseManualController(manualController = typeof(Remote))]
public class ParkingCartDefinition : MultiWheelCartDefinition, IDisposable
{
    /// <summary>
    /// Immutable snapshot of one software manual command. SubmitVirtualManualCommand publishes it
    /// with a single reference write, so a reader never sees fields mixed from two commands.
    /// </summary>
    internal sealed class VirtualManualCommand
    {
        internal readonly ManualControlMode Mode;
        internal readonly float X;
        internal readonly float Y;
        internal readonly float SpeedLimit;
        internal readonly float ArmSpeed;
        internal readonly string StopReason;
        internal readonly string PriorityName;
        /// <summary>
        /// Stopwatch ticks taken when the command was submitted, not when it is consumed.
        /// </summary>
        internal readonly long Timestamp;
        /// <summary>
        /// Copied from the cart's currentPriority at submission, together with its description in
        /// PriorityName.
        /// </summary>
        internal readonly int Priority;

        internal VirtualManualCommand(ManualControlMode mode, float x, float y, float speedLimit, float armSpeed, string stopReason, long timestamp, int priority, string priorityName)
        {
            Mode = mode;
            X = x;
            Y = y;
            SpeedLimit = speedLimit;
            ArmSpeed = armSpeed;
            StopReason = stopReason;
            Timestamp = timestamp;
            Priority = priority;
            PriorityName = priorityName;
        }
    }

    /// <summary>
    /// Steering style of a manual command. TransmitterControlMode starts at Normal.
    /// </summary>
    internal enum ManualControlMode
    {
        Normal,
        Crab,
        Spin
    }
    /// <summary>按轮组记录舵角反馈序号及实测接收时间。</summary>
    internal sealed class SteeringFeedbackFreshness
    {
        /// <summary>
        /// One lock guards both arrays, so a module's sequence and timestamp are always written,
        /// cleared and read as a pair.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// One slot per entry of NewMotionBinding.ModuleIds. The index matches the receive-mask bit
        /// used in RecordSteeringFeedback, and a stored 0 means no usable sample.
        /// </summary>
        private readonly int[] _sequences = new int[NewMotionBinding.ModuleIds.Count];
        private readonly long[] _timestamps = new long[NewMotionBinding.ModuleIds.Count];

        /// <summary>
        /// Accepts a sample only if its sequence is newer than the stored one. A repeated or older
        /// sequence therefore cannot refresh a module's age.
        /// </summary>
        internal void Observe(int module, int sequence, long receivedTimestamp)
        {
            lock (_sync)
            {
                // A non-positive sequence or timestamp clears the slot, so RequireFresh fails for
                // that module until a valid sample arrives.
                if (sequence <= 0 || receivedTimestamp <= 0)
                {
                    _sequences[module] = 0;
                    _timestamps[module] = 0;
                    return;
                }
                // Distance forward from the stored sequence, computed with wraparound and masked
                // to 31 bits. Example: stored int.MaxValue and new 1 gives 1 - 2147483647 =
                // -2147483646, and masking that yields 2, so the sequence counts as moving
                // forward.
                int delta = unchecked(sequence - _sequences[module]) & int.MaxValue;
                // An empty slot accepts any sequence. Otherwise a delta of 0 (a duplicate) or
                // above 1073741823 (behind) is ignored. Example: stored 10 and new 9 gives -1,
                // which masks to 2147483647 and is dropped. New 11 gives 1 and is stored.
                if (_sequences[module] != 0 && (delta == 0 || delta > 1073741823)) return;
                _sequences[module] = sequence;
                _timestamps[module] = receivedTimestamp;
            }
        }

        /// <summary>
        /// Throws on the first module that fails. receivedAfter lets a caller demand samples
        /// strictly later than some earlier tick, such as a reset.
        /// </summary>
        internal void RequireFresh(Func<long> getTimestamp, long receivedAfter = 0)
        {
            lock (_sync)
            {
                // The clock is read inside the lock so every module is judged against the same
                // instant.
                long nowTimestamp = getTimestamp();
                for (int index = 0; index < _timestamps.Length; index++)
                {
                    long received = _timestamps[index];
                    // Only fires when receivedAfter is positive. With the default 0, a positive
                    // received can never be at or below it.
                    if (received > 0 && received <= receivedAfter)
                        throw new InvalidOperationException($"{NewMotionBinding.ModuleIds[index]}等待复位后的新舵角反馈。");
                    // Rejects a missing sample, a tick later than now, or one more than 0.5 s old.
                    // Example: with Stopwatch.Frequency at 10,000,000, a sample 6,000,000 ticks
                    // old is 0.6 s and throws.
                    if (received <= 0 || received > nowTimestamp ||
                        (nowTimestamp - received) / (double)Stopwatch.Frequency > 0.5)
                        throw new InvalidOperationException($"{NewMotionBinding.ModuleIds[index]}舵角反馈缺失或超过500ms，禁止使用旧反馈。");
                }
            }
        }

        /// <summary>
        /// After clearing, every module must report again before RequireFresh can pass.
        /// </summary>
        internal void Reset()
        {
            lock (_sync)
            {
                Array.Clear(_sequences, 0, _sequences.Length);
                Array.Clear(_timestamps, 0, _timestamps.Length);
            }
        }
    }

    /// <summary>
    /// Taken from the binding so feedback conversion and the binding use the same factor.
    /// </summary>
    private const double RadiansPerDegree = NewMotionBinding.RadiansPerDegree;
    private readonly SteeringFeedbackFreshness _steeringFeedbackFreshness = new();
    /// <summary>
    /// Null until ChassisInit or InitializeNewMotionAdapter succeeds, and set back to null by
    /// ResetNewMotionBinding.
    /// </summary>
    private NewMotionBinding? _motionBinding;
    /// <summary>
    /// While true, rebinding is refused and WriteNewMotionTargets is allowed. It is volatile so a
    /// flip from another thread is seen at once.
    /// </summary>
    internal volatile bool NewMotionOwnsOutput;
    /// <summary>
    /// Read and written only through Interlocked so the 64-bit tick value never tears.
    /// </summary>
    private long _latestTransmitterTimestamp;
    /// <summary>
    /// Replaced wholesale through Volatile.Write or Interlocked.Exchange, never mutated in place.
    /// </summary>
    private VirtualManualCommand? _virtualManualCommand;
    /// <summary>
    /// Set to 1 by the first CommunicationInit call and never cleared.
    /// </summary>
    private int _diagnosticInitialized;
    /// <summary>
    /// Value of MotionResetSupported at the previous check. ObserveMotionResetAcknowledgement uses
    /// it to require that C stayed online across two checks.
    /// </summary>
    private bool _motionResetCWasOnline;
    internal ManualControlMode TransmitterControlMode = ManualControlMode.Normal;
    private readonly WheelSpeedDiagnosticLogger _wheelSpeedLogger = new(16777216, 536870912);
    [IOObjectMonitor(desc = "CAN电机通信状态")]
    public string HardwareCommunicationStatus = "未初始化";
    [IOObjectMonitor(desc = "M侧节点守护状态，不代表驱动器失联停车已验收")]
    public string CanNodeGuardStatus = "未启用M侧节点守护";
    [IOObjectMonitor(desc = "十节点交替守护应答均有效")]
    public bool CanNodeGuardReady;
    [IOObjectMonitor(desc = "节点守护故障已锁存，须复位")]
    public bool CanNodeGuardFaulted;
    [IOObjectMonitor(desc = "本次启动的通信故障自动复位结果，仅尝试一次")]
    public string StartupMotorResetStatus = "等待启动反馈";
    [IOObjectMonitor(desc = "正常停机确认状态")]
    public string HardwareStopStatus = "未请求停机";
    [IOObjectMonitor(desc = "十个电机停稳及下使能均已确认")]
    public bool HardwareStopConfirmed;
    [IOObjectMonitor(desc = "运行期间CAN反馈清空次数")]
    public long CanFeedbackResetCount;
    [IOObjectMonitor(desc = "最近一次CAN反馈清空原因，恢复后保留")]
    public string CanFeedbackResetReason = "";
    [IOObjectMonitor(desc = "实体遥控通信状态")]
    public string RemoteCommunicationStatus = "未初始化";
    [IOObjectMonitor(desc = "超声波采集状态")]
    public string UltrasonicStatus = "未启用";
    [IOObjectMonitor(desc = "超声波自动初始化状态")]
    public string UltrasonicInitializationStatus = "未启用";
    [IOObjectMonitor(desc = "超声波1~6距离(m)，-1无距离，过期保留旧值")]
    public float[] UltrasonicDistancesMeters = { -1, -1, -1, -1, -1, -1 };
    [IOObjectMonitor(desc = "超声波1~6距离有效")]
    public bool[] UltrasonicValid = new bool[6];
    [IOObjectMonitor(desc = "超声波1~6状态")]
    public string[] UltrasonicProbeStates = new string[6];
    [IOObjectMonitor(desc = "超声波1~6原始字节，-1未收到")]
    public int[] UltrasonicRawCentimeters = { -1, -1, -1, -1, -1, -1 };
    [IOObjectMonitor(desc = "超声波1~6接收年龄(ms)，-1未收到")]
    public double[] UltrasonicFrameAgesMs = { -1, -1, -1, -1, -1, -1 };
    [IOObjectMonitor(desc = "超声波1~6接收时间(Stopwatch ticks)")]
    public long[] UltrasonicSampleTicks = new long[6];
    [IOObjectMonitor(desc = "网络IO通信状态")]
    public string NetworkIoStatus = "未启动";
    [IOObjectMonitor(desc = "电池通信状态")]
    public string BatteryCommunicationStatus = "未启动";
    [IOObjectMonitor(desc = "夹臂与行走使能联锁状态")]
    public string DriveArmInterlockStatus = "行走许可";
    [IOObjectMonitor(desc = "左夹臂按需使能状态")]
    public string LeftArmEnableStatus = "未初始化";
    [IOObjectMonitor(desc = "右夹臂按需使能状态")]
    public string RightArmEnableStatus = "未初始化";
    [AsLowerIO(desc = "夹臂请求号及M处理结果")]
    public long ClampRequestReply = ClampRequestFeedback.Encode(0, ClampDecision.Waiting);
    [IOObjectMonitor(desc = "本车复位及M/C控车交接状态")]
    public string MotionResetStatus = "待命";
    [AsLowerIO(desc = "从M上复位")]
    public bool ResetPressedFromM = false;
    [AsLowerIO(desc = "从M往驱动器下使能")]
    public bool DisableFromM = false;
    [IOObjectMonitor(desc = "灯光模式：0灭、1绿、2红、3黄")]
    public int LightMode = 0;
    [AsUpperIO(desc = "钻车/离车诊断任务标记")]
    public bool CarAccessAutoDiagnostics;
    [AsUpperIO(desc = "对车避障限速(m/s)，99=不约束；编队中过期为0")]
    public float FleetPeerAvoidanceSpeedLimit = 99;
    [AsUpperIO(desc = "本车点云避障限速GaSpeed(m/s)，1=不参与")]
    public float GaSpeed = 1;
    [IOObjectMonitor(desc = "SetSteadyLight使用的常亮颜色，1绿、2红、3黄")]
    public int ManualLightColor = 1;
    [IOObjectMonitor(desc = "灯光控制状态，由IO周期刷新；实际输出确认见NetworkIoOutputBits")]
    public string LightControlStatus = "自动";
    [IOObjectMonitor]
    public float TransmitterSpeed = 0.3f;
    [IOObjectMonitor(desc = "新运控初始化状态")]
    public string NewMotionInitializationError = "尚未绑定本车布局和运动参数";
    [IOObjectMonitor(desc = "车体速度反馈状态")]
    public string ActualBodyVelocityStatus = "尚未更新";
    [IOObjectMonitor(desc = "轮速诊断记录状态")]
    public volatile string WheelSpeedDiagnosticStatus = "未启动";
    [IOObjectMonitor(desc = "轮速诊断正在接收快照")]
    public volatile bool WheelSpeedDiagnosticEnabled;
    [IOObjectMonitor(desc = "本次轮速诊断CSV完整路径")]
    public volatile string WheelSpeedDiagnosticPath = "";
    [IOObjectMonitor(desc = "诊断队列或缓冲超限、写入失败的累计记录数")]
    public long WheelSpeedDiagnosticDroppedRecords;

    /// <summary>
    /// -1 means automatic lighting. SetSteadyLight stores a colour 1 to 3 here, and
    /// RestoreAutomaticLight puts back -1.
    /// </summary>
    internal volatile int ManualLightMode = -1;

    /// <summary>
    /// Created once in the constructor with a reference back to this cart, and never replaced.
    /// </summary>
    internal HardwareCommunication Hardware
    {
        get;
    }
    [AsLowerIO(desc = "双车遥控模式：-1无效、0正常、1蟹行、2全向")]
    public int MultiVehicleManualMode = -1;
    [AsLowerIO(desc = "车队中心Vx，m/s，车队X向前为正")]
    public float MultiVehicleManualVx = 0;
    [AsLowerIO(desc = "车队中心Vy，m/s，车队Y向左为正")]
    public float MultiVehicleManualVy = 0;
    [AsLowerIO(desc = "车队角速度，rad/s，逆时针为正")]
    public float MultiVehicleManualVth = 0;

    /// <summary>
    /// Only sets the base wheel parameters and creates Hardware. Communication is started later by
    /// CommunicationInit.
    /// </summary>
    public ParkingCartDefinition()
    {
        WheelDiameter = 85;
        ReductionRatio = 8;
        Hardware = new HardwareCommunication(this);
    }

    /// <summary>Lookup会先实例化程序集中的所有CartDefinition。CommunicationInit保留给被选中车实例。</summary>
    public override void CustomInit()
    {
        base.CustomInit();
        // Set after base.CustomInit so that whatever the base assigned is overridden.
        UseTransmitter = false;
    }
    public override void CommunicationInit()
    {
        // Exchange returns the old value, so only the first call can start the logger. The flag is
        // set even when startup diagnostics are off, so later calls will not start it either.
        if (Interlocked.Exchange(ref _diagnosticInitialized, 1) == 0 && EnableWheelSpeedDiagnosticAtStartup)
            _wheelSpeedLogger.Start(this, false);
        // Runs after the logger start above, so the logger is already running when hardware
        // communication begins.
        Hardware.Initialize();
    }
    /// <summary>
    /// Both StopHardware and Dispose only dispose Hardware. The wheel-speed logger is not stopped
    /// here.
    /// </summary>
    public void StopHardware() => Dispose();
    public void Dispose() => Hardware.Dispose();
    [AsInitParam(desc = "车号")]
    [AsLowerIO]
    public int CarNum = 1;
    [AsInitParam(desc = "VCI设备类型，USBCAN2为4")]
    public int CanDeviceType = 4;
    [AsInitParam(desc = "USB-CAN设备索引，从0开始")]
    public int CanDeviceIndex = 0;
    /// <summary>
    /// -1 means unconfigured, and the same applies to ArmCanChannel.
    /// </summary>
    [AsInitParam(desc = "行走与舵角CAN1对应的VCI通道，0或1，-1未配置")]
    public int DriveCanChannel = -1;
    [AsInitParam(desc = "夹臂CAN2对应的VCI通道，0或1，-1未配置")]
    public int ArmCanChannel = -1;
    [AsInitParam(desc = "电机反馈允许年龄，毫秒")]
    public int MotorFeedbackTimeoutMilliseconds = 200;
    // 十节点守护反馈在定时反馈200ms窗口内轮流返回，该值是M侧应答等待超时而非驱动器停车超时。
    [AsInitParam(desc = "启用M侧CAN节点守护，不自动配置驱动器超时动作")]
    public bool EnableCanNodeGuard = false;
    [AsInitParam(desc = "CAN守护请求周期(ms)，软件初值须与驱动器配置核对")]
    public int CanNodeGuardPeriodMilliseconds = 100;
    [AsInitParam(desc = "M等待守护应答超时(ms)，不是驱动器停车超时")]
    public int CanNodeGuardTimeoutMilliseconds = 500;
    [AsInitParam(desc = "正常停机及夹臂行走联锁每阶段等待上限(ms)")]
    public int HardwareStopTimeoutMilliseconds = 2000;
    [AsInitParam(desc = "正常停机及夹臂行走联锁连续停稳确认时间(ms)")]
    public int HardwareStopSettleMilliseconds = 200;
    [AsInitParam(desc = "正常停机电机轴及夹臂联锁行走轴停稳阈值(rpm)")]
    public float HardwareStopSpeedRpm = 1;
    [AsInitParam(desc = "使用Linux实体遥控接收器")]
    public bool UseLinuxTransmitter = true;
    [AsInitParam(desc = "遥控RS485串口设备路径，115200/8N1")]
    public string RemotePortName = "";
    [AsInitParam(desc = "实体遥控切档等待，毫秒")]
    public int TransmitterModeDebounceMilliseconds = 200;
    [AsInitParam(desc = "启用超声波CAN矩阵测距采集，不接避障停车")]
    public bool EnableUltrasonic = false;
    [AsInitParam(desc = "无矩阵上报时，查询应答成功后自动配置矩阵模式")]
    public bool UltrasonicAutoConfigure = true;
    [AsInitParam(desc = "矩阵配置探头数，1~8选8路模式，9~12选12路模式")]
    public int UltrasonicMatrixProbeCount = 12;
    [AsInitParam(desc = "启用差速转舵到位迟滞，抑制到位后的PID及逆前馈微调")]
    public bool EnableDiffSteerSettlingHysteresis = true;
    [AsInitParam(desc = "进入停止转舵调整区的机械角误差，单位deg")]
    public float DiffSteerStopErrorDegrees = 0.5f;
    [AsInitParam(desc = "确认到位后重新调整的误差阈值，单位deg，须大于停止误差")]
    public float DiffSteerRestartErrorDegrees = 0.8f;
    [AsInitParam(desc = "停止区内连续有效控制周期数")]
    public int DiffSteerSettlingCycles = 3;
    [AsInitParam(desc = "启用差速转舵模型逆前馈，须先填写本车标定增益")]
    public bool EnableDiffSteerInverseFeedforward = true;
    [AsInitParam(desc = "转舵模型增益，单位(deg/s)/(m/s)，以单侧小轮附加速度为输入；0表示未标定")]
    public float DiffSteerPlantGain = 687.06f;
    [AsInitParam(desc = "模型逆前馈滤波时间常数，单位s，必须大于0")]
    public float DiffSteerInverseFeedforwardTimeConstantSeconds = 0.15f;
    [AsInitParam(desc = "单侧小轮逆前馈附加速度上限，单位m/s，必须大于0")]
    public float DiffSteerRateFeedforwardMaximumSpeed = 0.03f;
    [IOObjectMonitor(desc = "左前进入停调区")]
    public bool DiffSteerInStopZoneLeftFront;
    [IOObjectMonitor(desc = "左后进入停调区")]
    public bool DiffSteerInStopZoneLeftRear;
    [IOObjectMonitor(desc = "右前进入停调区")]
    public bool DiffSteerInStopZoneRightFront;
    [IOObjectMonitor(desc = "右后进入停调区")]
    public bool DiffSteerInStopZoneRightRear;
    [IOObjectMonitor(desc = "左前连续到位周期数")]
    public int DiffSteerSettlingCountLeftFront;
    [IOObjectMonitor(desc = "左后连续到位周期数")]
    public int DiffSteerSettlingCountLeftRear;
    [IOObjectMonitor(desc = "右前连续到位周期数")]
    public int DiffSteerSettlingCountRightFront;
    [IOObjectMonitor(desc = "右后连续到位周期数")]
    public int DiffSteerSettlingCountRightRear;
    [IOObjectMonitor(desc = "左前已确认到位")]
    public bool DiffSteerSettledLeftFront;
    [IOObjectMonitor(desc = "左后已确认到位")]
    public bool DiffSteerSettledLeftRear;
    [IOObjectMonitor(desc = "右前已确认到位")]
    public bool DiffSteerSettledRightFront;
    [IOObjectMonitor(desc = "右后已确认到位")]
    public bool DiffSteerSettledRightRear;
    [IOObjectMonitor(desc = "左前轮组逆前馈附加速度，m/s")]
    public float DiffSteerRateFeedforwardLeftFront;
    [IOObjectMonitor(desc = "左后轮组逆前馈附加速度，m/s")]
    public float DiffSteerRateFeedforwardLeftRear;
    [IOObjectMonitor(desc = "右前轮组逆前馈附加速度，m/s")]
    public float DiffSteerRateFeedforwardRightFront;
    [IOObjectMonitor(desc = "右后轮组逆前馈附加速度，m/s")]
    public float DiffSteerRateFeedforwardRightRear;
    [AsInitParam(desc = "超声波反馈允许年龄，毫秒")]
    public int UltrasonicFeedbackTimeoutMilliseconds = 200;
    [AsInitParam(desc = "网络IO模块IP地址")]
    public string NetworkIoAddress = "192.168.2.120";
    [AsInitParam(desc = "网络IO模块TCP端口")]
    public int NetworkIoPort = 502;
    [AsInitParam(desc = "网络IO模块Modbus站号")]
    public byte NetworkIoUnitId = 1;
    [AsInitParam(desc = "网络IO通信及反馈超时，毫秒")]
    public int NetworkIoTimeoutMilliseconds = 200;
    [AsInitParam(desc = "电池RS485串口设备路径")]
    public string BatteryPortName = "";
    [AsInitParam(desc = "电池串口波特率")]
    public int BatteryBaudRate = 9600;
    [AsInitParam(desc = "电池串口校验方式")]
    public Parity BatteryParity = Parity.None;
    [AsInitParam(desc = "电池串口停止位")]
    public StopBits BatteryStopBits = StopBits.One;
    [AsInitParam(desc = "电池单次收发超时，毫秒")]
    public int BatteryCommunicationTimeoutMilliseconds = 300;
    [IOObjectMonitor(desc = "电池最近一次读取成功")]
    public volatile bool BatteryReadSucceeded;
    [AsLowerIO(desc = "电池健康状态，百分比")]
    public float SOH;
    [AsInitParam(desc = "实体遥控最大线速度，单位m/s，满杆组合调速也受此限制")]
    public float MaxManualSpeed = 0.3f;
    [AsInitParam(desc = "单车遥控最大角速度，单位deg/s")]
    public float MaxManualAngularSpeed = 45;
    [AsInitParam(desc = "双车实体遥控最大车队角速度，单位deg/s")]
    public float MaxFleetManualAngularSpeed = 18;
    [AsInitParam(desc = "遥控器速度上限")]
    public float TransmitterSpeedUpperLimit = 1;
    [AsInitParam(desc = "遥控器速度下限")]
    public float TransmitterSpeedLowerLimit = 0;
    [AsUpperIO(desc = "左前左轮下发速度")]
    public float SpeedLFL = 0;
    [AsUpperIO(desc = "左前右轮下发速度")]
    public float SpeedLFR = 0;
    [AsUpperIO(desc = "右前左轮下发速度")]
    public float SpeedRFL = 0;
    [AsUpperIO(desc = "右前右轮下发速度")]
    public float SpeedRFR = 0;
    [AsUpperIO(desc = "左后左轮下发速度")]
    public float SpeedLRL = 0;
    [AsUpperIO(desc = "左后右轮下发速度")]
    public float SpeedLRR = 0;
    [AsUpperIO(desc = "右后左轮下发速度")]
    public float SpeedRRL = 0;
    [AsUpperIO(desc = "右后右轮下发速度")]
    public float SpeedRRR = 0;
    [AsLowerIO(desc = "左前左轮实际位置")]
    public float LFLActualPos = 0;
    [AsLowerIO(desc = "左前右轮实际位置")]
    public float LFRActualPos = 0;
    [AsLowerIO(desc = "右前左轮实际位置")]
    public float RFLActualPos = 0;
    [AsLowerIO(desc = "右前右轮实际位置")]
    public float RFRActualPos = 0;
    [AsLowerIO(desc = "左后左轮实际位置")]
    public float LRLActualPos = 0;
    [AsLowerIO(desc = "左后右轮实际位置")]
    public float LRRActualPos = 0;
    [AsLowerIO(desc = "右后左轮实际位置")]
    public float RRLActualPos = 0;
    [AsLowerIO(desc = "右后右轮实际位置")]
    public float RRRActualPos = 0;
    [IOObjectMonitor(desc = "夹臂行走联锁故障，需复位")]
    public volatile bool DriveArmInterlockFaulted;
    [AsLowerIO(desc = "夹臂行走互锁：0正常、1等停稳、2等下使能、3夹臂可动、4恢复使能、5超时锁存")]
    public int WheelArmInterlockStage;
    [IOObjectMonitor(desc = "左夹臂电机轴实际转速(rpm)")]
    public double LeftArmActualRpm;
    [IOObjectMonitor(desc = "右夹臂电机轴实际转速(rpm)")]
    public double RightArmActualRpm;
    [AsUpperIO(desc = "C层夹臂动作许可，许可时底盘保持停车", timeOutReset = true)]
    public bool ClampMotionAllowedFromC;
    [AsUpperIO(desc = "本次C夹臂请求号")]
    public int ClampRequestId;
    [AsInitParam(desc = "夹臂使能确认后及下使能后的抱闸切换等待(ms)")]
    public int ArmBrakeSwitchDelayMilliseconds = 200;
    [AsInitParam(desc = "夹臂零速后连续停稳确认时间(ms)")]
    public int ArmIdleDisableDelayMilliseconds = 300;
    [AsInitParam(desc = "夹臂停稳判定的电机轴转速阈值(rpm)")]
    public float ArmStoppedSpeedRpm = 1;
    [AsInitParam(desc = "夹臂使能或停稳等待超时(ms，超时后需复位)")]
    public int ArmTransitionTimeoutMilliseconds = 2000;
    [AsInitParam(desc = "手动控制夹臂速度系数")]
    public float ManualArmSpeedFac = 1;
    [AsUpperIO(desc = "左夹臂下发速度")]
    public float SpeedLArm = 0f;
    [AsUpperIO(desc = "右夹臂下发速度")]
    public float SpeedRArm = 0f;
    [AsLowerIO(desc = "左夹臂状态字")]
    public int LeftArmStateCode = 0;
    [AsLowerIO(desc = "右夹臂状态字")]
    public int RightArmStateCode = 0;
    [AsLowerIO(desc = "左夹臂错误字")]
    public int LeftArmErrorCode = 0;
    [AsLowerIO(desc = "右夹臂错误字")]
    public int RightArmErrorCode = 0;
    [AsLowerIO(desc = "左夹臂实际位置")]
    public float LeftArmActualPos = 0;
    [AsLowerIO(desc = "右夹臂实际位置")]
    public float RightArmActualPos = 0;
    [AsInitParam(desc = "实体遥控夹臂选择：0双臂，1左臂，2右臂，其他值停止双臂")]
    public int ManualArmSelect = 0;
    /// <summary>
    /// Both an init parameter and lower IO, so the configured limit is also published to the lower
    /// side. The same holds for the other three limits.
    /// </summary>
    [AsLowerIO]
    [AsInitParam(desc = "左夹臂低限位")]
    public int LeftArmLowerPos = -10000;
    [AsLowerIO]
    [AsInitParam(desc = "左夹臂高限位")]
    public int LeftArmUpperPos = 5927610;
    [AsLowerIO]
    [AsInitParam(desc = "右夹臂低限位")]
    public int RightArmLowerPos = -17295;
    [AsLowerIO]
    [AsInitParam(desc = "右夹臂高限位")]
    public int RightArmUpperPos = 5927610;
    [AsInitParam(desc = "Linux M启动时开启低频诊断与故障CAN留存")]
    public bool EnableWheelSpeedDiagnosticAtStartup = true;
    [AsInitParam(desc = "轮速诊断目录，相对路径以宿主程序目录为起点")]
    public string WheelSpeedDiagnosticDirectory = "logs/wheel-speed";
    [AsUpperIO(desc = "从C上复位")]
    public bool ResetFromC = false;
    /// <summary>每次M端复位请求递增，回写给本轮互锁状态机。</summary>
    [AsLowerIO]
    public int MotionResetSequence;
    /// <summary>复位期间清空C层控车权，避免旧安全允许立即接管。</summary>
    [AsLowerIO]
    public bool MotionResetPending;
    /// <summary>C端支持复位交接时置位，通信超时后自动清除。</summary>
    [AsUpperIO(timeOutReset = true)]
    public bool MotionResetSupported;
    /// <summary>C端必须写回与M当前复位请求号相同的确认值。</summary>
    [AsUpperIO]
    public int MotionResetAcknowledgedSequence;
    [AsUpperIO(desc = "从C往驱动器下使能")]
    public bool DisableFromC = false;
    [AsUpperIO(desc = "夹臂不同步报警")]
    public bool ClampOutOfSync;
    [AsUpperIO(desc = "车队已建立编队，正常状态绿灯常亮", timeOutReset = true)]
    public bool FleetFormationActive;
    /// <summary>左前舵角成员反馈采样序号，循环跳过零；为方向诊断发布屏障。</summary>
    [AsLowerIO(desc = "左前舵角采样序号，0表示尚无反馈")]
    public int ActualThLeftFrontSequence;
    /// <summary>左后舵角成员反馈采样序号，循环跳过零；为方向诊断发布屏障。</summary>
    [AsLowerIO(desc = "左后舵角采样序号，0表示尚无反馈")]
    public int ActualThLeftRearSequence;
    /// <summary>右前舵角成员反馈采样序号，循环跳过零；为方向诊断发布屏障。</summary>
    [AsLowerIO(desc = "右前舵角采样序号，0表示尚无反馈")]
    public int ActualThRightFrontSequence;
    /// <summary>右后舵角成员反馈采样序号，循环跳过零；为方向诊断发布屏障。</summary>
    [AsLowerIO(desc = "右后舵角采样序号，0表示尚无反馈")]
    public int ActualThRightRearSequence;
    [AsLowerIO(desc = "车体系X方向实际速度，m/s，向前为正")]
    public float ActualBodyVx;
    [AsLowerIO(desc = "车体系Y方向实际速度，m/s，向左为正")]
    public float ActualBodyVy;
    [AsLowerIO(desc = "车体实际角速度，rad/s，逆时针为正")]
    public float ActualBodyOmega;
    [AsLowerIO(desc = "车体速度反算有效（含舵角时效检查）")]
    public bool ActualBodyVelocityValid;
    [AsLowerIO(desc = "M反馈更新序号，0表示尚未发布")]
    public int ActualBodyVelocitySequence;
    [IOObjectMonitor(desc = "轮里程计X，毫米")]
    public float WheelOdomX;
    [IOObjectMonitor(desc = "轮里程计Y，毫米")]
    public float WheelOdomY;
    [IOObjectMonitor(desc = "轮里程计航向，度")]
    public float WheelOdomTh;
    [IOObjectMonitor(desc = "轮里程计计数")]
    public long WheelOdomCounter;
    [IOObjectMonitor(desc = "轮里程计状态")]
    public string WheelOdomStatus = "尚未积分";

    /// <summary>
    /// These return null or 0 while unbound, so a 0 here can mean "no binding" rather than a
    /// configured value.
    /// </summary>
    internal MultiWheelChassisAdapter? NewMotionAdapter => _motionBinding?.Adapter;
    internal double NewMotionAccelerationMetersPerSecondSquared => _motionBinding?.AccelerationMetersPerSecondSquared
        ?? 0;
    internal double NewMotionDecelerationMetersPerSecondSquared => _motionBinding?.DecelerationMetersPerSecondSquared
        ?? 0;
    internal double NewMotionWheelSpeedLimitMetersPerSecond => _motionBinding?.WheelSpeedLimitMetersPerSecond ?? 0;

    /// <summary>
    /// 要求上级目录存在本车chassis.json，初始化底盘后由本车布局解析运控构型。
    /// 文件缺失或布局解析失败时直接失败，禁止使用默认构型。
    /// </summary>
    public override void ChassisInit()
    {
        // Refuses to run while the new motion owns output, because rebuilding would reset the
        // adapter under a running control loop.
        if (NewMotionOwnsOutput)
            throw new InvalidOperationException("请先停车并释放新运控输出，再重新初始化底盘。");
        // Clears any old binding first, so a failure below never leaves the previous layout in
        // use.
        ResetNewMotionBinding();
        // The relative path resolves against the process's current directory, so the file is
        // looked for in that directory's parent.
        string? chassisJsonPath = Path.GetFullPath(Path.Combine("..", "chassis.json"));
        try
        {
            // Checked before base.ChassisInit, so the base chassis is never built when the file is
            // absent.
            if (!File.Exists(chassisJsonPath))
                throw new FileNotFoundException("缺少本车chassis.json，禁止使用自动生成的示例布局。", chassisJsonPath);
            base.ChassisInit();
            // Built from the Chassis that base.ChassisInit has just created.
            var layout = NewMotionBinding.CreateLayout(Chassis);
            // The cast throws if Chassis is not an AbstractChassis. That lands in the catch below
            // like any other failure.
            InitializeNewMotionAdapter(layout, ((AbstractChassis)Chassis).AccPerSecond, ((AbstractChassis)Chassis).DeAccPerSecond);
        }
        catch (Exception ex)
        {
            // Any failure clears the binding again, records the full path with the message, and
            // rethrows it wrapped.
            ResetNewMotionBinding();
            NewMotionInitializationError = $"底盘初始化失败：{chassisJsonPath}；{ex.Message}";
            throw new InvalidOperationException(NewMotionInitializationError, ex);
        }
    }

    /// <summary>使用物理核验后的布局重建绑定；调用者须在车体已停且控制循环未运行时调用。</summary>
    internal MultiWheelChassisAdapter InitializeNewMotionAdapter(MultiSteerLayout layout,
        double accelerationMetersPerSecondSquared, double decelerationMetersPerSecondSquared,
        double? steeringToleranceRadians = null, double? stoppedSpeedToleranceMetersPerSecond = null,
        double? steeringFeedbackOverrunToleranceRadians = null)
    {
        // Repeats the ChassisInit guard because this internal method can also be called directly.
        if (NewMotionOwnsOutput)
            throw new InvalidOperationException("请先停车并释放新运控输出，再重建轮组绑定。");
        ResetNewMotionBinding();
        try
        {
            // Null tolerances are passed through unchanged to NewMotionBinding.Create.
            _motionBinding = NewMotionBinding.Create(Chassis, layout, accelerationMetersPerSecondSquared,
                decelerationMetersPerSecondSquared, steeringToleranceRadians, stoppedSpeedToleranceMetersPerSecond,
                steeringFeedbackOverrunToleranceRadians);
            NewMotionInitializationError = "";
            return _motionBinding.Adapter;
        }
        catch (Exception ex)
        {
            // The message is stored and the original exception is rethrown with its stack.
            // _motionBinding stays null because it was reset above.
            NewMotionInitializationError = $"新运控绑定失败：{ex.Message}";
            throw;
        }
    }

    /// <summary>
    /// Resets the adapter before dropping the reference, and marks the body velocity invalid until
    /// a new binding and feedback exist.
    /// </summary>
    private void ResetNewMotionBinding()
    {
        _motionBinding?.Adapter.Reset();
        _motionBinding = null;
        ActualBodyVelocityValid = false;
        ActualBodyVelocityStatus = "等待有效布局和轮组反馈";
        NewMotionInitializationError = "尚未绑定本车布局和运动参数";
    }

    /// <summary>
    /// Also fails when the host has swapped Chassis since binding, because the binding would still
    /// point at the old wheels.
    /// </summary>
    private NewMotionBinding EnsureNewMotionBinding()
    {
        NewMotionBinding? binding = _motionBinding;
        if (binding is null)
            throw new InvalidOperationException($"新运控尚未绑定有效布局：{NewMotionInitializationError}");
        if (!ReferenceEquals(Chassis, binding.Chassis))
            throw new InvalidOperationException("宿主底盘已替换，请停车并重新初始化新运控绑定。");
        return binding;
    }

    /// <summary>成功到达解析的成员后发布本次序号及实测接收时间。</summary>
    internal void RecordSteeringFeedback(int receivedMask, long receivedTimestamp)
    {
        if ((receivedMask & 1) != 0)
            _steeringFeedbackFreshness.Observe(0, ActualThLeftFrontSequence, receivedTimestamp);
        if ((receivedMask & 2) != 0)
            _steeringFeedbackFreshness.Observe(1, ActualThLeftRearSequence, receivedTimestamp);
        if ((receivedMask & 4) != 0)
            _steeringFeedbackFreshness.Observe(2, ActualThRightFrontSequence, receivedTimestamp);
        if ((receivedMask & 8) != 0)
            _steeringFeedbackFreshness.Observe(3, ActualThRightRearSequence, receivedTimestamp);
    }

    /// <summary>读取后的跨成员屏障：任一四节点反馈老于500ms时拒绝车体速度。</summary>
    internal void RequireFreshSteeringFeedback(long receivedAfter = 0) =>
        _steeringFeedbackFreshness.RequireFresh(Stopwatch.GetTimestamp, receivedAfter);

    /// <summary>清空舵角反馈时效记录及序号，车体速度在新反馈到达前无效。</summary>
    internal void ResetSteeringFeedback()
    {
        // Zeroing the tracker and the published sequences together means the next Observe with a
        // non-zero sequence is accepted as a first sample.
        _steeringFeedbackFreshness.Reset();
        ActualBodyVelocityValid = false;
        ActualBodyVelocityStatus = "等待新的舵角反馈";
        ActualThLeftFrontSequence = ActualThLeftRearSequence =
            ActualThRightFrontSequence = ActualThRightRearSequence = 0;
    }

    /// <summary>
    /// 只读取当前已发布的运控反馈，并校验电机反馈时效及数值有限。
    /// </summary>
    internal (double Actual, double Current)[] ReadNewMotionFeedback()
    {
        // Both checks run before any field is read, so an unbound cart or stale motor feedback
        // fails without building a result.
        EnsureNewMotionBinding();
        Hardware.RequireFreshMotorFeedback();
        // The order left front, left rear, right front, right rear matches the module indexes.
        // Angles are converted to radians, while speeds are passed through unconverted.
        var feedback = new[]
        {
            (ActualThLeftFront * RadiansPerDegree, (double)ActualSpeedLeftFront),
            (ActualThLeftRear * RadiansPerDegree, (double)ActualSpeedLeftRear),
            (ActualThRightFront * RadiansPerDegree, (double)ActualSpeedRightFront),
            (ActualThRightRear * RadiansPerDegree, (double)ActualSpeedRightRear),
        };
        // Any NaN or infinite angle or speed makes the whole read fail rather than returning a
        // partial array.
        foreach (var value in feedback)
        {
            NewMotionBinding.EnsureMotionFinite(value.Item1, "feedback");
            NewMotionBinding.EnsureMotionFinite(value.Item2, "feedback");
        }
        return feedback;
    }

    /// <summary>
    /// Outputs change only when every check passes. On failure the previous Vx, Vy and Omega stay
    /// in place, ActualBodyVelocityValid becomes false and the exception message becomes the
    /// status.
    /// </summary>
    internal void UpdateActualBodyVelocity()
    {
        try
        {
            var feedback = ReadNewMotionFeedback();
            // Checked before computing and again after. A reset or stale steering sample that
            // shows up while computing discards the result.
            RequireFreshSteeringFeedback();
            var velocity = NewMotionAdapter!.ComputeActualBodyVelocity(feedback);
            // Converted to float for the IO fields before the second freshness check, so a
            // conversion failure also leaves the old values untouched.
            var newVx = NewMotionBinding.ToMotionIoSingle(velocity.VxMetersPerSecond);
            var newVy = NewMotionBinding.ToMotionIoSingle(velocity.VyMetersPerSecond);
            var newOmega = NewMotionBinding.ToMotionIoSingle(velocity.OmegaRadiansPerSecond);
            RequireFreshSteeringFeedback();
            ActualBodyVx = newVx;
            ActualBodyVy = newVy;
            ActualBodyOmega = newOmega;
            ActualBodyVelocityStatus = "有效";
            ActualBodyVelocityValid = true;
        }
        catch (Exception ex)
        {
            ActualBodyVelocityStatus = ex.Message;
            ActualBodyVelocityValid = false;
        }
        finally
        {
            // Incremented on every call, valid or not, so readers can tell a new publication
            // happened. 0 is skipped because it means "not yet published".
            ActualBodyVelocitySequence++;
            if (ActualBodyVelocitySequence == 0) ActualBodyVelocitySequence = 1;
        }
    }

    internal void WriteNewMotionTargets(MultiWheelChassisAdapter.Setpoint setpoint)
    {
        // Requires a live binding for the current Chassis and ownership of output before anything
        // is validated or written.
        var binding = EnsureNewMotionBinding();
        if (!NewMotionOwnsOutput)
            throw new InvalidOperationException("新运控尚未接管输出，禁止写入轮组目标。");
        // All targets are validated and converted before the first write, so a rejected setpoint
        // changes no wheel.
        var targets = binding.ValidateAndConvertTargets(setpoint);
        Chassis.ApplyWheelTargets(targets);
        // Each target index matches the binding's HostWheels order. Every wheel also gets its
        // speed through its SpeedWriter after the chassis targets are applied.
        for (int index = 0; index < targets.Length; index++)
            ((Wheel)binding.HostWheels[index]).SpeedWriter((float)targets[index].SpeedMetersPerSecond);
    }

    /// <summary>
    /// Unlike WriteNewMotionTargets this never throws. When unbound or the Chassis was replaced it
    /// does nothing, so it can be called from stop and cleanup paths.
    /// </summary>
    internal void StopNewMotionTargets()
    {
        NewMotionBinding? binding = _motionBinding;
        if (binding is not null && ReferenceEquals(Chassis, binding.Chassis))
            binding.Chassis.StopWheelTargets();
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit platforms.
    /// </summary>
    internal long LatestTransmitterTimestamp => Interlocked.Read(ref _latestTransmitterTimestamp);

    internal VirtualManualCommand? LatestVirtualManualCommand =>
        System.Threading.Volatile.Read(ref _virtualManualCommand);

    internal void RecordTransmitterFeedback(long receivedTimestamp) =>
        Interlocked.Exchange(ref _latestTransmitterTimestamp, receivedTimestamp);

    /// <summary>
    /// Timestamp and priority are captured at submission, so a reader can judge the command's age
    /// and who issued it.
    /// </summary>
    internal void SubmitVirtualManualCommand(ManualControlMode mode, float x, float y, float speedLimit,
        float armSpeed, string? stopReason = null)
    {
        System.Threading.Volatile.Write(ref _virtualManualCommand,
            new VirtualManualCommand(mode, x, y, speedLimit, armSpeed,
                stopReason, Stopwatch.GetTimestamp(), currentPriority, currentPriorityDesc));
    }

    /// <summary>
    /// Clears the pending command atomically. A reader then gets null from
    /// LatestVirtualManualCommand.
    /// </summary>
    internal void ClearVirtualManualCommand() =>
        Interlocked.Exchange(ref _virtualManualCommand, null);

    /// <summary>
    /// Manual start and stop. StopWheelSpeedDiagnostic and DrainWheelSpeedDiagnostic differ only in
    /// the flag passed to Stop.
    /// </summary>
    public void StartWheelSpeedDiagnostic() => _wheelSpeedLogger.Start(this, true);

    public void StopWheelSpeedDiagnostic() => _wheelSpeedLogger.Stop(this, false);

    internal void DrainWheelSpeedDiagnostic() => _wheelSpeedLogger.Stop(this, true);

    internal void ObserveWheelSpeedAlarm()
    {
        // Alarm, light, fault and CAN-frame records are dropped while the diagnostic is not
        // enabled.
        if (WheelSpeedDiagnosticEnabled) _wheelSpeedLogger.ObserveAlarm(this);
    }

    internal void ObserveWheelSpeedLight()
    {
        if (WheelSpeedDiagnosticEnabled) _wheelSpeedLogger.ObserveLight(this);
    }

    /// <summary>
    /// Not gated by WheelSpeedDiagnosticEnabled. Every snapshot is handed to the logger, which
    /// decides what to keep.
    /// </summary>
    internal void RecordWheelSpeedDiagnostic(int iteration, string source,
        string preparation, bool fleetRearmRequired, bool fleetSaOffObserved,
        ControlCycleTiming? timing = null) =>
        _wheelSpeedLogger.RecordSnapshot(this, iteration, source, preparation,
            fleetRearmRequired, fleetSaOffObserved, timing);

    internal void RecordWheelSpeedFault(string reason, string source = "Hardware")
    {
        if (WheelSpeedDiagnosticEnabled) _wheelSpeedLogger.RecordFault(this, source, reason);
    }

    internal void RecordWheelSpeedCanFrame(int channel, uint id, byte[] data, bool transmit,
        bool discarded = false, long feedbackTimestamp = 0, int? nativeResult = null,
        string? sendError = null, bool remoteFrame = false, int? dlc = null)
    {
        if (WheelSpeedDiagnosticEnabled)
        {
            _wheelSpeedLogger.RecordCanFrame(this, channel, id, data, transmit, discarded,
                feedbackTimestamp, nativeResult, sendError, remoteFrame, dlc);
        }
    }

    internal void RecordWheelSpeedMotionAvailability()
    {
        // GetMotionDiagnostics is queried only when detailed logging is on and ObserveMotionReady
        // returns true for the current readiness.
        if (WheelSpeedDiagnosticEnabled && _wheelSpeedLogger.Detailed &&
            _wheelSpeedLogger.ObserveMotionReady(Hardware.MotionReadyForDiagnostics))
            _wheelSpeedLogger.RecordMotionInhibit(Hardware.GetMotionDiagnostics().InhibitReason);
    }

    [IOObjectUtility]
    public void 复位()
    {
        // Runs the same path as ResetAction.
        ResetAction();
    }
    [IOObjectUtility]
    public void 切换诊断记录()
    {
        _wheelSpeedLogger.Toggle(this);
    }
    [IOObjectUtility]
    public void 轮子下使能()
    {
        // Only raises DisableFromM, and nothing in this class clears it.
        Disable();
    }

    public void SetSteadyLight()
    {
        int color = ManualLightColor;
        // Out-of-range colours throw before ManualLightMode is touched, so the current light mode
        // stays as it was.
        if (color is < 1 or > 3)
            throw new ArgumentOutOfRangeException(nameof(ManualLightColor), "常亮颜色仅支持1绿、2红、3黄。");
        ManualLightMode = color;
    }

    public void RestoreAutomaticLight() => ManualLightMode = -1;

    /// <summary>
    /// Asks Hardware for a motor reset, then raises ResetPressedFromM for the lower side. This
    /// method never clears the flag.
    /// </summary>
    public void ResetAction()
    {
        Hardware.RequestMotorReset();
        ResetPressedFromM = true;
    }

    /// <summary>设备执行已成功组包并发送后，M才声明本次复位已受理。</summary>
    internal bool MotionResetStandbyPending { get; set; }

    /// <summary>
    /// Samples whether C is online before advancing the sequence. The acknowledgement check can
    /// then tell whether C was present when the reset began.
    /// </summary>
    internal void BeginMotionReset()
    {
        _motionResetCWasOnline = MotionResetSupported;
        AdvanceMotionResetSequence();
        MotionResetStandbyPending = true;
        MotionResetPending = true;
        MotionResetStatus = "复位已发送，等待本车新反馈及C清理旧任务";
    }

    /// <summary>
    /// Returns true only while a reset is pending, C supports the handshake now and at the previous
    /// check, C echoed the current sequence, and C no longer grants clamp motion. Example: sequence
    /// 5, C was offline and now acks 5. The sequence moves to 6 and the call returns false, so C
    /// must ack 6 on a later check.
    /// </summary>
    internal bool ObserveMotionResetAcknowledgement()
    {
        if (!MotionResetPending)
            return false;
        bool cWasOnline = _motionResetCWasOnline;
        // Updated on every pending check, so each call compares against the state seen by the call
        // before it.
        _motionResetCWasOnline = MotionResetSupported;
        if (!MotionResetSupported || MotionResetAcknowledgedSequence != MotionResetSequence)
            return false;
        if (!cWasOnline)
        {
            AdvanceMotionResetSequence();
            return false;
        }
        return !ClampMotionAllowedFromC;
    }

    private void AdvanceMotionResetSequence()
    {
        // Wraps from int.MaxValue back to 1, so the sequence never becomes 0 or negative.
        int next = MotionResetSequence == int.MaxValue ? 1 : MotionResetSequence + 1;
        // Skips the value C has already acknowledged, so a stale acknowledgement cannot match the
        // new request. Example: sequence 3 and acknowledged 4 gives a new sequence of 5.
        if (next == MotionResetAcknowledgedSequence)
            next = next == int.MaxValue ? 1 : next + 1;
        MotionResetSequence = next;
    }

    public void Disable()
    {
        DisableFromM = true;
    }

    /// <summary>
    /// Expects Stopwatch ticks. Zero, negative or future ticks are rejected, and the age limit is
    /// inclusive. Example: a sample exactly 200 ms old passes a 200 ms limit.
    /// </summary>
    private static bool IsFeedbackTimestampCurrent(long timestamp, int maximumAgeMilliseconds)
    {
        long nowTimestamp = Stopwatch.GetTimestamp();
        return timestamp > 0 && timestamp <= nowTimestamp &&
               Stopwatch.GetElapsedTime(timestamp, nowTimestamp).TotalMilliseconds <= maximumAgeMilliseconds;
    }

    /// <summary>
    /// A non-positive timeout makes network IO feedback never valid, whatever the cycle result.
    /// </summary>
    public bool NetworkIoFeedbackValid =>
        NetworkIoCycleSucceeded && NetworkIoTimeoutMilliseconds > 0 &&
        IsFeedbackTimestampCurrent(NetworkIoLastInputTimestamp, NetworkIoTimeoutMilliseconds);

    /// <summary>
    /// Uses a fixed 3000 ms age limit, independent of BatteryCommunicationTimeoutMilliseconds.
    /// </summary>
    public bool BatteryFeedbackValid =>
        BatteryReadSucceeded && IsFeedbackTimestampCurrent(BatteryLastFeedbackTimestamp, 3000);

    [IOObjectMonitor(desc = "网络IO最近一次收发成功")]
    public volatile bool NetworkIoCycleSucceeded;
    [IOObjectMonitor(desc = "网络IO原始16路输入")]
    public ushort NetworkIoInputBits;
    [IOObjectMonitor(desc = "网络IO最近确认的16路输出")]
    public ushort NetworkIoOutputBits;
    [IOObjectMonitor(desc = "车轮检测1")]
    public bool WheelDetected1;
    [IOObjectMonitor(desc = "车轮检测2")]
    public bool WheelDetected2;
    [IOObjectMonitor(desc = "夹臂到位检测1")]
    public bool ClampDetected1;
    [IOObjectMonitor(desc = "夹臂到位检测2")]
    public bool ClampDetected2;
    [IOObjectMonitor(desc = "夹臂到位检测3")]
    public bool ClampDetected3;
    [IOObjectMonitor(desc = "夹臂到位检测4")]
    public bool ClampDetected4;
    /// <summary>
    /// Both hold Stopwatch ticks as consumed by IsFeedbackTimestampCurrent, and 0 means never
    /// received.
    /// </summary>
    internal long NetworkIoLastInputTimestamp;
    internal long BatteryLastFeedbackTimestamp;

    /// <summary>
    /// 从M侧快照组合本车操作态：依次判定故障、下使能、复位等待、
    /// 准备启动、等待启动及夹臂行走联锁，其余为正常。
    /// </summary>
    internal (OperatorCondition Condition, string Reason) ReadOperatorStatus()
    {
        // Any non-zero EmergencyPressed counts as pressed. A fault outranks every other condition
        // below.
        string? fault = ReadOperatorFaultReason(EmergencyPressed != 0, AlarmLevel);
        if (fault is not null) return (OperatorCondition.Fault, fault);
        if (DisableFromM || DisableFromC || Hardware.DriversDisabled)
            return (OperatorCondition.Hold, "驱动已下使能");
        if (MotionResetStandbyPending)
            return (OperatorCondition.Hold, "复位后等待本车停稳与新反馈");
        if (PreparaStart)
            return (OperatorCondition.Starting, "准备启动");
        if (WaitStart)
            return (OperatorCondition.Starting, "等待启动");
        // Read once into a local so the range test and any later use see the same stage. Stages 0
        // and 5 fall through to Normal here.
        int interlockStage = WheelArmInterlockStage;
        if (interlockStage is >= 1 and <= 4)
            return (OperatorCondition.ArmInterlock, DriveArmInterlockStatus);
        // Normal is the only result with a null reason.
        return (OperatorCondition.Normal, null);
    }

    /// <summary>急停优先，其次夹臂行走联锁故障，再次二级报警；无故障时返回null。</summary>
    internal string? ReadOperatorFaultReason(bool emergencyPressed, int alarmLevel)
    {
        if (emergencyPressed) return "急停";
        if (DriveArmInterlockFaulted) return DriveArmInterlockStatus;
        // Only alarm level exactly 2 is a fault here. Every other level yields no fault reason.
        if (alarmLevel != 2) return null;
        string info = AlarmInfo;
        // Appends AlarmInfo only when it has visible text. Otherwise the bare level-2 label is
        // returned.
        return string.IsNullOrWhiteSpace(info) ? "二级报警" : "二级报警：" + info;
    }
}
