/*
 * Decides once per leader cycle whether the fleet may keep running, checking each layout vehicle's
 * status in turn and latching the first stop it finds. Start arms it for one plan id and clears
 * any latch. Evaluate then returns a latched stop unchanged on every later call until Start or
 * Reset, even after reports recover. Reset disarms it, after which Evaluate answers stop without
 * latching.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>
    /// 车队安全监督器。
    /// 一旦任一成员出现陈旧、短缺、冲突、不一致或故障，
    /// 监督器立即锁定车队级停车决策，防止故障随新报告恢复而自行释放。
    /// </summary>
    public sealed class FleetSafetySupervisor
    {
        private readonly double _communicationTimeoutSeconds;

        /// <summary>
        /// Zero means no plan is armed, and Evaluate never passes while it is zero.
        /// </summary>
        private long _activePlanId;
        /// <summary>
        /// Once this holds a stop, Evaluate returns it unchanged.
        /// </summary>
        private FleetSafetyDecision _latchedDecision;

        public FleetSafetySupervisor(double communicationTimeoutSeconds)
        {
            NumericGuard.EnsureFinitePositive(
                communicationTimeoutSeconds,
                nameof(communicationTimeoutSeconds));

            _communicationTimeoutSeconds = communicationTimeoutSeconds;
            // Reset here leaves a new supervisor unarmed and holding a continue decision.
            Reset();
        }

        public double CommunicationTimeoutSeconds => _communicationTimeoutSeconds;

        public long ActivePlanId => _activePlanId;

        public bool IsActive => _activePlanId > 0L;

        public bool IsStopLatched => _latchedDecision.ShouldStop;

        public FleetSafetyDecision LastDecision => _latchedDecision;

        public void Start(long planId)
        {
            if (planId <= 0L)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(planId),
                    "活动任务编号必须大于零。");
            }

            _activePlanId = planId;
            _latchedDecision = CreateContinueDecision();
        }

        public FleetSafetyDecision Evaluate(
            FleetLayout layout,
            IReadOnlyList<FleetMemberSafetyStatus> memberStatuses,
            double currentTimeSeconds)
        {
            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            if (memberStatuses == null)
            {
                throw new ArgumentNullException(nameof(memberStatuses));
            }

            NumericGuard.EnsureFiniteNonNegative(
                currentTimeSeconds,
                nameof(currentTimeSeconds));

            if (!IsActive)
            {
                // This stop is returned but not stored, so arming with Start still begins from a
                // continue decision; source id 0 names no vehicle.
                return new FleetSafetyDecision(true, 0, "车队安全监督器尚未启动活动任务。");
            }

            if (IsStopLatched)
            {
                return _latchedDecision;
            }

            // Statuses for vehicles outside the layout are ignored, while two statuses for the
            // same layout vehicle latch a stop at once.
            var statusByVehicleId = new Dictionary<int, FleetMemberSafetyStatus>();
            for (var i = 0; i < memberStatuses.Count; i++)
            {
                var status = memberStatuses[i];
                if (!layout.TryGetVehicle(status.VehicleId, out _))
                {
                    continue;
                }

                if (statusByVehicleId.ContainsKey(status.VehicleId))
                {
                    return LatchStop(
                        status.VehicleId,
                        $"成员车{status.VehicleId}存在重复状态报告。");
                }

                statusByVehicleId.Add(status.VehicleId, status);
            }

            // Vehicles are checked in layout order, and the first failed check wins, so the reason
            // names only that vehicle and problem. The order is: missing status, wrong plan,
            // receive time in the future, age past the timeout, fault, then unavailable state.
            for (var i = 0; i < layout.Vehicles.Count; i++)
            {
                var vehicleLayout = layout.Vehicles[i];
                var vehicleId = vehicleLayout.VehicleId;
                if (!statusByVehicleId.TryGetValue(vehicleId, out var status))
                {
                    return LatchStop(vehicleId, $"未收到成员车{vehicleId}的状态报告。");
                }

                if (status.PlanId != _activePlanId)
                {
                    return LatchStop(
                        vehicleId,
                        $"成员车{vehicleId}报告的任务编号"
                        + $"{status.PlanId}与当前任务"
                        + $"{_activePlanId}不一致。");
                }

                if (status.LastAcceptedReportTimeSeconds > currentTimeSeconds)
                {
                    return LatchStop(
                        vehicleId,
                        $"成员车{vehicleId}的主车接收时间晚于当前时间。");
                }

                // Example: with a 0.5 s timeout at 12.0 s, a report received at 11.5 s passes
                // under the strict greater-than, while one received at 11.4 s is 0.6 s old and
                // stops the fleet.
                var age = currentTimeSeconds - status.LastAcceptedReportTimeSeconds;
                if (age > _communicationTimeoutSeconds)
                {
                    return LatchStop(
                        vehicleId,
                        $"成员车{vehicleId}通信超时，"
                        + $"最近有效报告距今{age:F3}s。");
                }

                // Either the fault flag or any code other than None stops the fleet.
                if (status.IsFaulted || status.FailureCode != FleetSafetyFailureCode.None)
                {
                    return LatchStop(
                        vehicleId,
                        $"成员车{vehicleId}报告故障，"
                        + $"故障码为{status.FailureCode}。");
                }

                if (!status.IsStateAvailable)
                {
                    return LatchStop(vehicleId, $"成员车{vehicleId}状态不可用。");
                }
            }

            // A continue decision is stored only after every layout vehicle passes every check.
            _latchedDecision = CreateContinueDecision();
            return _latchedDecision;
        }

        public void Reset()
        {
            _activePlanId = 0L;
            _latchedDecision = CreateContinueDecision();
        }

        private FleetSafetyDecision LatchStop(int sourceVehicleId, string reason)
        {
            _latchedDecision = new FleetSafetyDecision(true, sourceVehicleId, reason);
            return _latchedDecision;
        }

        private static FleetSafetyDecision CreateContinueDecision()
        {
            return new FleetSafetyDecision(false, 0, string.Empty);
        }
    }
}
