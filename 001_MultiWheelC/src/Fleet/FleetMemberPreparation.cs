/*
 * Immutable messages for the preparation exchange between the lead vehicle and a member. One
 * carries plan id, member id and a normalized direction. The other carries plan id, member id, an
 * agent state and a failure reason. Constructors throw on non-positive ids, and the status also
 * rejects undefined states; a default-initialized struct skips these checks.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Fleet {
    /// <summary>
    /// 主车触发时广播的统一舵轮准备指令。
    /// </summary>
    public readonly struct FleetMemberPreparationTarget {
        /// <summary>
        /// motionDirectionInBodyRadians 是车体系运动方向 theta，单位为弧度。
        /// </summary>
        public FleetMemberPreparationTarget(
            long planId,
            int vehicleId,
            double motionDirectionInBodyRadians) {
            if (planId <= 0) {
                throw new ArgumentOutOfRangeException(nameof(planId), "车队动作任务编号必须大于零。");
            }

            if (vehicleId <= 0) {
                throw new ArgumentOutOfRangeException(nameof(vehicleId), "成员车号必须大于零。");
            }

            NumericGuard.EnsureFinite(motionDirectionInBodyRadians, nameof(motionDirectionInBodyRadians));
            PlanId = planId;
            VehicleId = vehicleId;
            // Normalizing at construction gives receivers the same form
            // FleetMemberAgent.BeginRollingPreparation stores.
            MotionDirectionInBodyRadians = AngleMath.NormalizeRadians(motionDirectionInBodyRadians);
        }

        public long PlanId { get; }

        public int VehicleId { get; }

        /// <summary>车体系运动方向 theta；单位为弧度，已归一化。</summary>
        public double MotionDirectionInBodyRadians { get; }
    }

    /// <summary>成员车返回的准备状态。</summary>
    public readonly struct FleetMemberPreparationStatus {
        public FleetMemberPreparationStatus(
            long planId,
            int vehicleId,
            FleetMemberAgentState state,
            string failureReason = "") {
            if (planId <= 0) {
                throw new ArgumentOutOfRangeException(nameof(planId), "车队动作任务编号必须大于零。");
            }

            if (vehicleId <= 0) {
                throw new ArgumentOutOfRangeException(nameof(vehicleId), "成员车号必须大于零。");
            }

            // Rejects integers cast to the enum that match no named state.
            if (!Enum.IsDefined(typeof(FleetMemberAgentState), state)) {
                throw new ArgumentOutOfRangeException(nameof(state), "成员车准备状态无效。");
            }

            PlanId = planId;
            VehicleId = vehicleId;
            State = state;
            // A null reason is stored as empty so readers need no null check.
            FailureReason = failureReason ?? string.Empty;
        }

        public long PlanId { get; }

        public int VehicleId { get; }

        public FleetMemberAgentState State { get; }

        public string FailureReason { get; }
    }
}
