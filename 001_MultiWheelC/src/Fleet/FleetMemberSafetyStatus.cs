/*
 * Carries immutable values between the leader runtime and the safety supervisor: one status per
 * vehicle going in, and one stop-or-continue decision coming out. The status constructor rejects a
 * non-positive vehicle id, a negative plan id and a negative or non-finite receive time, so the
 * supervisor only sees those fields in range.
 */
using System;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>
    /// 单个成员车交给安全监督器评估的最小信息。
    /// 它不保存完整车辆状态，只保存和这台车是否安全有关的信息。
    /// </summary>
    public readonly struct FleetMemberSafetyStatus
    {
        public FleetMemberSafetyStatus(
            int vehicleId,
            long planId,
            bool isStateAvailable,
            bool isFaulted,
            int failureCode,
            double lastAcceptedReportTimeSeconds)
        {
            if (vehicleId <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(vehicleId),
                    "成员车编号必须大于零。");
            }
            // Zero is allowed here; the supervisor stops the fleet for any plan id other than its
            // active one.
            if (planId < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(planId),
                    "任务编号不能为负数。");
            }
            NumericGuard.EnsureFiniteNonNegative(
                lastAcceptedReportTimeSeconds,
                nameof(lastAcceptedReportTimeSeconds));

            VehicleId = vehicleId;
            PlanId = planId;
            IsStateAvailable = isStateAvailable;
            IsFaulted = isFaulted;
            // The code is stored as given; the supervisor treats any value other than
            // FleetSafetyFailureCode.None as a fault.
            FailureCode = failureCode;
            LastAcceptedReportTimeSeconds = lastAcceptedReportTimeSeconds;
        }

        public int VehicleId { get; }

        public long PlanId { get; }

        public bool IsStateAvailable { get; }

        public bool IsFaulted { get; }

        public int FailureCode { get; }

        public double LastAcceptedReportTimeSeconds { get; }
    }

    /// <summary>
    /// 队长的安全判断结果。停车决定总是附带来源车号和原因。
    /// </summary>
    public readonly struct FleetSafetyDecision
    {
        /// <summary>
        /// Only code in this assembly can create a decision, and a null reason is stored as an
        /// empty string.
        /// </summary>
        internal FleetSafetyDecision(
            bool shouldStop,
            int sourceVehicleId,
            string reason)
        {
            ShouldStop = shouldStop;
            SourceVehicleId = sourceVehicleId;
            Reason = reason ?? string.Empty;
        }

        public bool ShouldStop { get; }

        public int SourceVehicleId { get; }

        public string Reason { get; }
    }
}
