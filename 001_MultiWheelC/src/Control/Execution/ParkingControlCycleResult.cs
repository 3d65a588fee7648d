/*
 * Outcome of one closed-loop parking cycle; StateUnavailable is separate from Faulted.
 */
namespace MultiWheelC.Control.Execution;

/// <summary>单周期闭环结果；调用方据此区分未激活、已发送指令、完成、状态不可用和故障。</summary>
public enum ParkingControlCycleResult
{
    Inactive,
    CommandSent,
    Completed,
    StateUnavailable,
    Faulted
}
