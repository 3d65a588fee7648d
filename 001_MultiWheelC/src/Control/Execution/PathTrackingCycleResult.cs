/*
 * Outcome of advancing trajectory tracking once; the default zero value is Inactive.
 */
namespace MultiWheelC.Control.Execution;

/// <summary>单周期轨迹跟踪推进结果。</summary>
public enum PathTrackingCycleResult
{
    Inactive,
    CommandGenerated,
    Completed,
    Faulted
}
