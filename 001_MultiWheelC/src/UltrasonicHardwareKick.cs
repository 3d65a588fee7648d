/*
 * Issues one-shot ultrasonic hardware requests through pilot fields. Pulse arms a request by
 * setting its flag and bumping a kick counter, holds for HoldMs on the calling thread, then clears
 * the flag and reports the label. PulseBeamWrite and PulseBeamRead also set UltrasonicBeamProbe
 * while arming. Each menu test performs one such pulse: matrix enter, matrix exit, or a beam write
 * or read on probes 1 to 6. Each test's TestStop resets only its own request flag to false.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using System.Threading;

namespace MultiWheelC;

/// <summary>
/// 超声测试：用 Req+递增计数器打脉冲。
/// </summary>
internal static class UltrasonicHardwareKick
{
    /// <summary>
    /// Time in milliseconds that each request flag stays true; the caller's thread is blocked for
    /// the whole hold.
    /// </summary>
    private const int HoldMs = 80;

    /// <summary>
    /// Steps run in the order arm, sleep, clear, report, so the report goes out after the flag is
    /// back to false. A missing pilot throws InvalidOperationException before arm runs, so no field
    /// is written.
    /// </summary>
    public static void Pulse(Action<PilotDefinition> arm, Action<PilotDefinition> clear, string label)
    {
        PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self
                                ?? throw new InvalidOperationException("Pilot 未就绪");
        arm(pilot);
        Thread.Sleep(HoldMs);
        clear(pilot);
        pilot.ReportTestOperation(label + " 已下发");
    }

    /// <summary>
    /// The probe number, flag and counter are all set in one arm step before the hold. The label
    /// carries the probe number.
    /// </summary>
    public static void PulseBeamWrite(int probe) => Pulse(
        p =>
        {
            p.UltrasonicBeamProbe = probe;
            p.ReqUltrasonicBeamWrite = true;
            // The counter changes on every pulse, for example from 3 to 4. Two successive requests
            // therefore differ in this field even though the flag drops to false between them.
            p.UltrasonicBeamWriteKick++;
        },
        p => p.ReqUltrasonicBeamWrite = false,
        $"超声写记忆波束 探头{probe} H50×V16");

    /// <summary>
    /// Same pattern as PulseBeamWrite, but on the read flag and read counter.
    /// </summary>
    public static void PulseBeamRead(int probe) => Pulse(
        p =>
        {
            p.UltrasonicBeamProbe = probe;
            p.ReqUltrasonicBeamRead = true;
            p.UltrasonicBeamReadKick++;
        },
        p => p.ReqUltrasonicBeamRead = false,
        $"超声读波束角 探头{probe}（看 LowerIO UltrasonicAck*）");
}

/// <summary>
/// One pulse on the matrix-enter flag and counter.
/// </summary>
[MovementTest(name = "超声-进矩阵")]
public sealed class UltrasonicEnterMatrixTest : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.Pulse(
        p =>
        {
            p.ReqUltrasonicEnterMatrix = true;
            p.UltrasonicEnterMatrixKick++;
        },
        p => p.ReqUltrasonicEnterMatrix = false,
        "超声进矩阵");

    /// <summary>
    /// Clears only the flag; the counter keeps its value. A null pilot leaves nothing to reset.
    /// </summary>
    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicEnterMatrix = false;
    }
}

[MovementTest(name = "超声-退矩阵")]
public sealed class UltrasonicExitMatrixTest : MovementTest
{
    /// <summary>
    /// Mirror of the enter test, on the matrix-exit flag and counter.
    /// </summary>
    public override void Test() => UltrasonicHardwareKick.Pulse(
        p =>
        {
            p.ReqUltrasonicExitMatrix = true;
            p.UltrasonicExitMatrixKick++;
        },
        p => p.ReqUltrasonicExitMatrix = false,
        "超声退矩阵（MCU每拍盲发）");

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicExitMatrix = false;
    }
}

/// <summary>
/// The six write tests differ only in the probe number passed. Each TestStop clears the shared
/// write flag.
/// </summary>
[MovementTest(name = "超声-写波束1")]
public sealed class UltrasonicBeamWrite1Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamWrite(1);

    /// <summary>
    /// If a stop arrives during the hold, the flag drops early; Pulse still clears it again
    /// afterwards.
    /// </summary>
    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamWrite = false;
    }
}

[MovementTest(name = "超声-写波束2")]
public sealed class UltrasonicBeamWrite2Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamWrite(2);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamWrite = false;
    }
}

[MovementTest(name = "超声-写波束3")]
public sealed class UltrasonicBeamWrite3Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamWrite(3);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamWrite = false;
    }
}

[MovementTest(name = "超声-写波束4")]
public sealed class UltrasonicBeamWrite4Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamWrite(4);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamWrite = false;
    }
}

[MovementTest(name = "超声-写波束5")]
public sealed class UltrasonicBeamWrite5Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamWrite(5);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamWrite = false;
    }
}

[MovementTest(name = "超声-写波束6")]
public sealed class UltrasonicBeamWrite6Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamWrite(6);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamWrite = false;
    }
}

/// <summary>
/// The six read tests differ only in the probe number. Each TestStop clears the shared read flag,
/// so stopping any one of them also drops a read request issued by another.
/// </summary>
[MovementTest(name = "超声-读波束角1")]
public sealed class UltrasonicBeamRead1Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamRead(1);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamRead = false;
    }
}

[MovementTest(name = "超声-读波束角2")]
public sealed class UltrasonicBeamRead2Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamRead(2);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamRead = false;
    }
}

[MovementTest(name = "超声-读波束角3")]
public sealed class UltrasonicBeamRead3Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamRead(3);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamRead = false;
    }
}

[MovementTest(name = "超声-读波束角4")]
public sealed class UltrasonicBeamRead4Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamRead(4);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamRead = false;
    }
}

[MovementTest(name = "超声-读波束角5")]
public sealed class UltrasonicBeamRead5Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamRead(5);

    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamRead = false;
    }
}

[MovementTest(name = "超声-读波束角6")]
public sealed class UltrasonicBeamRead6Test : MovementTest
{
    public override void Test() => UltrasonicHardwareKick.PulseBeamRead(6);

    /// <summary>
    /// Same reset as the other read tests; a null pilot is skipped.
    /// </summary>
    public override void TestStop()
    {
        PilotDefinition? p = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        if (p != null) p.ReqUltrasonicBeamRead = false;
    }
}
