/*
 * Runs one vehicle's side of a fleet plan in either the leader or the member role, chosen by
 * whether its own id equals the leader id. The leader starts a plan by sending per-vehicle prepare
 * commands. On each Update it drains member reports, ticks and reads its own vehicle, and feeds
 * the preparation barrier and the safety supervisor. It then activates the fleet once preparation
 * allows and dispatches one motion command per vehicle. A member drains commands, applies them to
 * its local agent and sends a report every cycle, and a leader fault broadcasts Stop to all.
 */
using System;
using System.Collections.Generic;
using MultiWheelC.StateEstimation;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>
    /// 车队运行时第一层：把准备、命令、状态和安全链路组织成唯一总状态机。
    /// </summary>
    public sealed class FleetRuntime
    {
        /// <summary>
        /// Failure code put in this runtime's own reports while it is Faulted; reports carry 0
        /// otherwise, and the supervisor stops the fleet on any code other than its None value.
        /// </summary>
        private const int RuntimeFailureCode = 1;
        /// <summary>
        /// Reason code on the Stop broadcast sent by FaultLeader; Stop() and plan completion
        /// broadcast reason 0 instead.
        /// </summary>
        private const int FaultStopReasonCode = 1;

        private readonly IFleetTransport _transport;
        private readonly FleetMemberAgent _localAgent;
        private readonly IVehicleStateProvider _localStateProvider;
        private readonly FleetPreparationCoordinator _preparationCoordinator;
        private readonly FleetCoordinator _fleetCoordinator;
        private readonly FleetSafetySupervisor _safetySupervisor;
        /// <summary>
        /// Latest accepted report per vehicle id, including the leader's own entry rebuilt each
        /// cycle; cleared per plan and read by the barrier, the safety check and coordination.
        /// </summary>
        private readonly Dictionary<int, AcceptedReport> _reports = new Dictionary<int, AcceptedReport>();
        /// <summary>
        /// Highest report sequence accepted per sender in the current plan; a report whose sequence
        /// is not larger is dropped as a duplicate or out of order.
        /// </summary>
        private readonly Dictionary<int, long> _lastReportSequences = new Dictionary<int, long>();
        private readonly double _commandValidForSeconds;
        private readonly double _preparationTimeoutSeconds;

        /// <summary>
        /// Layout of the current plan; while it is null, ReceiveReports drops every report.
        /// </summary>
        private FleetLayout _activeLayout;
        /// <summary>
        /// Last successfully read local state, used as the body of a report when the current read
        /// fails.
        /// </summary>
        private VehicleState? _lastLocalState;
        /// <summary>
        /// Set on the first leader Update after a plan starts, not in StartRollingPlan; it is the
        /// baseline for the preparation timeout and for the safety grace window.
        /// </summary>
        private double? _planStartTimeSeconds;
        /// <summary>
        /// Not reset between plans, so the leader's command sequence numbers keep increasing across
        /// plans.
        /// </summary>
        private long _nextCommandSequence;
        private long _nextReportSequence;
        /// <summary>
        /// Highest command sequence seen in the current plan. It advances even when the agent
        /// rejects the command, so that command is never retried.
        /// </summary>
        private long _lastReceivedCommandSequence;
        /// <summary>
        /// Advances only when a command succeeds, and is echoed back in every report.
        /// </summary>
        private long _lastAppliedCommandSequence;

        /// <summary>
        /// 创建运行入口。本车号等于主车号时为主车；其余车号统一走成员车入口，因此两车和多车共用同一段代码。
        /// </summary>
        public FleetRuntime(
            int selfVehicleId,
            int leaderVehicleId,
            IFleetTransport transport,
            FleetMemberAgent localAgent,
            IVehicleStateProvider localStateProvider,
            FleetPreparationCoordinator preparationCoordinator = null,
            FleetCoordinator fleetCoordinator = null,
            FleetSafetySupervisor safetySupervisor = null,
            double commandValidForSeconds = 0.5,
            double preparationTimeoutSeconds = 10.0)
        {
            if (selfVehicleId <= 0) throw new ArgumentOutOfRangeException(nameof(selfVehicleId));
            if (leaderVehicleId <= 0) throw new ArgumentOutOfRangeException(nameof(leaderVehicleId));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _localAgent = localAgent ?? throw new ArgumentNullException(nameof(localAgent));
            _localStateProvider = localStateProvider ?? throw new ArgumentNullException(nameof(localStateProvider));
            NumericGuard.EnsureFinitePositive(commandValidForSeconds, nameof(commandValidForSeconds));
            NumericGuard.EnsureFinitePositive(preparationTimeoutSeconds, nameof(preparationTimeoutSeconds));
            // The local agent must drive this same vehicle, because local command routing and the
            // report's vehicle id both use SelfVehicleId.
            if (_localAgent.VehicleId != selfVehicleId)
            {
                throw new ArgumentException("本车执行器车号与运行入口车号不一致。", nameof(localAgent));
            }

            SelfVehicleId = selfVehicleId;
            LeaderVehicleId = leaderVehicleId;
            _preparationCoordinator = preparationCoordinator;
            _fleetCoordinator = fleetCoordinator;
            _safetySupervisor = safetySupervisor;
            _commandValidForSeconds = commandValidForSeconds;
            _preparationTimeoutSeconds = preparationTimeoutSeconds;
            // This check comes after both ids are stored because IsLeader reads them; a member may
            // omit the three coordinators, which only leader paths use.
            if (IsLeader && (_preparationCoordinator == null || _fleetCoordinator == null || _safetySupervisor == null))
            {
                throw new ArgumentException("主车必须提供准备协调器、车队协调器和安全监督器。");
            }
            State = FleetRuntimeState.Idle;
            LastFailureReason = string.Empty;
        }

        public int SelfVehicleId { get; }

        public int LeaderVehicleId { get; }

        public bool IsLeader => SelfVehicleId == LeaderVehicleId;

        public FleetRuntimeState State { get; private set; }

        public long CurrentPlanId { get; private set; }

        public long LastAppliedCommandSequence => _lastAppliedCommandSequence;

        public string LastFailureReason { get; private set; }

        public FleetCoordinationCycleOutput LastCoordinationOutput { get; private set; }

        /// <summary>
        /// 仅主车入口可调用。它启动任务准备；只有全员准备就绪且安全检查通过后，State才会变为Active。
        /// </summary>
        public bool StartRollingPlan(
            long planId,
            FleetLayout layout,
            Trajectory.Trajectory2D trajectory)
        {
            EnsureLeader();
            if (planId <= 0) throw new ArgumentOutOfRangeException(nameof(planId));
            if (layout == null) throw new ArgumentNullException(nameof(layout));
            if (trajectory == null) throw new ArgumentNullException(nameof(trajectory));
            // The leader must be in the layout, because its own report and its own prepare and
            // motion commands are handled locally under SelfVehicleId.
            if (!layout.TryGetVehicle(SelfVehicleId, out _))
            {
                throw new ArgumentException("主车不在当前车队布局中。", nameof(layout));
            }
            // A plan that is still preparing or active blocks a restart; Idle, Completed and
            // Faulted runtimes may start a new plan, which first clears all per-plan state.
            if (State == FleetRuntimeState.Preparing ||
                State == FleetRuntimeState.Active)
            {
                LastFailureReason = "当前车队任务尚未结束。";
                return false;
            }

            ResetLeaderForNewPlan();
            // CurrentPlanId is set before any command is built, since NewCommand stamps it on each
            // command.
            CurrentPlanId = planId;
            _activeLayout = layout;
            State = FleetRuntimeState.Preparing;

            try
            {
                // The fleet coordinator starts first because its MotionDirectionInFleetRadians is
                // passed to the preparation coordinator.
                _fleetCoordinator.Start(layout, trajectory);
                _preparationCoordinator.StartRollingPreparation(
                    planId,
                    layout,
                    _fleetCoordinator.MotionDirectionInFleetRadians);
                _safetySupervisor.Start(planId);

                // Every target gets a command, which uses up a sequence number even for the leader
                // itself. The leader prepares its own wheels directly and records that sequence as
                // received and applied, while every other target gets the command over the
                // transport.
                foreach (FleetMemberPreparationTarget target in _preparationCoordinator.Targets)
                {
                    FleetCommand command = NewCommand(
                        target.VehicleId,
                        FleetCommandKind.PrepareRolling,
                        target.MotionDirectionInBodyRadians,
                        Twist2D.Zero);
                    if (target.VehicleId == SelfVehicleId)
                    {
                        if (!_localAgent.BeginRollingPreparation(
                            planId,
                            target.MotionDirectionInBodyRadians))
                        {
                            // FaultLeader broadcasts Stop, so members already sent a prepare
                            // command are halted as well; its false result becomes the return
                            // value.
                            return FaultLeader(LocalFailure("主车舵轮准备失败。"));
                        }
                        AcceptLocalCommand(command.SequenceNumber);
                    }
                    else
                    {
                        _transport.SendCommand(command);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                // Any exception from the coordinators or the transport faults the plan and is
                // returned as false rather than thrown.
                return FaultLeader("启动车队任务失败：" + exception.Message);
            }
        }

        /// <summary>
        /// 以统一周期推进主车或成员车运行时。两种角色禁止并发调用；调用方应在一个固定调度循环中顺序调用。
        /// </summary>
        public FleetRuntimeState Update(double currentTimeSeconds, double deltaTimeSeconds)
        {
            // Both times are checked before any role logic runs, so a bad time throws without
            // changing any state.
            NumericGuard.EnsureFiniteNonNegative(currentTimeSeconds, nameof(currentTimeSeconds));
            NumericGuard.EnsureFinitePositive(deltaTimeSeconds, nameof(deltaTimeSeconds));
            return IsLeader
                ? UpdateLeader(currentTimeSeconds, deltaTimeSeconds)
                : UpdateMember(currentTimeSeconds, deltaTimeSeconds);
        }

        /// <summary>
        /// 主动停止当前车队任务；对主车而言它会广播Stop和故障码0。
        /// </summary>
        public void Stop(string reason = "")
        {
            // Only a leader with a running plan broadcasts Stop, and it must do so before
            // CurrentPlanId is cleared because the Stop command carries the plan id. A member only
            // stops its own agent. Its later reports carry plan 0, which the leader ignores, so
            // the leader notices only when that vehicle's report ages in the safety check.
            if (IsLeader && CurrentPlanId > 0)
            {
                BroadcastStop(0);
                _preparationCoordinator.Cancel();
                _fleetCoordinator.Cancel();
                _safetySupervisor.Reset();
            }
            _localAgent.Stop();
            _activeLayout = null;
            CurrentPlanId = 0;
            State = FleetRuntimeState.Idle;
            _planStartTimeSeconds = null;
            LastCoordinationOutput = null;
            LastFailureReason = reason ?? string.Empty;
        }
        private FleetRuntimeState UpdateLeader(
            double currentTimeSeconds,
            double deltaTimeSeconds)
        {
            // Idle, Completed and Faulted leaders just return their state until a new plan starts.
            if (State != FleetRuntimeState.Preparing &&
                State != FleetRuntimeState.Active)
            {
                return State;
            }

            // Only the first call after a start sets the baseline; later calls keep it.
            _planStartTimeSeconds ??= currentTimeSeconds;
            // On a receive failure FaultLeader has already set Faulted, so the cycle ends there.
            if (!ReceiveReports(currentTimeSeconds)) return State;
            if (!TickLocalAgent(currentTimeSeconds, deltaTimeSeconds))
            {
                FaultLeader(LocalFailure("主车本地执行失败。"));
                return State;
            }
            if (!TryReadLocalState(out VehicleState? localState))
            {
                FaultLeader("主车本地状态不可用。");
                return State;
            }
            // The leader's own entry is refreshed every cycle with the current time as its receive
            // time, so it cannot age out while local reads succeed.
            StoreLocalReport(localState.Value, currentTimeSeconds);

            if (State == FleetRuntimeState.Preparing)
            {
                UpdatePreparationBarrier();
                if (_preparationCoordinator.State == FleetPreparationCoordinatorState.Faulted)
                {
                    FaultLeader(_preparationCoordinator.LastFailureReason);
                    return State;
                }
                // Example: with the default 10 s timeout and a baseline of 100.0 s, a call at
                // 110.0 s still waits and the first call after it faults, because the test is
                // strictly greater.
                if (currentTimeSeconds - _planStartTimeSeconds.Value >
                    _preparationTimeoutSeconds)
                {
                    FaultLeader("车队舵轮准备超时，未能全员Ready。");
                    return State;
                }
            }

            // The safety check runs in both Preparing and Active, so a missing or faulty member
            // can stop the plan before activation.
            if (!CheckLeaderSafety(currentTimeSeconds)) return State;
            // ActivateFleet returns false while the barrier is not ReadyToActivate, which leaves
            // the leader in Preparing. When it succeeds, State is Active and the first
            // coordination cycle runs in this same call.
            if (State == FleetRuntimeState.Preparing && !ActivateFleet(currentTimeSeconds))
            {
                return State;
            }
            if (State == FleetRuntimeState.Active)
            {
                RunCoordination(currentTimeSeconds, deltaTimeSeconds);
            }
            return State;
        }

        private FleetRuntimeState UpdateMember(
            double currentTimeSeconds,
            double deltaTimeSeconds)
        {
            // Commands are applied first, so a Stop or new prepare received this cycle takes
            // effect before the agent tick and the report.
            ReceiveCommands(currentTimeSeconds);
            // The Faulted guard keeps an earlier fault reason from being overwritten, since
            // TickLocalAgent also returns false whenever the runtime is already Faulted.
            if (!TickLocalAgent(currentTimeSeconds, deltaTimeSeconds) &&
                State != FleetRuntimeState.Faulted)
            {
                FaultMember(LocalFailure("成员车本地执行失败。"));
            }
            bool hasState = TryReadLocalState(out VehicleState? localState);
            // A missing state faults only a member that has a plan; an idle member keeps reporting
            // with the state marked unavailable.
            if (!hasState && CurrentPlanId > 0 && State != FleetRuntimeState.Faulted)
            {
                FaultMember("成员车本地状态不可用。");
            }
            // A report is sent every cycle in every state, Faulted included, and the leader sees a
            // member fault through that report's state and failure code.
            SendLocalReport(localState, hasState, currentTimeSeconds);
            return State;
        }

        /// <summary>
        /// Preparation is stepped by the cycle length, and an active agent's command watchdog is
        /// checked against the current time. False means a faulted runtime, a failed watchdog or a
        /// faulted agent.
        /// </summary>
        private bool TickLocalAgent(double currentTimeSeconds, double deltaTimeSeconds)
        {
            if (State == FleetRuntimeState.Faulted) return false;
            if (_localAgent.State == FleetMemberAgentState.Preparing)
            {
                _localAgent.UpdatePreparation(deltaTimeSeconds);
            }
            if (_localAgent.State == FleetMemberAgentState.Active &&
                !_localAgent.UpdateCommandWatchdog(currentTimeSeconds))
            {
                return false;
            }
            if (_localAgent.State == FleetMemberAgentState.Faulted)
            {
                return false;
            }
            // Only a member mirrors the agent state; the leader's State is set by the plan logic,
            // so it never shows Ready.
            if (!IsLeader)
            {
                State = ToRuntimeState(_localAgent.State);
            }
            return true;
        }

        /// <summary>
        /// A thrown exception is recorded in LastFailureReason and treated like no state; the
        /// leader's fault call then replaces that message, while an idle member keeps it.
        /// </summary>
        private bool TryReadLocalState(out VehicleState? state)
        {
            try
            {
                if (_localStateProvider.TryGetState(out VehicleState value))
                {
                    _lastLocalState = value;
                    state = value;
                    return true;
                }
            }
            catch (Exception exception)
            {
                LastFailureReason = "读取本车状态失败：" + exception.Message;
            }
            state = null;
            return false;
        }

        /// <summary>
        /// Drains every queued report. Reports from this vehicle, received outside a plan, from
        /// vehicles not in the layout or for another plan are skipped silently. The rest are
        /// validated, and one invalid report throws into the catch and faults the whole plan.
        /// </summary>
        private bool ReceiveReports(double currentTimeSeconds)
        {
            try
            {
                while (_transport.TryReceiveReport(out FleetMemberReport report))
                {
                    if (report.VehicleId == SelfVehicleId ||
                        _activeLayout == null ||
                        !_activeLayout.TryGetVehicle(report.VehicleId, out _) ||
                        report.PlanId != CurrentPlanId)
                    {
                        continue;
                    }
                    ValidateReport(report);
                    // Example: with last accepted sequence 41, a report numbered 41 or 40 is
                    // skipped, while 42 replaces the stored report and is stamped with the
                    // leader's current time.
                    if (_lastReportSequences.TryGetValue(report.VehicleId, out long lastSequence) &&
                        report.SequenceNumber <= lastSequence)
                    {
                        continue;
                    }
                    _lastReportSequences[report.VehicleId] = report.SequenceNumber;
                    _reports[report.VehicleId] = new AcceptedReport(
                        report,
                        currentTimeSeconds);
                }
                return true;
            }
            catch (Exception exception)
            {
                return FaultLeader("接收成员报告失败：" + exception.Message);
            }
        }

        /// <summary>
        /// The leader's own state uses the same report shape as a member's, so the barrier, safety
        /// check and coordination treat it like any other vehicle; building it uses up a report
        /// sequence number.
        /// </summary>
        private void StoreLocalReport(VehicleState state, double currentTimeSeconds)
        {
            FleetMemberReport report = CreateReport(state, isStateAvailable: true);
            _reports[SelfVehicleId] = new AcceptedReport(report, currentTimeSeconds);
        }

        /// <summary>
        /// Every stored report, the leader's own included, is fed to the preparation coordinator
        /// each cycle, with failure text only for reports in the Faulted state.
        /// </summary>
        private void UpdatePreparationBarrier()
        {
            foreach (AcceptedReport accepted in _reports.Values)
            {
                FleetMemberReport report = accepted.Report;
                _preparationCoordinator.ReportMemberStatus(
                    new FleetMemberPreparationStatus(
                        CurrentPlanId,
                        report.VehicleId,
                        ToAgentState(report.State),
                        report.State == FleetMemberState.Faulted
                            ? $"成员车故障码{report.FailureCode}。"
                            : string.Empty));
            }
        }

        private bool CheckLeaderSafety(double currentTimeSeconds)
        {
            var statuses = new List<FleetMemberSafetyStatus>();
            foreach (AcceptedReport accepted in _reports.Values)
            {
                FleetMemberReport report = accepted.Report;
                // The supervisor ages the leader-side acceptance time, not the member's sample
                // timestamp, against its timeout.
                statuses.Add(new FleetMemberSafetyStatus(
                    report.VehicleId,
                    report.PlanId,
                    report.IsStateAvailable,
                    report.State == FleetMemberState.Faulted,
                    report.FailureCode,
                    accepted.ReceivedTimeSeconds));
            }
            bool communicationTimedOut = currentTimeSeconds - _planStartTimeSeconds.Value >
                _safetySupervisor.CommunicationTimeoutSeconds;
            // Evaluation is skipped until every layout vehicle has a stored report (reports hold
            // only layout vehicles) or a grace window from the plan baseline passes. Example: with
            // a 1.0 s timeout, a 50.0 s baseline and two of three vehicles reporting, 50.6 s skips
            // the check, and 51.2 s evaluates and stops for the missing vehicle.
            if (statuses.Count != _activeLayout.VehicleCount && !communicationTimedOut)
            {
                return true;
            }

            FleetSafetyDecision decision = _safetySupervisor.Evaluate(
                _activeLayout,
                statuses,
                currentTimeSeconds);
            // FaultLeader returns false, so a stop decision yields false after the leader has
            // faulted.
            return !decision.ShouldStop || FaultLeader(decision.Reason);
        }

        /// <summary>
        /// Activation targets 0, which every member accepts. The leader activates its own agent
        /// first with the command's validity window and only then sends; State becomes Active only
        /// after the send succeeds.
        /// </summary>
        private bool ActivateFleet(double currentTimeSeconds)
        {
            if (_preparationCoordinator.State !=
                FleetPreparationCoordinatorState.ReadyToActivate) return false;
            if (!_preparationCoordinator.TryAuthorizeActivation(CurrentPlanId))
            {
                return FaultLeader("无法授权全队激活。");
            }
            FleetCommand command = NewCommand(
                0,
                FleetCommandKind.Activate,
                0.0,
                Twist2D.Zero);
            if (!_localAgent.Activate(
                CurrentPlanId,
                currentTimeSeconds,
                command.ValidForSeconds))
            {
                return FaultLeader(LocalFailure("主车激活失败。"));
            }
            AcceptLocalCommand(command.SequenceNumber);
            try
            {
                _transport.SendCommand(command);
                State = FleetRuntimeState.Active;
                return true;
            }
            catch (Exception exception)
            {
                return FaultLeader("广播激活命令失败：" + exception.Message);
            }
        }

        /// <summary>
        /// The output is kept even when the cycle faults. Both a generated command set and waiting
        /// for state dispatch the member commands, and Completed ends the plan with a reason-0
        /// Stop. Any other result faults with the first non-blank reason from the output, then the
        /// coordinator, then a default text.
        /// </summary>
        private void RunCoordination(double currentTimeSeconds, double deltaTimeSeconds)
        {
            FleetCoordinationCycleResult result = _fleetCoordinator.ExecuteCycle(
                BuildMemberStates(),
                currentTimeSeconds,
                deltaTimeSeconds,
                out FleetCoordinationCycleOutput output);
            LastCoordinationOutput = output;
            if (result == FleetCoordinationCycleResult.CommandGenerated ||
                result == FleetCoordinationCycleResult.WaitingForState)
            {
                Dispatch(output.MemberCommands, currentTimeSeconds);
                return;
            }
            if (result == FleetCoordinationCycleResult.Completed)
            {
                BroadcastStop(0);
                _localAgent.Stop();
                _preparationCoordinator.Cancel();
                _safetySupervisor.Reset();
                State = FleetRuntimeState.Completed;
                return;
            }
            string reason = string.IsNullOrWhiteSpace(output.Reason)
                ? _fleetCoordinator.LastFailureReason
                : output.Reason;
            FaultLeader(string.IsNullOrWhiteSpace(reason) ? "车队协调器未生成可执行命令。" : reason);
        }

        /// <summary>
        /// The only shape check is the count: exactly one command per layout vehicle. Each becomes
        /// a Motion command with its own sequence number; the leader's entry runs locally and the
        /// rest are sent. A failure part way through faults the plan, and the Stop broadcast halts
        /// members that already got motion. RunCoordination ignores the return value, and the
        /// outcome shows in State.
        /// </summary>
        private bool Dispatch(IReadOnlyList<FleetMemberCommand> commands, double currentTimeSeconds)
        {
            if (commands == null || commands.Count != _activeLayout.VehicleCount)
            {
                return FaultLeader("成员命令数量与布局不一致。");
            }
            try
            {
                foreach (FleetMemberCommand memberCommand in commands)
                {
                    FleetCommand command = NewCommand(
                        memberCommand.VehicleId,
                        FleetCommandKind.Motion,
                        0.0,
                        memberCommand.TwistInVehicleBody);
                    if (memberCommand.VehicleId == SelfVehicleId)
                    {
                        if (!_localAgent.Execute(
                            CurrentPlanId,
                            memberCommand,
                            currentTimeSeconds,
                            command.ValidForSeconds))
                        {
                            return FaultLeader(LocalFailure("主车执行速度命令失败。"));
                        }
                        AcceptLocalCommand(command.SequenceNumber);
                    }
                    else
                    {
                        _transport.SendCommand(command);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                return FaultLeader("分发成员命令失败：" + exception.Message);
            }
        }

        /// <summary>
        /// The first exception, from the transport or from an invalid command, faults the member
        /// and ends draining for this cycle.
        /// </summary>
        private void ReceiveCommands(double currentTimeSeconds)
        {
            try
            {
                while (_transport.TryReceiveCommand(out FleetCommand command))
                {
                    ApplyCommand(command, currentTimeSeconds);
                }
            }
            catch (Exception exception)
            {
                FaultMember("接收或执行主车命令失败：" + exception.Message);
            }
        }

        private void ApplyCommand(FleetCommand command, double currentTimeSeconds)
        {
            // Target 0 addresses every vehicle; commands for other vehicles are dropped before
            // validation, so their contents are not checked here.
            if (command.TargetVehicleId != 0 && command.TargetVehicleId != SelfVehicleId)
            {
                return;
            }
            ValidateCommand(command);
            // Only a prepare command can move the member to a new plan, and only when it is not
            // Preparing, Ready or Active. An Idle or Faulted member takes the new plan id and
            // resets its sequence tracking.
            if ((command.Kind == FleetCommandKind.PrepareRolling ||
                 command.Kind == FleetCommandKind.PrepareSpin) &&
                command.PlanId != CurrentPlanId)
            {
                if (State == FleetRuntimeState.Preparing ||
                    State == FleetRuntimeState.Ready ||
                    State == FleetRuntimeState.Active)
                {
                    return;
                }
                CurrentPlanId = command.PlanId;
                _lastReceivedCommandSequence = 0;
                _lastAppliedCommandSequence = 0;
                LastFailureReason = string.Empty;
            }
            // Example: after sequence 12, a repeat of 12 or a late 11 is ignored while 13 is
            // taken. The counter advances before the agent runs, so a rejected command is not
            // retried.
            if (command.PlanId != CurrentPlanId || command.SequenceNumber <= _lastReceivedCommandSequence)
            {
                return;
            }
            _lastReceivedCommandSequence = command.SequenceNumber;
            bool accepted;
            switch (command.Kind)
            {
                case FleetCommandKind.PrepareRolling:
                    accepted = _localAgent.BeginRollingPreparation(
                        command.PlanId,
                        command.MotionDirectionInBodyRadians);
                    break;
                case FleetCommandKind.PrepareSpin:
                    accepted = _localAgent.BeginSpinPreparation(command.PlanId);
                    break;
                case FleetCommandKind.Activate:
                    accepted = _localAgent.Activate(
                        command.PlanId,
                        currentTimeSeconds,
                        command.ValidForSeconds);
                    break;
                case FleetCommandKind.Motion:
                    accepted = _localAgent.Execute(
                        command.PlanId,
                        new FleetMemberCommand(SelfVehicleId, command.TwistInVehicleBody),
                        currentTimeSeconds,
                        command.ValidForSeconds);
                    break;
                // Stop ends the plan whatever its reason code and returns the member to Idle
                // directly, skipping the acceptance check and state mirroring below.
                case FleetCommandKind.Stop:
                    _localAgent.Stop();
                    _lastAppliedCommandSequence = command.SequenceNumber;
                    CurrentPlanId = 0;
                    State = FleetRuntimeState.Idle;
                    LastFailureReason = string.Empty;
                    return;
                default:
                    accepted = false;
                    break;
            }
            // A rejection faults the member, and the leader learns of it from this vehicle's next
            // report.
            if (!accepted)
            {
                FaultMember(LocalFailure($"成员车拒绝{command.Kind}命令。"));
                return;
            }
            _lastAppliedCommandSequence = command.SequenceNumber;
            State = ToRuntimeState(_localAgent.State);
        }

        /// <summary>
        /// When the read failed, the report reuses the last good state, or a zero state at the
        /// current time if none was ever read. isStateAvailable stays false in both cases, and the
        /// supervisor stops the fleet on that once it evaluates.
        /// </summary>
        private void SendLocalReport(
            VehicleState? state,
            bool isStateAvailable,
            double currentTimeSeconds)
        {
            try
            {
                VehicleState reported = state ?? _lastLocalState ??
                    new VehicleState(currentTimeSeconds, Pose2D.Identity, Twist2D.Zero, false);
                _transport.SendReport(CreateReport(reported, isStateAvailable));
            }
            catch (Exception exception)
            {
                FaultMember("发送成员报告失败：" + exception.Message);
            }
        }

        /// <summary>
        /// The velocity-estimate flag is passed only when the state is available. The failure code
        /// is RuntimeFailureCode only while Faulted, and the plan id is the current one, so an idle
        /// member's reports carry 0.
        /// </summary>
        private FleetMemberReport CreateReport(
            VehicleState state,
            bool isStateAvailable)
        {
            return new FleetMemberReport(
                SelfVehicleId,
                CurrentPlanId,
                NextReportSequence(),
                state.SampleTimestampSeconds,
                state.PoseInWorld,
                state.TwistInWorld,
                isStateAvailable,
                isStateAvailable && state.HasValidVelocityEstimate,
                ToProtocolState(),
                _lastAppliedCommandSequence,
                State == FleetRuntimeState.Faulted ? RuntimeFailureCode : 0);
        }

        /// <summary>
        /// States are listed in layout order. The dictionary indexer throws KeyNotFoundException
        /// for a vehicle with no stored report, so coordination needs a report for every layout
        /// vehicle.
        /// </summary>
        private List<FleetMemberStateSample> BuildMemberStates()
        {
            var states = new List<FleetMemberStateSample>(_activeLayout.VehicleCount);
            foreach (VehicleLayout vehicle in _activeLayout.Vehicles)
            {
                FleetMemberReport report = _reports[vehicle.VehicleId].Report;
                states.Add(new FleetMemberStateSample(
                    report.VehicleId,
                    report.SampleTimestampSeconds,
                    report.PoseInCommonWorld,
                    report.TwistAtVehicleOriginInCommonWorld,
                    report.IsStateAvailable,
                    report.HasValidVelocityEstimate));
            }
            return states;
        }

        /// <summary>
        /// Every command gets the current plan id, a fresh sequence number and the shared validity
        /// window; target 0 means every vehicle.
        /// </summary>
        private FleetCommand NewCommand(
            int targetVehicleId,
            FleetCommandKind kind,
            double motionDirectionInBodyRadians,
            Twist2D twist,
            int reasonCode = 0)
        {
            return new FleetCommand(
                CurrentPlanId,
                NextCommandSequence(),
                targetVehicleId,
                kind,
                motionDirectionInBodyRadians,
                twist,
                _commandValidForSeconds,
                reasonCode);
        }

        /// <summary>
        /// Broadcasts Stop only while a plan id is set, stops the local agent and records the
        /// reason, with a default text if it is blank. Coordinators and supervisor are left as they
        /// are until the next StartRollingPlan resets them. It always returns false so callers can
        /// return its result.
        /// </summary>
        private bool FaultLeader(string reason)
        {
            string message = string.IsNullOrWhiteSpace(reason)
                ? "车队运行入口发生未说明故障。"
                : reason;
            if (CurrentPlanId > 0)
            {
                BroadcastStop(FaultStopReasonCode);
            }
            _localAgent.Stop();
            State = FleetRuntimeState.Faulted;
            LastFailureReason = message;
            return false;
        }

        /// <summary>
        /// A member fault stays local: no command is sent, and the leader sees it through the next
        /// report's Faulted state and failure code.
        /// </summary>
        private void FaultMember(string reason)
        {
            string message = string.IsNullOrWhiteSpace(reason)
                ? "成员车运行入口发生未说明故障。"
                : reason;
            _localAgent.Stop();
            State = FleetRuntimeState.Faulted;
            LastFailureReason = message;
        }

        /// <summary>
        /// Exceptions from building the command, such as sequence exhaustion, are swallowed along
        /// with transport failures.
        /// </summary>
        private void BroadcastStop(int reasonCode)
        {
            try
            {
                _transport.SendCommand(NewCommand(
                    0,
                    FleetCommandKind.Stop,
                    0.0,
                    Twist2D.Zero,
                    reasonCode));
            }
            catch
            {
                // 传输失败不能覆盖主车当前的真实故障原因。
            }
        }

        /// <summary>
        /// Clears every per-plan field before a new plan but leaves both sequence counters running,
        /// so numbers from an earlier plan are never reused.
        /// </summary>
        private void ResetLeaderForNewPlan()
        {
            _localAgent.Stop();
            _preparationCoordinator.Cancel();
            _fleetCoordinator.Cancel();
            _safetySupervisor.Reset();
            _reports.Clear();
            _lastReportSequences.Clear();
            _activeLayout = null;
            _lastLocalState = null;
            _planStartTimeSeconds = null;
            _lastReceivedCommandSequence = 0;
            _lastAppliedCommandSequence = 0;
            LastCoordinationOutput = null;
            LastFailureReason = string.Empty;
        }

        /// <summary>
        /// A command handled locally counts as both received and applied, so the leader's own
        /// report echoes it as a member's would.
        /// </summary>
        private void AcceptLocalCommand(long sequenceNumber)
        {
            _lastReceivedCommandSequence = sequenceNumber;
            _lastAppliedCommandSequence = sequenceNumber;
        }

        /// <summary>
        /// Pre-increment makes the first command 1. If the counter wraps past long.MaxValue in an
        /// unchecked context it turns non-positive and this throws, instead of issuing a number
        /// that ValidateCommand rejects.
        /// </summary>
        private long NextCommandSequence()
        {
            if (++_nextCommandSequence <= 0)
            {
                throw new InvalidOperationException("主车命令序号耗尽。");
            }
            return _nextCommandSequence;
        }

        /// <summary>
        /// Same wrap check as for commands; the leader also uses this counter for its own locally
        /// stored reports.
        /// </summary>
        private long NextReportSequence()
        {
            if (++_nextReportSequence <= 0)
            {
                throw new InvalidOperationException("成员报告序号耗尽。");
            }
            return _nextReportSequence;
        }

        /// <summary>
        /// Prefers the agent's own failure reason and uses the given text only when the agent has
        /// none.
        /// </summary>
        private string LocalFailure(string fallback)
        {
            return string.IsNullOrWhiteSpace(_localAgent.LastFailureReason)
                ? fallback
                : _localAgent.LastFailureReason;
        }

        private void EnsureLeader()
        {
            if (!IsLeader)
            {
                throw new InvalidOperationException("只有主车可以启动完整车队任务。");
            }
        }

        /// <summary>
        /// A runtime fault overrides the agent's state, so after a runtime-level fault, such as a
        /// failed send, the report says Faulted even if the agent is not.
        /// </summary>
        private FleetMemberState ToProtocolState()
        {
            if (State == FleetRuntimeState.Faulted) return FleetMemberState.Faulted;
            return _localAgent.State switch
            {
                FleetMemberAgentState.Idle => FleetMemberState.Idle,
                FleetMemberAgentState.Preparing => FleetMemberState.Preparing,
                FleetMemberAgentState.Ready => FleetMemberState.Ready,
                FleetMemberAgentState.Active => FleetMemberState.Active,
                FleetMemberAgentState.Faulted => FleetMemberState.Faulted,
                _ => throw new InvalidOperationException("本车状态无效。")
            };
        }

        /// <summary>
        /// Completed has no agent counterpart, so a member runtime, whose state comes only from
        /// here or from Stop and faults, never reaches it.
        /// </summary>
        private static FleetRuntimeState ToRuntimeState(FleetMemberAgentState state)
        {
            return state switch
            {
                FleetMemberAgentState.Idle => FleetRuntimeState.Idle,
                FleetMemberAgentState.Preparing => FleetRuntimeState.Preparing,
                FleetMemberAgentState.Ready => FleetRuntimeState.Ready,
                FleetMemberAgentState.Active => FleetRuntimeState.Active,
                FleetMemberAgentState.Faulted => FleetRuntimeState.Faulted,
                _ => throw new ArgumentOutOfRangeException(nameof(state))
            };
        }

        /// <summary>
        /// Turns a report's protocol state into the agent state the preparation coordinator takes.
        /// </summary>
        private static FleetMemberAgentState ToAgentState(FleetMemberState state)
        {
            return state switch
            {
                FleetMemberState.Idle => FleetMemberAgentState.Idle,
                FleetMemberState.Preparing => FleetMemberAgentState.Preparing,
                FleetMemberState.Ready => FleetMemberAgentState.Ready,
                FleetMemberState.Active => FleetMemberAgentState.Active,
                FleetMemberState.Faulted => FleetMemberAgentState.Faulted,
                _ => throw new ArgumentOutOfRangeException(nameof(state))
            };
        }

        /// <summary>
        /// Rejects non-positive plan or sequence numbers, undefined kinds, a non-finite direction
        /// or twist and a non-positive validity window; each failure throws.
        /// </summary>
        private static void ValidateCommand(FleetCommand command)
        {
            if (command.PlanId <= 0 || command.SequenceNumber <= 0)
            {
                throw new ArgumentException("车队命令任务号或序号无效。");
            }
            if (!Enum.IsDefined(typeof(FleetCommandKind), command.Kind))
            {
                throw new ArgumentException("车队命令类型无效。");
            }
            NumericGuard.EnsureFinite(
                command.MotionDirectionInBodyRadians,
                nameof(command));
            NumericGuard.EnsureFinite(command.TwistInVehicleBody, nameof(command));
            NumericGuard.EnsureFinitePositive(command.ValidForSeconds, nameof(command));
        }

        /// <summary>
        /// Needs positive ids and sequence numbers, a defined state, a finite non-negative sample
        /// time and a finite pose and twist; any failure throws into ReceiveReports' catch.
        /// </summary>
        private static void ValidateReport(FleetMemberReport report)
        {
            if (report.VehicleId <= 0 ||
                report.PlanId <= 0 ||
                report.SequenceNumber <= 0 ||
                report.LastAppliedCommandSequence < 0 ||
                !Enum.IsDefined(typeof(FleetMemberState), report.State))
            {
                throw new ArgumentException("成员状态报告字段无效。");
            }
            NumericGuard.EnsureFiniteNonNegative(
                report.SampleTimestampSeconds,
                nameof(report));
            NumericGuard.EnsureFinite(report.PoseInCommonWorld, nameof(report));
            NumericGuard.EnsureFinite(
                report.TwistAtVehicleOriginInCommonWorld,
                nameof(report));
        }

        /// <summary>
        /// Pairs a report with the leader's time of acceptance, which is the time the safety check
        /// ages.
        /// </summary>
        private readonly struct AcceptedReport
        {
            public AcceptedReport(FleetMemberReport report, double receivedTimeSeconds)
            {
                Report = report;
                ReceivedTimeSeconds = receivedTimeSeconds;
            }

            public FleetMemberReport Report { get; }

            public double ReceivedTimeSeconds { get; }
        }
    }
}
