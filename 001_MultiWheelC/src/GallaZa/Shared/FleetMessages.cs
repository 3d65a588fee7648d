/*
 * Plain immutable message structs: FleetMemberReport carries one vehicle's sampled pose, velocity,
 * state and counters, and FleetCommand carries a body-frame velocity and a motion direction for
 * one target vehicle. Both take every value in a single constructor and expose get-only
 * properties, so a value changes only by building a new message. No field is range-checked or
 * tested for finiteness here.
 */
namespace GallaZa.Shared
{
    /// <summary>
    /// 单车报告。状态、编号和计数必须一起发布；任何字段都不能在此类型之外被单独覆盖。
    /// </summary>
    public readonly struct FleetMemberReport
    {
        public FleetMemberReport(
            int vehicleId,
            long planId,
            long sequenceNumber,
            double sampleTimestampSeconds,
            Pose2D poseInCommonWorld,
            Twist2D twistAtVehicleOriginInCommonWorld,
            bool isStateAvailable,
            bool hasValidVelocityEstimate,
            FleetMemberState state,
            long lastAppliedCommandSequence,
            int failureCode = 0)
        {
            VehicleId = vehicleId;
            PlanId = planId;
            SequenceNumber = sequenceNumber;
            SampleTimestampSeconds = sampleTimestampSeconds;
            PoseInCommonWorld = poseInCommonWorld;
            TwistAtVehicleOriginInCommonWorld = twistAtVehicleOriginInCommonWorld;
            IsStateAvailable = isStateAvailable;
            HasValidVelocityEstimate = hasValidVelocityEstimate;
            State = state;
            LastAppliedCommandSequence = lastAppliedCommandSequence;
            // failureCode is optional and is 0 when a caller omits it.
            FailureCode = failureCode;
        }

        public int VehicleId { get; }
        public long PlanId { get; }
        public long SequenceNumber { get; }
        public double SampleTimestampSeconds { get; }
        public Pose2D PoseInCommonWorld { get; }
        /// <summary>
        /// Under the Twist2D rules this velocity is meaningful only together with its reference
        /// point, which here is the vehicle origin.
        /// </summary>
        public Twist2D TwistAtVehicleOriginInCommonWorld { get; }
        public bool IsStateAvailable { get; }
        public bool HasValidVelocityEstimate { get; }
        public FleetMemberState State { get; }
        public long LastAppliedCommandSequence { get; }
        public int FailureCode { get; }
    }

    /// <summary>
    /// 高层发送给单车低层执行器的指令。速度是车体坐标速度，运动方向只用于跟车模式底盘定帧。
    /// </summary>
    public readonly struct FleetCommand
    {
        public FleetCommand(
            long planId,
            long sequenceNumber,
            int targetVehicleId,
            FleetCommandKind kind,
            double motionDirectionInBodyRadians,
            Twist2D twistInVehicleBody,
            double validForSeconds,
            int reasonCode = 0)
        {
            PlanId = planId;
            SequenceNumber = sequenceNumber;
            TargetVehicleId = targetVehicleId;
            Kind = kind;
            // Radians in the vehicle's body frame, the same form that
            // MultiWheelChassisAdapter.ActivateMotionFrame takes.
            MotionDirectionInBodyRadians = motionDirectionInBodyRadians;
            // Same shape as FleetMemberCommand.TwistInVehicleBody and as the input of
            // MultiWheelChassisAdapter.SendBodyTwist.
            TwistInVehicleBody = twistInVehicleBody;
            ValidForSeconds = validForSeconds;
            ReasonCode = reasonCode;
        }

        public long PlanId { get; }
        public long SequenceNumber { get; }
        public int TargetVehicleId { get; }
        public FleetCommandKind Kind { get; }
        public double MotionDirectionInBodyRadians { get; }
        public Twist2D TwistInVehicleBody { get; }
        public double ValidForSeconds { get; }
        public int ReasonCode { get; }
    }
}
