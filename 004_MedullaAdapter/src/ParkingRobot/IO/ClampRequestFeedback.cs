
/*
 * Packs a clamp request number and a ClampDecision into one long, so a reply can be matched to the
 * request it answers. Also turns a decision into a rejection message, or null when the decision is
 * not a refusal.
 */
namespace ParkingRobot.IO;

internal static class ClampRequestFeedback
{
    /// <summary>
    /// The request fills the high 32 bits and the decision the low 32. Request 5 with a decision of
    /// value 2 encodes as 0x0000000500000002.
    /// </summary>
    internal static long Encode(int request, ClampDecision decision) =>
        ((long)request) << 32 | (uint)decision;

    internal static bool TryRead(
        long feedback,
        int request,
        out ClampDecision decision)
    {
        decision = (ClampDecision)(int)(uint)feedback;
        // The decision is always unpacked, but only a nonzero value whose high half equals request
        // counts as an answer.
        return feedback != 0 && (int)(feedback >> 32) == request;
    }

    /// <summary>
    /// An unknown value gets a message with its number instead of throwing.
    /// </summary>
    internal static string? Rejection(
        this ClampDecision decision) =>
        decision switch
        {
            ClampDecision.Waiting or ClampDecision.Accepted => null,
            ClampDecision.FleetRearm => "双车遥控已中断，请关闭SA、摇杆回中并完成遥控交接",
            ClampDecision.ManualControl => "本车正由实体或虚拟遥控控制",
            ClampDecision.Priority => "其他控制源占用，本车C层没有控制权",
            ClampDecision.SpeedLimit => "本车安全限速为零",
            ClampDecision.ResetPending =>
                "本车驱动复位尚未确认，请查看M的驱动操作请求状态",
            ClampDecision.ResetRecovery =>
                "本车复位后尚未恢复待机，请查看M的驱动操作请求状态",
            ClampDecision.ResetHandoff => "本车已恢复待机，等待C确认旧动作已退出",
            ClampDecision.Disabled => "本车驱动正在下使能",
            ClampDecision.SteeringFeedback => "本车舵角反馈无效或过期",
            ClampDecision.WaitingForStart => "本车处于等待启动或准备启动状态",
            ClampDecision.HardwareFault => "本车硬件运动许可或舵角PID不可用，请查看M报警",
            ClampDecision.Emergency => "本车急停已触发",
            ClampDecision.MotionFault => "M运动执行失败，请查看M运动状态",
            ClampDecision.FleetDriveMode => "双车遥控未处于驾驶档",
            _ => $"M返回未知夹臂处理结果 {(int)decision}"
        };
}
