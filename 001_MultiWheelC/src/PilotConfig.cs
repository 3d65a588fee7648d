/*
 * Holds the multi-wheel pilot's tunable settings as public fields, each tagged with a FieldMember
 * attribute that carries a permission level and a description, together with the Newtonsoft.Json
 * hooks that load them. Fleet pairing and fleet-task values are hidden from direct serialization
 * by JsonIgnore and routed through private JsonProperty wrappers whose setters record which keys a
 * document really contained. OnDeserializing clears that record, the wrappers fill it as keys are
 * read, and OnDeserialized uses it to fill missing fleet-task values from their single-vehicle
 * counterparts, once per instance. FreezeUnderCar returns a shallow copy for the under-car task
 * after rejecting any UnderCar value that is non-finite, non-positive or out of range.
 */
using System;
using CommonUsage;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.DataParse;
using ClumsyCore;
using System.Numerics;
using MultiWheelC.Avoidance.GeneralAvoid;
using Newtonsoft.Json;

namespace MultiWheelC;

    public partial class PilotConfig : MultiWheelPilotConfig
    {
        /// <summary>
        /// Has no initializer, so it holds the default of its type until a loaded document supplies
        /// it. A MemberwiseClone copy, such as the one FreezeUnderCar makes, carries the same
        /// value, and if the type is a reference type it shares the same instance.
        /// </summary>
        [FieldMember(ACCPermission.Administrator,desc: "蓝车停区复核标定；未配置时沿用现有 GA 判定")]
        public GaStopReviewSettings GaStopReview;

        /// <summary>
        /// Has no initializer, so it reads 0 until configured. Unlike GaReviewOdomLatencyMs, it
        /// does not start at -1, so an unconfigured value looks like a real zero gap.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "复核允许的相邻轮速反馈最大间隔(ms)；须显式配置")]
        public int GaReviewOdomMaxGapMs;

        /// <summary>
        /// Compile-time constants that serve as the initializers of GaFleetObstacleStopDistance and
        /// GaFleetObstacleSlowDistance. Being const, they are static, so the serializer does not
        /// store them per instance. FreezeUnderCar's field scan does return them, but skips them
        /// because their names do not start with UnderCar.
        /// </summary>
        public const float GaFleetObstacleStopDistanceDefault = 500f;
        /// <summary>
        /// Its default of 1500 is three times the stop default of 500, so with the defaults the
        /// stop band lies inside the slow band.
        /// </summary>
        public const float GaFleetObstacleSlowDistanceDefault = 1500f;

        /// <summary>
        /// Four clamp-centre offsets, forward and left for vehicle A and vehicle B. All default to
        /// 0.0, so both clamp centres coincide with their localisation origins until calibrated.
        /// These fields have no JsonIgnore and serialize under their own names.
        /// </summary>
        [FieldMember(desc: "车队：A车夹持中心相对定位原点的前向偏置(m)")]
        public double FleetVehicleAClampCenterXMeters = 0.0;
        [FieldMember(desc: "车队：A车夹持中心相对定位原点的左向偏置(m)")]
        public double FleetVehicleAClampCenterYMeters = 0.0;
        [FieldMember(desc: "车队：B车夹持中心相对定位原点的前向偏置(m)")]
        public double FleetVehicleBClampCenterXMeters = 0.0;
        [FieldMember(desc: "车队：B车夹持中心相对定位原点的左向偏置(m)")]
        public double FleetVehicleBClampCenterYMeters = 0.0;

        /// <summary>
        /// Station-start planning budget. Besides being used directly, its loaded value becomes
        /// FleetTaskStationPlanningBudgetSeconds whenever a loaded document lacks that key; see
        /// CompleteFleetTaskConfigurationLoad.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo规划：站点起步规划总预算(s)")]
        public double AckermannStationPlanningBudgetSeconds = 5.0;
        /// <summary>
        /// The in-motion continuation budget of 1 s is a fifth of the 5 s station budget. It is
        /// inherited by FleetTaskContinuationBudgetSeconds in the same way.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo规划：行驶中H接续总预算(s)")]
        public double AckermannContinuationBudgetSeconds = 1.0;
        /// <summary>
        /// Inherited by FleetTaskPlanningMinimumTurningRadiusMeters when that key is missing from a
        /// loaded document.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo规划：允许的最小转弯半径(m)")]
        public double AckermannPlanningMinimumTurningRadiusMeters = 0.1;
        /// <summary>
        /// Forward and reverse speed caps both default to 1.0. These, and the acceleration and
        /// deceleration caps that follow, have no fleet-task twin that inherits from them.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo规划最大前进速度(m/s，有限正值)")]
        public double AckermannPlanningMaximumForwardSpeedMetersPerSecond = 1.0;
        [FieldMember(ACCPermission.Operator, "AckermannGo规划最大倒车速度(m/s，有限正值)")]
        public double AckermannPlanningMaximumReverseSpeedMetersPerSecond = 1.0;
        /// <summary>
        /// Acceleration and deceleration caps both default to 0.5. The FleetGo equivalents, 0.2 and
        /// 0.25, are separate serialized fields and do not copy these values.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo规划纵向加速度上限(m/s²，有限正值)")]
        public double AckermannPlanningMaximumAccelerationMetersPerSecondSquared = 0.5;
        [FieldMember(ACCPermission.Operator, "AckermannGo规划纵向减速度幅值上限(m/s²，有限正值)")]
        public double AckermannPlanningMaximumDecelerationMetersPerSecondSquared = 0.5;
        /// <summary>
        /// Log-warning threshold for turning radius. It is inherited by
        /// FleetTaskRoadTurningRadiusWarningMeters when that key is absent.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo道路：转弯半径日志提醒阈值(m)")]
        public double AckermannRoadTurningRadiusWarningMeters = 0.5;
        /// <summary>
        /// Defaults to 0.8, while the FleetGo twin defaults to 1.0. After a load whose document
        /// lacks the FleetGo key, the twin takes this field's value instead of its own 1.0.
        /// </summary>
        [FieldMember(desc: "AckermannGo规划：启动时距规划起点的最大欧式距离(m)")]
        public double AckermannPlanningStartMaximumDistanceMeters = 0.8;
        /// <summary>
        /// Off by default. It has no FleetGo counterpart in this class.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo寻站：寻找调度起步站点，优先连续通过")]
        public bool AckermannStartApproachEnabled = false;
        /// <summary>
        /// Lock-release tolerance of 0.1. FleetTaskLockReleaseArrivalPositionToleranceMeters has
        /// the same default but is serialized on its own and never copies this value.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo锁点释放：抵达下一站后释放上一站的位置容差(m)")]
        public double AckermannLockReleaseArrivalPositionToleranceMeters = 0.1;
        /// <summary>
        /// On by default. The 0.80 m figure in the description is not a field here, so changing it
        /// is not a matter of configuration in this class.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "AckermannGo锁点释放：密集段预计来不及接续时，驶离源站0.80m后提前退锁")]
        public bool AckermannEarlyLockReleaseEnabled = true;
        [FieldMember(ACCPermission.Operator, "AckermannGo起步对齐：旋转触发航向容差(deg)")]
        public double AckermannStartAlignmentHeadingToleranceDegrees = 3.0;
        [FieldMember(ACCPermission.Operator, "AckermannGo道路接头：允许的最大切线方向差(deg)")]
        public double AckermannRoadJoinMaximumHeadingDifferenceDegrees = 30.0;
        [FieldMember(ACCPermission.Operator, "AckermannGo道路接头：允许的最大曲率差(1/m)")]
        public double AckermannRoadJoinMaximumCurvatureDifferencePerMeter = 1.0;
        [FieldMember(ACCPermission.Operator, "AckermannGo道路接头：前段终站与后段起站目标最大朝向差(deg)")]
        public double AckermannRoadJoinMaximumTransitionHeadingDifferenceDegrees = 45.0;
        /// <summary>
        /// Both avoidance flags default to false.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "避障只理论限速：三路照算，不夹实际速度")]
        public bool AvoidTheoryOnly = false;
        [FieldMember(ACCPermission.Administrator, desc: "避障监测自动记录：仅避障触发时写日志")]
        public bool AvoidMonitorRecordingEnabled = false;
        /// <summary>
        /// BlindWalk settings. The slow-down distance of 200 mm is twenty times the 10 mm finish
        /// distance, so the finish band lies well inside the slow band.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc:"BlindWalk:最大速度")]
        public float BlindWalkMaxSpeed = 0.2f;
        [FieldMember(ACCPermission.Operator, desc:"BlindWalk:减速距离(mm)")]
        public float BlindWalkSlowMm = 200f;
        [FieldMember(ACCPermission.Operator, desc:"BlindWalk:单次到位距离(mm)")]
        public float BlindWalkFinishMm = 10f;
        /// <summary>
        /// Described as a real-over-wheel-counted distance ratio: at 1.07, a wheel-counted 1000 mm
        /// stands for 1070 mm travelled. CarAccOdomScale and GaReviewOdomScale have the same
        /// default but are independent fields, so calibrating one leaves the others unchanged.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc:"BlindWalk:轮差分×比例(实走÷轮计)")]
        public float BlindWalkOdomScale = 1.07f;
        /// <summary>
        /// Stress-test range of 0–5000 mm with steps of 500–2000 mm. With these defaults the
        /// largest single step is two fifths of the range.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"盲走压力:区间下界(mm)")]
        public float BlindStressMinMm = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"盲走压力:区间上界(mm)")]
        public float BlindStressMaxMm = 5000f;
        [FieldMember(ACCPermission.Administrator, desc:"盲走压力:单步最短(mm)")]
        public float BlindStressMinStepMm = 500f;
        [FieldMember(ACCPermission.Administrator, desc:"盲走压力:单步最长(mm)")]
        public float BlindStressMaxStepMm = 2000f;
        /// <summary>
        /// Round limit defaulting to 0, which the description treats as no limit.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"盲走压力:最大轮数(0=无限)")]
        public int BlindStressMaxRounds = 0;
        
        /// <summary>
        /// Detailed logging and recording both default to true.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"运动任务公共诊断：AckermannGo/FleetGo详细日志")]
        public bool AckermannDetailedLoggingEnabled = true;
        [FieldMember(ACCPermission.Operator, desc:"运动任务公共录制：AckermannGo/FleetGo轨迹与控制状态（新业务运行器生效）")]
        public bool AckermannRecordingEnabled = true;
        /// <summary>
        /// Alias for AckermannRecordingEnabled with no storage of its own. JsonIgnore keeps it out
        /// of the saved document, so only the AckermannRecordingEnabled key ever appears there, and
        /// writing through either name changes the same flag.
        /// </summary>
        [JsonIgnore]
        public bool MotionRecordingEnabled
        {
            get => AckermannRecordingEnabled;
            set => AckermannRecordingEnabled = value;
        }
        /// <summary>
        /// CarAcc arrival tolerance (60 mm) and single-L pre-alignment limits (150 mm lateral, 0.2
        /// lateral speed).
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc:"CarAcc:到位位置容差(mm)")]
        public float CarAccGoalReachMm = 60f;
        [FieldMember(ACCPermission.Operator, desc:"CarAcc:单L预对齐最大横移(mm)")]
        public float CarAccPreAlignMaxLateralMm = 150f;
        [FieldMember(ACCPermission.Operator, desc:"CarAcc:单L预对齐最大横移速度(m/s)")]
        public float CarAccPreAlignMaxLateralSpeedMps = 0.2f;
        [FieldMember(ACCPermission.Operator, desc:"CarAcc:轮差分×比例(实走÷轮计)")]
        public float CarAccOdomScale = 1.07f;
        /// <summary>
        /// Off by default. The In/Out bias groups further down exist beside the plain Tf and Bb
        /// groups, and this flag is described as what separates them.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"CarAcc:偏置按进出车细分")]
        public bool CarAccBiasDiff = false;
        /// <summary>
        /// Eighteen pose-bias fields follow in six groups (Tf, Bb, TfIn, TfOut, BbIn, BbOut), each
        /// with an X, Y and Th field. All default to zero, so no group applies an offset until
        /// calibrated.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTf:位姿偏置X近侧胎面→轮心(mm)")]
        public float CarAccTfPoseBiasX = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTf:位姿偏置Y(mm)")]
        public float CarAccTfPoseBiasY = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTf:位姿偏置Th(度)")]
        public float CarAccTfPoseBiasTh = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBb:位姿偏置X近侧胎面→轮心(mm)")]
        public float CarAccBbPoseBiasX = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBb:位姿偏置Y(mm)")]
        public float CarAccBbPoseBiasY = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBb:位姿偏置Th(度)")]
        public float CarAccBbPoseBiasTh = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTfIn:位姿偏置X(mm)")]
        public float CarAccTfInPoseBiasX = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTfIn:位姿偏置Y(mm)")]
        public float CarAccTfInPoseBiasY = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTfIn:位姿偏置Th(度)")]
        public float CarAccTfInPoseBiasTh = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTfOut:位姿偏置X(mm)")]
        public float CarAccTfOutPoseBiasX = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTfOut:位姿偏置Y(mm)")]
        public float CarAccTfOutPoseBiasY = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccTfOut:位姿偏置Th(度)")]
        public float CarAccTfOutPoseBiasTh = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBbIn:位姿偏置X(mm)")]
        public float CarAccBbInPoseBiasX = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBbIn:位姿偏置Y(mm)")]
        public float CarAccBbInPoseBiasY = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBbIn:位姿偏置Th(度)")]
        public float CarAccBbInPoseBiasTh = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBbOut:位姿偏置X(mm)")]
        public float CarAccBbOutPoseBiasX = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBbOut:位姿偏置Y(mm)")]
        public float CarAccBbOutPoseBiasY = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccBbOut:位姿偏置Th(度)")]
        public float CarAccBbOutPoseBiasTh = 0f;
        /// <summary>
        /// CarAccIn distances. With the defaults, the 2000 mm extension exceeds the 1500 mm
        /// free-remain figure, which in turn exceeds the 1200 mm switch-to-blind distance.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc:"CarAccIn:N=2段1假推(mm)")]
        public float CarAccInSegmentExtendMm = 2000f;
        [FieldMember(ACCPermission.Operator, desc:"CarAccIn:切换至盲走距离(mm)")]
        public float CarAccInSwitchBlindMm = 1200f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccIn:Y/Th自由remain(mm)")]
        public float CarAccInYFreeRemainMm = 1500f;
        /// <summary>
        /// The four Y/Th limit fields of CarAccIn all default to 0.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"CarAccIn:Y总量限幅(mm)")]
        public float CarAccInYTotalLimitMm = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccIn:Y步幅限幅(mm)")]
        public float CarAccInYStepLimitMm = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccIn:Th总量限幅(度)")]
        public float CarAccInThTotalLimitDeg = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccIn:Th步幅限幅(度)")]
        public float CarAccInThStepLimitDeg = 0f;
        /// <summary>
        /// Default 0.2, lower than the CarAccOut maximum of 0.25 and equal to BlindWalkMaxSpeed.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"CarAccIn:最大速度")]
        public float CarAccInMaxSpeed = 0.2f;
        /// <summary>
        /// Grace period of 0.5 s. This field carries the Maintenance permission, unlike most of its
        /// neighbours.
        /// </summary>
        [FieldMember(ACCPermission.Maintenance, desc:"CarAccIn:段2识别起头无目标宽容(s)")]
        public float CarAccInModule2SenseGraceSeconds = 0.5f;
        /// <summary>
        /// Tire count defaults to 1 and the Y/Th averaging window to 3 frames. Both are ints, so
        /// fractional values cannot be stored.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"CarAccIn:测试钻轮胎数量")]
        public int CarAccInTireNum = 1;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccIn:Y/Th平均帧数")]
        public int CarAccInYAvgFrames = 3;
        /// <summary>
        /// CarAccOut approach settings, shaped like the CarAccIn group above with the same
        /// defaults: 1200 mm switch, 1500 mm free remain and zero limits.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc:"CarAccOut:靠近段切换至盲走距离(mm)")]
        public float CarAccOutSwitchBlindMm = 1200f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccOut:靠近段Y/Th自由remain(mm)")]
        public float CarAccOutYFreeRemainMm = 1500f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccOut:靠近段Y总量限幅(mm)")]
        public float CarAccOutYTotalLimitMm = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccOut:靠近段Y步幅限幅(mm)")]
        public float CarAccOutYStepLimitMm = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccOut:靠近段Th总量限幅(度)")]
        public float CarAccOutThTotalLimitDeg = 0f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccOut:靠近段Th步幅限幅(度)")]
        public float CarAccOutThStepLimitDeg = 0f;
        /// <summary>
        /// Default 2000 mm, equal to CarAccInSegmentExtendMm, but an independent field.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc:"CarAccOut:远离/N=2假推(mm)")]
        public float CarAccOutAwayBlindMm = 2000f;
        [FieldMember(ACCPermission.Operator, desc:"CarAccOut:最大速度")]
        public float CarAccOutMaxSpeed = 0.25f;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccOut:测试离轮胎数量")]
        public int CarAccOutTireNum = 1;
        [FieldMember(ACCPermission.Administrator, desc:"CarAccOut:Y/Th平均帧数")]
        public int CarAccOutYAvgFrames = 3;
        /// <summary>
        /// Fallback cruise speed of 0.3. It is higher than CarAccOutMaxSpeed's default of 0.25.
        /// </summary>
        [FieldMember(ACCPermission.Maintenance, desc:"CarAccOut:世界系出场回退巡航速(读实速失败时用；正常软接保持接缝实速)")]
        public float CarAccOutDstSpeed = 0.3f;
        /// <summary>
        /// Names of the fleet pairing keys seen in the document being loaded. Ordinal comparison
        /// means entries must match nameof output exactly. The set is created once with the
        /// instance, cleared at the start of each load, and filled only by ReadFleetPairingValue.
        /// </summary>
        private readonly HashSet<string> fleetPairingFieldsRead = new(StringComparer.Ordinal);
        /// <summary>
        /// Off by default. The rotation speed and acceleration fields below apply whichever scheme
        /// is chosen; the two after them are described as belonging to the original scheme.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "Fleet旋转：使用原双车底盘约束方案（默认关闭，开启时需要两车实际参数）")]
        public bool FleetRotationUseLegacyWheelConstraints = false;
        /// <summary>
        /// At 10 deg/s the default converts to 10 × π/180 ≈ 0.175 rad/s, above the 0.05 rad/s floor
        /// named in the description, which is about 2.86 deg/s.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "Fleet整体旋转：巡航角速度(deg/s，换算后须≥0.05rad/s)")]
        public double FleetRotationCruiseAngularSpeedDegreesPerSecond = 10.0;
        /// <summary>
        /// Start acceleration and stop deceleration both default to 5 deg/s². At that rate, the 10
        /// deg/s cruise speed is reached in 2 s.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "Fleet整体旋转：起步角加速度(deg/s²，正值)")]
        public double FleetRotationAngularAccelerationDegreesPerSecondSquared = 5.0;
        [FieldMember(ACCPermission.Administrator, desc: "Fleet整体旋转：停车角减速度(deg/s²，正值)")]
        public double FleetRotationAngularDecelerationDegreesPerSecondSquared = 5.0;
        [FieldMember(ACCPermission.Administrator, desc: "Fleet原旋转方案：从车复用主车底盘参数（须确认两车参数一致）")]
        public bool FleetFollowerUsesLeaderPlanningParameters = false;
        [FieldMember(ACCPermission.Administrator, desc: "Fleet原旋转方案：最远驱动轮线速度上限(m/s)")]
        public double FleetRotationMaximumWheelSpeedMetersPerSecond = 0.5;
        /// <summary>
        /// JsonIgnore stops this field from being serialized directly. The private wrapper
        /// SerializedFleetTaskStationPlanningBudgetSeconds writes and reads the same key instead,
        /// so the saved document looks unchanged, while the wrapper's setter records that the key
        /// was present.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "FleetGo规划：站点起步规划总预算(s)")]
        [JsonIgnore] public double FleetTaskStationPlanningBudgetSeconds = 5.0;
        [FieldMember(ACCPermission.Operator, "FleetGo规划：行驶中H接续总预算(s)")]
        [JsonIgnore] public double FleetTaskContinuationBudgetSeconds = 1.0;
        [FieldMember(ACCPermission.Operator, "FleetGo规划：允许的最小转弯半径(m)")]
        [JsonIgnore] public double FleetTaskPlanningMinimumTurningRadiusMeters = 0.1;
        /// <summary>
        /// These three FleetGo limits have no JsonIgnore and no wrapper. They are read directly and
        /// are never inherited, so a document without them keeps 0.2, 0.25 and 0.25.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "FleetGo规划纵向加速度上限(m/s²，有限正值)")]
        public double FleetTaskPlanningMaximumAccelerationMetersPerSecondSquared = 0.2;
        [FieldMember(ACCPermission.Operator, "FleetGo规划纵向减速度幅值上限(m/s²，有限正值)")]
        public double FleetTaskPlanningMaximumDecelerationMetersPerSecondSquared = 0.25;
        [FieldMember(ACCPermission.Operator, "FleetGo规划：两车各自车体系横向参考速度上限(m/s，有限正值)")]
        public double FleetTaskPlanningMaximumLateralSpeedMetersPerSecond = 0.25;
        [FieldMember(ACCPermission.Operator, "FleetGo道路：转弯半径日志提醒阈值(m)")]
        [JsonIgnore] public double FleetTaskRoadTurningRadiusWarningMeters = 0.5;
        /// <summary>
        /// Default 1.0, while the Ackermann source defaults to 0.8. Because a missing key is filled
        /// from the source, a fresh load of a document without this key ends at 0.8, not 1.0.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "FleetGo规划：启动时距规划起点的最大欧式距离(m)")]
        [JsonIgnore] public double FleetTaskPlanningStartMaximumDistanceMeters = 1.0;
        /// <summary>
        /// Serialized directly, with no wrapper and no inheritance.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, "FleetGo锁点释放：编队中心抵达下一站后释放上一站的位置容差(m)")]
        public double FleetTaskLockReleaseArrivalPositionToleranceMeters = 0.1;
        [FieldMember(ACCPermission.Operator, "FleetGo起步对齐：旋转触发航向容差(deg)")]
        [JsonIgnore] public double FleetTaskStartAlignmentHeadingToleranceDegrees = 3.0;
        [FieldMember(ACCPermission.Operator, "FleetGo道路接头：允许的最大切线方向差(deg)")]
        [JsonIgnore] public double FleetTaskRoadJoinMaximumHeadingDifferenceDegrees = 30.0;
        [FieldMember(ACCPermission.Operator, "FleetGo道路接头：允许的最大曲率差(1/m)")]
        [JsonIgnore] public double FleetTaskRoadJoinMaximumCurvatureDifferencePerMeter = 1.0;
        [FieldMember(ACCPermission.Operator, "FleetGo道路接头：前段终站与后段起站目标最大朝向差(deg)")]
        [JsonIgnore] public double FleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees = 45.0;
        [FieldMember(ACCPermission.Operator, "FleetGo执行：最大命令速度(m/s)")]
        [JsonIgnore] public float FleetTaskMaximumCommandSpeedMetersPerSecond = 1.0f;
        /// <summary>
        /// Defaults to 18, but a load without this key replaces it with InPlaceRotateMaxSpeed,
        /// whose default is 30. So 18 only holds for instances that were not deserialized.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "FleetGo执行：最大角速度(deg/s)")]
        [JsonIgnore] public float FleetTaskMaximumAngularSpeedDegreesPerSecond = 18.0f;
        [FieldMember(ACCPermission.Operator, "FleetGo执行：动态制动减速度(m/s²)")]
        [JsonIgnore] public float FleetTaskBrakeDecelerationMetersPerSecondSquared = 1.0f;
        [FieldMember(ACCPermission.Operator, "FleetGo H接续：前方参考保留时间(s)")]
        [JsonIgnore] public float FleetTaskContinuationPreviewSeconds = 0.25f;
        [FieldMember(ACCPermission.Operator, "FleetGo H接续：最大前方参考保留距离(m)")]
        [JsonIgnore] public float FleetTaskContinuationMaximumPreviewMeters = 0.12f;
        [FieldMember(ACCPermission.Operator, "FleetGo H接续：终端禁止续接范围(m)")]
        [JsonIgnore] public float FleetTaskTerminalApproachDistanceMeters = 0.26f;
        [FieldMember(ACCPermission.Operator, "FleetGo H接续：停车等效延迟(s)")]
        [JsonIgnore] public float FleetTaskStopEquivalentDelaySeconds = 0.33f;
        [FieldMember(ACCPermission.Operator, "FleetGo H接续：终点制动预瞄距离(m)")]
        [JsonIgnore] public float FleetTaskTerminalBrakingPreviewMeters = 0.02f;
        [FieldMember(ACCPermission.Operator, "FleetGo到站旋转：触发航向容差(deg)")]
        [JsonIgnore] public float FleetTaskFinishHeadingToleranceDegrees = 3.0f;
        /// <summary>
        /// Avoidance loop enabled by default.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "是否启用 GeneralAvoid 点云避障环")]
        public bool UseGeneralAvoidance = true;
        /// <summary>
        /// One comma-separated string naming two sources by default.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "GeneralAvoid 使用的 Lidar2D/Ga2D 名（逗号分隔）")]
        public string GeneralAvoidSourceNames = "gatirecam2d,gamaincam2d";
        /// <summary>
        /// Starts at -1, a value no measured delay can take, so a file that never set it still
        /// shows -1.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "轮速反馈在 C 被观察到的标定延迟(ms)；须显式配置")]
        public int GaReviewOdomLatencyMs = -1;
        /// <summary>
        /// Same 1.07 default as the BlindWalk and CarAcc scales, but independent of them.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "GA 复核里程计比例（实走距离 / 轮计距离，1 表示不补偿）")]
        public float GaReviewOdomScale = 1.07f;
        /// <summary>
        /// The stop-band rate of 0.1 per tick is twice the slow-band rate of 0.05.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "GeneralAvoid：慢区限速减速率（每拍，m/s）")]
        public float ObstacleSlowDec = 0.05f;
        [FieldMember(ACCPermission.Operator, desc: "GeneralAvoid：停区限速减速率（每拍，m/s）")]
        public float GaObstacleStopDec = 0.1f;
        /// <summary>
        /// The general recovery wait is 3000 ms; the area-2 wait, at 10000 ms, is more than three
        /// times longer.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "GA停区解除后通用等待(ms)")]
        public int GaRecoveryTimeMs = 3000;
        [FieldMember(ACCPermission.Operator, desc: "GA区2停区解除后等待(ms)")]
        public int GaRecoveryTimeArea2Ms = 10000;
        /// <summary>
        /// Initialized from the const defaults, so changing a const changes the starting value of
        /// new instances but not values already loaded.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "编队GA停区距离GaFleetObstacleStopDistance(mm)，默认500")]
        public float GaFleetObstacleStopDistance = GaFleetObstacleStopDistanceDefault;
        [FieldMember(ACCPermission.Operator, desc: "编队GA慢区距离GaFleetObstacleSlowDistance(mm)，默认1500")]
        public float GaFleetObstacleSlowDistance = GaFleetObstacleSlowDistanceDefault;
        /// <summary>
        /// Legacy-named Ackermann fields, kept under their old names. Together with
        /// InPlaceRotateMaxSpeed, they are the inheritance sources for nine FleetTask fields at
        /// load.
        /// </summary>
        [FieldMember(desc: "AckermannGo H接续：前方参考保留时间(s，沿用历史字段名)")]
        public float ParkingStanleyCurvaturePreviewSeconds = 0.25f;
        [FieldMember(desc: "AckermannGo H接续：最大前方参考保留距离(m，沿用历史字段名)")]
        public float ParkingStanleyMaximumCurvaturePreviewMeters = 0.12f;
        /// <summary>
        /// Command-speed cap of 1, equal to the planning forward-speed cap.
        /// </summary>
        [FieldMember(desc: "AckermannGo执行：最大命令速度(m/s)")]
        public float ParkingMaximumCommandSpeed = 1f;
        [FieldMember(desc: "AckermannGo执行：动态制动减速度(m/s²)")]
        public float ParkingBrakeDeceleration = 1f;
        [FieldMember(desc: "AckermannGo H接续：停车等效延迟(s)")]
        public float ParkingStopEquivalentDelay = 0.33f;
        /// <summary>
        /// Default 30; the FleetGo angular-speed field inherits it when its own key is missing.
        /// </summary>
        [FieldMember(desc: "AckermannGo执行：原地自转最大角速度(deg/s)")]
        public float InPlaceRotateMaxSpeed = 30f;
        [FieldMember(desc: "AckermannGo到站旋转：触发航向容差(deg)")]
        public float ParkingFinishHeadingToleranceDegrees = 3f;
        [FieldMember(desc: "AckermannGo H接续：终点制动预瞄距离(m)")]
        public float ParkingTerminalBrakingPreview = 0.02f;
        /// <summary>
        /// Terminal approach range of 0.26, thirteen times the 0.02 braking preview above it.
        /// </summary>
        [FieldMember(desc: "AckermannGo H接续：终端禁止续接范围(m)")]
        public float ParkingTerminalApproachDistance = 0.26f;
        /// <summary>
        /// Shared single-vehicle footprint of 1.472 × 0.948. The under-car task uses its own,
        /// smaller UnderCarVehicleLength/Width of 0.8 × 0.6.
        /// </summary>
        [FieldMember(desc: "任务规划共用：单车外形长度(m，有限正值)")]
        public double TaskPlanningVehicleLengthMeters = 1.472;
        [FieldMember(desc: "任务规划共用：单车外形宽度(m，有限正值)")]
        public double TaskPlanningVehicleWidthMeters = 0.948;
        /// <summary>
        /// Off by default.
        /// </summary>
        [FieldMember(desc: "任务混合接头匹配航向/曲率(默认false：独立优化后判停车；true：优化时匹配固定段)")]
        public bool TaskPlanningMatchFixedSectionDerivatives = false;
        /// <summary>
        /// Position-anchoring weights. With the defaults, bending (20) outweighs length (1) two
        /// hundredfold and the reference weight (0.1) tenfold less than length.
        /// </summary>
        [FieldMember(desc: "任务位置锚定：贴粗线权重(默认0.1；增大更贴线，减小更允许拉直)")]
        public double TaskPlanningPositionReferenceWeight = 0.1;
        [FieldMember(desc: "任务位置锚定：长度能量(默认1；增大更倾向缩短，需同时观察曲率)")]
        public double TaskPlanningPositionLengthWeight = 1.0;
        [FieldMember(desc: "任务位置锚定：弯曲能量(默认20；增大更抑制弯折，减小更允许局部转弯)")]
        public double TaskPlanningPositionBendingWeight = 20.0;
        [FieldMember(desc: "任务位置锚定：弯曲变化能量(默认1；增大过渡更平缓，过大可能更绕)")]
        public double TaskPlanningPositionVariationWeight = 1.0;
        /// <summary>
        /// Lateral weights. The description calls them finite and non-negative, with 0 switching
        /// off only that term. The defaults range from 1 for heading deviation up to 20 for
        /// curvature variation.
        /// </summary>
        [FieldMember(desc:"任务横向权重：贴近粗路径(默认10；增大更贴线，减小更允许偏移；有限非负，0仅关闭此软代价)")]
        public double TaskPlanningLateralReferenceOffsetWeight = 10.0;
        [FieldMember(desc:"任务横向权重：相对偏移斜率(默认1；增大更保持原方向，减小更允许调整方向；不是世界航向验收门限)")]
        public double TaskPlanningLateralHeadingDeviationWeight = 1.0;
        [FieldMember(desc:"任务横向权重：偏移二阶变化(默认5；增大抑制相对弯折，减小允许局部修形；过大可能限制拉直)")]
        public double TaskPlanningLateralSecondDerivativeWeight = 5.0;
        [FieldMember(desc:"任务横向权重：偏移三阶变化(默认10；增大使相对修形变化更缓，减小允许更快修形；不是纵向jerk)")]
        public double TaskPlanningLateralThirdDerivativeWeight = 10.0;
        [FieldMember(desc:"任务横向权重：实际曲率(默认5；增大更倾向拉直减弯，减小更容许弯曲；不放宽车辆曲率硬限制)")]
        public double TaskPlanningLateralCurvatureWeight = 5.0;
        [FieldMember(desc:"任务横向权重：曲率变化(默认20；增大使弯曲过渡更缓，减小允许更快变化；恒定圆弧也可满足此偏好)")]
        public double TaskPlanningLateralCurvatureVariationWeight = 20.0;
        /// <summary>
        /// Described as having effect only when a previous trajectory or rolling window is
        /// supplied, so changing them may show no effect in plain station planning.
        /// </summary>
        [FieldMember(desc:"任务横向权重：历史轨迹贴合(默认5；增大更保留旧形状；仅传入历史seed时生效，当前任务未传)")]
        public double TaskPlanningLateralPreviousTrajectoryWeight = 5.0;
        [FieldMember(desc:"任务横向权重：滚动末端回归(默认10；增大更靠近原线；仅滚动窗口生效，当前完整停车规划不使用)")]
        public double TaskPlanningLateralRollingTerminalWeight = 10.0;
        /// <summary>
        /// Tire filter box of 1800 by 600 and an initial search distance of 2000.
        /// </summary>
        [FieldMember(desc:"轮胎识别:识别框长(mm)")]
        public float TireFilterLength = 1800;
        [FieldMember(desc:"轮胎识别:识别框最小宽度(mm)")]
        public float TireFilterWidth = 600;
        [FieldMember(desc:"轮胎识别:初始搜索距离绝对值(mm)，重新启动检测生效")]
        public float TireFollowingStage1GuessX = 2000;

        /// <summary>
        /// A pair width of 1350 with a tolerance of 250 accepts widths from 1100 to 1600.
        /// </summary>
        [FieldMember(desc:"轮胎识别:相机轮胎内侧间距(mm)")]
        public float TireCameraPairWidth = 1350f;
        [FieldMember(desc:"轮胎识别:相机轮胎间距容差(mm)")]
        public float TireCameraPairWidthErr = 250f;
        /// <summary>
        /// Minimum pair-cost margin (100) and frame age limit (300 ms). The age limit is an int, so
        /// it holds whole milliseconds only.
        /// </summary>
        [FieldMember(desc:"轮胎识别:不同轮对最小配对代价差(mm)")]
        public float TireCameraMinPairCostMarginMm = 100f;
        [FieldMember(desc:"轮胎识别:相机二维帧失效时间(ms)")]
        public int TireCameraMaxObservationAgeMs = 300;
        /// <summary>
        /// Front and back inner widths default to 0, which the descriptions tie to using
        /// TireCameraPairWidth instead.
        /// </summary>
        [FieldMember(desc:"轮胎识别:tirecam轮胎内侧间距(mm)，0时使用公共值")]
        public float TireCameraFrontInnerWidth = 0f;

        [FieldMember(desc:"轮胎识别:maincam轮胎内侧间距(mm)，0时使用公共值")]
        public float TireCameraBackInnerWidth = 0f;
        /// <summary>
        /// Minimum lateral distance of 350, and a height window of 100–450 for the fallback case.
        /// </summary>
        [FieldMember(desc:"轮胎识别:相机轮胎内侧距车体中心线最小距离(mm)")]
        public float TireCameraMinAbsY = 350f;
        [FieldMember(desc:"轮胎识别:无虚拟雷达回退时离地最小高度(mm)")]
        public float TireCameraMinHeight = 100f;
        [FieldMember(desc:"轮胎识别:无虚拟雷达回退时离地最大高度(mm)")]
        public float TireCameraMaxHeight = 450f;
        /// <summary>
        /// Ultrasonic avoidance enabled by default.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "超声避障总开关（临时关用 ShieldUltrasonicAvoid）")]
        public bool UseUltrasonicAvoidance = true;
        /// <summary>
        /// Distances in cm, with defaults ascending: stop 25 &lt; stop exit 30 &lt; crawl 35 &lt;
        /// clear 50. The exit threshold lies 5 cm beyond the entry threshold.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：停车带距离 cm")]
        public float SonicAvoidDistStopCm = 25f;
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：停车带退出距离 cm")]
        public float SonicAvoidDistStopExitCm = 30f;
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：爬行/减速分界 cm（&lt;此值限 VCrawl）")]
        public float SonicAvoidDistCrawlCm = 35f;
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：限速带外沿 cm")]
        public float SonicAvoidDistClearCm = 50f;
        /// <summary>
        /// Crawl speed 0.10, slow speed 0.40 and soft-stop threshold 0.30. The soft-stop threshold
        /// sits between the two speed caps.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：爬行段限速 m/s（停～Crawl）")]
        public float SonicAvoidVCrawl = 0.10f;
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：减速段限速 m/s（Crawl～Clear）")]
        public float SonicAvoidVSlow = 0.40f;
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：进停加速确认用命令速平面模阈值 m/s（&gt;则 1 帧进停）")]
        public float SonicAvoidSoftStopSpeed = 0.30f;
        /// <summary>
        /// Entry needs 3 ticks and exit needs 5, so leaving the stop band takes longer to confirm
        /// than entering it.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：进停带确认帧数")]
        public int SonicAvoidHoldStopTicks = 3;
        [FieldMember(ACCPermission.Administrator, desc: "超声避障：出停带确认帧数")]
        public int SonicAvoidHoldClearStopTicks = 5;
        /// <summary>
        /// Every field whose name starts with UnderCar is checked by FreezeUnderCar: it must be
        /// finite and greater than zero, except UnderCarAdditionalClearanceReserveMeters, which may
        /// also be zero.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：调度起点位置容差(m)")]
        public double UnderCarStartPositionToleranceMeters = 0.10;
        [FieldMember(ACCPermission.Operator, "钻车：规划后起点允许漂移(m)")]
        public double UnderCarPlanStartPositionToleranceMeters = 0.02;
        /// <summary>
        /// This and the other heading tolerances (374, 428, 434) must also be no more than 180
        /// degrees, or FreezeUnderCar throws.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：规划后起点允许航向漂移(deg)")]
        public double UnderCarPlanStartHeadingToleranceDegrees = 2.0;
        [FieldMember(ACCPermission.Operator, "钻车：实测到位位置容差(m)")]
        public double UnderCarArrivalPositionToleranceMeters = 0.03;
        [FieldMember(ACCPermission.Operator, "钻车：实测到位航向容差(deg)")]
        public double UnderCarArrivalHeadingToleranceDegrees = 2.0;
        [FieldMember(ACCPermission.Operator, "钻车：停稳平移速度模长门限(m/s)")]
        public double UnderCarStoppedSpeedMetersPerSecond = 0.02;
        [FieldMember(ACCPermission.Operator, "钻车：停稳角速度门限(rad/s)")]
        public double UnderCarStoppedAngularSpeedRadiansPerSecond = 0.01;
        /// <summary>
        /// Must stay strictly below UnderCarArrivalTimeoutSeconds; the defaults 0.3 &lt; 10.0 pass,
        /// while setting it to 10.0 or more makes FreezeUnderCar throw ArgumentException.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：新鲜反馈持续停稳确认时间(s)")]
        public double UnderCarStoppedConfirmationSeconds = 0.3;
        [FieldMember(ACCPermission.Operator, "钻车：起步/到位/停止证据等待上限(s)")]
        public double UnderCarArrivalTimeoutSeconds = 10.0;
        [FieldMember(ACCPermission.Operator, "钻车：感知请求超时(s)")]
        public double UnderCarPerceptionTimeoutSeconds = 10.0;
        [FieldMember(ACCPermission.Operator, "钻车：地图边距(m)")]
        public double UnderCarMapPaddingMeters = 1.0;
        /// <summary>
        /// FreezeUnderCar accepts only 20 to 200 inclusive. The default of 100 passes, and 10 or
        /// 250 would throw.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：占据栅格分辨率(mm，20至200)")]
        public float UnderCarMapResolutionMm = 100f;
        [FieldMember(ACCPermission.Operator, "钻车：栅格化/粗路径/平滑共享预算(s)")]
        public double UnderCarBootstrapTimeoutSeconds = 15.0;
        [FieldMember(ACCPermission.Operator, "钻车：EM规划预算(s)")]
        public double UnderCarSolverTimeoutSeconds = 5.0;
        [FieldMember(ACCPermission.Operator, "钻车：OSQP最大迭代数")]
        public int UnderCarMaximumOsqpIterations = 8000;
        [FieldMember(ACCPermission.Operator, "钻车：规划车体全长(m)")]
        public double UnderCarVehicleLengthMeters = 0.8;
        [FieldMember(ACCPermission.Operator, "钻车：规划车体全宽(m)")]
        public double UnderCarVehicleWidthMeters = 0.6;
        [FieldMember(ACCPermission.Operator, "钻车：车体外廓安全余量(m)")]
        public double UnderCarSafetyMarginMeters = 0.05;
        /// <summary>
        /// The only UnderCar field allowed to be zero, which is also its default. Any negative
        /// value throws.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：平滑和EM附加净空(m)")]
        public double UnderCarAdditionalClearanceReserveMeters = 0.0;
        /// <summary>
        /// Written as 1/1.2 ≈ 0.833 per metre, the curvature of a 1.2 m radius circle.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：最大曲率(1/m)")]
        public double UnderCarMaximumCurvaturePerMeter = 1.0 / 1.2;
        /// <summary>
        /// Acceleration 0.45, deceleration 0.55 and jerk 0.65, so with the defaults braking is
        /// allowed to be stronger than speeding up.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：最大纵向加速度(m/s²)")]
        public double UnderCarMaximumAccelerationMetersPerSecondSquared = 0.45;
        [FieldMember(ACCPermission.Operator, "钻车：最大纵向减速度绝对值(m/s²)")]
        public double UnderCarMaximumDecelerationMetersPerSecondSquared = 0.55;
        [FieldMember(ACCPermission.Operator, "钻车：最大纵向jerk(m/s³)")]
        public double UnderCarMaximumJerkMetersPerSecondCubed = 0.65;
        [FieldMember(ACCPermission.Operator, "钻车：最大横向加速度(m/s²)")]
        public double UnderCarMaximumLateralAccelerationMetersPerSecondSquared = 0.35;
        [FieldMember(ACCPermission.Operator, "钻车：内部EM参考轨迹采样步长(s，统一放慢后时间间隔相应扩大)")]
        public double UnderCarOutputTimeStepSeconds = 0.1;
        [FieldMember(ACCPermission.Operator, "钻车：内部参考规划速度(m/s，最终轨迹按实际限速统一放慢)")]
        public double UnderCarReferencePlanningSpeedMetersPerSecond = 1.0;
        [FieldMember(ACCPermission.Operator, "钻车：规划及控制速度上限(m/s，与调度限速取小)")]
        public double UnderCarMaximumSpeedMetersPerSecond = 1.0;
        [FieldMember(ACCPermission.Operator, "钻车：单阶段执行超时(s)")]
        public double UnderCarExecutionTimeoutSeconds = 120.0;
        [FieldMember(ACCPermission.Operator, "钻车：控制最大角速度(rad/s)")]
        public double UnderCarMaximumAngularSpeedRadiansPerSecond = 0.2;
        [FieldMember(ACCPermission.Operator, "钻车：最大控制周期间隔(s)")]
        public double UnderCarMaximumCycleIntervalSeconds = 0.3;
        [FieldMember(ACCPermission.Operator, "钻车：控制终点收尾超时(s)")]
        public double UnderCarTerminalTimeoutSeconds = 15.0;
        [FieldMember(ACCPermission.Operator, "钻车：舵轮回正容差(deg)")]
        public double UnderCarWheelAlignmentToleranceDegrees = 2.0;
        [FieldMember(ACCPermission.Operator, "钻车：舵轮回正超时(s)")]
        public double UnderCarWheelAlignmentTimeoutSeconds = 8.0;
        [FieldMember(ACCPermission.Operator, "钻车：规划端点位置验收(m，独立于实测到位)")]
        public double UnderCarPlanningGoalPositionToleranceMeters = 0.02;
        [FieldMember(ACCPermission.Operator, "钻车：规划端点航向验收(deg)")]
        public double UnderCarPlanningGoalHeadingToleranceDegrees = 1.0;
        /// <summary>
        /// Capped at 1,000,000 by FreezeUnderCar. For scale, a 50 m square at the default 100 mm
        /// resolution is 500 × 500 = 250,000 cells, exactly the default.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：单次地图最大栅格数")]
        public int UnderCarMaximumRasterCells = 250000;
        /// <summary>
        /// FreezeUnderCar caps this at 4096.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：最大障碍轮廓数量")]
        public int UnderCarMaximumObstacleCount = 256;
        /// <summary>
        /// Must lie between 3 and 2048 inclusive; the default of 256 passes.
        /// </summary>
        [FieldMember(ACCPermission.Operator, "钻车：每个障碍轮廓最多顶点数")]
        public int UnderCarMaximumPolygonVertices = 256;

        /// <summary>
        /// Clamp PID. Only Kp is non-zero by default (1.5); Ki, Kd, the integral cap, max speed,
        /// rate limit and dead zone all start at 0.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "夹臂：Kp（速度命令/计数）")]
        public float ClampControlKp = 1.5f;
        [FieldMember(ACCPermission.Operator, desc: "夹臂：Ki（速度命令/(计数·秒)）")]
        public float ClampControlKi = 0f;
        [FieldMember(ACCPermission.Operator, desc: "夹臂：Kd（速度命令·秒/计数）")]
        public float ClampControlKd = 0f;
        [FieldMember(ACCPermission.Operator, desc: "夹臂：最大积分输出（速度命令，0禁用积分）")]
        public float ClampControlMaxI = 0f;
        [FieldMember(ACCPermission.Operator, desc: "夹臂：最大速度命令（与SpeedLArm/SpeedRArm同单位）")]
        public float MaxClampSpeed = 0f;
        [FieldMember(ACCPermission.Operator, desc: "夹臂：速度命令变化率上限（每秒，正反向相同）")]
        public float ClampControlSpeedAcc = 0f;
        [FieldMember(ACCPermission.Operator, desc: "夹臂：到位容差（编码器计数）")]
        public float ClampControlDeadZone = 0f;
        /// <summary>
        /// Settling time of 0.3 s and action timeout of 30 s.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "夹臂：两侧连续到位时间（秒）")]
        public float ClampSettlingTimeSeconds = 0.3f;
        [FieldMember(ACCPermission.Operator, desc: "夹臂：动作超时（秒）")]
        public float ClampTimeoutSeconds = 30f;
        /// <summary>
        /// Pairing identity fields. JsonIgnore keeps them from being serialized directly; the
        /// private Serialized* wrappers below carry the same key names, and the Legacy* setters
        /// accept older key names.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "车队：车辆A车号（固定配对身份）")]
        [JsonIgnore] public int FleetVehicleAId = 1;
        [FieldMember(ACCPermission.Operator, desc: "车队：车辆B车号（固定配对身份）")]
        [JsonIgnore] public int FleetVehicleBId = 2;
        [FieldMember(ACCPermission.Operator, desc: "车队：车辆A固定HTTP地址")]
        [JsonIgnore] public string FleetVehicleAAddress = "http://192.168.100.191:18080/";
        [FieldMember(ACCPermission.Operator, desc: "车队：车辆B固定HTTP地址")]
        [JsonIgnore] public string FleetVehicleBAddress = "http://192.168.100.192:18080/";
        /// <summary>
        /// Writes the same key as the field. Its setter routes through ReadFleetPairingValue, so
        /// reading this key marks it as present and later legacy keys for it are ignored.
        /// </summary>
        [JsonProperty("FleetVehicleAId")]
        private int SerializedFleetVehicleAId
        {
            get => FleetVehicleAId;
            set => FleetVehicleAId = ReadFleetPairingValue(nameof(FleetVehicleAId), value);
        }
        [JsonProperty("FleetVehicleBId")]
        private int SerializedFleetVehicleBId
        {
            get => FleetVehicleBId;
            set => FleetVehicleBId = ReadFleetPairingValue(nameof(FleetVehicleBId), value);
        }
        [JsonProperty("FleetVehicleAAddress")]
        private string SerializedFleetVehicleAAddress
        {
            get => FleetVehicleAAddress;
            set => FleetVehicleAAddress = ReadFleetPairingValue(nameof(FleetVehicleAAddress), value);
        }
        [JsonProperty("FleetVehicleBAddress")]
        private string SerializedFleetVehicleBAddress
        {
            get => FleetVehicleBAddress;
            set => FleetVehicleBAddress = ReadFleetPairingValue(nameof(FleetVehicleBAddress), value);
        }
        /// <summary>
        /// Set-only property for the old key name. Having no getter, Newtonsoft reads it but never
        /// writes it out, so a saved document contains only the new key. It applies the old value
        /// only if the new key has not yet been read. If the old key comes first, the new key
        /// overwrites it afterwards; if it comes second, it is skipped. Either way the new key
        /// wins.
        /// </summary>
        [JsonProperty("FleetLeaderVehicleId")]
        private int LegacyFleetVehicleAId
        {
            set { if (!fleetPairingFieldsRead.Contains(nameof(FleetVehicleAId))) FleetVehicleAId = value; }
        }
        [JsonProperty("FleetFollowerVehicleId")]
        private int LegacyFleetVehicleBId
        {
            set { if (!fleetPairingFieldsRead.Contains(nameof(FleetVehicleBId))) FleetVehicleBId = value; }
        }
        [JsonProperty("FleetLeaderAddress")]
        private string LegacyFleetVehicleAAddress
        {
            set { if (!fleetPairingFieldsRead.Contains(nameof(FleetVehicleAAddress))) FleetVehicleAAddress = value; }
        }
        [JsonProperty("FleetFollowerAddress")]
        private string LegacyFleetVehicleBAddress
        {
            set { if (!fleetPairingFieldsRead.Contains(nameof(FleetVehicleBAddress))) FleetVehicleBAddress = value; }
        }
        /// <summary>
        /// Clears the record so a second load into the same instance is not blocked by keys seen in
        /// an earlier document.
        /// </summary>
        private void BeginFleetPairingConfigurationLoad() => fleetPairingFieldsRead.Clear();
        /// <summary>
        /// Records the key name and passes the value through unchanged. The HashSet ignores a
        /// duplicate name, so a key appearing twice has no further effect.
        /// </summary>
        private T ReadFleetPairingValue<T>(string name, T value)
        {
            fleetPairingFieldsRead.Add(name);
            return value;
        }

        /// <summary>
        /// Exists only during a load: created in OnDeserializing and set back to null in
        /// OnDeserialized.
        /// </summary>
        private HashSet<string> fleetTaskFieldsRead;
        /// <summary>
        /// Set after the first completed load, so later deserializations into the same instance
        /// skip the inheritance step and keep their values as read.
        /// </summary>
        private bool fleetTaskConfigurationLoaded;

        /// <summary>
        /// Counts fields filled from legacy values. It is not reset between loads, but because
        /// inheritance runs only once per instance, it reflects that first load; it can reach at
        /// most 18.
        /// </summary>
        internal int FleetTaskLegacyMigrationCount { get; private set; }

        /// <summary>
        /// Runs before any key is read. It resets the pairing record and starts a fresh fleet-task
        /// record, so the wrappers have somewhere to report.
        /// </summary>
        [OnDeserializing]
        private void BeginFleetTaskConfigurationLoad(StreamingContext context)
        {
            BeginFleetPairingConfigurationLoad();
            fleetTaskFieldsRead = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Runs after all keys are read, so every Ackermann and Parking source already holds its
        /// loaded value, or its default if the document lacked it.
        /// </summary>
        [OnDeserialized]
        private void CompleteFleetTaskConfigurationLoad(StreamingContext context)
        {
            if (!fleetTaskConfigurationLoaded)
            {
                // Example: a document sets ParkingMaximumCommandSpeed to 0.6 but has no
                // FleetTaskMaximumCommandSpeedMetersPerSecond key; the fleet field becomes 0.6 and
                // the count rises by 1. If both keys are present, the fleet value read from the
                // document stays. Each call passes a source of the same type as its target.
                InheritMissingFleetTaskValue(ref FleetTaskStationPlanningBudgetSeconds, AckermannStationPlanningBudgetSeconds, nameof(FleetTaskStationPlanningBudgetSeconds));
                InheritMissingFleetTaskValue(ref FleetTaskContinuationBudgetSeconds, AckermannContinuationBudgetSeconds, nameof(FleetTaskContinuationBudgetSeconds));
                InheritMissingFleetTaskValue(ref FleetTaskPlanningMinimumTurningRadiusMeters, AckermannPlanningMinimumTurningRadiusMeters, nameof(FleetTaskPlanningMinimumTurningRadiusMeters));
                InheritMissingFleetTaskValue(ref FleetTaskRoadTurningRadiusWarningMeters, AckermannRoadTurningRadiusWarningMeters, nameof(FleetTaskRoadTurningRadiusWarningMeters));
                InheritMissingFleetTaskValue(ref FleetTaskPlanningStartMaximumDistanceMeters, AckermannPlanningStartMaximumDistanceMeters, nameof(FleetTaskPlanningStartMaximumDistanceMeters));
                InheritMissingFleetTaskValue(ref FleetTaskStartAlignmentHeadingToleranceDegrees, AckermannStartAlignmentHeadingToleranceDegrees, nameof(FleetTaskStartAlignmentHeadingToleranceDegrees));
                InheritMissingFleetTaskValue(ref FleetTaskRoadJoinMaximumHeadingDifferenceDegrees, AckermannRoadJoinMaximumHeadingDifferenceDegrees, nameof(FleetTaskRoadJoinMaximumHeadingDifferenceDegrees));
                InheritMissingFleetTaskValue(ref FleetTaskRoadJoinMaximumCurvatureDifferencePerMeter, AckermannRoadJoinMaximumCurvatureDifferencePerMeter, nameof(FleetTaskRoadJoinMaximumCurvatureDifferencePerMeter));
                InheritMissingFleetTaskValue(ref FleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees, AckermannRoadJoinMaximumTransitionHeadingDifferenceDegrees, nameof(FleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees));
                InheritMissingFleetTaskValue(ref FleetTaskMaximumCommandSpeedMetersPerSecond, ParkingMaximumCommandSpeed, nameof(FleetTaskMaximumCommandSpeedMetersPerSecond));
                InheritMissingFleetTaskValue(ref FleetTaskMaximumAngularSpeedDegreesPerSecond, InPlaceRotateMaxSpeed, nameof(FleetTaskMaximumAngularSpeedDegreesPerSecond));
                InheritMissingFleetTaskValue(ref FleetTaskBrakeDecelerationMetersPerSecondSquared, ParkingBrakeDeceleration, nameof(FleetTaskBrakeDecelerationMetersPerSecondSquared));
                InheritMissingFleetTaskValue(ref FleetTaskContinuationPreviewSeconds, ParkingStanleyCurvaturePreviewSeconds, nameof(FleetTaskContinuationPreviewSeconds));
                InheritMissingFleetTaskValue(ref FleetTaskContinuationMaximumPreviewMeters, ParkingStanleyMaximumCurvaturePreviewMeters, nameof(FleetTaskContinuationMaximumPreviewMeters));
                InheritMissingFleetTaskValue(ref FleetTaskTerminalApproachDistanceMeters, ParkingTerminalApproachDistance, nameof(FleetTaskTerminalApproachDistanceMeters));
                InheritMissingFleetTaskValue(ref FleetTaskStopEquivalentDelaySeconds, ParkingStopEquivalentDelay, nameof(FleetTaskStopEquivalentDelaySeconds));
                InheritMissingFleetTaskValue(ref FleetTaskTerminalBrakingPreviewMeters, ParkingTerminalBrakingPreview, nameof(FleetTaskTerminalBrakingPreviewMeters));
                InheritMissingFleetTaskValue(ref FleetTaskFinishHeadingToleranceDegrees, ParkingFinishHeadingToleranceDegrees, nameof(FleetTaskFinishHeadingToleranceDegrees));
                // Set only after all eighteen calls, so an exception from one of them leaves the
                // flag false.
                fleetTaskConfigurationLoaded = true;
            }
            // Dropping the set means later wrapper sets outside a load record nothing, because
            // ReadFleetTaskValue uses the null-conditional operator.
            fleetTaskFieldsRead = null;
        }

        /// <summary>
        /// Copies the legacy value only when the document lacked the key. It relies on
        /// fleetTaskFieldsRead being non-null, which holds only between OnDeserializing and
        /// OnDeserialized.
        /// </summary>
        private void InheritMissingFleetTaskValue<T>(ref T target, T legacy, string name)
        {
            if (fleetTaskFieldsRead.Contains(name))
                return;
            target = legacy;
            FleetTaskLegacyMigrationCount++;
        }

        /// <summary>
        /// Records a fleet-task key as present and returns the value unchanged. The
        /// null-conditional lets wrapper setters run outside a load without failing.
        /// </summary>
        private T ReadFleetTaskValue<T>(string name, T value)
        {
            fleetTaskFieldsRead?.Add(name);
            return value;
        }

        /// <summary>
        /// Wrapper for each JsonIgnore fleet-task field: it serializes under the field's own name,
        /// reads the field for output, and on input assigns through ReadFleetTaskValue so presence
        /// is recorded. All eighteen follow this pattern, each paired with its own
        /// InheritMissingFleetTaskValue call.
        /// </summary>
        [JsonProperty("FleetTaskStationPlanningBudgetSeconds")]
        private double SerializedFleetTaskStationPlanningBudgetSeconds
        {
            get => FleetTaskStationPlanningBudgetSeconds;
            set => FleetTaskStationPlanningBudgetSeconds = ReadFleetTaskValue(nameof(FleetTaskStationPlanningBudgetSeconds), value);
        }
        [JsonProperty("FleetTaskContinuationBudgetSeconds")]
        private double SerializedFleetTaskContinuationBudgetSeconds
        {
            get => FleetTaskContinuationBudgetSeconds;
            set => FleetTaskContinuationBudgetSeconds = ReadFleetTaskValue(nameof(FleetTaskContinuationBudgetSeconds), value);
        }
        [JsonProperty("FleetTaskPlanningMinimumTurningRadiusMeters")]
        private double SerializedFleetTaskPlanningMinimumTurningRadiusMeters
        {
            get => FleetTaskPlanningMinimumTurningRadiusMeters;
            set => FleetTaskPlanningMinimumTurningRadiusMeters = ReadFleetTaskValue(nameof(FleetTaskPlanningMinimumTurningRadiusMeters), value);
        }
        [JsonProperty("FleetTaskRoadTurningRadiusWarningMeters")]
        private double SerializedFleetTaskRoadTurningRadiusWarningMeters
        {
            get => FleetTaskRoadTurningRadiusWarningMeters;
            set => FleetTaskRoadTurningRadiusWarningMeters = ReadFleetTaskValue(nameof(FleetTaskRoadTurningRadiusWarningMeters), value);
        }
        [JsonProperty("FleetTaskPlanningStartMaximumDistanceMeters")]
        private double SerializedFleetTaskPlanningStartMaximumDistanceMeters
        {
            get => FleetTaskPlanningStartMaximumDistanceMeters;
            set => FleetTaskPlanningStartMaximumDistanceMeters = ReadFleetTaskValue(nameof(FleetTaskPlanningStartMaximumDistanceMeters), value);
        }
        [JsonProperty("FleetTaskStartAlignmentHeadingToleranceDegrees")]
        private double SerializedFleetTaskStartAlignmentHeadingToleranceDegrees
        {
            get => FleetTaskStartAlignmentHeadingToleranceDegrees;
            set => FleetTaskStartAlignmentHeadingToleranceDegrees = ReadFleetTaskValue(nameof(FleetTaskStartAlignmentHeadingToleranceDegrees), value);
        }
        [JsonProperty("FleetTaskRoadJoinMaximumHeadingDifferenceDegrees")]
        private double SerializedFleetTaskRoadJoinMaximumHeadingDifferenceDegrees
        {
            get => FleetTaskRoadJoinMaximumHeadingDifferenceDegrees;
            set => FleetTaskRoadJoinMaximumHeadingDifferenceDegrees = ReadFleetTaskValue(nameof(FleetTaskRoadJoinMaximumHeadingDifferenceDegrees), value);
        }
        [JsonProperty("FleetTaskRoadJoinMaximumCurvatureDifferencePerMeter")]
        private double SerializedFleetTaskRoadJoinMaximumCurvatureDifferencePerMeter
        {
            get => FleetTaskRoadJoinMaximumCurvatureDifferencePerMeter;
            set => FleetTaskRoadJoinMaximumCurvatureDifferencePerMeter = ReadFleetTaskValue(nameof(FleetTaskRoadJoinMaximumCurvatureDifferencePerMeter), value);
        }
        [JsonProperty("FleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees")]
        private double SerializedFleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees
        {
            get => FleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees;
            set => FleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees = ReadFleetTaskValue(nameof(FleetTaskRoadJoinMaximumTransitionHeadingDifferenceDegrees), value);
        }
        [JsonProperty("FleetTaskMaximumCommandSpeedMetersPerSecond")]
        private float SerializedFleetTaskMaximumCommandSpeedMetersPerSecond
        {
            get => FleetTaskMaximumCommandSpeedMetersPerSecond;
            set => FleetTaskMaximumCommandSpeedMetersPerSecond = ReadFleetTaskValue(nameof(FleetTaskMaximumCommandSpeedMetersPerSecond), value);
        }
        [JsonProperty("FleetTaskMaximumAngularSpeedDegreesPerSecond")]
        private float SerializedFleetTaskMaximumAngularSpeedDegreesPerSecond
        {
            get => FleetTaskMaximumAngularSpeedDegreesPerSecond;
            set => FleetTaskMaximumAngularSpeedDegreesPerSecond = ReadFleetTaskValue(nameof(FleetTaskMaximumAngularSpeedDegreesPerSecond), value);
        }
        [JsonProperty("FleetTaskBrakeDecelerationMetersPerSecondSquared")]
        private float SerializedFleetTaskBrakeDecelerationMetersPerSecondSquared
        {
            get => FleetTaskBrakeDecelerationMetersPerSecondSquared;
            set => FleetTaskBrakeDecelerationMetersPerSecondSquared = ReadFleetTaskValue(nameof(FleetTaskBrakeDecelerationMetersPerSecondSquared), value);
        }
        [JsonProperty("FleetTaskContinuationPreviewSeconds")]
        private float SerializedFleetTaskContinuationPreviewSeconds
        {
            get => FleetTaskContinuationPreviewSeconds;
            set => FleetTaskContinuationPreviewSeconds = ReadFleetTaskValue(nameof(FleetTaskContinuationPreviewSeconds), value);
        }
        [JsonProperty("FleetTaskContinuationMaximumPreviewMeters")]
        private float SerializedFleetTaskContinuationMaximumPreviewMeters
        {
            get => FleetTaskContinuationMaximumPreviewMeters;
            set => FleetTaskContinuationMaximumPreviewMeters = ReadFleetTaskValue(nameof(FleetTaskContinuationMaximumPreviewMeters), value);
        }
        [JsonProperty("FleetTaskTerminalApproachDistanceMeters")]
        private float SerializedFleetTaskTerminalApproachDistanceMeters
        {
            get => FleetTaskTerminalApproachDistanceMeters;
            set => FleetTaskTerminalApproachDistanceMeters = ReadFleetTaskValue(nameof(FleetTaskTerminalApproachDistanceMeters), value);
        }
        [JsonProperty("FleetTaskStopEquivalentDelaySeconds")]
        private float SerializedFleetTaskStopEquivalentDelaySeconds
        {
            get => FleetTaskStopEquivalentDelaySeconds;
            set => FleetTaskStopEquivalentDelaySeconds = ReadFleetTaskValue(nameof(FleetTaskStopEquivalentDelaySeconds), value);
        }
        [JsonProperty("FleetTaskTerminalBrakingPreviewMeters")]
        private float SerializedFleetTaskTerminalBrakingPreviewMeters
        {
            get => FleetTaskTerminalBrakingPreviewMeters;
            set => FleetTaskTerminalBrakingPreviewMeters = ReadFleetTaskValue(nameof(FleetTaskTerminalBrakingPreviewMeters), value);
        }
        [JsonProperty("FleetTaskFinishHeadingToleranceDegrees")]
        private float SerializedFleetTaskFinishHeadingToleranceDegrees
        {
            get => FleetTaskFinishHeadingToleranceDegrees;
            set => FleetTaskFinishHeadingToleranceDegrees = ReadFleetTaskValue(nameof(FleetTaskFinishHeadingToleranceDegrees), value);
        }

        /// <summary>
        /// Fleet link settings. HTTP is used unless the wireless flag is set; the baud rate of
        /// 230400 must match on both ends, and the timeout is 400 ms.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "车队：使用无线串口（true无线模块，false HTTP），停车重启后生效")]
        public bool FleetUseWirelessSerial = false;
        [FieldMember(ACCPermission.Administrator, desc: "车队：无线模块本机串口，例如COM9")]
        public string FleetSerialPort = "";
        [FieldMember(ACCPermission.Administrator, desc: "车队：串口波特率，两端及无线模块配置须一致")]
        public int FleetSerialBaudRate = 230400;
        [FieldMember(ACCPermission.Administrator, desc: "车队：请求回执及接收消息超时，毫秒")]
        public int FleetCommunicationTimeoutMilliseconds = 400;
        /// <summary>
        /// Position and heading gains of 0.3, with correction caps of 0.05 linear and 0.1 angular.
        /// The description calls 0 off for the gains.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "车队：从车位置纠偏增益(1/s，0关闭)")]
        public float FleetFollowerPositionGain = 0.3f;
        [FieldMember(ACCPermission.Operator, desc: "车队：从车航向纠偏增益(1/s，0关闭)")]
        public float FleetFollowerHeadingGain = 0.3f;
        [FieldMember(ACCPermission.Administrator, desc: "车队：从车最大平移纠偏速度(m/s)")]
        public float FleetFollowerMaxLinearCorrection = 0.05f;
        [FieldMember(ACCPermission.Administrator, desc: "车队：从车最大角速度纠偏(rad/s)")]
        public float FleetFollowerMaxAngularCorrection = 0.1f;
        
        /// <summary>
        /// Distance of 742.5 from vehicle centre to the midpoint of the rear legs.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "主车车体中心到尾部两腿中点的距离(mm)")]
        public float DeltaDetectCenter = 742.5f;
        
        /// <summary>
        /// Both AprilTag switches are off by default.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "AprilTag相机：使能后台识别（运行中切换生效）")]
        public bool EnableAprilTagPerception = false;

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：打印质量日志（运行中切换生效）")]
        public bool EnableAprilTagQualityLog = false;

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：MDCS中的相机名称")]
        public string AprilTagCameraName = "maincam";

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：Python解释器名称或完整路径")]
        public string AprilTagPythonExecutable = "python";

        /// <summary>
        /// Built once per instance from AppContext.BaseDirectory, so the default follows wherever
        /// the application runs from until a document overrides it.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：识别脚本路径")]
        public string AprilTagScriptPath = Path.Combine(AppContext.BaseDirectory, "AprilTagPerception", "apriltag-RGBD.py");

        /// <summary>
        /// Image size of 1280 × 360. The principal point defaults below lie near its centre.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：输入图像宽度(px)")]
        public int AprilTagImageWidth = 1280;

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：输入图像高度(px)")]
        public int AprilTagImageHeight = 360;

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：水平焦距Fx(px，须标定)")]
        public double AprilTagFx = 692.68689;

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：垂直焦距Fy(px，须标定)")]
        public double AprilTagFy = 692.725342;

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：图像主点Cx(px，须标定)")]
        public double AprilTagCx = 646.205505;

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：图像主点Cy(px，须标定)")]
        public double AprilTagCy = 178.083679;

        /// <summary>
        /// An array with eight slots, whose last three default to 0. Being a reference, it is
        /// shared by MemberwiseClone copies, so editing an element in the copy made by
        /// FreezeUnderCar changes the original too.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：畸变系数[k1,k2,p1,p2,k3,k4,k5,k6]")]
        public double[] AprilTagDistortionCoefficients =
        [
            0.0100912796, -0.0546779558, -0.000296955404, -2.61507921e-06,
            0.0369892046, 0, 0, 0
        ];

        /// <summary>
        /// Tag edge length of 0.075 and depth scale of 0.001.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：标签实际边长(m)")]
        public double AprilTagTagSizeMeters = 0.075;

        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：原始深度转米的比例（毫米为0.001）")]
        public float AprilTagDepthScaleToMeters = 0.001f;

        /// <summary>
        /// Per-request timeout of 90 s, far longer than the 0.8 s frame-age limit below.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "AprilTag相机：单次Python识别请求超时(s)")]
        public double AprilTagRequestTimeoutSeconds = 90.0;

        /// <summary>
        /// The 0.6 s single-tag hold is shorter than the 0.8 s maximum frame age.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc: "AprilTag：单码沿用双码航向的最大时间(s)")]
        public float AprilTagSingleHoldSeconds = 0.6f;

        /// <summary>
        /// Left and right tag IDs default to 1 and 2. The description uses -1 for unconfigured.
        /// </summary>
        [FieldMember(ACCPermission.Operator, desc: "AprilTag：主车左腿标签ID（-1未配置）")]
        public int AprilTagLeftTagId = 1;

        [FieldMember(ACCPermission.Operator, desc: "AprilTag：主车右腿标签ID（-1未配置）")]
        public int AprilTagRightTagId = 2;
        [FieldMember(ACCPermission.Administrator, desc: "AprilTag：允许的最大采集年龄(s，含识别耗时)")]
        public float AprilTagMaximumFrameAgeSeconds = 0.8f;
        /// <summary>
        /// Open-loop limit of 5 s when the camera fails; recovery accepts jumps up to 0.1 in
        /// position and 10 degrees in yaw.
        /// </summary>
        [FieldMember(ACCPermission.Administrator, desc:"车队相机失效允许运动最长时间(s，含有效帧龄)")]
        public float FleetCameraOpenLoopTimeoutSeconds = 5f;
        [FieldMember(ACCPermission.Administrator, desc:"相机新帧相对上一可信帧的最大位置跳变，m")]
        public float AprilTagRecoveryPositionToleranceMeters = 0.1f;
        [FieldMember(ACCPermission.Administrator, desc:"相机新帧相对上一可信帧的最大航向跳变，度")]
        public float AprilTagRecoveryYawToleranceDegrees = 10f;
        
        /// <summary>
        /// Enabled by default.
        /// </summary>
        [FieldMember(desc:"单车轨迹跟踪记录Detour跳变")]
        public bool RecordDetourJump = true;
        /// <summary>
        /// Validates the under-car settings and returns them as a separate object, so later edits
        /// to this instance's value fields do not reach the copy. Any violation throws and no copy
        /// is returned.
        /// </summary>
        internal PilotConfig FreezeUnderCar()
        {
            // Shallow copy: value fields are duplicated, but arrays, sets and other reference
            // fields are shared with this instance.
            PilotConfig frozen = (PilotConfig)MemberwiseClone();
            // GetFields without flags returns only public fields, so private state is never
            // checked. Constants are returned too, but are skipped by the name filter.
            foreach (FieldInfo field in typeof(PilotConfig).GetFields())
            {
                // Ordinal prefix test, so only fields named starting with exactly "UnderCar" are
                // checked.
                if (!field.Name.StartsWith("UnderCar", StringComparison.Ordinal))
                    continue;
                // Every UnderCar field is a double, float or int, so the conversion succeeds. A
                // float NaN becomes a double NaN and is caught by the finiteness test.
                double value = Convert.ToDouble(field.GetValue(frozen));
                bool isAdditionalReserve = field.Name == nameof(UnderCarAdditionalClearanceReserveMeters);
                // Example: a clearance reserve of 0 passes, -0.01 throws;
                // UnderCarMaximumOsqpIterations set to 0 throws. The exception names the failing
                // field. This loop also guarantees all counts are at least 1, so the next block
                // checks only the remaining bounds.
                if (!double.IsFinite(value) || (isAdditionalReserve ? value < 0.0 : value <= 0.0))
                    throw new ArgumentOutOfRangeException(field.Name, "钻车配置必须为有限的合法正数（余量允许零）。");
            }
            // Cross-field and range rules: resolution in 20–200, polygon vertices in 3–2048,
            // raster cells at most 1,000,000, obstacles at most 4096, and confirmation time
            // strictly below arrival timeout. Any failure throws ArgumentException rather than
            // ArgumentOutOfRangeException.
            if (frozen.UnderCarMapResolutionMm < 20f || frozen.UnderCarMapResolutionMm > 200f
                || frozen.UnderCarMaximumPolygonVertices < 3 || frozen.UnderCarMaximumRasterCells > 1000000
                || frozen.UnderCarMaximumObstacleCount > 4096 || frozen.UnderCarMaximumPolygonVertices > 2048
                || frozen.UnderCarStoppedConfirmationSeconds >= frozen.UnderCarArrivalTimeoutSeconds)
                throw new ArgumentException("钻车配置范围或时间关系无效。");
            // The four heading tolerances are already known to be finite and positive here, so
            // only the upper bound of 180 is checked. The exception's parameter name is "degrees"
            // for all four, not the field name.
            foreach (double threshold in new[]
                     {
                         frozen.UnderCarPlanStartHeadingToleranceDegrees,
                         frozen.UnderCarArrivalHeadingToleranceDegrees,
                         frozen.UnderCarWheelAlignmentToleranceDegrees,
                         frozen.UnderCarPlanningGoalHeadingToleranceDegrees
                     })
                if (threshold > 180.0)
                    throw new ArgumentOutOfRangeException("degrees");
            // The validated copy; this instance itself is left untouched.
            return frozen;
        }
    }
