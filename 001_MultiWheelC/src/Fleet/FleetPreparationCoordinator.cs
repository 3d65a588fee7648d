/*
 * Turns one fleet-frame motion direction into a steering target for each vehicle in a layout, then
 * tracks each vehicle's reported preparation state so the whole fleet can be cleared to go Active
 * at once. StartRollingPreparation must run first. It builds the targets, resets every member to
 * Idle and enters WaitingForMembers. ReportMemberStatus updates one member and moves the
 * coordinator between WaitingForMembers and ReadyToActivate. A member fault, or a member going
 * Active too early, latches Faulted. TryAuthorizeActivation then moves ReadyToActivate to
 * ActivationAuthorized, and Cancel resets everything to Idle.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>
    /// 根据Planning分配的运动方向给每台车设置独立转向目标角度。
    /// 所有车辆就绪后统一授权进入Active。
    /// </summary>
    public sealed class FleetPreparationCoordinator
    {
        /// <summary>
        /// Shared empty list used before any plan and after Cancel, so Targets never returns null.
        /// </summary>
        private static readonly IReadOnlyList<FleetMemberPreparationTarget> EmptyTargets =
            Array.AsReadOnly(Array.Empty<FleetMemberPreparationTarget>());

        /// <summary>
        /// Last reported state of each vehicle in the current plan, keyed by vehicle id and rebuilt
        /// by every StartRollingPreparation.
        /// </summary>
        private readonly Dictionary<int, FleetMemberAgentState> _memberStates =
            new Dictionary<int, FleetMemberAgentState>();

        private IReadOnlyList<FleetMemberPreparationTarget> _targets = EmptyTargets;

        public FleetPreparationCoordinator()
        {
            State = FleetPreparationCoordinatorState.Idle;
            LastFailureReason = string.Empty;
        }

        public FleetPreparationCoordinatorState State { get; private set; }

        public long CurrentPlanId { get; private set; }

        public double MotionDirectionInFleetRadians { get; private set; }

        public IReadOnlyList<FleetMemberPreparationTarget> Targets => _targets;

        public string LastFailureReason { get; private set; }

        public void StartRollingPreparation(
            long planId,
            FleetLayout layout,
            double motionDirectionInFleetRadians)
        {
            if (planId <= 0L)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(planId),
                    "车队动作任务编号必须大于零。");
            }

            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            NumericGuard.EnsureFinite(
                motionDirectionInFleetRadians,
                nameof(motionDirectionInFleetRadians));

            double motionDirection = AngleMath.NormalizeRadians(
                motionDirectionInFleetRadians);

            FleetMemberPreparationTarget[] targets =
                new FleetMemberPreparationTarget[layout.VehicleCount];

            // Cleared only after all argument checks, so an invalid call leaves the previous plan
            // untouched.
            _memberStates.Clear();

            for (int index = 0; index < layout.Vehicles.Count; index++)
            {
                VehicleLayout vehicle = layout.Vehicles[index];

                // Expresses the fleet motion direction in the vehicle's own frame by subtracting
                // its yaw. For example, motion π/2 on a vehicle with yaw π gives −π/2.
                double wheelAxisDirectionInVehicle = AngleMath.NormalizeRadians(
                    motionDirection - vehicle.PoseInFleet.YawRadians);

                double absoluteSteeringTarget = SelectSteeringAxisEquivalent(
                    wheelAxisDirectionInVehicle);

                targets[index] = new FleetMemberPreparationTarget(
                    planId,
                    vehicle.VehicleId,
                    absoluteSteeringTarget);

                _memberStates.Add(
                    vehicle.VehicleId,
                    FleetMemberAgentState.Idle);
            }

            // The plan fields are committed only after every target has been built.
            CurrentPlanId = planId;
            MotionDirectionInFleetRadians = motionDirection;
            _targets = Array.AsReadOnly(targets);

            State = FleetPreparationCoordinatorState.WaitingForMembers;
            LastFailureReason = string.Empty;
        }

        public FleetPreparationCoordinatorState ReportMemberStatus(
            FleetMemberPreparationStatus status)
        {
            // Reports are ignored while Idle or Faulted. Faulted is left only through Cancel or a
            // new StartRollingPreparation.
            if (State == FleetPreparationCoordinatorState.Idle ||
                State == FleetPreparationCoordinatorState.Faulted)
            {
                return State;
            }

            // Reports carrying an older plan id are dropped silently instead of failing the
            // current plan.
            if (status.PlanId != CurrentPlanId)
            {
                return State;
            }

            // A vehicle id not in the current layout throws, unlike a stale plan id.
            if (!_memberStates.ContainsKey(status.VehicleId))
            {
                throw new ArgumentException(
                    $"车辆{status.VehicleId}不属于当前车队布局。",
                    nameof(status));
            }

            // Checked before the ActivationAuthorized early return, so a member fault still moves
            // an already authorized fleet to Faulted.
            if (status.State == FleetMemberAgentState.Faulted)
            {
                string reason = string.IsNullOrWhiteSpace(status.FailureReason)
                    ? $"车辆{status.VehicleId}准备失败。"
                    : $"车辆{status.VehicleId}准备失败：" + status.FailureReason;

                return Fail(reason);
            }

            if (State == FleetPreparationCoordinatorState.ActivationAuthorized)
            {
                // 授权之后的状态上报被忽略，不会改变授权状态。
                return State;
            }

            // A member may not reach Active before the coordinator has authorized the whole fleet.
            if (status.State == FleetMemberAgentState.Active)
            {
                return Fail(
                    $"车辆{status.VehicleId}在全队统一激活前已经进入Active。");
            }

            // Any other state is stored, so a member falling back from Ready returns the
            // coordinator from ReadyToActivate to WaitingForMembers.
            _memberStates[status.VehicleId] = status.State;

            State = AreAllMembersReady()
                ? FleetPreparationCoordinatorState.ReadyToActivate
                : FleetPreparationCoordinatorState.WaitingForMembers;

            LastFailureReason = string.Empty;
            return State;
        }

        public bool TryAuthorizeActivation(long planId)
        {
            // Returns false for a mismatched plan id. Because plan ids must be positive, an Idle
            // coordinator with plan id zero never matches a real plan.
            if (planId != CurrentPlanId)
            {
                return false;
            }

            // A repeated authorization for the same plan returns true again without changing
            // anything.
            if (State == FleetPreparationCoordinatorState.ActivationAuthorized)
            {
                return true;
            }

            if (State != FleetPreparationCoordinatorState.ReadyToActivate)
            {
                return false;
            }

            State = FleetPreparationCoordinatorState.ActivationAuthorized;
            LastFailureReason = string.Empty;
            return true;
        }

        public bool TryGetTarget(
            int vehicleId,
            out FleetMemberPreparationTarget target)
        {
            // Linear search that returns the first target with a matching vehicle id.
            for (int index = 0; index < _targets.Count; index++)
            {
                if (_targets[index].VehicleId == vehicleId)
                {
                    target = _targets[index];
                    return true;
                }
            }

            // Returns the default value when no plan is loaded or the vehicle is absent.
            target = default(FleetMemberPreparationTarget);
            return false;
        }

        public void Cancel()
        {
            _memberStates.Clear();
            _targets = EmptyTargets;

            CurrentPlanId = 0L;
            MotionDirectionInFleetRadians = 0d;

            State = FleetPreparationCoordinatorState.Idle;
            LastFailureReason = string.Empty;
        }

        private bool AreAllMembersReady()
        {
            foreach (FleetMemberAgentState memberState in _memberStates.Values)
            {
                if (memberState != FleetMemberAgentState.Ready)
                {
                    return false;
                }
            }

            // An empty member set does not count as ready, so a layout with no vehicles never
            // reaches ReadyToActivate.
            return _memberStates.Count > 0;
        }

        /// <summary>
        /// 轮轴方向是180度周期量。这里把它折叠到-Pi/2与Pi/2之间。
        /// </summary>
        private static double SelectSteeringAxisEquivalent(
            double directionRadians)
        {
            double normalized = AngleMath.NormalizeRadians(directionRadians);

            // A wheel axis pointing either way describes the same steering, so the angle is
            // shifted by π. For example, 3π/4 becomes −π/4 and −3π/4 becomes π/4, while exactly
            // ±π/2 stays as it is.
            if (normalized > Math.PI * 0.5d)
            {
                normalized -= Math.PI;
            }
            else if (normalized < -Math.PI * 0.5d)
            {
                normalized += Math.PI;
            }

            return AngleMath.NormalizeRadians(normalized);
        }

        private FleetPreparationCoordinatorState Fail(string reason)
        {
            State = FleetPreparationCoordinatorState.Faulted;
            // A null reason is stored as an empty string, so LastFailureReason is never null.
            LastFailureReason = reason ?? string.Empty;
            return State;
        }
    }
}
