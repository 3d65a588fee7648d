/*
 * Two menu tests switch ultrasonic avoidance on or off through AGV.OpenSonic and AGV.StopSonic,
 * then report the pilot's UseUltrasonicAvoidance and ShieldUltrasonicAvoid values. On failure they
 * report the message and rethrow. A null pilot only skips the reporting.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC;

/// <summary>
/// 调试用：临时开关超声避障。
/// </summary>
[MovementTest(name = "超声避障-开（临时）")]
public sealed class UltrasonicAvoidOpenTest : MovementTest
{
    public override void Test()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        try
        {
            AGV.OpenSonic();
            // The interpolated string is built only when p is non-null, because the
            // null-conditional call skips evaluating its argument.
            p?.ReportTestOperation($"超声避障临时开；总开关={p.UseUltrasonicAvoidance} Shield={p.ShieldUltrasonicAvoid}");
        }
        catch (Exception ex)
        {
            p?.ReportTestOperation("超声避障-开失败：" + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Empty, because the switch is a single call with nothing to cancel.
    /// </summary>
    public override void TestStop()
    {
    }
}

[MovementTest(name = "超声避障-关（临时）")]
public sealed class UltrasonicAvoidCloseTest : MovementTest
{
    public override void Test()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        try
        {
            AGV.StopSonic();
            p?.ReportTestOperation($"超声避障临时关；总开关={p?.UseUltrasonicAvoidance} Shield={p?.ShieldUltrasonicAvoid}");
        }
        catch (Exception ex)
        {
            p?.ReportTestOperation("超声避障-关失败：" + ex.Message);
            throw;
        }
    }

    public override void TestStop()
    {
    }
}
