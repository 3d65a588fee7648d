/*
 * Holds the result of one coordination cycle as read-only values: the fleet state, per-member
 * layout errors, the fleet-centre command, the member commands before and after correction, the
 * uniform speed scale, and a reason text. The constructor is internal, so only this assembly can
 * build one, and it rejects a speed scale outside 0 to 1 and null command or error lists.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;

namespace MultiWheelC.Fleet
{
    /// <summary>车队协调层一个周期的正式输出。</summary>
    public sealed class FleetCoordinationCycleOutput
    {
        internal FleetCoordinationCycleOutput(
            FleetState? state,
            IReadOnlyList<FleetMemberLayoutError> memberErrors,
            FleetMotionCommand fleetCommand,
            IReadOnlyList<FleetMemberCommand> baseMemberCommands,
            IReadOnlyList<FleetMemberCommand> memberCommands,
            double speedScale,
            string reason)
        {
            // The scale must be finite and between 0 and 1 inclusive. For example, 1.2 or -0.1
            // throws. Stop outputs use 0.
            NumericGuard.EnsureFiniteNonNegative(speedScale, nameof(speedScale));
            if (speedScale > 1.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(speedScale),
                    "车队统一速度比例不能大于1。");
            }

            State = state;
            // The lists cannot be null, but they may be empty, as they are when no layout is
            // active.
            MemberErrors = memberErrors ?? throw new ArgumentNullException(nameof(memberErrors));
            FleetCommand = fleetCommand;
            BaseMemberCommands = baseMemberCommands ??
                throw new ArgumentNullException(nameof(baseMemberCommands));
            MemberCommands = memberCommands ?? throw new ArgumentNullException(nameof(memberCommands));
            SpeedScale = speedScale;
            // A null reason is stored as empty, so readers can test for an empty string instead of
            // null.
            Reason = reason ?? string.Empty;
        }

        /// <summary>本周期使用的车队状态；无有效状态时为空。</summary>
        public FleetState? State { get; }

        /// <summary>每辆成员车相对期望布局的误差。</summary>
        public IReadOnlyList<FleetMemberLayoutError> MemberErrors { get; }

        /// <summary>限速后的车队中心命令。</summary>
        public FleetMotionCommand FleetCommand { get; }

        /// <summary>修正前按固定刚体布局分配的成员命令基线。</summary>
        public IReadOnlyList<FleetMemberCommand> BaseMemberCommands { get; }

        /// <summary>限速后的正式成员命令。</summary>
        public IReadOnlyList<FleetMemberCommand> MemberCommands { get; }

        /// <summary>车队统一速度比例。</summary>
        public double SpeedScale { get; }

        /// <summary>状态问题、限速原因或控制失败原因。</summary>
        public string Reason { get; }
    }
}
