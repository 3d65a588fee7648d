/*
 * Declares the shared data block for this pilot. Fields tagged AsUpperIO are values this program
 * puts out: the clamp arm speeds, the clamp sync alarm and the disable and reset flags. Fields
 * tagged AsLowerIO are values it reads in: arm and wheel positions, arm limit positions, car
 * number and wheel enable state. Other code reaches the one instance through
 * MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self. For example, the clamp tests write
 * the arm speeds here and read the arm positions back.
 */
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC
{
    /// <summary>
    /// 操纵定义
    /// </summary>
    public class PilotDefinition : MultiWheelPilotDefinition<PilotConfig, PilotDefinition>
    {
        /// <summary>
        /// 对上输出变量
        /// </summary>
        [AsUpperIO(desc = "左夹臂下发速度")] public float SpeedLeftArm = 0.0f;
        /// <summary>
        /// The clamp PID loop writes these speeds every cycle. The test code sets them back to 0
        /// when it stops or finishes.
        /// </summary>
        [AsUpperIO(desc = "右夹臂下发速度")] public float SpeedRightArm = 0.0f;

        /// <summary>
        /// 对下输入变量
        /// </summary>
        [AsLowerIO(desc = "左夹臂实际位置")] public float ActualPosLeftArm = 0.0f; // 单位encold
        /// <summary>
        /// ClampToTarget's PID controllers read these two positions as their feedback, so they must
        /// be in the same units as the limit fields below.
        /// </summary>
        [AsLowerIO(desc = "右夹臂实际位置")] public float ActualPosRightArm = 0.0f; // 单位encold
        [AsLowerIO(desc = "左前左轮实际位置")] public float LFLActualPos = 0.0f;
        [AsLowerIO(desc = "左前右轮实际位置")] public float LFRActualPos = 0.0f;
        [AsLowerIO(desc = "右前左轮实际位置")] public float RFLActualPos = 0.0f;
        [AsLowerIO(desc = "右前右轮实际位置")] public float RFRActualPos = 0.0f;
        [AsLowerIO(desc = "左后左轮实际位置")] public float LRLActualPos = 0.0f;
        [AsLowerIO(desc = "左后右轮实际位置")] public float LRRActualPos = 0.0f;
        [AsLowerIO(desc = "右后左轮实际位置")] public float RRLActualPos = 0.0f;
        [AsLowerIO(desc = "右后右轮实际位置")] public float RRRActualPos = 0.0f;
        /// <summary>
        /// The limit positions are ints. The clamp tests use them directly as targets: closing
        /// drives both arms to the upper limits, opening to the lower ones.
        /// </summary>
        [AsLowerIO(desc = "左夹臂低限位")] public int LeftArmLowerPos = 0;
        [AsLowerIO(desc = "左夹臂高限位")] public int LeftArmUpperPos = 0;
        [AsLowerIO(desc = "右夹臂低限位")] public int RightArmLowerPos = 0;
        [AsLowerIO(desc = "右夹臂高限位")] public int RightArmUpperPos = 0;

        /// <summary>
        /// These two dimensions have no IO attribute, so they keep these defaults unless code sets
        /// them.
        /// </summary>
        public float CarLength = 1472; // mm车的长度 
        public float CarWidth = 948; // mm 车宽
        /// <summary>
        /// TrajectoryTrackingMovement passes this number into the MultiWheelChassisAdapter it
        /// builds.
        /// </summary>
        [AsLowerIO(desc = "车号")] public int CarNum = 1;
        [AsUpperIO(desc = "夹臂不同步报警")] public bool ClampOutOfSync = false;
        [AsUpperIO(desc = "从C往驱动器下使能")] public bool DisableFromC = false;
        [AsUpperIO(desc = "从C上复位")] public bool ResetFromC = false;
        /// <summary>
        /// Starts as true until the lower side supplies a value.
        /// </summary>
        [AsLowerIO(desc = "驱动轮使能状态")] public bool WheelAbleState = true;
        /// <summary>
        /// 标准初始化
        /// </summary>
        public override void StandardInit()
        {
        }
    }
}
