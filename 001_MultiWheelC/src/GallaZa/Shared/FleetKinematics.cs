/*
 * Splits one fleet-wide rigid-body velocity command into a body-frame velocity for each vehicle in
 * a FleetLayout. For every member it moves the reference-point twist to the member's origin, then
 * rotates it into that member's body using the inverse of its fleet pose. Results keep the
 * layout's vehicle order and ids.
 */
using System;
using System.Collections.Generic;

namespace GallaZa.Shared
{
    /// <summary>提供机体坐标速度、编队刚体速度和车队坐标系之间的线性映射。</summary>
    public static class FleetKinematics
    {
        public static IReadOnlyList<FleetMemberCommand> Decompose(
            FleetLayout layout,
            FleetMotionCommand command)
        {
            if (layout == null)
                throw new ArgumentNullException(nameof(layout));
            EnsureCommandIsFinite(command);

            FleetMemberCommand[] localCommands = new FleetMemberCommand[layout.VehicleCount];
            for (int index = 0; index < layout.VehicleCount; index++)
            {
                VehicleLayout member = layout.Vehicles[index];
                double dx = member.PoseInFleet.XMeters - command.ReferencePointInFleet.XMeters;
                double dy = member.PoseInFleet.YMeters - command.ReferencePointInFleet.YMeters;
                // Rigid-body velocity transfer v = v_ref + ω × r with r = (dx, dy); for ω = 1
                // rad/s about (0, 0), a member at (1, 0) gets (0, 1).
                Twist2D twistInFleet = new Twist2D(
                    command.TwistAtReferencePoint.VxMetersPerSecond -
                    command.TwistAtReferencePoint.OmegaRadiansPerSecond * dy,
                    command.TwistAtReferencePoint.VyMetersPerSecond +
                    command.TwistAtReferencePoint.OmegaRadiansPerSecond * dx,
                    command.TwistAtReferencePoint.OmegaRadiansPerSecond);

                // Only the rotation of the inverse pose matters here: a member at (0, 1) with yaw
                // π/2 has fleet velocity (-1, 0) under that same spin, which becomes (0, 1) in its
                // body.
                Pose2D bodyFromFleet = FrameTransform2D.Inverse(member.PoseInFleet);
                Twist2D twistInBody = FrameTransform2D.TransformTwistAtSamePoint(
                    bodyFromFleet,
                    twistInFleet);
                localCommands[index] = new FleetMemberCommand(member.VehicleId, twistInBody);
            }

            return Array.AsReadOnly(localCommands);
        }

        private static void EnsureCommandIsFinite(FleetMotionCommand command)
        {
            NumericGuard.EnsureFinite(command.ReferencePointInFleet.XMeters, nameof(command.ReferencePointInFleet));
            NumericGuard.EnsureFinite(command.ReferencePointInFleet.YMeters, nameof(command.ReferencePointInFleet));
            NumericGuard.EnsureFinite(command.TwistAtReferencePoint, nameof(command.TwistAtReferencePoint));
        }
    }
}
