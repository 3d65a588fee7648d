/*
 * Runs the C-layer pilot of a multi-wheel vehicle. Public fields tagged with the IO attributes
 * carry commands, feedback and status, while background threads, timers and a DriveTask work out
 * avoidance speed limits, drive the fleet, switch AprilTag perception and hand control over during
 * M-layer resets. StandardInit holds _runtimeLifecycleLock, tears down the previous fleet task,
 * perception, recorder and path, then calls the base init and starts, in order, the chassis
 * adapter, reset monitor, general avoidance, ultrasonic avoidance, theory-limit sync, recorder,
 * fleet task and perception timer. General avoidance writes GaSpeed and the ultrasonic thread
 * writes SonicSpeed, and every 50 ms the sync thread folds them with ThresSpeed into
 * TheoryThresSpeed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using ClumsyCore.Pilot;
using ClumsyCore;
using CommonUsage.Chassis;
using FundamentalLib;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using Newtonsoft.Json;
using VehicleMotionControl.Control.Omnidirectional;
using VehicleMotionControl.Trajectory;

namespace MultiWheelC
{
    /// <summary>
    /// Generic self-typed pilot; the code compares the inherited Self against this to tell whether
    /// a timer belongs to a replaced instance, and the HTTP path handler reads through Self at
    /// request time.
    /// </summary>
    public class PilotDefinition : MultiWheelPilotDefinition<PilotConfig, PilotDefinition>
    {
        #region 车辆层参数与状态信号
        /// <summary>
        /// 避障只理论限速（不夹实际速度），只给"理论限速"参考，供外部按这个值自行夹速。
        /// 由配置 AvoidTheoryOnly 经 StartAvoidTheorySync() 持续同步。
        /// </summary>
        [AsUpperIO(desc = "避障只理论限速（不夹实际速度）", upload = true)] public bool AvoidTheoryOnly = false;
        /// <summary>
        /// Rewritten every 50 ms by the AvoidTheorySync thread as the minimum of ThresSpeed,
        /// GaSpeed and SonicSpeed, so any other write is overwritten on the next tick; for example
        /// 0.8, 1 and 0.3 give 0.3.
        /// </summary>
        [AsUpperIO(desc = "避障合成理论限速TheoryThresSpeed", upload = true)] public float TheoryThresSpeed = 1f;

        /// <summary>
        /// Serializes StandardInit, fleet start/stop and tag perception start/stop. The perception
        /// timer only tries to take it, so a tick that lands during one of these operations is
        /// skipped rather than blocked.
        /// </summary>
        private readonly object _runtimeLifecycleLock = new object();
        /// <summary>
        /// Fleet startup needs a positive value: StartFleetRuntime throws when it is zero or less,
        /// and the automatic fleet task keeps yielding until it becomes positive.
        /// </summary>
        [AsLowerIO(desc = "车号")] public int CarNum = 0;
        /// <summary>
        /// Guards the pair _ackermannTask and AckermannEarlyFinishStatus, so binding, early-finish
        /// lookup and reporting always see the same bound script.
        /// </summary>
        private readonly object _ackermannTaskLock = new object();
        /// <summary>
        /// Holds the JSON receipt written by ReportAckermannEarlyFinish and is reset to empty
        /// whenever a new script is bound; volatile because readers poll it without the lock.
        /// </summary>
        [FieldMember(desc = "单车提前结束回执", upload = true)] public volatile string AckermannEarlyFinishStatus = "";
        /// <summary>
        /// Written by ReportTestOperation with a local-time prefix to the millisecond.
        /// </summary>
        [FieldMember(desc = "最近测试操作")] public string LastTestOperation = "尚未操作";
        [FieldMember(desc = "运动/检测测试状态")] public string MotionTestStatus = "空闲";
        [FieldMember(desc = "双车遥控CSV记录状态")] public string FleetManualRecordingStatus = "未记录";
        [FieldMember(desc = "双车相机故障帧记录状态")] public string FleetCameraRecordingStatus = "未记录";
        [FieldMember(desc = "Detour跳变记录状态")] public string DetourJumpStatus = "未记录";
        /// <summary>
        /// Protects the two owner references and the status strings they gate in UpdateTestStatus.
        /// </summary>
        private readonly object _testStatusLock = new object();
        [FieldMember(desc = "车队布局状态")] public string FleetLayoutStatus = "未启动";
        [AsLowerIO(desc = "双车遥控模式：-1无效、0正常、1蟹行、2全向")] public int MultiVehicleManualMode = -1;
        [AsUpperIO(desc = "对车避障限速(m/s)，99=不约束；编队中过期为0")] public float FleetPeerAvoidanceSpeedLimit = 99f;
        [FieldMember(desc = "超声监测记录状态")] public string UltrasonicMonitorStatus = "未启动";
        [FieldMember(desc = "避障监测记录状态")] public string AvoidMonitorStatus = "未启动";
        [FieldMember(desc = "Ga2D监测记录状态")] public string Ga2DMonitorStatus = "未启动";
        [FieldMember(desc = "本车夹臂动作状态")] public string ClampActionStatus = "待命";
        [AsUpperIO(desc = "夹臂不同步报警")] public bool ClampOutOfSync = false;
        [AsUpperIO(desc = "从C往驱动器下使能")] public bool DisableFromC = false;
        [AsUpperIO(desc = "从C上复位")] public bool ResetFromC = false;

        /// <summary>
        /// Set by StandardInit before the automatic fleet task starts. Cleared by StopFleetRuntime,
        /// by a failed start, by the task itself once it begins building the runtime, and when
        /// RunFleet ends; the task polls it each step, so it is volatile.
        /// </summary>
        volatile bool _automaticFleetStartup;
        /// <summary>
        /// Config snapshot taken at StandardInit; the perception switch and the AprilTag log filter
        /// read this instead of the live Conf.
        /// </summary>
        PilotConfig _initializedConfig;
        /// <summary>
        /// Weak reference, so the pilot never keeps a script object alive; once the script is
        /// collected, lookups and reports behave as if nothing were bound.
        /// </summary>
        WeakReference<AGV> _ackermannTask;
        /// <summary>
        /// Owner of MotionTestStatus; only the caller that last passed begin=true may overwrite it.
        /// </summary>
        object _motionStatusOwner;
        /// <summary>
        /// Owner of FleetManualRecordingStatus, with the same begin-claims-ownership rule.
        /// </summary>
        object _recordingStatusOwner;
        /// <summary>
        /// DriveTask that runs either RunAutomaticFleet (from StandardInit) or RunFleet (from
        /// StartFleetRuntime); StopFleetRuntime waits for it to leave the running list.
        /// </summary>
        DriveTask _fleetTask;
        /// <summary>
        /// Transport of the current fleet runtime; StopFleetRuntime disposes it.
        /// </summary>
        MultiWheelC.Fleet.FleetTransport _fleetTransport;

        /// <summary>车队中心X速度。车队X方向向前为正，与底盘X输出方向一致。</summary>
        [AsLowerIO(desc = "车队中心Vx，m/s，车队X向前为正")]
        public float MultiVehicleManualVx = 0;
        /// <summary>车队中心Y速度。车队Y方向向左为正。</summary>
        [AsLowerIO(desc = "车队中心Vy，m/s，车队Y向左为正")]
        public float MultiVehicleManualVy = 0;
        /// <summary>车队中心角速度。逆时针为正，单位rad/s。</summary>
        [AsLowerIO(desc = "车队角速度，rad/s，逆时针为正")]
        public float MultiVehicleManualVth = 0;
        /// <summary>车队稳定编队指示。由车队运行时按编队状态刷新，未启动时为false。</summary>
        [AsUpperIO(desc = "车队已建立编队，正常状态绿灯常亮")]
        public bool FleetFormationActive = false;
        #endregion

        /// <summary>
        /// The ultrasonic loop copies UltrasonicDist1..6 into slots 0..5 each tick, so probe n is
        /// bit n-1 of every probe mask.
        /// </summary>
        [AsLowerIO(desc = "超声帧有效（矩阵新0x6DF）")] public bool UltrasonicFrameValid; [AsLowerIO(desc = "超声探头1距离cm，无符号0~255")] public byte UltrasonicDist1; [AsLowerIO(desc = "超声探头2距离cm，无符号0~255")] public byte UltrasonicDist2; [AsLowerIO(desc = "超声探头3距离cm，无符号0~255")] public byte UltrasonicDist3;
        [AsLowerIO(desc = "超声探头4距离cm，无符号0~255")] public byte UltrasonicDist4; [AsLowerIO(desc = "超声探头5距离cm，无符号0~255")] public byte UltrasonicDist5; [AsLowerIO(desc = "超声探头6距离cm，无符号0~255")] public byte UltrasonicDist6;
        /// <summary>
        /// The ultrasonic loop passes UltrasonicRxSequence to FrameCache.Observe together with the
        /// probe distances and a sample timestamp.
        /// </summary>
        [AsLowerIO(desc = "超声收包序号，新有效距递增，0=尚未收到")] public int UltrasonicRxSequence; [AsLowerIO(desc = "超声收包标称ms（MCU拍计数×scanInterval20）")] public int UltrasonicRxMillis;
        [AsLowerIO(desc = "超声数据到达M的UTC unix ms")] public long UltrasonicMRxUnixMs;
        /// <summary>
        /// Each avoidance loop writes a fresh stamp holding the UTC start and end of its latest
        /// decision; the ultrasonic stamp is set only through PublishSonicSpeed.
        /// </summary>
        internal volatile AvoidDecisionStamp SonicDecision;
        internal volatile AvoidDecisionStamp GaDecision;
        // M层快照与解算结果的同包引用，供GA复核分别取各自的采集时刻。
        [AsLowerIO(desc = "GA复核超声原始六路及包标签")] public long GaReviewSonarData;
        [AsLowerIO(desc = "GA复核超声M接收UTC及包标签")] public long GaReviewSonarTime;
        [AsLowerIO(desc = "GA复核轮速三分量及包标签")] public long GaReviewOdomData;
        [AsLowerIO(desc = "GA复核轮速M解算UTC及包标签")] public long GaReviewOdomTime;
        [AsLowerIO(desc = "超声0x401本拍有帧（写/读/进退回显）")] public bool UltrasonicAckValid; [AsLowerIO(desc = "超声0x401字节0")] public byte UltrasonicAck0; [AsLowerIO(desc = "超声0x401字节1")] public byte UltrasonicAck1;
        [AsLowerIO(desc = "超声0x401字节2")] public byte UltrasonicAck2; [AsLowerIO(desc = "超声0x401字节3")] public byte UltrasonicAck3; [AsLowerIO(desc = "超声0x401字节4")] public byte UltrasonicAck4;
        [AsLowerIO(desc = "超声0x401字节5")] public byte UltrasonicAck5; [AsLowerIO(desc = "超声0x401字节6")] public byte UltrasonicAck6; [AsLowerIO(desc = "超声0x401字节7")] public byte UltrasonicAck7;
        /// <summary>
        /// StandardInit disposes the old recorder and creates a new one writing under log/avoid
        /// beside the executable.
        /// </summary>
        AvoidMonitorRecording _avoidMonitorRecording;

        [AsUpperIO(desc = "超声进矩阵边沿（发…60 17 AB）", upload = true)] public bool ReqUltrasonicEnterMatrix; [AsUpperIO(desc = "超声进矩阵Kick", upload = true)] public int UltrasonicEnterMatrixKick = 0;
        [AsUpperIO(desc = "超声退矩阵边沿（每拍盲发）", upload = true)] public bool ReqUltrasonicExitMatrix; [AsUpperIO(desc = "超声退矩阵Kick", upload = true)] public int UltrasonicExitMatrixKick = 0;
        [AsUpperIO(desc = "超声写记忆波束H50×V16边沿（§6.4，单探头）", upload = true)] public bool ReqUltrasonicBeamWrite; [AsUpperIO(desc = "超声写记忆波束Kick", upload = true)] public int UltrasonicBeamWriteKick = 0;
        [AsUpperIO(desc = "超声读波束角边沿（§6.2.1.3，单探头）", upload = true)] public bool ReqUltrasonicBeamRead; [AsUpperIO(desc = "超声读波束角Kick", upload = true)] public int UltrasonicBeamReadKick = 0;
        [AsUpperIO(desc = "超声波束探头号1..6（读写波束共用）", upload = true)] public int UltrasonicBeamProbe = 1;

        #region 夹臂与轮位置反馈
        /// <summary>
        /// The motion-reset handshake forces this false before it acknowledges a reset.
        /// </summary>
        [AsUpperIO(desc = "C层夹臂动作许可，许可时底盘保持停车")] public bool ClampMotionAllowedFromC;
        [AsUpperIO(desc = "本次C夹臂请求号")] public int ClampRequestId;
        [AsLowerIO(desc = "夹臂请求号及M处理结果")] public long ClampRequestReply;
        [AsUpperIO(desc = "左夹臂下发速度")] public float SpeedLArm;
        [AsUpperIO(desc = "右夹臂下发速度")] public float SpeedRArm;
        [AsLowerIO(desc = "左夹臂实际位置")] public float LeftArmActualPos;
        [AsLowerIO(desc = "右夹臂实际位置")] public float RightArmActualPos;
        [AsLowerIO(desc = "左夹臂低限位")] public int LeftArmLowerPos;
        [AsLowerIO(desc = "左夹臂高限位")] public int LeftArmUpperPos;
        [AsLowerIO(desc = "右夹臂低限位")] public int RightArmLowerPos;
        [AsLowerIO(desc = "右夹臂高限位")] public int RightArmUpperPos;
        [AsLowerIO(desc = "夹臂行走互锁：0正常、1等停稳、2等下使能、3夹臂可动、4恢复使能、5超时锁存")] public int WheelArmInterlockStage;
        [AsLowerIO(desc = "左前左轮实际位置")] public float LFLActualPos;
        [AsLowerIO(desc = "左前右轮实际位置")] public float LFRActualPos;
        [AsLowerIO(desc = "右前左轮实际位置")] public float RFLActualPos;
        [AsLowerIO(desc = "右前右轮实际位置")] public float RFRActualPos;
        [AsLowerIO(desc = "左后左轮实际位置")] public float LRLActualPos;
        [AsLowerIO(desc = "左后右轮实际位置")] public float LRRActualPos;
        [AsLowerIO(desc = "右后左轮实际位置")] public float RRLActualPos;
        [AsLowerIO(desc = "右后右轮实际位置")] public float RRRActualPos;
        /// <summary>
        /// M层已完成正运动学解算的统一车体速度反馈。
        /// X向前为正，Y向左为正，Omega逆时针为正。
        /// </summary>
        [AsLowerIO(desc = "车体系X方向实际速度，m/s，向前为正")] public float ActualBodyVx;
        [AsLowerIO(desc = "车体系Y方向实际速度，m/s，向左为正")] public float ActualBodyVy;
        [AsLowerIO(desc = "车体实际角速度，rad/s，逆时针为正")] public float ActualBodyOmega;
        [AsLowerIO(desc = "车体速度反算有效（含舵角时效检查）")] public bool ActualBodyVelocityValid;
        #endregion

        #region GA复核与点云源
        /// <summary>GA复核运行时；仅在配置有效时创建。</summary>
        MultiWheelC.Avoidance.GeneralAvoid.GaReviewRuntime _gaReview;
        /// <summary>
        /// Count of movements currently enumerated through WithCarAccessGa; any non-zero value
        /// makes general avoidance bypass its stop review.
        /// </summary>
        int _carAccessMotions;
        [AsUpperIO(desc = "屏蔽GA轮胎点云源", upload = true)] public bool ShieldGaTire;
        [AsUpperIO(desc = "屏蔽GA主相机点云源", upload = true)] public bool ShieldGaMain;
        [AsUpperIO(desc = "GA合并点数", upload = true)] public int GaMergePointCount;
        [AsUpperIO(desc = "GA可信空扫源数", upload = true)] public int GaTrustedClearEmpty;
        [AsUpperIO(desc = "GA不可信空源数", upload = true)] public int GaUntrustedEmpty;
        [AsUpperIO(desc = "GA空帧粘滞", upload = true)] public bool GaEmptySticky;
        /// <summary>
        /// Passed by ref to GeneralAvoidance.Run, which writes it directly from its own thread; 1
        /// leaves the theory limit unchanged.
        /// </summary>
        [AsUpperIO(desc = "GeneralAvoid限速GaSpeed（1=不参与）", upload = true)] public float GaSpeed = 1f;
        /// <summary>
        /// A negative value means the avoidance area falls back to AreaChoose; the same choice also
        /// selects the recovery time.
        /// </summary>
        [AsUpperIO(desc = "GA避障区(负=跟AreaChoose)", upload = true)] public int GaAreaChoose = -1;
        #endregion

        #region 轨迹接口与M层复位握手
        /// <summary>
        /// Read and written only through Volatile, because the HTTP handler thread reads it while
        /// control code replaces it.
        /// </summary>
        private VehicleMotionControl.Trajectory.Trajectory2D _optimizedPath;
        /// <summary>
        /// Static because the HTTP handler is registered for the whole process and resolves Self on
        /// each request, so registering once covers every later StandardInit.
        /// </summary>
        private static bool _optimizedPathRegistered;
        private static readonly object OptimizedPathRegistrationLock = new object();
        #endregion
        /// <summary>
        /// Reset request number from the M layer; UpdateMotionReset compares it with
        /// _observedMotionResetSequence to detect a new request.
        /// </summary>
        [AsLowerIO] public int MotionResetSequence;
        [AsLowerIO] public bool MotionResetPending;
        /// <summary>
        /// Set true when the reset monitor starts.
        /// </summary>
        [AsUpperIO] public bool MotionResetSupported;
        /// <summary>
        /// Echoes the request number once old motions have drained and the fleet is stopped or has
        /// handled the reset.
        /// </summary>
        [AsUpperIO] public int MotionResetAcknowledgedSequence;
        /// <summary>
        /// 30 ms reset-monitor timer, replaced on each StandardInit.
        /// </summary>
        Timer _motionResetTimer;
        /// <summary>
        /// Last request number the monitor started handling.
        /// </summary>
        int _observedMotionResetSequence;
        /// <summary>
        /// True from the start of a reset until the M layer clears MotionResetPending and the gate
        /// is resumed.
        /// </summary>
        bool _handlingMotionReset;
        /// <summary>
        /// Fleet runtime already sent the current reset, so each runtime receives RequestMotorReset
        /// at most once per request.
        /// </summary>
        object _resetFleet;
        #region 超声避障
        /// <summary>超声避障运行时活动掩码：bit0=探头1。</summary>
        [FieldMember(desc = "超声避障活动探头掩码 bit0=探头1")] public int UltrasonicActiveMask = 0;
        /// <summary>超声避障临时屏蔽标志。</summary>
        [AsUpperIO(desc = "超声避障临时屏蔽（true=关限速；默认 false，点测/OpenSonic 拨）")]
        public bool ShieldUltrasonicAvoid = false;
        
        /// <summary>超声侧探头屏蔽开关：屏蔽1、3、4、6号探头。</summary>
        [FieldMember(desc = "超声侧探头屏蔽状态（true=屏蔽1、3、4、6号探头）")]
        public volatile bool MaskSonicSideProbes = false;
        /// <summary>
        /// 1 means no ultrasonic limit and 0 means stop; the ultrasonic loop sets it only through
        /// PublishSonicSpeed.
        /// </summary>
        [AsUpperIO(desc = "超声避障限速SonicSpeed（1=不参与）", upload = true)] public float SonicSpeed = 1f;
        /// <summary>
        /// Set to -1 whenever the tick has no filtered minimum, the data is stale or the tick
        /// failed.
        /// </summary>
        [FieldMember(desc = "超声活动探头滤后最小距离cm，-1=无")] public float UltrasonicFiltMinDistCm = -1f;
        /// <summary>
        /// Refreshed from Conf on every ultrasonic tick; whether the thread evaluates at all is
        /// still fixed by the config seen at start.
        /// </summary>
        [FieldMember(desc = "超声避障总开关")] public bool UseUltrasonicAvoidance = true;
        #endregion

        /// <summary>
        /// Starts a background loop with no exit condition that mirrors AvoidTheoryOnly from the
        /// live Conf and recomputes TheoryThresSpeed at about 20 Hz.
        /// </summary>
        private void StartAvoidTheorySync()
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // Conf is read once into a local, so the null check and the flag read use
                        // the same object.
                        PilotConfig c = Conf;
                        AvoidTheoryOnly = c != null && c.AvoidTheoryOnly;
                        // 理论限速 = min(AvoidThres,GaSpeed,SonicSpeed)，与配置开关无关，逐拍刷新
                        TheoryThresSpeed = ComputeTheoryThresSpeed(ThresSpeed, GaSpeed, SonicSpeed);
                    }
                    catch { }
                    // Exceptions are swallowed above so that one bad tick does not end the loop;
                    // the sleep still runs.
                    Thread.Sleep(50); // 20Hz
                }
            }) { IsBackground = true, Name = "AvoidTheorySync" }.Start();
        }

        /// <summary>
        /// TheoryThresSpeed = min(AvoidThres,GaSpeed,SonicSpeed)，即三路限速里最慢的那一路。
        /// 独立成可单测的无状态函数。</summary>
        internal static float ComputeTheoryThresSpeed(float thresSpeed, float gaSpeed, float sonicSpeed)
        {
            // Math.Min on floats returns NaN if any input is NaN, so a NaN limit passes through to
            // TheoryThresSpeed.
            return Math.Min(thresSpeed, Math.Min(gaSpeed, sonicSpeed));
        }

        /// <summary>供运动控制使用的多轮底盘适配器，在 StandardInit 中由宿主底盘创建。</summary>
        public MultiWheelChassisAdapter MotionChassis { get; private set; }
        /// <summary>
        /// Rebinds the script whose early finish may be requested and clears the last receipt, so a
        /// report from an earlier script cannot be shown for the new one.
        /// </summary>
        internal void BindAckermannScript(AGV agv)
        {
            lock (_ackermannTaskLock)
            {
                _ackermannTask = new WeakReference<AGV>(agv);
                AckermannEarlyFinishStatus = "";
            }
        }

        /// <summary>
        /// Returns the bound script only when it is still alive and its token equals scriptToken;
        /// otherwise it throws InvalidOperationException.
        /// </summary>
        public AGV AckermannTaskForEarlyFinish(int scriptToken, string stoppableStationIds)
        {
            AGV task;
            lock (_ackermannTaskLock)
            {
                // One condition covers three cases: nothing bound yet, a script already collected,
                // or a token from a different run.
                if (!(_ackermannTask != null && _ackermannTask.TryGetTarget(out task) && task.token == scriptToken))
                    throw new InvalidOperationException("提前结束请求未匹配当前单车脚本。");
            }
            // Called outside the lock, so binding and reporting are not held up while the script
            // handles the station list.
            task.SetEarlyFinishStations(stoppableStationIds);
            return task;
        }
        /// <summary>
        /// Serializes an early-finish receipt, but only for the script that is currently bound.
        /// </summary>
        internal void ReportAckermannEarlyFinish(AGV agv, string state,
            MultiWheelC.TaskExecution.AckermannEarlyFinishResult result = null, string reason = null)
        {
            lock (_ackermannTaskLock)
            {
                AGV current;
                // ReferenceEquals filters out reports from a script that has since been replaced.
                if (_ackermannTask == null || !_ackermannTask.TryGetTarget(out current) || !ReferenceEquals(current, agv)) return;
                // When result is null, stationId is null and withdrawStationIds is an empty array
                // rather than null.
                AckermannEarlyFinishStatus = JsonConvert.SerializeObject(
                    new { token = agv.token, state, stationId = result?.StationId, withdrawStationIds = result?.WithdrawStationIds ?? System.Array.Empty<int>(), reason });
            }
        }
        /// <summary>
        /// Local time to the millisecond, followed by the message.
        /// </summary>
        internal void ReportTestOperation(string message) =>
            LastTestOperation = $"{DateTime.Now:HH:mm:ss.fff} {message}";
        /// <summary>
        /// Keeps two independent status channels, recording and motion. begin=true claims the
        /// channel for owner, and later updates from any other owner are dropped: if A begins
        /// recording and B then reports without begin, B's text is ignored.
        /// </summary>
        internal void UpdateTestStatus(object owner, bool recording, string status, bool begin = false)
        {
            lock (_testStatusLock)
            {
                if (recording)
                {
                    // Claiming happens before the comparison, so the claiming call also writes its
                    // own status.
                    if (begin) _recordingStatusOwner = owner;
                    if (_recordingStatusOwner == owner) FleetManualRecordingStatus = status;
                }
                else
                {
                    if (begin) _motionStatusOwner = owner;
                    if (_motionStatusOwner == owner) MotionTestStatus = status;
                }
            }
        }

        /// <summary>
        /// Shared tracking defaults; the yaw tolerance is 3 degrees and the yaw hysteresis 1
        /// degree, expressed in radians.
        /// </summary>
        public PoseTrackingOptions TrajectoryTrackingOptions { get; } = new PoseTrackingOptions
        {
            PositionGainPerSecond = 0.5,
            HeadingGainPerSecond = 1.0,
            PositionToleranceMeters = 0.06,
            PositionHysteresisMeters = 0.02,
            YawToleranceRadians = 0.05235987755982988,
            YawHysteresisRadians = 0.017453292519943295,
            StoppedLinearSpeedMetersPerSecond = 0.01,
            StoppedAngularSpeedRadiansPerSecond = 0.01,
            MaximumBackwardSearchDistanceMeters = 0.1,
            MaximumForwardSearchDistanceMeters = 1.0,
            BackwardWindowMeters = 0.1,
            ForwardWindowMeters = 1.0,
            StartupRegionMeters = 0.02,
            StartupPreviewDistanceMeters = 0.05,
            IntermediateZeroSpeedPreviewDistanceMeters = 0.05,
            IntermediateZeroSpeedRecoveryThresholdMetersPerSecond = 0.01,
            StopEquivalentDelaySeconds = 0.0,
            TerminalBrakingPreviewMeters = 0.02,
            EnableTerminalCorrection = true,
            TerminalApproachDistanceMeters = 0.2,
            MaximumTerminalApproachSpeedMetersPerSecond = 0.05,
            MaximumLinearAccelerationMetersPerSecondSquared = 1.0,
            MaximumAngularAccelerationRadiansPerSecondSquared = 1.0,
        };

        /// <summary>
        /// Copies every tracking option into a new instance, so a single-vehicle caller can change
        /// its copy without touching the shared TrajectoryTrackingOptions. EnableTerminalCorrection
        /// is set to true here rather than copied.
        /// </summary>
        internal PoseTrackingOptions CreateSingleVehicleTrackingOptions()
        {
            PoseTrackingOptions o = TrajectoryTrackingOptions;
            return new PoseTrackingOptions
            {
                PositionGainPerSecond = o.PositionGainPerSecond,
                HeadingGainPerSecond = o.HeadingGainPerSecond,
                PositionToleranceMeters = o.PositionToleranceMeters,
                PositionHysteresisMeters = o.PositionHysteresisMeters,
                YawToleranceRadians = o.YawToleranceRadians,
                YawHysteresisRadians = o.YawHysteresisRadians,
                StoppedLinearSpeedMetersPerSecond = o.StoppedLinearSpeedMetersPerSecond,
                StoppedAngularSpeedRadiansPerSecond = o.StoppedAngularSpeedRadiansPerSecond,
                MaximumBackwardSearchDistanceMeters = o.MaximumBackwardSearchDistanceMeters,
                MaximumForwardSearchDistanceMeters = o.MaximumForwardSearchDistanceMeters,
                BackwardWindowMeters = o.BackwardWindowMeters,
                ForwardWindowMeters = o.ForwardWindowMeters,
                StartupRegionMeters = o.StartupRegionMeters,
                StartupPreviewDistanceMeters = o.StartupPreviewDistanceMeters,
                IntermediateZeroSpeedPreviewDistanceMeters = o.IntermediateZeroSpeedPreviewDistanceMeters,
                IntermediateZeroSpeedRecoveryThresholdMetersPerSecond =
                    o.IntermediateZeroSpeedRecoveryThresholdMetersPerSecond,
                StopEquivalentDelaySeconds = o.StopEquivalentDelaySeconds,
                TerminalBrakingPreviewMeters = o.TerminalBrakingPreviewMeters,
                EnableTerminalCorrection = true,
                TerminalApproachDistanceMeters = o.TerminalApproachDistanceMeters,
                MaximumTerminalApproachSpeedMetersPerSecond = o.MaximumTerminalApproachSpeedMetersPerSecond,
                MaximumLinearAccelerationMetersPerSecondSquared =
                    o.MaximumLinearAccelerationMetersPerSecondSquared,
                MaximumAngularAccelerationRadiansPerSecondSquared =
                    o.MaximumAngularAccelerationRadiansPerSecondSquared,
            };
        }
        /// <summary>
        /// The order matters: runtimes that use the old chassis or config are stopped before
        /// base.StandardInit, and MotionChassis is built only after it.
        /// </summary>
        public override void StandardInit()
        {
            lock (_runtimeLifecycleLock)
            {
                // The old recorder and perception timer are disposed first, so nothing from the
                // previous init keeps writing or switching during the rebuild.
                _avoidMonitorRecording?.Dispose();
                _avoidMonitorRecording = null;

                _tagPerceptionSwitchTimer?.Dispose();
                _tagPerceptionSwitchTimer = null;

                // Throws if the old fleet task does not exit within 5 s, which aborts init before
                // the base init runs.
                StopFleetRuntime();
                StopTagPerception();
                // Forgets the old feedback baseline, so freshness must be proven again after
                // re-init.
                ResetMotorFeedbackObservation();
                // 重新初始化时撤销上一轨迹。
                UpdateOptimizedPath(null);
                base.StandardInit();
                RegisterOptimizedPathApi();
                // The cast requires the host chassis to be a MultiWheelChassis.
                MotionChassis = new MultiWheelChassisAdapter((MultiWheelChassis)Chassis);
                StartMotionResetMonitor();
                // General avoidance starts before ultrasonic avoidance because the ultrasonic
                // thread decides whether to run from the _gaReview field that general avoidance
                // sets.
                StartGeneralAvoidance();
                StartUltrasonicAvoidance();
                StartAvoidTheorySync();
                _avoidMonitorRecording = new AvoidMonitorRecording(this,
                    System.IO.Path.Combine(System.AppContext.BaseDirectory, "log", "avoid"));
                _avoidMonitorRecording.Start();
                _lastTagPerceptionEnabled = false;
                // The perception switch and the automatic fleet task both use this snapshot.
                _initializedConfig = Conf;
                _automaticFleetStartup = true;
                int entered = 0;
                // The callback sets entered on the task's first step, which lets this thread tell
                // that the host actually began running the enumerator.
                _fleetTask = new DriveTask(RunAutomaticFleet(_initializedConfig, () => Volatile.Write(ref entered, 1)), "Fleet");
                // Waits up to 1 s for the first step or for the task to end.
                SpinWait.SpinUntil(() => Volatile.Read(ref entered) != 0 || _fleetTask.IsEnd, 1000);
                // If the task never ran or has already ended, it is asked to stop and the status
                // records the failure; the lock is still held, so the later timer setup continues.
                if (Volatile.Read(ref entered) == 0 || _fleetTask.IsEnd)
                {
                    _fleetTask.stopToken = true;
                    _automaticFleetStartup = false;
                    FleetLayoutStatus = "通信待命启动失败：宿主车队任务未成功启动。";
                }
                else if (CarNum > 0)
                    SpinWait.SpinUntil(() => Fleet != null || _fleetTask.IsEnd, 1000);
                // The timer is created stopped and only then started with a 0 ms delay and a 200
                // ms period, so the field is assigned before the first callback, which returns
                // early while the field is null.
                _tagPerceptionSwitchTimer = new Timer(UpdateTagPerceptionSwitch, null, Timeout.Infinite, Timeout.Infinite);
                _tagPerceptionSwitchTimer.Change(0, 200);
            }
        }

        /// <summary>车队运行时；启动后由 StartFleetRuntime 或初始化时的自动启动任务创建。</summary>
        public MultiWheelC.Fleet.FleetRuntime Fleet { get; private set; }
        /// <summary>
        /// Uses the live Conf, not the snapshot taken at init.
        /// </summary>
        public void StartFleetRuntime() =>
            StartFleetRuntime(Conf);

        /// <summary>
        /// Builds the fleet transport; a wireless serial channel is created only when
        /// FleetUseWirelessSerial is set, otherwise the channel argument is null.
        /// </summary>
        private MultiWheelC.Fleet.FleetTransport CreateFleetTransport(PilotConfig config)
        {
            int timeout = config.FleetCommunicationTimeoutMilliseconds;
            MultiWheelC.Fleet.IFleetChannel wirelessChannel = config.FleetUseWirelessSerial
                ? new MultiWheelC.Fleet.FleetSerialChannel(
                    config.FleetSerialPort, config.FleetSerialBaudRate, timeout)
                : null;
            try
            {
                return new MultiWheelC.Fleet.FleetTransport(
                    CarNum,
                    config.FleetVehicleAId,
                    config.FleetVehicleBId,
                    config.FleetVehicleAAddress,
                    config.FleetVehicleBAddress,
                    timeout,
                    channel: wirelessChannel);
            }
            catch
            {
                // The transport constructor failed, so the channel is disposed here before
                // rethrowing.
                wirelessChannel?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Brings up a fleet runtime or joins the one the automatic task is creating. If that task
        /// is still running, this does not start a second one: it returns at once when Fleet
        /// exists, or waits up to 1 s for it and throws if it does not appear.
        /// </summary>
        private void StartFleetRuntime(PilotConfig config)
        {
            lock (_runtimeLifecycleLock)
            {
                if (_fleetTask != null && !_fleetTask.IsEnd)
                {
                    if (Fleet != null) return;
                    if (CarNum <= 0) throw new ArgumentException("本车车号尚未从M层同步，不能启动车队。");
                    if (!SpinWait.SpinUntil(
                            () => Fleet != null || _fleetTask.IsEnd,
                            1000) || Fleet == null)
                        throw new InvalidOperationException("车队通信尚未待命，请检查车队状态和初始化配置。");
                    return;
                }
                // Any ended task and leftover transport are released before a new runtime is
                // built.
                StopFleetRuntime();
                if (MotionChassis == null) throw new InvalidOperationException("请先完成C层底盘初始化。");
                if (config == null) throw new InvalidOperationException("C层配置尚未加载。");
                if (CarNum <= 0) throw new ArgumentException("本车车号尚未从M层同步，不能启动车队。");

                var correction = new MultiWheelC.Fleet.FleetFollowerController(
                    config.FleetFollowerPositionGain,
                    config.FleetFollowerHeadingGain,
                    config.FleetFollowerMaxLinearCorrection,
                    config.FleetFollowerMaxAngularCorrection,
                    0, 0);
                MultiWheelC.Fleet.FleetTransport transport =
                    CreateFleetTransport(config);
                DriveTask task = null;
                int entered = 0;
                try
                {
                    var runtime = new MultiWheelC.Fleet.FleetRuntime(
                        this, transport, correction, config);
                    // The transport starts before the task, so the runtime's first step can
                    // already use it.
                    transport.Start();
                    task = new DriveTask(RunFleet(runtime, () => Volatile.Write(ref entered, 1)), "Fleet");
                    // The wait also ends early when the host drops the task from its running list.
                    SpinWait.SpinUntil(
                        () => Volatile.Read(ref entered) != 0 || task.IsEnd ||
                              !DriveTask.GetRunningTasks().Contains(task), 1000);
                    // A task that never took its first step, or has already ended, counts as a
                    // failed start.
                    if (Volatile.Read(ref entered) == 0 || task.IsEnd)
                        throw new InvalidOperationException("车队任务未成功启动或启动已被取消，请检查宿主DriveTask日志。");
                    // The task, transport and Fleet are published only after the first step has
                    // been confirmed.
                    _fleetTask = task;
                    _fleetTransport = transport;
                    Fleet = runtime;
                }
                catch
                {
                    // The fields are pointed at the failed task, so the following StopFleetRuntime
                    // stops it and waits for it to leave the running list.
                    if (task != null)
                    {
                        task.stopToken = true;
                        _fleetTask = task;
                        _fleetTransport = transport;
                    }
                    transport.Dispose();
                    StopFleetRuntime();
                    throw;
                }
            }
        }

        /// <summary>
        /// Wraps runtime.Run and mirrors its status into FleetLayoutStatus and FleetFormationActive
        /// after each step. started runs only after the first MoveNext succeeds, so a runtime whose
        /// sequence is empty counts as not started.
        /// </summary>
        private IEnumerable<bool> RunFleet(
            MultiWheelC.Fleet.FleetRuntime runtime, Action started)
        {
            try
            {
                using (IEnumerator<bool> loop = runtime.Run().GetEnumerator())
                {
                    // Empty runtime sequence: the finally block still resets the status fields.
                    if (!loop.MoveNext()) yield break;
                    started();
                    do
                    {
                        string status = runtime.StatusDiagnostic?.DisplayText ?? "等待车队控制周期更新";
                        FleetLayoutStatus =
                            $"主车{runtime.LeaderVehicleId}/从车{runtime.FollowerVehicleId}：{status}";
                        FleetFormationActive = runtime.IsInFormation;
                        yield return loop.Current;
                    } while (loop.MoveNext());
                }
            }
            finally
            {
                // Runs when the sequence ends or the host disposes the enumerator, so the
                // formation light and the status never outlive the loop.
                _automaticFleetStartup = false;
                FleetLayoutStatus = "未启动";
                FleetFormationActive = false;
            }
        }

        /// <summary>
        /// Stops the fleet task, waits up to 5 s for it to leave the running list, then disposes
        /// the transport and clears the fields. On timeout it throws and keeps all fields, so the
        /// chassis is not released while the old task may still drive.
        /// </summary>
        public void StopFleetRuntime()
        {
            lock (_runtimeLifecycleLock)
            {
                _automaticFleetStartup = false;
                if (_fleetTask != null)
                {
                    _fleetTask.Stop();
                    if (!SpinWait.SpinUntil(
                            () => !DriveTask.GetRunningTasks().Contains(_fleetTask), 5000))
                        throw new InvalidOperationException(
                            "旧车队任务尚未退出，不能释放或重新接管底盘。");
                }
                _fleetTransport?.Dispose();
                _fleetTask = null;
                _fleetTransport = null;
                Fleet = null;
                FleetLayoutStatus = "未启动";
                FleetFormationActive = false;
            }
        }

        /// <summary>
        /// The fleet task started by StandardInit. It signals started before its first yield, so
        /// init's wait returns at once, then yields once per host step until CarNum is positive and
        /// a config exists, or until the startup flag is cleared.
        /// </summary>
        private IEnumerable<bool> RunAutomaticFleet(PilotConfig config, Action started)
        {
            try
            {
                started();
                yield return true;
                while (_automaticFleetStartup && (CarNum <= 0 || config == null)) yield return true;
                // Cleared flag means StopFleetRuntime or init asked for a stop before the car
                // number arrived.
                if (!_automaticFleetStartup) yield break;
                // Clearing the flag here ends the wait phase; from now on only the built runtime's
                // loop matters.
                _automaticFleetStartup = false;

                MultiWheelC.Fleet.FleetRuntime runtime = null;
                MultiWheelC.Fleet.FleetTransport transport = null;
                try
                {
                    var correction = new MultiWheelC.Fleet.FleetFollowerController(
                        config.FleetFollowerPositionGain,
                        config.FleetFollowerHeadingGain,
                        config.FleetFollowerMaxLinearCorrection,
                        config.FleetFollowerMaxAngularCorrection,
                        0, 0);
                    transport = CreateFleetTransport(config);
                    runtime = new MultiWheelC.Fleet.FleetRuntime(
                        this, transport, correction, config);
                    transport.Start();
                }
                catch (Exception error)
                {
                    // Any failure while building is reported in the status and on the console; the
                    // task then ends without a runtime.
                    transport?.Dispose();
                    FleetLayoutStatus = "通信待命启动失败：" + error.Message;
                    Console.WriteLine(FleetLayoutStatus + "；请检查配置后重新初始化C层。");
                    runtime = null;
                }
                if (runtime == null) yield break;
                // Published without the lifecycle lock; StartFleetRuntime's spin-wait observes
                // Fleet becoming non-null.
                _fleetTransport = transport;
                Fleet = runtime;
                // started was already signalled at the top, so RunFleet gets an empty callback.
                foreach (bool next in RunFleet(runtime, () => { }))
                    yield return next;
            }
            finally { _automaticFleetStartup = false; }
        }

        #region AprilTag 泊车对接感知
        Timer _tagPerceptionSwitchTimer;
        bool _lastTagPerceptionEnabled;

        /// <summary>红外相机AprilTag对接感知；由配置开关启停。</summary>
        public MultiWheelC.Perception.AprilTag.AprilTagPerception TagPerception { get; private set; }

        /// <summary>
        /// Timer callback every 200 ms that starts or stops AprilTag perception when the config
        /// switch changes. It only tries to take the lifecycle lock, so a tick that overlaps init,
        /// a fleet start or another tick is skipped.
        /// </summary>
        private void UpdateTagPerceptionSwitch(object state)
        {
            if (!Monitor.TryEnter(_runtimeLifecycleLock)) return;
            try
            {
                // StandardInit nulls the field while rebuilding, so callbacks from the old timer
                // do nothing.
                if (_tagPerceptionSwitchTimer == null) return;
                // Pilot 实例被替换后，本实例持有的 Timer 成为孤儿，必须终止而非继续执行。
                if (!ReferenceEquals(Self, this))
                {
                    // A replaced instance shuts down its own timer, fleet and perception here,
                    // since nothing else refers to them any more.
                    _tagPerceptionSwitchTimer.Dispose();
                    _tagPerceptionSwitchTimer = null;
                    StopFleetRuntime();
                    StopTagPerception();
                    return;
                }
                PilotConfig config = _initializedConfig;
                if (config == null) return;
                // The switch may be changed from another thread, so it is read through Volatile by
                // ref.
                bool enabled = Volatile.Read(ref config.EnableAprilTagPerception);
                // Acts only on edges. _lastTagPerceptionEnabled starts false, so a config that is
                // already enabled starts perception on the first tick.
                if (enabled == _lastTagPerceptionEnabled) return;
                _lastTagPerceptionEnabled = enabled;
                if (!enabled)
                {
                    StopTagPerception();
                    return;
                }
                // The single-tag hold is capped at the maximum frame age: 2 s of hold with a 0.5 s
                // age limit gives 0.5 s.
                StartTagPerception(new MultiWheelC.Perception.AprilTag.AprilTagPerceptionOptions
                {
                    CameraName = config.AprilTagCameraName,
                    PythonExecutable = config.AprilTagPythonExecutable,
                    ScriptPath = config.AprilTagScriptPath,
                    ImageWidth = config.AprilTagImageWidth,
                    ImageHeight = config.AprilTagImageHeight,
                    Fx = config.AprilTagFx, Fy = config.AprilTagFy,
                    Cx = config.AprilTagCx, Cy = config.AprilTagCy,
                    DistortionCoefficients = config.AprilTagDistortionCoefficients,
                    TagSizeMeters = config.AprilTagTagSizeMeters,
                    DepthScaleToMeters = config.AprilTagDepthScaleToMeters,
                    RequestTimeout = TimeSpan.FromSeconds(config.AprilTagRequestTimeoutSeconds),
                    LeftTagId = config.AprilTagLeftTagId,
                    RightTagId = config.AprilTagRightTagId,
                    TargetPoseMaxAge = TimeSpan.FromSeconds(config.AprilTagMaximumFrameAgeSeconds),
                    TargetSingleHold =
                        TimeSpan.FromSeconds(Math.Min(
                            config.AprilTagSingleHoldSeconds,
                            config.AprilTagMaximumFrameAgeSeconds))
                });
            }
            catch (Exception error)
            {
                // _lastTagPerceptionEnabled is already true at this point, so a failed start is
                // not retried until the switch goes off and on again, which is what the message
                // tells the operator.
                Console.WriteLine("AprilTag感知启停失败：" + error.Message +
                    "；请检查配置，关闭使能后再开启。");
            }
            finally { Monitor.Exit(_runtimeLifecycleLock); }
        }

        /// <summary>
        /// Does nothing if perception already runs; the new runtime is assigned to TagPerception
        /// only after Start succeeds.
        /// </summary>
        public void StartTagPerception(
            MultiWheelC.Perception.AprilTag.AprilTagPerceptionOptions options)
        {
            lock (_runtimeLifecycleLock)
            {
                if (TagPerception != null) return;
                var runtime = new MultiWheelC.Perception.AprilTag.AprilTagPerception(options,
                    message => {
                        PilotConfig c = _initializedConfig;
                        if (message?.StartsWith("[APRILTAG_QUALITY]", StringComparison.Ordinal) == true &&
                            (c == null || !Volatile.Read(ref c.EnableAprilTagQualityLog))) return;
                        Console.WriteLine(message);
                    });
                try
                {
                    // If Start throws, the half-built runtime is disposed and the exception
                    // reaches the caller, leaving TagPerception null.
                    runtime.Start();
                    TagPerception = runtime;
                }
                catch
                {
                    runtime.Dispose();
                    throw;
                }
            }
        }

        public void StopTagPerception()
        {
            lock (_runtimeLifecycleLock)
            {
                MultiWheelC.Perception.AprilTag.AprilTagPerception runtime = TagPerception;
                // The property is cleared before Dispose, so code that reads TagPerception during
                // teardown gets null.
                TagPerception = null;
                runtime?.Dispose();
            }
        }
        #endregion

        #region M反馈健康、运控闭环与轨迹接口
        /// <summary>
        /// The freshness check reads it through Volatile.
        /// </summary>
        [AsLowerIO(desc = "M反馈更新序号，0表示尚未发布")] public int ActualBodyVelocitySequence;
        /// <summary>
        /// Window in which the sequence must change for feedback to count as fresh.
        /// </summary>
        private const double MotorFeedbackTimeoutSeconds = 0.5;
        int _lastMotorFeedbackSequence;
        bool _hasMotorFeedbackSequence;
        bool _motorFeedbackAdvanced;
        private readonly object _motorFeedbackLock = new object();
        private readonly Stopwatch _motorFeedbackAge = new Stopwatch();

        /// <summary>
        /// Each read is an observation that updates state. The first read after a reset, or after
        /// 0.5 s without a change, only records a baseline and returns false. A later read within
        /// 0.5 s that sees a new sequence returns true and keeps returning true until the window
        /// lapses. Example: sequence 10 read gives false; 100 ms later 11 gives true; if 11 is
        /// still there 500 ms after that, the read re-baselines and gives false.
        /// </summary>
        internal bool IsMotorFeedbackFresh
        {
            get
            {
                lock (_motorFeedbackLock)
                {
                    int sequence = Volatile.Read(ref ActualBodyVelocitySequence);
                    // Sequence 0 means M has not published yet, so everything is cleared.
                    if (sequence == 0)
                    {
                        _hasMotorFeedbackSequence = _motorFeedbackAdvanced = false;
                        _motorFeedbackAge.Reset();
                        return false;
                    }
                    // A baseline is missing or too old, so this read becomes the new baseline.
                    if (!_hasMotorFeedbackSequence || _motorFeedbackAge.Elapsed.TotalSeconds >= MotorFeedbackTimeoutSeconds)
                    {
                        _lastMotorFeedbackSequence = sequence;
                        _hasMotorFeedbackSequence = true;
                        _motorFeedbackAdvanced = false;
                        _motorFeedbackAge.Restart();
                        return false;
                    }
                    // A change restarts the window; an unchanged sequence inside the window keeps
                    // the previous result.
                    if (sequence != _lastMotorFeedbackSequence)
                    {
                        _lastMotorFeedbackSequence = sequence;
                        _motorFeedbackAdvanced = true;
                        _motorFeedbackAge.Restart();
                    }
                    return _motorFeedbackAdvanced;
                }
            }
        }

        /// <summary>
        /// Throws unless the read above reports fresh; right after a baseline is taken this fails
        /// even if M is healthy.
        /// </summary>
        internal void RequireFreshMotorFeedback()
        {
            if (!IsMotorFeedbackFresh)
                throw new InvalidOperationException("M反馈尚未确认更新或已超过500ms未更新，请检查M层和IO连接。");
        }

        /// <summary>
        /// Yields on each host step until feedback is fresh and throws after 0.5 s. A first call
        /// usually takes the baseline, so at least one later change of the sequence is needed
        /// before it finishes.
        /// </summary>
        internal IEnumerable<bool> WaitForMotorFeedback()
        {
            var clock = Stopwatch.StartNew();
            while (!IsMotorFeedbackFresh)
            {
                if (clock.Elapsed.TotalSeconds >= MotorFeedbackTimeoutSeconds)
                    throw new TimeoutException("等待M反馈更新超过500ms，未启动动作；请确认M/C版本配套及IO连接。");
                yield return true;
            }
        }

        /// <summary>
        /// Forgets the baseline, so the next freshness read starts again from scratch.
        /// </summary>
        private void ResetMotorFeedbackObservation()
        {
            lock (_motorFeedbackLock)
            {
                _hasMotorFeedbackSequence = _motorFeedbackAdvanced = false;
                _motorFeedbackAge.Reset();
            }
        }

        /// <summary>
        /// Iterator, so the counter rises on the first MoveNext rather than on the call, and the
        /// finally lowers it when the movement ends or its enumerator is disposed.
        /// </summary>
        internal IEnumerable<bool> WithCarAccessGa(IEnumerable<bool> movement)
        {
            Interlocked.Increment(ref _carAccessMotions);
            try { foreach (bool step in movement) yield return step; }
            finally { Interlocked.Decrement(ref _carAccessMotions); }
        }
        /// <summary>
        /// Each start of general avoidance increments it; older threads see a different value in
        /// Running and exit.
        /// </summary>
        int _gaGeneration;
        /// <summary>
        /// Starts a general avoidance thread when a config exists and UseGeneralAvoidance is set.
        /// An early return leaves _gaGeneration and _gaReview untouched, so any previous GA thread
        /// keeps running with its own review.
        /// </summary>
        private void StartGeneralAvoidance()
        {
            // 起线程时读取一次Conf并赋给局部
            PilotConfig conf = Conf;
            if (conf == null || !conf.UseGeneralAvoidance) return;
            // A blank setting falls back to the two default source names; any other value is
            // trimmed.
            string sourceNames = string.IsNullOrWhiteSpace(conf.GeneralAvoidSourceNames) ? "gatirecam2d,gamaincam2d" : conf.GeneralAvoidSourceNames.Trim();
            MultiWheelC.Avoidance.GeneralAvoid.GaReviewRuntime review = null;
            // An invalid stop-review config is logged and review stays null, so GA runs without
            // stop review.
            try { review = new MultiWheelC.Avoidance.GeneralAvoid.GaReviewRuntime(this, conf.GaStopReview, conf.GaReviewOdomLatencyMs, conf.GaReviewOdomMaxGapMs, conf.GaReviewOdomScale); }
            catch (ArgumentException e) { Foundation.Chronicle.Log("GA停区复核配置无效，继续原判定：" + e.Message); }
            // The ultrasonic thread calls ObserveFeedbackArrival on this field every 30 ms.
            _gaReview = review;
            // 新线程起来时旧线程退出
            int generation = Interlocked.Increment(ref _gaGeneration);
            // The config is captured once above; later changes to Conf reach this thread only
            // after another StandardInit.
            new Thread(() =>
            {
                // Delegates are evaluated live on each call, except conf, which is fixed. Slow and
                // stop distances equal to -1 come from the config: in formation, the fleet values
                // are used when finite and positive, else 1500 and 500; out of formation, the
                // ordinary obstacle distances. Recovery time uses the area-2 setting when the
                // effective area is 2, and negative values become 0. MaxSpeed falls back to
                // conf.TargetSpeed when no chassis exists.
                var avoidance = new MultiWheelC.Avoidance.GeneralAvoid.GeneralAvoidance
                {
                    Running = () => Volatile.Read(ref _gaGeneration) == generation,
                    StopReview = review,
                    // 有进车动作进行中时旁路停区复核
                    BypassReview = () => Volatile.Read(ref _carAccessMotions) != 0,
                    AutoControl = () => ClumsyControl,
                    SendVx = () => ClumsySpeedX,
                    SendVy = () => ClumsySpeedY, SendW = () => ClumsySpeedW,
                    AreaChoose = () => GaAreaChoose >= 0 ? GaAreaChoose : AreaChoose,
                    SlowDistance = () => SlowDistance == -1 ? (FleetFormationActive ? (float.IsFinite(conf.GaFleetObstacleSlowDistance) && conf.GaFleetObstacleSlowDistance > 0 ? conf.GaFleetObstacleSlowDistance : 1500f) : conf.ObstacleSlowDistance) : SlowDistance,
                    StopDistance = () => StopDistance == -1 ? (FleetFormationActive ? (float.IsFinite(conf.GaFleetObstacleStopDistance) && conf.GaFleetObstacleStopDistance > 0 ? conf.GaFleetObstacleStopDistance : 500f) : conf.ObstacleStopDistance) : StopDistance,
                    TargetSpeed = () => conf.TargetSpeed,
                    InflationFactor = () => conf.CoefficientOfExpansion, RotateSlowFac = () => conf.RotateSlowFac,
                    RotateStopFac = () => conf.RotateStopFac,
                    ShieldObstacle = () => false,
                    ShieldGaTire = () => ShieldGaTire, ShieldGaMain = () => ShieldGaMain,
                    // 减速指数
                    SlowPow = () => conf.SlowPow,
                    ObstacleStopDec = () => conf.GaObstacleStopDec, ObstacleSlowDec = () => conf.ObstacleSlowDec,
                    GhostMode = () => GhostMode,
                    RecoveryTime = () => { int t = (GaAreaChoose >= 0 ? GaAreaChoose : AreaChoose) == 2 ? conf.GaRecoveryTimeArea2Ms : conf.GaRecoveryTimeMs; return t > 0 ? t : 0; },
                    Starting = b => StartingMission = b,
                    MaxSpeed = () => MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis?.MaxSpeed ?? conf.TargetSpeed,
                };
                // Run writes GaSpeed in place and reports each decision window as GaDecision.
                avoidance.Run(sourceNames, ref GaSpeed, (start, end) => GaDecision = new AvoidDecisionStamp(start, end));
            }) { IsBackground = true, Name = "GeneralAvoidance" }.Start();
        }

        /// <summary>
        /// Writes only when the reference changes; passing null clears the path served over HTTP.
        /// </summary>
        internal void UpdateOptimizedPath(Trajectory2D path)
        {
            if (!ReferenceEquals(Volatile.Read(ref _optimizedPath), path))
                Volatile.Write(ref _optimizedPath, path);
        }

        /// <summary>
        /// Returns JSON of the form {"points":[[x,y],...]} in world metres, with an empty array
        /// when no path is set.
        /// </summary>
        private string ReadOptimizedPath()
        {
            Trajectory2D path = Volatile.Read(ref _optimizedPath);
            // The volatile snapshot above is enumerated, so a path replaced mid-request does not
            // mix two paths.
            double[][] points = path == null ? Array.Empty<double[]>() :
                path.Points.Select(p => new[] { p.PoseInWorld.XMeters, p.PoseInWorld.YMeters }).ToArray();
            return JsonConvert.SerializeObject(new { points });
        }

        /// <summary>
        /// Registers the /getOptimizedPath GET handler once per process under a static lock.
        /// </summary>
        private static void RegisterOptimizedPathApi()
        {
            lock (OptimizedPathRegistrationLock)
            {
                if (_optimizedPathRegistered) return;
                // Resolves Self on every request, so it always serves the current instance's path.
                PicoHttpServer.AddGetHandler("/getOptimizedPath", () =>
                    MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ReadOptimizedPath());
                _optimizedPathRegistered = true;
            }
        }

        /// <summary>
        /// Gate shared by all resettable motions; UpdateMotionReset cancels it, checks that it has
        /// drained, and resumes it.
        /// </summary>
        private readonly MultiWheelC.ControllerIntegration.MotionResetGate _motionResetGate =
            new MultiWheelC.ControllerIntegration.MotionResetGate();

        /// <summary>
        /// These members delegate directly to the gate, passing the caller's version and callbacks
        /// through.
        /// </summary>
        internal long MotionResetVersion => _motionResetGate.Version;

        internal void ValidateMotionReset(long version) => _motionResetGate.Validate(version);

        internal void RunScheduledMotion(long version, Action<CancellationToken> callback) =>
            _motionResetGate.RunScheduled(version, callback);

        internal IEnumerable<bool> RunResettableMotion(IEnumerable<bool> movement) =>
            _motionResetGate.Run(movement);

        /// <summary>
        /// Guards timer replacement and the entire handshake step, so two timer ticks never run the
        /// handshake at the same time.
        /// </summary>
        private readonly object _motionResetSync = new object();
        [FieldMember(desc = "M复位交接状态")] public string MotionResetStatus = "待命";

        /// <summary>
        /// Replaces any earlier monitor timer and announces reset support to M before the first
        /// tick.
        /// </summary>
        private void StartMotionResetMonitor()
        {
            lock (_motionResetSync)
            {
                _motionResetTimer?.Dispose();
                MotionResetSupported = true;
                // The first tick runs at once, then every 30 ms.
                _motionResetTimer = new Timer(_ => UpdateMotionReset(), null, 0, 30);
            }
        }

        /// <summary>
        /// One handshake step per tick. A new request cancels the gate and asks the fleet to reset;
        /// once the gate has drained and the fleet is stopped or has handled the request, arms and
        /// chassis are stopped and the sequence is acknowledged; the gate resumes only after M
        /// clears MotionResetPending. Example: sequence 5 with pending set leads to cancel, fleet
        /// reset(5) and ack 5 on a later tick, then resume once pending clears.
        /// </summary>
        private void UpdateMotionReset()
        {
            lock (_motionResetSync)
            {
                try
                {
                    int requestedSequence = MotionResetSequence;
                    // Idle: nothing pending, nothing in progress and no new number.
                    if (!MotionResetPending && !_handlingMotionReset &&
                        requestedSequence == _observedMotionResetSequence)
                        return;
                    // A number that changes during a reset restarts handling, cancels again and
                    // allows the fleet to be asked again.
                    if (!_handlingMotionReset || requestedSequence != _observedMotionResetSequence)
                    {
                        _handlingMotionReset = true;
                        _observedMotionResetSequence = requestedSequence;
                        _motionResetGate.Cancel();
                        _resetFleet = null;
                    }

                    MultiWheelC.Fleet.FleetRuntime fleet = Fleet;
                    // Sequence 0 is sent to the fleet as -1, so the fleet sees a non-zero target.
                    int targetSequence = requestedSequence == 0 ? -1 : requestedSequence;
                    // A fleet runtime created during the reset also receives the request.
                    if (fleet != null && !ReferenceEquals(_resetFleet, fleet))
                    {
                        fleet.RequestMotorReset(targetSequence);
                        _resetFleet = fleet;
                    }

                    MotionResetStatus = "M正在复位，等待旧动作清理及车队停车处理";
                    // The && binds tighter than ||: wait while the gate has not drained, or while
                    // a fleet exists that is neither terminated and stopped nor done with this
                    // target.
                    if (!_motionResetGate.IsDrained ||
                        fleet != null && !fleet.IsTerminatedAndStopped &&
                        fleet.MotorResetHandledSequence != targetSequence)
                        return;

                    // While pending stays set, every tick repeats the stop and the
                    // acknowledgement.
                    SpeedLArm = SpeedRArm = 0;
                    ClampMotionAllowedFromC = false;
                    MotionChassis?.Stop();
                    MotionResetAcknowledgedSequence = requestedSequence;
                    MotionResetStatus = "旧动作已退出，等待M完成控车交接";

                    // Only when M clears pending does the gate reopen; motions cancelled by the
                    // reset are not restarted.
                    if (!MotionResetPending)
                    {
                        _motionResetGate.Resume();
                        _handlingMotionReset = false;
                        MotionResetStatus = "复位交接完成；旧动作已取消，请重新启动动作";
                    }
                }
                catch (Exception error)
                {
                    // The handling state is kept, so the next tick retries from the same point.
                    MotionResetStatus = "复位交接失败：" + error.Message;
                }
            }
        }
        #endregion

        #region 超声线程
        /// <summary>
        /// Each start of ultrasonic avoidance increments it; the older thread's while condition
        /// then fails and it exits.
        /// </summary>
        int _ultrasonicGeneration;
        /// <summary>
        /// Starts the 30 ms ultrasonic thread when a config exists and either ultrasonic avoidance
        /// is enabled or a GA stop review exists; in the second case the thread only feeds the
        /// review.
        /// </summary>
        private void StartUltrasonicAvoidance()
        {
            // Conf取不到则不启动
            PilotConfig conf = Conf;
            if (conf == null) return;
            UseUltrasonicAvoidance = conf.UseUltrasonicAvoidance;
            // Fixed for the life of this thread; later config changes update
            // UseUltrasonicAvoidance but cannot make a review-only thread start evaluating.
            bool runUltrasonic = conf.UseUltrasonicAvoidance;
            // 超声关闭时，GA停区复核仍需本线程按30ms观察反馈到达
            if (!runUltrasonic && _gaReview == null) return;
            // 新线程起来时旧线程退出；不起新线程时旧线程照旧运行
            int generation = Interlocked.Increment(ref _ultrasonicGeneration);
            // The previous thread exits because it sees the incremented generation.
            new Thread(() =>
            {
                // Filter state, frame cache and buffer belong to this thread only and are created
                // again with each new thread.
                var state = new MultiWheelC.Avoidance.Ultrasonic.UltrasonicAvoidance.State();
                var frame = new MultiWheelC.Avoidance.Ultrasonic.UltrasonicAvoidance.FrameCache();
                var dist = new byte[6];
                bool failDecelActive = false;
                float failDecelSpeed = 0;
                while (Volatile.Read(ref _ultrasonicGeneration) == generation)
                {
                    // Stays default when the tick throws before it is set, and PublishSonicSpeed
                    // then writes no decision stamp.
                    DateTime avoidStarted = default;
                    try
                    {
                        Thread.Sleep(30);                     // 30ms/拍
                        avoidStarted = DateTime.UtcNow;       // 本拍判定起始时刻
                        // Runs before the runUltrasonic check, so the review is fed even when
                        // ultrasonic avoidance is off.
                        _gaReview?.ObserveFeedbackArrival();
                        if (!runUltrasonic)
                        {
                            // 超声避障关闭时只观察反馈到达
                            continue;
                        }
                        // One timestamp serves both the frame observation and its age check, so
                        // they agree.
                        long sampled = Stopwatch.GetTimestamp();
                        dist[0] = UltrasonicDist1; dist[1] = UltrasonicDist2; dist[2] = UltrasonicDist3;
                        dist[3] = UltrasonicDist4; dist[4] = UltrasonicDist5; dist[5] = UltrasonicDist6;
                        // The cache keeps the latest frame per sequence; its age below decides
                        // between fresh and stale handling.
                        frame.Observe(UltrasonicRxSequence, dist, sampled);
                        PilotConfig pc = Conf;
                        // Config changes to the avoidance switch take effect on the next tick.
                        if (pc != null) UseUltrasonicAvoidance = pc.UseUltrasonicAvoidance;

                        float clumsyVelocityX = ClumsySpeedX;
                        float clumsyVelocityY = ClumsySpeedY;
                        float clumsyVelocityW = ClumsySpeedW;
                        // Avoidance applies only under ClumsyControl, with the switch on and not
                        // temporarily shielded.
                        bool avoidEnabled = ClumsyControl && UseUltrasonicAvoidance && !ShieldUltrasonicAvoid;
                        // A NaN or infinite commanded speed makes the mask 0, and with avoidance
                        // enabled the speed limit becomes 0.
                        bool velocityValid = IsFinite(clumsyVelocityX) && IsFinite(clumsyVelocityY) && IsFinite(clumsyVelocityW);
                        // 0.02死区，3归一
                        int mask = avoidEnabled && velocityValid
                            ? MultiWheelC.Avoidance.Ultrasonic.UltrasonicAvoidance.BuildActiveMask(clumsyVelocityX, clumsyVelocityY, clumsyVelocityW, 0.02f, 3f)
                            : 0;
                        // 编队中不使用4、5、6号探头。
                        if (FleetFormationActive) mask &= ~((1 << 3) | (1 << 4) | (1 << 5));
                        // 侧探头屏蔽：清掉1、3、4、6号探头。
                        if (MaskSonicSideProbes) mask &= ~((1 << 0) | (1 << 2) | (1 << 3) | (1 << 5));
                        // Formation clears bits 3 to 5 and side masking clears bits 0, 2, 3 and 5.
                        // Example: all six probes (63) in formation with side masking gives 63 &
                        // ~56 = 7, then 7 & ~45 = 2, leaving only probe 2.
                        UltrasonicActiveMask = mask;
                        // No active probe: filter state resets and the limit is 0 only when
                        // avoidance is enabled but the speeds are non-finite; otherwise 1.
                        if (mask == 0)
                        {
                            // 无活动探头：避障启用但速度非有限时停车，否则超声不参与限速。
                            state.Reset();
                            failDecelActive = false;
                            PublishSonicSpeed(avoidEnabled && !velocityValid ? 0f : 1f, avoidStarted);
                            UltrasonicFiltMinDistCm = -1f;
                            continue;
                        }
                        // Planar speed is computed in double; for example vx 0.3 and vy 0.4 give
                        // 0.5.
                        float planar = (float)Math.Sqrt((double)clumsyVelocityX * clumsyVelocityX + (double)clumsyVelocityY * clumsyVelocityY);
                        double ageSeconds = frame.AgeSeconds(sampled);
                        // Data 100 ms old or more goes to the stale ramp instead of the distance
                        // evaluation.
                        if (ageSeconds >= 0.1) { ApplyFailByAge(avoidStarted, ageSeconds, planar, ref failDecelActive, ref failDecelSpeed, state); continue; }
                        // Fresh data ends any ramp, so the next stale period captures a new start
                        // speed.
                        failDecelActive = false;
                        // Null when no active probe has a usable reading.
                        float? minDist = frame.Minimum(mask);
                        // Starts from the default thresholds and overrides each field from Conf
                        // when one exists.
                        var config = MultiWheelC.Avoidance.Ultrasonic.UltrasonicAvoidance.Config.BlueCarDefault;
                        if (pc != null)
                        {
                            config.DistStopCm = pc.SonicAvoidDistStopCm;
                            config.DistStopExitCm = pc.SonicAvoidDistStopExitCm;
                            config.DistCrawlCm = pc.SonicAvoidDistCrawlCm;
                            config.DistClearCm = pc.SonicAvoidDistClearCm;
                            config.VCrawl = pc.SonicAvoidVCrawl;
                            config.VSlow = pc.SonicAvoidVSlow;
                            config.SoftStopSpeed = pc.SonicAvoidSoftStopSpeed;
                            config.HoldStopTicks = pc.SonicAvoidHoldStopTicks;
                            config.HoldClearStopTicks = pc.SonicAvoidHoldClearStopTicks;
                        }
                        // Evaluate combines the filtered minimum distance, the thresholds, the
                        // state carried across ticks and the planar speed into a limit.
                        var result = MultiWheelC.Avoidance.Ultrasonic.UltrasonicAvoidance.Evaluate(
                            minDist, config, state, planar);
                        PublishSonicSpeed(result.SonicSpeed, avoidStarted);
                        // Only a result that has a minimum distance publishes a value; otherwise
                        // -1.
                        UltrasonicFiltMinDistCm = result.HasMinDist ? result.MinDistCm : -1f;
                    }
                    catch
                    {
                        // Any failure publishes 0, a stop, clears the outputs and waits an extra
                        // 100 ms before the next tick.
                        PublishSonicSpeed(0, avoidStarted);
                        UltrasonicFiltMinDistCm = -1f;
                        UltrasonicActiveMask = 0;
                        Thread.Sleep(100);
                    }
                }
            }) { IsBackground = true, Name = "UltrasonicAvoidance" }.Start();
        }

        /// <summary>超声包过期失效：从触发瞬间的限速值按100->200ms线性退到0。</summary>
        private void ApplyFailByAge(DateTime startedUtc, double ageSeconds, float planarSpeed, ref bool failDecelActive,
            ref float failDecelSpeed, MultiWheelC.Avoidance.Ultrasonic.UltrasonicAvoidance.State state)
        {
            // The first stale tick takes the starting speed and resets the filter; later ticks
            // ramp it down linearly from 0.1 s to 0.2 s of age. Example: SonicSpeed is 1 (not
            // limiting) and the planar speed is 0.5, so the ramp starts at 0.5; at age 0.15 s t is
            // 0.5 and 0.25 is published; from 0.2 s on, 0.
            if (!failDecelActive)
            {
                float v = SonicSpeed;
                // True for a limit of 0.999 or more, NaN or a negative value; the commanded planar
                // speed then serves as the start value, or 0 if it is not positive.
                if (!(v < 0.999f) || v < 0f) v = planarSpeed > 0f ? planarSpeed : 0f; // 从当前限速值起头，未生效时用规划速度兜底
                failDecelSpeed = v; failDecelActive = true; state.Reset();
            }
            // From 0.2 s of age the limit is held at 0.
            if (ageSeconds >= 0.2)
            {
                failDecelSpeed = 0;
                PublishSonicSpeed(0f, startedUtc); UltrasonicFiltMinDistCm = -1f;
                return;
            }
            const double start = 0.1;
            double span = 0.2 - start;
            if (span < 0.0001) span = 0.1;
            // t is clamped to 0..1, so the output never exceeds the captured start speed.
            double t = (ageSeconds - start) / span; if (t < 0) t = 0; if (t > 1) t = 1;
            float outSpeed = failDecelSpeed * (float)(1.0 - t);
            if (outSpeed < 0f) outSpeed = 0f;
            PublishSonicSpeed(outSpeed, startedUtc); UltrasonicFiltMinDistCm = -1f;
        }

        /// <summary>
        /// Writes the limit and, when the tick's start time is known, a decision stamp from that
        /// start to now.
        /// </summary>
        private void PublishSonicSpeed(float speed, DateTime startedUtc)
        {
            SonicSpeed = speed;
            if (startedUtc != default)
                SonicDecision = new AvoidDecisionStamp(startedUtc, DateTime.UtcNow);
        }
        /// <summary>
        /// True only when the value is neither NaN nor infinite.
        /// </summary>
        private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        #endregion
    }
}
