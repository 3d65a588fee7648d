/*
 * Fixes how each slot index maps to a CANopen node id, a name and a sign, and creates one runtime
 * state per slot.
 */
namespace MedullaAdapter;

// 八个 CANopen 驱动索引必须固定：驱动 1-8，左前/右前/左后/右后依次为 1/2、3/4、5/6、7/8。
// 夹臂节点固定 20/21，索引 8/9 分别对应左/右夹臂。排列不能改变。
internal static class MotorSlots
{
    internal const int DriveCount = 8, Count = 10, LeftArmIndex = 8, RightArmIndex = 9;
    private static readonly string[] Names = {
        "LeftFrontLeft","LeftFrontRight","RightFrontLeft","RightFrontRight",
        "LeftRearLeft","LeftRearRight","RightRearLeft","RightRearRight","LeftArm","RightArm"
    };
    internal static bool IsDrive(int index) => index >= 0 && index < DriveCount;
    /// <summary>
    /// Index 3 maps to node 4, and index 9 maps to node 21.
    /// </summary>
    internal static int NodeId(int index) => IsDrive(index) ? index + 1 : index - DriveCount + 20;
    /// <summary>
    /// Even drive slots give +1 and odd ones −1, mirroring each corner's pair; the left arm is −1.
    /// </summary>
    internal static int Direction(int index) =>
        IsDrive(index) ? index % 2 == 0 ? 1 : -1 : index == LeftArmIndex ? -1 : 1;
    internal static string Name(int index) => Names[index];
    internal static MotorRuntimeState[] CreateRuntimeStates()
    {
        var states = new MotorRuntimeState[Count];
        for (var i = 0; i < states.Length; i++) states[i] = new MotorRuntimeState();
        return states;
    }
}
