/*
 * Runs one motor-control cycle for a parking cart on each Operation call. It reads hardware
 * feedback, chooses which input owns the chassis (the physical transmitter, the fleet transmitter,
 * a virtual command or none), turns that input into wheel or arm targets, and writes them back.
 * Private fields carry the re-arm state machines, the latched fault and the owning source from one
 * cycle to the next, while everything else is shared through `cart`. Each cycle runs BeginCycle,
 * PrepareControl, TryProcessControlSource and CanContinueChassis, then the steering and
 * speed-limit updates. Any early return still runs CompleteCycle, which sends targets, and then
 * PublishClampReply.
 */
using System;
using System.Diagnostics;
using CommonUsage.Chassis;
using CartActivator;
using MDCSToolBox.Medulla.Chassis;
using ParkingRobot.IO;
using VehicleMotionControl.Primitives;

namespace MedullaAdapter
{
    /// <summary>
    /// Some fields (_source, the re-arm timers, _fault) persist between Operation calls, so each
    /// cycle depends on the ones before it. Fields that BeginCycle resets hold only the current
    /// cycle's results.
    /// </summary>
    public class MotorRoutine : LadderLogic<ParkingCartDefinition>
    {
        /// <summary>
        /// StartedAt is the cycle's start stamp and ElapsedSeconds the real time since the previous
        /// cycle. SolverStepSeconds is the clamped step given to the motion solver and the
        /// speed-limit ramp.
        /// </summary>
        private readonly record struct CycleStep(long StartedAt, double ElapsedSeconds, double SolverStepSeconds);
        /// <summary>
        /// FleetTransmitter is the handset with SB set to the shared fleet group; Transmitter is
        /// the same handset addressed to this car alone.
        /// </summary>
        private enum ControlSource { None, Transmitter, Virtual, FleetTransmitter }
        /// <summary>
        /// Any timestamp older than this many seconds is stale. This covers transmitter frames,
        /// virtual commands, the reset-input window, and the cycle itself when it is checked again
        /// after solving.
        /// </summary>
        private const double CommandLifetimeSeconds = 0.2;
        /// <summary>
        /// How long SA must stay on, with sticks centered, before a fleet or single-car re-arm
        /// completes.
        /// </summary>
        private const double FleetRearmDelaySeconds = 0.3;
        /// <summary>
        /// These are compared for exact equality with raw stick readings, not with dead-zoned
        /// values.
        /// </summary>
        private const int JoystickRawLow = 353;
        private const int JoystickRawHigh = 1694;

        /// <summary>
        /// Any change between two owners passes through None, because TrySelectControlSource
        /// returns false on the cycle that releases the old owner.
        /// </summary>
        private ControlSource _source = ControlSource.None;
        /// <summary>
        /// Stays 0 until the first cycle; BeginCycle uses that to pick a default 0.05 s solver
        /// step.
        /// </summary>
        private long _lastCycleTimestamp;
        /// <summary>
        /// Once this latched fault text is set, StopOutputs shows it instead of any newer reason
        /// and ExecuteManual refuses to drive. Only TryClearManualControl clears it.
        /// </summary>
        private string _fault;
        /// <summary>
        /// Set when the fleet transmitter loses its frame while owning output. While it is true,
        /// HoldFleetUntilRearmed holds every cycle until the operator re-arms the fleet or falls
        /// back to one car.
        /// </summary>
        private bool _fleetRearmRequired;
        /// <summary>
        /// Becomes true once SA is seen off during a fleet hold; the fleet re-arm needs an SA
        /// off-then-on edge, not just SA on.
        /// </summary>
        private bool _fleetSaOffObserved;
        /// <summary>
        /// Set when the fleet owner sees SA turned off on a live frame. It forces the next source
        /// to None, so the fleet is released cleanly instead of being held for re-arm.
        /// </summary>
        private bool _fleetReleaseRequested;
        /// <summary>
        /// Start of the fleet SA-on timer; 0 means the timer is not running.
        /// </summary>
        private long _fleetSaOnSince;
        /// <summary>
        /// WaitForSaOff needs SA off. WaitForStableSaOn needs SA on with centered sticks for
        /// FleetRearmDelaySeconds. WaitForNeutral and WaitForInput follow a manual reset and let
        /// centered sticks, then a real stick input, re-authorize control without cycling SA.
        /// </summary>
        private enum RemoteRearm { None, WaitForSaOff, WaitForStableSaOn, WaitForNeutral, WaitForInput }
        private RemoteRearm _remoteRearm = RemoteRearm.None;
        /// <summary>
        /// Start of the single-car stable-SA-on timer; 0 when it is not running.
        /// </summary>
        private long _remoteSaOnSince;
        /// <summary>
        /// Newest frame stamp accepted during reset handling. An older frame, or one more than
        /// CommandLifetimeSeconds after it, ends the reset-input window.
        /// </summary>
        private long _lastResetRemoteFrame;
        /// <summary>
        /// Direction switch and drive mode recorded at the last neutral check; a change in either
        /// sends the reset path back to checking for neutral.
        /// </summary>
        private (BasicCartDefinition.TransmitterState Direction, ParkingCartDefinition.ManualControlMode Mode) _resetNeutralMode;
        /// <summary>
        /// Last LastManualResetSentAt value seen; any different value from the hardware counts as a
        /// new manual reset.
        /// </summary>
        private long _observedManualResetAt;
        /// <summary>
        /// This cycle's reset acknowledgement result, which SendCycleTargets needs to finish the
        /// reset handoff.
        /// </summary>
        private bool _resetAcknowledged;
        /// <summary>
        /// True when the physical or virtual transmitter owns this cycle; only then are
        /// _localArmTargets written to the hardware.
        /// </summary>
        private bool _localManualThisCycle;
        private (float LeftTarget, float RightTarget) _localArmTargets;
        /// <summary>
        /// Id of C's clamp request, or 0 when C has not allowed clamp motion this cycle.
        /// </summary>
        private int _clampRequestId;
        /// <summary>
        /// Clamp reply decision, refined during the cycle. PublishClampReply overrides it with
        /// higher-ranked conditions while the request is open.
        /// </summary>
        private ClampDecision _clampDecision;
        /// <summary>
        /// Arm speeds accepted from C for _clampRequestId. Null unless the request was accepted
        /// this cycle and outputs were not stopped afterwards.
        /// </summary>
        private (float LeftTarget, float RightTarget)? _acceptedClampTargets;
        private readonly ControlCycleTiming _cycleTiming = new();
        private readonly DiffSteerController _diffSteer = new();
        private readonly ManualDriveController _manualDrive = new();
        private readonly WheelOdomPublisher _wheelOdom = new();

        /// <summary>
        /// iteration is used only for the wheel-speed diagnostic record.
        /// </summary>
        public override void Operation(int iteration)
        {
            // Set only when a fleet setpoint passes every check this cycle. Otherwise
            // CompleteCycle clears the fleet fields.
            bool fleetCommandPublished = false;
            CycleStep Step = BeginCycle();
            try
            {
                // A false from any stage ends the cycle's control work here; the finally block
                // still sends targets and the clamp reply.
                if (!PrepareControl(Step.StartedAt)) return;
                if (!TryProcessControlSource(Step.StartedAt, Step.SolverStepSeconds, ref fleetCommandPublished, out ControlSource next)) return;
                if (!CanContinueChassis(next, fleetCommandPublished)) return;
                // Diff steering and the send-speed ramp run only when no C clamp command was
                // handled and chassis motion is allowed.
                _diffSteer.Update(cart, Step.ElapsedSeconds);
                UpdateSendSpeedLimit(Step.SolverStepSeconds);
            }
            catch (Exception ex)
            {
                // A failure restarts the fleet SA-on timer and drops local arm output for this
                // cycle. SteeringFeedback is kept because ProcessClampCommandFromC sets it just
                // before refreshing steering feedback, so a throw there reports that cause. The
                // fault latches only when a source owned output.
                _fleetSaOnSince = 0;
                _localManualThisCycle = false;
                if (_clampDecision != ClampDecision.SteeringFeedback) _clampDecision = ClampDecision.MotionFault;
                StopOutputs("运动执行失败：" + ex.Message, _source != ControlSource.None);
            }
            finally
            {
                // The nested finally sends the clamp reply even if completing the cycle throws.
                try { CompleteCycle(iteration, Step.StartedAt, Step.ElapsedSeconds, fleetCommandPublished); }
                finally { PublishClampReply(); }
            }
        }
        /// <summary>
        /// Clears every per-cycle result before any input is read. A stage that returns early
        /// therefore leaves Waiting, no clamp targets and no local arm targets, rather than last
        /// cycle's values.
        /// </summary>
        private CycleStep BeginCycle()
        {
            _resetAcknowledged = false;
            _localManualThisCycle = false;
            _localArmTargets = default;
            // Clamp requests count only while C allows clamp motion; otherwise the id is 0 and the
            // reply is Waiting with id 0.
            _clampRequestId = cart.ClampMotionAllowedFromC ? cart.ClampRequestId : 0;
            _clampDecision = ClampDecision.Waiting;
            _acceptedClampTargets = null;
            // Fleet setpoints belong to the current SC cycle and must not persist if this loop stalls or exits.
            cart.MultiVehicleRemoteManualEnabled = false;
            long StartedAt = Stopwatch.GetTimestamp();
            // Example: if the previous cycle began 0.25 s ago, ElapsedSeconds is 0.25 but
            // SolverStepSeconds is 0.1; after 0.02 s both are 0.02. Diff steering and odometry get
            // the raw elapsed time, while the solver and the speed ramp get the clamped step.
            double ElapsedSeconds = _lastCycleTimestamp == 0 ? 0 : SecondsSince(_lastCycleTimestamp, StartedAt);
            double SolverStepSeconds = _lastCycleTimestamp == 0 ? 0.05
                : Math.Max(1e-6, Math.Min(0.1, ElapsedSeconds));
            _lastCycleTimestamp = StartedAt;
            _cycleTiming.Begin(StartedAt);
            return new CycleStep(StartedAt, ElapsedSeconds, SolverStepSeconds);
        }
        /// <summary>
        /// Refreshes feedback and the reset and re-arm state. It then refuses control during reset
        /// standby, during a fleet hold, or when command permission is missing.
        /// </summary>
        private bool PrepareControl(long cycleStartedAt)
        {
            long SnapshotAt = Stopwatch.GetTimestamp();
            // The feedback read time is recorded even if ReadFeedback throws. ControlStartTicks
            // marks where CompleteCycle starts measuring control time.
            try { cart.Hardware.ReadFeedback(_cycleTiming); }
            finally { long SnapshotReturnedAt = Stopwatch.GetTimestamp(); _cycleTiming.ReadFeedbackMs = ControlCycleTiming.Elapsed(SnapshotAt, SnapshotReturnedAt); _cycleTiming.ControlStartTicks = SnapshotReturnedAt; }
            // A reset seen in this feedback sets the re-arm state before UpdateTransmitterEnable
            // evaluates it.
            ObserveManualReset();
            _resetAcknowledged = cart.ObserveMotionResetAcknowledgement();
            UpdateTransmitterEnable();
            if (cart.MotionResetStandbyPending)
            {
                TryFinishResetStandby();
                return false;
            }
            // While the hold is active the clamp reply becomes FleetRearm. On the cycle the hold
            // ends, the flag is already cleared and the reply stays Waiting.
            if (HoldFleetUntilRearmed(cycleStartedAt))
            {
                if (_fleetRearmRequired) _clampDecision = ClampDecision.FleetRearm;
                return false;
            }

            cart.RecordWheelSpeedMotionAvailability();
            // Missing command permission latches a fault only if a source was driving; an idle
            // cart just waits.
            if (!HardwareAllowsCommands())
            {
                StopOutputs("硬件公共运动许可不可用。", _source != ControlSource.None);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Acts once per new manual-reset stamp, dropping the owning source and clearing fleet and
        /// virtual commands. If the physical transmitter was driving this car with full
        /// authorization (live frame, SA on, car selected, no fleet hold or fleet source, and no
        /// re-arm other than reset input), the operator resumes through WaitForNeutral using the
        /// sticks. Otherwise SA must be cycled, starting from WaitForSaOff.
        /// </summary>
        private void ObserveManualReset()
        {
            long SentAt = cart.Hardware.LastManualResetSentAt;
            if (SentAt == _observedManualResetAt) return;
            _observedManualResetAt = SentAt;
            bool wasAuthorizedDrive = IsTransmitterFrameCurrent() && cart.Transmitter_SA && IsLocalCarSelected() && !_fleetRearmRequired && _source != ControlSource.FleetTransmitter
                && (_remoteRearm == RemoteRearm.None || WaitingForResetInput);
            _remoteRearm = wasAuthorizedDrive ? RemoteRearm.WaitForNeutral : RemoteRearm.WaitForSaOff;
            // Only frames newer than this stamp are examined as post-reset stick input.
            _lastResetRemoteFrame = cart.LatestTransmitterTimestamp;
            _remoteSaOnSince = _fleetSaOnSince = 0;
            _fleetReleaseRequested = _fleetSaOffObserved = _fleetRearmRequired = false;
            _source = ControlSource.None;
            cart.TransmitterControlEnable = false;
            cart.ClumsyControl = false;
            ClearFleetManualCommand();
            cart.ClearVirtualManualCommand();
        }
        /// <summary>
        /// Keeps outputs stopped on every standby cycle. Standby ends only when all of these hold:
        /// no reset or emergency input is active, motion is allowed, the hardware reports
        /// standstill after the observed reset, and steering feedback lets manual control be
        /// cleared.
        /// </summary>
        private void TryFinishResetStandby()
        {
            StopOutputs();
            if (cart.ResetPressed || cart.ResetFromC || cart.ResetPressedFromM || cart.SimpleReset || cart.EmergencyPressed != 0
                || !HardwareAllowsMotion() || !cart.Hardware.HasResetStandstillFeedback(_observedManualResetAt)
                || !TryClearManualControl(_observedManualResetAt)) return;
            cart.MotionResetStandbyPending = false;
            // The current frame becomes the reset reference, so stick input must come from a later
            // frame.
            _lastResetRemoteFrame = cart.LatestTransmitterTimestamp;
            cart.MotionResetStatus = "本车已恢复待机，等待C清理复位前的任务";
            cart.CarStatu = cart.MotionResetStatus;
        }
        /// <summary>
        /// Runs the chosen source. During a pending reset handoff, only local manual control gets
        /// through. The out value lets CanContinueChassis decide whether C may run the clamp.
        /// </summary>
        private bool TryProcessControlSource(long cycleStartedAt, double solverStepSeconds, ref bool fleetCommandPublished, out ControlSource next)
        {
            if (!TrySelectControlSource(cycleStartedAt, out next, out ParkingCartDefinition.VirtualManualCommand command)) return false;
            // Only the Virtual source consumes a virtual command; any other choice clears it.
            if (next != ControlSource.Virtual) cart.ClearVirtualManualCommand();
            _localManualThisCycle = next is ControlSource.Transmitter or ControlSource.Virtual;
            if (_localManualThisCycle) _clampDecision = ClampDecision.ManualControl;
            if (cart.MotionResetPending && !_localManualThisCycle)
            {
                StopOutputs(cart.MotionResetStatus);
                return false;
            }

            if (next == ControlSource.FleetTransmitter)
            {
                fleetCommandPublished = TryPublishFleetTransmitterCommand(cycleStartedAt);
                if (!fleetCommandPublished) { StopOutputs("双车遥控输入无效或等待切档"); return false; }
                // For the fleet source, ClumsyControl stays on only at priority 0.
                cart.ClumsyControl = CartDefinition.currentPriority == 0;
                cart.CarStatu = "双车遥控：发布车队速度，执行C层轮组目标";
            }
            else if (next == ControlSource.Transmitter)
            {
                if (!ProcessTransmitter(cycleStartedAt, solverStepSeconds)) return false;
            }
            else if (next == ControlSource.Virtual)
            {
                if (!ProcessVirtual(command, cycleStartedAt, solverStepSeconds)) return false;
            }
            else cart.CarStatu = "正常运行";

            return true;
        }
        /// <summary>
        /// When no local source owns the chassis, C's clamp command is handled first; accepting or
        /// rejecting it ends the cycle. Without motion permission under a drive-arm interlock, a
        /// published fleet command only stops the chassis, so the fleet fields survive
        /// CompleteCycle. Other refusals stop everything and latch a fault only if a source owned
        /// output and the cause is not the interlock.
        /// </summary>
        private bool CanContinueChassis(ControlSource next, bool fleetCommandPublished)
        {
            if ((next == ControlSource.None || next == ControlSource.FleetTransmitter) && ProcessClampCommandFromC()) return false;
            if (HardwareAllowsMotion()) return true;
            if (fleetCommandPublished && cart.Hardware.DriveArmInterlockActive) { StopChassisOutputs(); cart.CarStatu = cart.DriveArmInterlockStatus; }
            else StopOutputs(cart.Hardware.DriveArmInterlockActive ? cart.DriveArmInterlockStatus : "底盘运动许可或舵角PID不可用。", _source != ControlSource.None && !cart.Hardware.DriveArmInterlockActive);
            return false;
        }
        /// <summary>
        /// Measures control time and clears unpublished fleet fields. It then updates body velocity
        /// and odometry with the raw elapsed time. A failure stops outputs, but targets are still
        /// sent from the finally block.
        /// </summary>
        private void CompleteCycle(int iteration, long cycleStartedAt, double elapsedSeconds, bool fleetCommandPublished)
        {
            long ControlReturnedAt = Stopwatch.GetTimestamp();
            _cycleTiming.ControlMs = ControlCycleTiming.Elapsed(_cycleTiming.ControlStartTicks, ControlReturnedAt);
            long FeedbackStartedAt = Stopwatch.GetTimestamp();
            try
            {
                if (!fleetCommandPublished) ClearFleetManualCommand();
                cart.UpdateActualBodyVelocity();
                _wheelOdom.Update(cart, elapsedSeconds);
            }
            catch (Exception ex)
            {
                _localManualThisCycle = false;
                _clampDecision = ClampDecision.MotionFault;
                StopOutputs("运动反馈或诊断发布失败：" + ex.Message, _source != ControlSource.None);
            }
            finally { _cycleTiming.FeedbackPublishMs = ControlCycleTiming.Elapsed(FeedbackStartedAt, Stopwatch.GetTimestamp()); SendCycleTargets(iteration, cycleStartedAt); }
        }
        /// <summary>
        /// Writes this cycle's targets, then finishes a pending reset handoff, posts operator
        /// status and records optional diagnostics. Cycle timing always ends.
        /// </summary>
        private void SendCycleTargets(int iteration, long cycleStartedAt)
        {
            try
            {
                _cycleTiming.TargetSendStartTicks = Stopwatch.GetTimestamp();
                // ObserveManualReset runs again after the write, so a new reset stamp seen here
                // takes effect before the handoff check compares LastManualResetSentAt.
                try { cart.Hardware.WriteTargets(_localManualThisCycle ? _localArmTargets : null, _clampRequestId, _acceptedClampTargets); ObserveManualReset(); }
                finally { _cycleTiming.TargetSendMs = ControlCycleTiming.Elapsed(_cycleTiming.TargetSendStartTicks, Stopwatch.GetTimestamp()); }
                // The handoff ends only when the acknowledged sequence matches, standby is over,
                // and neither local manual nor C clamp motion is active. There must also be no
                // emergency, motion must be allowed, and no newer manual reset may have been sent.
                if (_resetAcknowledged && !cart.MotionResetStandbyPending && !_localManualThisCycle && cart.MotionResetPending
                    && cart.Hardware.LastManualResetSentAt == _observedManualResetAt
                    && cart.MotionResetSupported && cart.MotionResetAcknowledgedSequence == cart.MotionResetSequence && !cart.ClampMotionAllowedFromC
                    && cart.EmergencyPressed == 0 && HardwareAllowsMotion())
                {
                    cart.MotionResetPending = false;
                    cart.MotionResetStatus = "复位交接完成，已恢复待机";
                }
                (OperatorCondition ArmCondition, string Message) = cart.ReadOperatorStatus();
                bool PreserveArmFault = _clampDecision is ClampDecision.MotionFault or ClampDecision.SteeringFeedback;
                // Operator status replaces the cart status, except that an arm-interlock message
                // does not overwrite this cycle's motion or steering-feedback fault.
                if (Message != null && (ArmCondition != OperatorCondition.ArmInterlock || !PreserveArmFault)) cart.CarStatu = Message;
                try
                {
                    if (cart.WheelSpeedDiagnosticEnabled)
                    {
                        long StartedAt = Stopwatch.GetTimestamp();
                        _cycleTiming.BeforeSnapshotTicks = StartedAt;
                        _cycleTiming.BeforeSnapshotMs = ControlCycleTiming.Elapsed(cycleStartedAt, StartedAt);
                        try { cart.RecordWheelSpeedDiagnostic(iteration, _source.ToString(), _manualDrive.Preparation.ToString(), _fleetRearmRequired, _fleetSaOffObserved, _cycleTiming); }
                        finally { _cycleTiming.SnapshotMs = ControlCycleTiming.Elapsed(StartedAt, Stopwatch.GetTimestamp()); }
                    }
                }
                catch (Exception ex)
                {
                    _clampDecision = ClampDecision.MotionFault;
                    StopOutputs("运动反馈或诊断发布失败：" + ex.Message, _source != ControlSource.None);
                    // After a diagnostic failure, targets are written again with no local arm
                    // targets and no accepted clamp targets, only the request id.
                    cart.Hardware.WriteTargets(null, _clampRequestId);
                }
            }
            finally { _cycleTiming.End(Stopwatch.GetTimestamp()); }
        }
        /// <summary>
        /// Picks the next owner: a transmitter holding priority focus first, then a current virtual
        /// command, else None. A pending fleet release forces None. Leaving an owner costs at least
        /// one cycle, because the method returns false whether or not the clear succeeded, so a new
        /// owner is taken only later.
        /// </summary>
        private bool TrySelectControlSource(long now, out ControlSource next, out ParkingCartDefinition.VirtualManualCommand command)
        {
            ControlSource TransmitterSource = _fleetReleaseRequested ? ControlSource.None : ReadTransmitterSource();
            // The single-car transmitter must win testPriority(5, "TransmitterMode"). The fleet
            // transmitter needs priority 0 or below and no pending reset handoff.
            bool TransmitterOwnsFocus = TransmitterSource == ControlSource.Transmitter
                ? CartDefinition.testPriority(5, "TransmitterMode")
                : TransmitterSource == ControlSource.FleetTransmitter && !cart.MotionResetPending && CartDefinition.currentPriority <= 0;
            command = cart.LatestVirtualManualCommand;
            next = _fleetReleaseRequested ? ControlSource.None : TransmitterOwnsFocus ? TransmitterSource
                : IsVirtualCommandCurrent(command, now) ? ControlSource.Virtual : ControlSource.None;
            if (_source != ControlSource.None && next != _source)
            {
                if (TryClearManualControl()) { _source = ControlSource.None; _fleetReleaseRequested = false; cart.CarStatu = "遥控已退出"; }
                return false;
            }
            if (next != ControlSource.None)
            {
                // Arm work needs arm readiness instead of chassis motion. The fleet source uses
                // HardwareAllowsFleetCommands, which also passes under a drive-arm interlock if
                // arms are ready.
                bool NeedsArms = next == ControlSource.Transmitter && cart.Transmitter_SD == BasicCartDefinition.TransmitterState.ArmWorkMode
                    || next == ControlSource.Virtual && command.ArmSpeed != 0;
                bool MotionReady = NeedsArms ? HardwareAllowsArms()
                    : next == ControlSource.FleetTransmitter ? HardwareAllowsFleetCommands() : HardwareAllowsMotion();
                if (!MotionReady)
                {
                    // The fault latches only when a source owned output and either arms were
                    // needed or the cause is not the interlock.
                    StopOutputs(cart.Hardware.DriveArmInterlockActive ? cart.DriveArmInterlockStatus : NeedsArms ? "夹臂等待有效反馈或使能" : "底盘运动许可或舵角PID不可用。",
                        _source != ControlSource.None && (NeedsArms || !cart.Hardware.DriveArmInterlockActive));
                    return false;
                }
            }
            // On takeover from None, outputs are stopped first. Local sources then hand output to
            // the new motion path when its adapter exists. The fleet source instead takes the
            // measured steering angles as targets.
            if (next != ControlSource.None && _source == ControlSource.None)
            {
                StopOutputs();
                _source = next;
                cart.NewMotionOwnsOutput = next != ControlSource.FleetTransmitter && cart.NewMotionAdapter != null;
                if (next == ControlSource.FleetTransmitter)
                {
                    cart.RequireFreshSteeringFeedback();
                    (cart.ThLeftFront, cart.ThLeftRear, cart.ThRightFront, cart.ThRightRear)
                        = (cart.ActualThLeftFront, cart.ActualThLeftRear, cart.ActualThRightFront, cart.ActualThRightRear);
                }
            }
            // ClumsyControl stays on only with no source and priority 0.
            cart.ClumsyControl = next == ControlSource.None && CartDefinition.currentPriority == 0;
            return true;
        }
        /// <summary>
        /// Maintains TransmitterControlEnable and the single-car re-arm state from the newest
        /// frame. Trace: SA off with centered sticks gives WaitForStableSaOn; SA on with sticks
        /// still centered starts _remoteSaOnSince, and 0.3 s later AuthorizeRemote enables control.
        /// SA on with off-center sticks, or while in WaitForSaOff, only resets the timer.
        /// </summary>
        private void UpdateTransmitterEnable()
        {
            long frameAt = cart.LatestTransmitterTimestamp, now = Stopwatch.GetTimestamp();
            bool frameCurrent = cart.TransmitterConnected && IsRecent(frameAt, now);
            // While the fleet owns output, SA off on a live frame requests a clean release. A lost
            // frame with no such request forces a fleet hold instead.
            if (_source == ControlSource.FleetTransmitter && !_fleetRearmRequired)
            {
                if (frameCurrent && !cart.Transmitter_SA) _fleetReleaseRequested = true;
                if (!frameCurrent && !_fleetReleaseRequested) _fleetRearmRequired = true;
            }
            // Losing the frame or SA while any transmitter owns output restarts the single-car
            // path at WaitForSaOff.
            if ((_source == ControlSource.Transmitter || _source == ControlSource.FleetTransmitter) && (!frameCurrent || !cart.Transmitter_SA))
            {
                _remoteRearm = RemoteRearm.WaitForSaOff;
                _remoteSaOnSince = 0;
            }
            if (_fleetRearmRequired) { cart.TransmitterControlEnable = false; return; }
            bool saCurrent = frameCurrent && cart.Transmitter_SA;
            // With no re-arm pending and SA current, enabling goes through TriggerOnce with a 300
            // argument. Losing SA disables control immediately on the next line.
            TriggerOnce(saCurrent && _remoteRearm == RemoteRearm.None, 300, () => cart.TransmitterControlEnable = true);
            if (_remoteRearm == RemoteRearm.None) { if (!saCurrent) cart.TransmitterControlEnable = false; return; }

            cart.TransmitterControlEnable = false;
            // After a manual reset, each newer frame within CommandLifetimeSeconds of the last
            // accepted one keeps the reset-input window open. A gap, an older frame, SA off or
            // another car selected drops to WaitForSaOff. Stick input is not examined during reset
            // standby.
            if (WaitingForResetInput)
            {
                if (saCurrent && IsLocalCarSelected() && frameAt >= _lastResetRemoteFrame && SecondsSince(_lastResetRemoteFrame, frameAt) < CommandLifetimeSeconds)
                {
                    if (frameAt > _lastResetRemoteFrame) { _lastResetRemoteFrame = frameAt; if (!cart.MotionResetStandbyPending) ObserveResetStickInput(); }
                    return;
                }
                _remoteRearm = RemoteRearm.WaitForSaOff;
            }
            if (!frameCurrent || !cart.Transmitter_SA)
            {
                // Going straight to WaitForStableSaOn needs a live frame with centered sticks;
                // otherwise the state becomes WaitForNeutral.
                _remoteRearm = frameCurrent && RemoteSticksCentered() ? RemoteRearm.WaitForStableSaOn : RemoteRearm.WaitForNeutral;
                _remoteSaOnSince = 0;
            }
            else if (!cart.MotionResetStandbyPending && !_fleetReleaseRequested && _remoteRearm == RemoteRearm.WaitForStableSaOn && RemoteSticksCentered())
            {
                if (_remoteSaOnSince == 0) _remoteSaOnSince = now;
                if (SecondsSince(_remoteSaOnSince, now) >= FleetRearmDelaySeconds) AuthorizeRemote();
            }
            else _remoteSaOnSince = 0;
        }
        /// <summary>
        /// True in the two states of the post-reset stick path.
        /// </summary>
        private bool WaitingForResetInput => _remoteRearm is RemoteRearm.WaitForNeutral or RemoteRearm.WaitForInput;
        /// <summary>
        /// A two-step check on a usable post-reset frame. First the sticks must be centered for the
        /// current direction and mode, which moves to WaitForInput. Then a real input in that same
        /// direction and mode authorizes control. A change of direction or mode, or an unusable
        /// frame, restarts the neutral check.
        /// </summary>
        private void ObserveResetStickInput()
        {
            ParkingCartDefinition.ManualControlMode? FrameMode = ManualDriveController.ReadTransmitterMode(cart);
            var Direction = cart.Transmitter_SD;
            bool DirectionAllowsDrive = Direction is BasicCartDefinition.TransmitterState.BaseWorkMode or BasicCartDefinition.TransmitterState.ArmWorkMode;
            bool FrameUsable = FrameMode is not null && DirectionAllowsDrive && cart.EmergencyPressed == 0 && HardwareAllowsMotion()
                && double.IsFinite(cart.TransmitterRightJoystickValX) && double.IsFinite(cart.TransmitterRightJoystickValY) && double.IsFinite(cart.TransmitterLeftJoystickValX);
            if (!FrameUsable) { _remoteRearm = RemoteRearm.WaitForNeutral; return; }
            if (_remoteRearm == RemoteRearm.WaitForNeutral || _resetNeutralMode.Direction != Direction || _resetNeutralMode.Mode != FrameMode.Value)
            {
                _resetNeutralMode = (Direction, FrameMode.Value);
                _remoteRearm = RemoteSticksCentered() ? RemoteRearm.WaitForInput : RemoteRearm.WaitForNeutral;
                return;
            }
            bool DriveInput;
            // In base direction any nonzero twist counts. In arm direction only right-stick X with
            // left-stick X centered counts, the same combination ProcessTransmitter uses for arm
            // commands.
            if (Direction != BasicCartDefinition.TransmitterState.ArmWorkMode)
            {
                Twist2D ResetTwist = ManualDriveController.ReadTransmitterTwist(cart, FrameMode.Value, cart.MaxManualAngularSpeed);
                DriveInput = !(ResetTwist.VxMetersPerSecond == 0 && ResetTwist.VyMetersPerSecond == 0 && ResetTwist.OmegaRadiansPerSecond == 0);
            }
            else DriveInput = ManualDriveController.DeadZone(cart.TransmitterLeftJoystickValX) == 0
                && ManualDriveController.DeadZone(cart.TransmitterRightJoystickValX) != 0;
            if (DriveInput) AuthorizeRemote();
        }
        /// <summary>
        /// Ends any single-car re-arm and enables the transmitter at once.
        /// </summary>
        private void AuthorizeRemote() { _remoteRearm = RemoteRearm.None; _remoteSaOnSince = 0; cart.TransmitterControlEnable = true; }
        /// <summary>
        /// Checks the right stick's X and Y and the left stick's X after the dead zone; left-stick
        /// Y is not checked.
        /// </summary>
        private bool RemoteSticksCentered()
            => ManualDriveController.DeadZone(cart.TransmitterRightJoystickValX) == 0
                && ManualDriveController.DeadZone(cart.TransmitterRightJoystickValY) == 0
                && ManualDriveController.DeadZone(cart.TransmitterLeftJoystickValX) == 0;
        private bool IsTransmitterFrameCurrent()
        {
            if (!cart.TransmitterConnected) return false;
            long frameAt = cart.LatestTransmitterTimestamp, now = Stopwatch.GetTimestamp();
            return IsRecent(frameAt, now);
        }
        /// <summary>
        /// Returns true on every cycle of a fleet hold, with outputs stopped. Both exits need a
        /// live frame in base direction with a readable mode and centered sticks. With SA off and
        /// SB on a single car, control falls back to single-car WaitForStableSaOn. With SB on the
        /// fleet group, SA must go off, then stay on for FleetRearmDelaySeconds. Either exit waits
        /// until TryClearManualControl succeeds.
        /// </summary>
        private bool HoldFleetUntilRearmed(long now)
        {
            if (!_fleetRearmRequired) return false;
            cart.TransmitterControlEnable = false;
            cart.ClearVirtualManualCommand();
            StopOutputs("双车遥控已中断：关闭SA、摇杆回中，再打开SA重新使能");
            bool neutralSharedGroup = IsTransmitterFrameCurrent() && cart.Transmitter_SD == BasicCartDefinition.TransmitterState.BaseWorkMode
                && ManualDriveController.ReadTransmitterMode(cart).HasValue && RemoteSticksCentered();
            if (neutralSharedGroup && !cart.Transmitter_SA && (cart.Transmitter_SB == BasicCartDefinition.TransmitterState.BaseWorkMode
                    || cart.Transmitter_SB == BasicCartDefinition.TransmitterState.ArmWorkMode)
                && cart.EmergencyPressed == 0 && HardwareAllowsMotion() && CartDefinition.currentPriority <= 0)
            {
                if (!TryClearManualControl()) return true;
                _source = ControlSource.None;
                _fleetSaOffObserved = _fleetRearmRequired = false;
                _fleetSaOnSince = 0;
                _remoteRearm = RemoteRearm.WaitForStableSaOn;
                cart.CarStatu = "双车遥控已退出，等待单车重新使能";
                return true;
            }
            // Leaving neutral or the fleet group forgets the SA-off edge, so the off-then-on
            // sequence must start over.
            if (!neutralSharedGroup || cart.Transmitter_SB != BasicCartDefinition.TransmitterState.FcsWorkMode)
            {
                _fleetSaOffObserved = false;
                _fleetSaOnSince = 0;
                return true;
            }
            if (!cart.Transmitter_SA) { _fleetSaOffObserved = true; _fleetSaOnSince = 0; return true; }
            if (!_fleetSaOffObserved) return true;
            // Losing motion permission or priority restarts the SA-on timer.
            if (!HardwareAllowsMotion() || CartDefinition.currentPriority > 0)
            { _fleetSaOnSince = 0; return true; }

            cart.RequireFreshSteeringFeedback();
            if (_fleetSaOnSince == 0) _fleetSaOnSince = now;
            if (SecondsSince(_fleetSaOnSince, now) < FleetRearmDelaySeconds) return true;
            if (!TryClearManualControl()) return true;
            _fleetSaOffObserved = _fleetRearmRequired = false;
            _fleetSaOnSince = 0;
            AuthorizeRemote();
            cart.CarStatu = "双车遥控已重新使能，等待C层新目标";
            return true;
        }

        /// <summary>
        /// SB picks the target. FcsWorkMode means the fleet, BaseWorkMode selects car 1 and
        /// ArmWorkMode selects car 2; a frame addressed to the other car gives None.
        /// </summary>
        private ControlSource ReadTransmitterSource()
        {
            if (!cart.TransmitterControlEnable || !cart.Transmitter_SA || !IsTransmitterFrameCurrent()) return ControlSource.None;
            if (cart.Transmitter_SB == BasicCartDefinition.TransmitterState.FcsWorkMode) return ControlSource.FleetTransmitter;
            return IsLocalCarSelected() ? ControlSource.Transmitter : ControlSource.None;
        }
        private bool IsLocalCarSelected() => cart.Transmitter_SB == BasicCartDefinition.TransmitterState.BaseWorkMode && cart.CarNum == 1
            || cart.Transmitter_SB == BasicCartDefinition.TransmitterState.ArmWorkMode && cart.CarNum == 2;
        /// <summary>
        /// A virtual command counts only under a positive priority matching both the current
        /// priority number and name, and only within CommandLifetimeSeconds of its timestamp.
        /// </summary>
        private static bool IsVirtualCommandCurrent(ParkingCartDefinition.VirtualManualCommand command, long now)
            => command is not null && command.Priority > 0 && command.Priority == CartDefinition.currentPriority
                && command.PriorityName == CartDefinition.currentPriorityDesc && IsRecent(command.Timestamp, now);
        /// <summary>
        /// Stops all output and copies the measured steering angles into the targets. It fails,
        /// leaving the cart stopped, while any measured angle is NaN or infinite. Success releases
        /// the new motion path, resets the input mode and clears the latched fault. The optional
        /// stamp asks for steering feedback received after that reset.
        /// </summary>
        private bool TryClearManualControl(long steeringReceivedAfter = 0)
        {
            cart.ClearVirtualManualCommand();
            StopOutputs();
            cart.RequireFreshSteeringFeedback(steeringReceivedAfter);
            if (!Finite(cart.ActualThLeftFront) || !Finite(cart.ActualThLeftRear)
                || !Finite(cart.ActualThRightFront) || !Finite(cart.ActualThRightRear))
            { cart.CarStatu = "退出遥控等待有效舵角反馈，保持停车"; return false; }
            (cart.ThLeftFront, cart.ThLeftRear, cart.ThRightFront, cart.ThRightRear)
                = (cart.ActualThLeftFront, cart.ActualThLeftRear, cart.ActualThRightFront, cart.ActualThRightRear);
            cart.NewMotionOwnsOutput = false;
            _manualDrive.ResetInputMode();
            _fault = null;
            return true;
        }

        /// <summary>
        /// Base direction drives the chassis through ExecuteManual. Any other direction stops the
        /// chassis and returns false, so only the arm targets set below reach the hardware, through
        /// _localArmTargets in SendCycleTargets. Arm speed is read only while left-stick X is
        /// centered and no fault is latched.
        /// </summary>
        private bool ProcessTransmitter(long cycleStartedAt, double solverStepSeconds)
        {
            if (!TryGetStableTransmitterMode(cycleStartedAt, out ParkingCartDefinition.ManualControlMode mode)) return false;
            UpdateTransmitterSpeed();
            if (cart.Transmitter_SD == BasicCartDefinition.TransmitterState.BaseWorkMode)
            {
                cart.SpeedLArm = cart.SpeedRArm = 0;
                Twist2D TransmitterTwist = ManualDriveController.ReadTransmitterTwist(cart, mode, cart.MaxManualAngularSpeed);
                return ExecuteManual(mode, TransmitterTwist, cycleStartedAt, solverStepSeconds, null);
            }
            StopOutputs("底盘停止驾驶");
            if (cart.Transmitter_SD == BasicCartDefinition.TransmitterState.ArmWorkMode
                && ManualDriveController.DeadZone(cart.TransmitterLeftJoystickValX) == 0 && _fault == null)
            {
                if (!HardwareAllowsArms()) { StopOutputs("夹臂等待有效反馈或使能", true); return false; }
                float ArmSpeed = (float)ManualDriveController.DeadZone(cart.TransmitterRightJoystickValX) * cart.ManualArmSpeedFac;
                if (!Finite(ArmSpeed)) throw new ArgumentException("夹臂速度无效。");
                int ArmChannel = cart.ManualArmSelect;
                // Example: a dead-zoned right-stick X of 0.5 with ManualArmSpeedFac 0.4 gives
                // ArmSpeed 0.2. Channel 0 gives (-0.2, 0.2), channel 1 (-0.2, 0) and channel 2 (0,
                // 0.2); any other channel gives (0, 0) plus an error status.
                _localArmTargets = (ArmChannel is 0 or 1 ? -ArmSpeed : 0, ArmChannel is 0 or 2 ? ArmSpeed : 0);
                (cart.SpeedLArm, cart.SpeedRArm) = _localArmTargets;
                if (ArmChannel is < 0 or > 2) cart.CarStatu = "夹臂遥控选择无效，仅支持0、1、2";
            }
            return false;
        }
        /// <summary>
        /// Turns the sticks into a fleet setpoint rather than driving wheels locally. A non-base
        /// direction or a zero safety limit refuses with a clamp decision. After solving, the cycle
        /// must still be within CommandLifetimeSeconds of its start, fleet commands must be
        /// allowed, and the same input must be current before the four fleet fields are written.
        /// </summary>
        private bool TryPublishFleetTransmitterCommand(long cycleStartedAt)
        {
            if (_fault != null || !TryGetStableTransmitterMode(cycleStartedAt, out ParkingCartDefinition.ManualControlMode mode)) return false;
            UpdateTransmitterSpeed();
            if (cart.Transmitter_SD != BasicCartDefinition.TransmitterState.BaseWorkMode)
            { _clampDecision = ClampDecision.FleetDriveMode; return false; }
            RequireNonnegative(cart.ThresSpeed, "安全限速");
            if (cart.ThresSpeed == 0) { _clampDecision = ClampDecision.SpeedLimit; return false; }
            cart.RequireFreshSteeringFeedback();
            Twist2D ManualTwist = ManualDriveController.ReadTransmitterTwist(cart, mode, cart.MaxFleetManualAngularSpeed);
            long now = Stopwatch.GetTimestamp();
            if (!IsRecent(cycleStartedAt, now) || !HardwareAllowsFleetCommands()
                || !IsTransmitterInputCurrent(ControlSource.FleetTransmitter, mode)) return false;
            cart.MultiVehicleManualVx = (float)ManualTwist.VxMetersPerSecond;
            cart.MultiVehicleManualVy = (float)ManualTwist.VyMetersPerSecond;
            cart.MultiVehicleManualVth = (float)ManualTwist.OmegaRadiansPerSecond;
            cart.MultiVehicleManualMode = (int)mode;
            return true;
        }
        /// <summary>
        /// Debounces the drive-mode selector over TransmitterModeDebounceMilliseconds; until the
        /// mode is stable, outputs are stopped every cycle.
        /// </summary>
        private bool TryGetStableTransmitterMode(long now, out ParkingCartDefinition.ManualControlMode mode)
        {
            if (!_manualDrive.TryGetStableTransmitterMode(
                ManualDriveController.ReadTransmitterMode(cart), now,
                cart.TransmitterModeDebounceMilliseconds, out mode))
            { StopOutputs("等待SC驾驶档位稳定"); return false; }
            cart.TransmitterControlMode = mode;
            return true;
        }
        /// <summary>
        /// In arm direction, with left-stick X raw exactly at JoystickRawLow, right-stick Y raw at
        /// the low or high value steps the speed by +0.1 or -0.1 through TriggerOnce. The speed is
        /// then clamped to [lower limit, min(MaxManualSpeed, upper limit)]. Example: 1.3 with
        /// limits 0.2 and 1.5 and MaxManualSpeed 1.0 becomes 1.0.
        /// </summary>
        private void UpdateTransmitterSpeed()
        {
            if (cart.Transmitter_SD == BasicCartDefinition.TransmitterState.ArmWorkMode && cart.TransmitterLeftJoystickValXRaw == JoystickRawLow)
            {
                TriggerOnce(cart.TransmitterRightJoystickValYRaw == JoystickRawLow, 100, () => cart.TransmitterSpeed += 0.1f);
                TriggerOnce(cart.TransmitterRightJoystickValYRaw == JoystickRawHigh, 100, () => cart.TransmitterSpeed -= 0.1f);
            }
            RequireNonnegative(cart.TransmitterSpeedLowerLimit, "遥控速度下限");
            RequireNonnegative(cart.TransmitterSpeedUpperLimit, "遥控速度上限");
            RequireNonnegative(cart.MaxManualSpeed, "MaxManualSpeed实体遥控最大线速度");
            float UpperLimit = Math.Min(cart.MaxManualSpeed, cart.TransmitterSpeedUpperLimit);
            // A lower limit above the ceiling, or a non-finite speed, throws.
            if (!Finite(cart.TransmitterSpeed) || cart.TransmitterSpeedLowerLimit > UpperLimit) throw new ArgumentException("遥控速度范围无效。");
            cart.TransmitterSpeed = (float)Clamp(cart.TransmitterSpeed, cart.TransmitterSpeedLowerLimit, UpperLimit);
        }
        /// <summary>
        /// A stop reason ends the cycle with that status. A nonzero arm speed parks the chassis and
        /// sets the arm targets only if the same command is still the latest and current after the
        /// stop. Otherwise a chassis twist is built from the command's X, Y and speed limit and
        /// executed.
        /// </summary>
        private bool ProcessVirtual(ParkingCartDefinition.VirtualManualCommand command, long cycleStartedAt, double solverStepSeconds)
        {
            if (command.StopReason != null) { StopOutputs(command.StopReason); return false; }
            if (!Finite(command.ArmSpeed)) throw new ArgumentException("虚拟夹臂速度无效。");
            if (command.ArmSpeed != 0)
            {
                cart.RequireFreshSteeringFeedback();
                StopOutputs("虚拟遥控：夹臂动作，行走联锁停车");
                if (_fault == null && HardwareAllowsArms() && ReferenceEquals(cart.LatestVirtualManualCommand, command) && IsVirtualCommandCurrent(command, Stopwatch.GetTimestamp()))
                    (cart.SpeedLArm, cart.SpeedRArm) = _localArmTargets = (command.ArmSpeed, -command.ArmSpeed);
                return false;
            }
            Twist2D ManualTwist = ManualDriveController.CreateManualTwist(command.Mode, 0,
                command.Y, command.X, command.SpeedLimit, cart.MaxManualAngularSpeed, cart.ManualThetaPow, true);
            cart.SpeedLArm = cart.SpeedRArm = 0;
            return ExecuteManual(command.Mode, ManualTwist, cycleStartedAt, solverStepSeconds, command);
        }
        /// <summary>
        /// Solves and writes chassis targets for one manual input. A mode change first resets the
        /// adapter, diff steering and manual drive.
        /// </summary>
        private bool ExecuteManual(ParkingCartDefinition.ManualControlMode mode, Twist2D twist,
            long cycleStartedAt, double solverStepSeconds, ParkingCartDefinition.VirtualManualCommand command)
        {
            if (_fault != null) { StopOutputs(_fault); return false; }
            if (cart.NewMotionAdapter == null) throw new InvalidOperationException(cart.NewMotionInitializationError);
            cart.NewMotionOwnsOutput = true;
            cart.ManualMode = (int)mode;
            cart.RequireFreshSteeringFeedback();

            var feedback = cart.ReadNewMotionFeedback();
            if (_manualDrive.Mode != mode)
            {
                cart.NewMotionAdapter.Reset();
                _diffSteer.Reset(cart);
                _manualDrive.BeginMode(mode);
            }
            // When TryGenerateTargets refuses, outputs stop but preparation is kept, so its
            // progress carries into the next cycle.
            if (!_manualDrive.TryGenerateTargets(cart.NewMotionAdapter,
                twist, feedback, solverStepSeconds, out var setpoint))
            { StopOutputs("切档等待实际轮组停稳", resetPreparation: false); return false; }
            // After solving, the input is checked again. An input that expired, was withdrawn, or
            // lost motion permission during the solve discards the setpoint; lost permission also
            // latches a fault.
            long now = Stopwatch.GetTimestamp();
            bool TransmitterInputCurrent = IsManualInputCurrent(mode, command, now);
            bool MotionAllowed = HardwareAllowsMotion();
            if (!IsRecent(cycleStartedAt, now) || !TransmitterInputCurrent || !MotionAllowed)
            { StopOutputs("解算期间输入已撤销、过期或运动许可改变", !MotionAllowed); return false; }
            cart.RequireFreshSteeringFeedback();
            cart.WriteNewMotionTargets(setpoint);
            cart.CarStatu = (_source == ControlSource.Transmitter ? "实体遥控：" : "虚拟遥控：") + setpoint.Status;
            return true;
        }
        /// <summary>
        /// For the transmitter, re-reads the live frame. For a virtual command, both the solved
        /// command and the latest one must be current, in the same mode and without a stop reason,
        /// so a newer stop command cancels the solve.
        /// </summary>
        private bool IsManualInputCurrent(ParkingCartDefinition.ManualControlMode mode,
            ParkingCartDefinition.VirtualManualCommand command, long now)
        {
            var latest = cart.LatestVirtualManualCommand;
            if (command == null) return IsTransmitterInputCurrent(ControlSource.Transmitter, mode);
            return IsVirtualCommandCurrent(command, now) && IsVirtualCommandCurrent(latest, now)
                && latest.Mode == command.Mode && latest.StopReason == null;
        }
        /// <summary>
        /// A transmitter input stays current only while the source, its priority rule, base
        /// direction and drive mode all still match what was solved.
        /// </summary>
        private bool IsTransmitterInputCurrent(ControlSource source, ParkingCartDefinition.ManualControlMode mode)
            => ReadTransmitterSource() == source
                && (source == ControlSource.FleetTransmitter ? CartDefinition.currentPriority <= 0
                    : CartDefinition.currentPriority == 5 && CartDefinition.currentPriorityDesc == "TransmitterMode")
                && cart.Transmitter_SD == BasicCartDefinition.TransmitterState.BaseWorkMode
                && ManualDriveController.ReadTransmitterMode(cart) == mode;

        /// <summary>
        /// Returns true whenever C's clamp request was handled, whether accepted or rejected, so
        /// the caller skips chassis work. A priority other than 0 or a zero safety limit rejects
        /// it. Arm speeds are read from SpeedLArm and SpeedRArm as C set them, must be finite, and
        /// become accepted targets only when a request id exists. The chassis stays stopped
        /// meanwhile.
        /// </summary>
        private bool ProcessClampCommandFromC()
        {
            if (!cart.ClampMotionAllowedFromC) { cart.SpeedLArm = cart.SpeedRArm = 0; return false; }
            RequireNonnegative(cart.ThresSpeed, "安全限速");
            if (CartDefinition.currentPriority != 0 || cart.ThresSpeed == 0)
            {
                _clampDecision = CartDefinition.currentPriority != 0 ? ClampDecision.Priority : ClampDecision.SpeedLimit;
                StopOutputs("C层夹臂暂无执行许可：" + ClampRequestFeedback.Rejection(_clampDecision));
                return true;
            }
            // SteeringFeedback is in force during the steering refresh, so a throw there reaches
            // Operation's catch with that reason.
            _clampDecision = ClampDecision.SteeringFeedback;
            cart.RequireFreshSteeringFeedback();
            _clampDecision = ClampDecision.Waiting;
            var targets = (cart.SpeedLArm, cart.SpeedRArm);
            if (!Finite(targets.SpeedLArm) || !Finite(targets.SpeedRArm)) throw new ArgumentException("C层夹臂速度无效。");
            if (!HardwareAllowsArms()) { _clampDecision = ClampDecision.HardwareFault; StopOutputs("夹臂等待有效反馈或使能"); return true; }
            StopChassisOutputs();
            cart.ClumsyControl = true;
            cart.CarStatu = "C层操作夹臂，底盘保持停车";
            if (_clampRequestId != 0) _acceptedClampTargets = targets;
            _clampDecision = ClampDecision.Accepted;
            return true;
        }
        /// <summary>
        /// Answers only a request that is still open under the same id. Emergency, hardware fault,
        /// disable, reset recovery, reset handoff, start wait and command readiness override the
        /// cycle's decision, in that order. Otherwise Waiting is encoded.
        /// </summary>
        private void PublishClampReply()
        {
            ClampDecision decision = ClampDecision.Waiting;
            if (_clampRequestId != 0 && cart.ClampMotionAllowedFromC && cart.ClampRequestId == _clampRequestId)
            {
                decision = cart.EmergencyPressed != 0 ? ClampDecision.Emergency
                    : cart.DriveArmInterlockFaulted || cart.AlarmLevel == 2 ? ClampDecision.HardwareFault
                    : cart.DisableFromM || cart.DisableFromC || cart.Hardware.DriversDisabled ? ClampDecision.Disabled
                    : cart.MotionResetStandbyPending ? ClampDecision.ResetRecovery
                    : cart.MotionResetPending ? ClampDecision.ResetHandoff
                    : cart.WaitStart || cart.PreparaStart ? ClampDecision.WaitingForStart
                    : !cart.Hardware.CommandReady ? ClampDecision.HardwareFault : _clampDecision;
            }
            cart.ClampRequestReply = ClampRequestFeedback.Encode(_clampRequestId, decision);
        }
        /// <summary>
        /// Ramps SendThresSpeed toward the tightest limit by at most acceleration or deceleration
        /// times the step. A point-cloud limit of exactly 1, or a peer-avoidance limit of 0.999 or
        /// more, imposes nothing. Example: 0.5 toward 1.0 with Acc 0.8 and step 0.05 rises by 0.04
        /// to 0.54; toward 0.2 with DeAcc 2 it falls by 0.1 to 0.4.
        /// </summary>
        private void UpdateSendSpeedLimit(double solverStepSeconds)
        {
            float SafetyLimit = cart.ThresSpeed, PointCloudLimit = cart.GaSpeed;
            RequireNonnegative(SafetyLimit, "安全限速"); RequireNonnegative(PointCloudLimit, "点云避障限速");
            RequireNonnegative(cart.SendThresSpeed, "当前发送限速");
            if (PointCloudLimit != 1) SafetyLimit = Math.Min(SafetyLimit, PointCloudLimit);
            if (cart.FleetFormationActive)
            {
                RequireNonnegative(cart.FleetPeerAvoidanceSpeedLimit, "对车避障限速");
                if (cart.FleetPeerAvoidanceSpeedLimit < 0.999f) SafetyLimit = Math.Min(SafetyLimit, cart.FleetPeerAvoidanceSpeedLimit);
            }
            bool NewMotionOwnsOutput = cart.NewMotionOwnsOutput;
            if (!NewMotionOwnsOutput && cart.Chassis == null) throw new InvalidOperationException("旧底盘尚未初始化。");
            double Acc = NewMotionOwnsOutput ? cart.NewMotionAccelerationMetersPerSecondSquared : cart.Chassis.AccPerSecond;
            double DeAcc = NewMotionOwnsOutput ? cart.NewMotionDecelerationMetersPerSecondSquared : cart.Chassis.DeAccPerSecond;
            if (!(Finite(Acc) && Acc > 0 && Finite(DeAcc)) || DeAcc <= 0) throw new ArgumentException("发送限速的加减速度无效。");
            // The wheel speed ceiling applies only to the new-motion path.
            double RobotLimit = NewMotionOwnsOutput ? cart.NewMotionWheelSpeedLimitMetersPerSecond : double.MaxValue;
            double DesiredLimit = Math.Min(SafetyLimit, RobotLimit), EffectiveLimit = Math.Min(cart.SendThresSpeed, RobotLimit);
            double Step = Math.Min(Math.Abs(DesiredLimit - EffectiveLimit),
                (DesiredLimit > EffectiveLimit ? Acc : DeAcc) * solverStepSeconds);
            cart.SendThresSpeed = (float)(EffectiveLimit + Math.Sign(DesiredLimit - EffectiveLimit) * Step);
        }
        /// <summary>
        /// Requires CommandReady, State other than -1 unless GhostMode, no level-2 alarm, no start
        /// wait or preparation, and no disable from M or C.
        /// </summary>
        private bool HardwareAllowsCommands() => cart.Hardware.CommandReady
            && (cart.GhostMode || cart.State != -1) && cart.AlarmLevel != 2 && !cart.WaitStart && !cart.PreparaStart && !cart.DisableFromM && !cart.DisableFromC;
        /// <summary>
        /// Motion also needs MotionReady and all four wheel PID objects.
        /// </summary>
        private bool HardwareAllowsMotion() => HardwareAllowsCommands() && cart.Hardware.MotionReady && cart.LeftFrontPid != null && cart.LeftRearPid != null && cart.RightFrontPid != null && cart.RightRearPid != null;
        private bool HardwareAllowsArms() => HardwareAllowsCommands() && cart.Hardware.ArmRequestReady;
        /// <summary>
        /// The fleet may publish under a drive-arm interlock as long as arms are allowed.
        /// </summary>
        private bool HardwareAllowsFleetCommands() => HardwareAllowsMotion()
            || cart.Hardware.DriveArmInterlockActive && HardwareAllowsArms();
        /// <summary>
        /// Clears fleet, arm and chassis outputs. With latchFault, the first reason becomes the
        /// sticky fault. A failure while stopping the chassis is appended to the reason, and to the
        /// fault if one is latched. The status shows the fault if any, else the reason; a null
        /// reason leaves the status unchanged.
        /// </summary>
        private void StopOutputs(string reason = null, bool latchFault = false, bool resetPreparation = true)
        {
            ClearFleetManualCommand();
            cart.ClumsyControl = false;
            if (latchFault && _fault == null) _fault = reason;
            _acceptedClampTargets = null; _localArmTargets = default; cart.SpeedLArm = cart.SpeedRArm = 0;
            try { StopChassisOutputs(); }
            catch (Exception ex) { string Message = "宿主停车目标清理失败：" + ex.Message; reason = reason == null ? Message : reason + "；" + Message; if (_fault != null) _fault = reason; }
            if (resetPreparation) _manualDrive.ResetPreparation();
            if (reason != null) cart.CarStatu = _fault ?? reason;
        }
        /// <summary>
        /// Even if stopping the new motion path throws, every wheel speed field is zeroed and diff
        /// steering is reset, and the exception still propagates. SendThresSpeed drops to 0, so the
        /// speed ramp restarts from standstill.
        /// </summary>
        private void StopChassisOutputs()
        {
            try
            {
                cart.NewMotionAdapter?.Reset();
                cart.StopNewMotionTargets();
            }
            finally
            {
                cart.SpeedRightRear = cart.SpeedRightFront = cart.SpeedLeftRear = cart.SpeedLeftFront = 0;
                cart.SpeedLeftRearRight = cart.SpeedLeftRearLeft = cart.SpeedLeftFrontRight = cart.SpeedLeftFrontLeft = 0;
                cart.SpeedRightRearRight = cart.SpeedRightRearLeft = cart.SpeedRightFrontRight = cart.SpeedRightFrontLeft = 0;
                cart.SpeedLRR = cart.SpeedLRL = cart.SpeedLFR = cart.SpeedLFL = 0;
                cart.SpeedRRR = cart.SpeedRRL = cart.SpeedRFR = cart.SpeedRFL = 0;
                cart.SendThresSpeed = 0;
                _diffSteer.Reset(cart);
            }
        }
        /// <summary>
        /// Mode -1 with zero speeds marks the absence of a fleet command.
        /// </summary>
        private void ClearFleetManualCommand() => (cart.MultiVehicleManualMode, cart.MultiVehicleManualVx, cart.MultiVehicleManualVy, cart.MultiVehicleManualVth) = (-1, 0, 0, 0);
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));
        private static double SecondsSince(long timestamp, long now) => (now - timestamp) / (double)Stopwatch.Frequency;
        /// <summary>
        /// Only positive, non-future stamps under CommandLifetimeSeconds old count as recent, so 0
        /// always reads as stale.
        /// </summary>
        private static bool IsRecent(long timestamp, long now) => timestamp > 0 && timestamp <= now && SecondsSince(timestamp, now) < CommandLifetimeSeconds;
        /// <summary>
        /// NaN, infinity and negative values all throw, with the value's name in the message.
        /// </summary>
        private static void RequireNonnegative(double value, string name) { if (!Finite(value) || value < 0) throw new ArgumentException(name + "无效。"); }
    }
}
