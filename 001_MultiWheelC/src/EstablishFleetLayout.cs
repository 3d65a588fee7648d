/*
 * Asks the fleet runtime to re-establish its layout, then polls it once per Clumsy tick until one
 * of several outcomes. It succeeds when a new setup object appears. It fails if the run faults, is
 * cancelled, changes to an unexpected state, or exceeds five seconds. A capture may only start
 * from Idle, Stopped or Faulted. The loop remembers whether Capturing was ever seen, so that a
 * later Stopped counts as a cancellation and not as a run that has not started yet. Unless a new
 * setup was detected, the finally block requests a stop, so throwing or abandoning the enumeration
 * also ends the capture.
 */
using System.Diagnostics;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MultiWheelC.Fleet;

namespace MultiWheelC;

/// <summary>
/// Clumsy 内用于发出“建立车队布局”请求的动作定义。
///
/// 说明：动作自身只负责发请求，并等待 FleetRuntime 跑完采集建队流程。
/// </summary>
public sealed class EstablishFleetLayout : MovementDefinition
{
    /// <summary>
    /// Optional logger; when it is null, every Record call below is skipped.
    /// </summary>
    internal MotionDiagnosticLogger? Diagnostics { get; set; }

    /// <summary>
    /// Clumsy 唤出动作时会调用这个方法。
    ///
    /// 这里用 RunResettableMotion 包装 RunBeforeReset()，
    /// 这样用户每次在 Clumsy 里唤出动作时，都能从重置后的状态开始。
    /// </summary>
    public override IEnumerable<bool> Get()
    {
        return MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RunResettableMotion(RunBeforeReset());
    }

    /// <summary>
    /// As an iterator, none of this body runs until the first MoveNext, so the state checks apply
    /// when the motion starts and not when Get is called.
    /// </summary>
    private IEnumerable<bool> RunBeforeReset()
    {
        PilotDefinition pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
        // A null pilot or a null Fleet both end here, so pilot is known to be non-null at the
        // identity check inside the loop.
        FleetRuntime fleet = pilot?.Fleet ?? throw new InvalidOperationException(
            "车队通信尚未待命，请检查车号、通信状态和C初始化后再建立布局。");
        // Only Idle, Stopped or Faulted (no session, as FleetRuntime's reestablishment requires)
        // may start a capture. Any other state means a session is still running and has to be
        // stopped first.
        FleetRuntimeState initialState = fleet.State;
        if (initialState is not (FleetRuntimeState.Idle or FleetRuntimeState.Stopped or FleetRuntimeState.Faulted))
            throw new InvalidOperationException($"当前车队状态为{fleet.State}，请先停止会话再建立布局。{fleet.LastError}");

        // Success is detected by a change in reference, not by state, so a setup left over from an
        // earlier run is not taken as the new layout.
        FleetSetup previousSetup = fleet.Setup;
        bool requested = false;
        bool stopRequested = false;
        // One clock covers both the pending wait and the capture wait, so both five-second limits
        // measure the total time; for example, if the request stays pending for 3 s, only 2 s
        // remain for the capture.
        Stopwatch waitClock = Stopwatch.StartNew();
        try
        {
            fleet.RequestReestablishLayout();
            while (true)
            {
                // The first check happens only after one tick, which gives the runtime a turn to
                // pick up the request.
                yield return true;
                if (!ReferenceEquals(pilot.Fleet, fleet))
                    throw new InvalidOperationException("采集期间车队循环已退出或重新创建。");
                if (fleet.IsLayoutReestablishmentPending)
                {
                    if (waitClock.Elapsed.TotalSeconds >= 5.0)
                        throw new TimeoutException("建队请求超过5秒未处理，请检查本车车队循环。");
                }
                else
                {
                    // The state is read once, so every check in this pass uses the same value.
                    var finalState = fleet.State;
                    Diagnostics?.Record(nameof(EstablishFleetLayout), 0, null, null, null,
                        "", "", "Body", null, "Sample", null, null, null,
                        null, null, false, null);
                    if (finalState == FleetRuntimeState.Faulted)
                        throw new InvalidOperationException($"建立车队布局失败：{fleet.LastError}");
                    // A non-null setup that is a different object from the snapshot means the
                    // layout was established; stopRequested suppresses the stop in finally so the
                    // new session is kept.
                    if (fleet.Setup is not null && !ReferenceEquals(fleet.Setup, previousSetup))
                    {
                        stopRequested = true;
                        Diagnostics?.Record(nameof(EstablishFleetLayout), 0, null,
                            null, fleet.Layout.FollowerPoseInFleet, "", "", "Body", null, "LayoutEstablished", null, null, null,
                            null, null, false, null);
                        break;
                    }
                    if (finalState == FleetRuntimeState.Capturing)
                        requested = true;
                    // Stopped before Capturing has been seen is still treated as waiting, for
                    // example when the run started from Stopped.
                    if (finalState == FleetRuntimeState.Stopped && requested)
                        throw new OperationCanceledException("车队布局采集已被停止。");
                    // While waiting, only Idle, Stopped, Reestablishing and Capturing are
                    // tolerated; any other state aborts.
                    if (finalState is not FleetRuntimeState.Idle and not FleetRuntimeState.Stopped and not FleetRuntimeState.Reestablishing &&
                        finalState != FleetRuntimeState.Capturing)
                        throw new InvalidOperationException($"采集期间车队状态被切换为{finalState}。");
                    if (waitClock.Elapsed.TotalSeconds >= 5.0)
                        throw new TimeoutException("等待车队布局超过5秒，请检查两车循环、停稳反馈和两腿检测。");
                }
            }
        }
        finally
        {
            // Runs on any exception, on timeout, or when the consumer disposes the enumerator
            // early; it is skipped only after success.
            if (!stopRequested)
                fleet.RequestStop();
        }
    }
}
