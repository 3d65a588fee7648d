/*
 * Builds a motion-capability snapshot for the leader and follower from the host pilot, its
 * configuration and the established fleet layout. It first checks that this vehicle is the
 * layout's leader, that the configured pair matches the layout in either order, and that a
 * multi-wheel chassis is initialised. The leader's wheels are then read from that chassis.
 * Follower capabilities are either supplied by the caller or, only when configuration allows,
 * copied from the leader under the follower's id. Every mismatch throws InvalidOperationException,
 * so no partial snapshot is returned.
 */
namespace MultiWheelC.TaskExecution;

using System;
using System.Collections.Generic;
using MultiWheelC.Fleet;
using CommonUsage.Chassis;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

/// <summary>Captures local FleetGo planning capabilities without treating unverified pairing as a basis for control.</summary>
public static class FleetTaskCapabilities
{
    public static FleetMotionCapabilitiesSnapshot Capture(PilotDefinition pilot, FleetLayout layout,
        FleetMotionCapabilities? followerCapabilities = null)
    {
        if (pilot == null) throw new ArgumentNullException(nameof(pilot));
        if (layout == null) throw new ArgumentNullException(nameof(layout));
        // The host configuration is a static value and must already be initialised.
        PilotConfig configuration = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
            ?? throw new InvalidOperationException("FleetGo 需要已初始化的宿主配置。");
        // || binds looser than &&. Capture therefore fails if this car is not the leader, or if
        // the configured pair matches the layout in neither A/B nor B/A order.
        if (pilot.CarNum != layout.LeaderVehicleId || (configuration.FleetVehicleAId != layout.LeaderVehicleId || configuration.FleetVehicleBId != layout.FollowerVehicleId)
            && (configuration.FleetVehicleAId != layout.FollowerVehicleId || configuration.FleetVehicleBId != layout.LeaderVehicleId))
            throw new InvalidOperationException("本车主车身份或配对车号与已建立的编队不一致，无法冻结规划能力。");
        // The chassis comes from the static base pilot, not from this pilot object, and it must be
        // a MultiWheelChassis.
        if (pilot.MotionChassis == null || MDCSToolBox.Clumsy.Pilot.BasicPilotBase.Chassis is not CommonUsage.Chassis.MultiWheelChassis chassis)
            throw new InvalidOperationException("FleetGo 需要本车已初始化的多轮底盘及运控适配器。");

        FleetMotionCapabilities leader = CaptureLeader(layout.LeaderVehicleId, chassis);
        if (followerCapabilities == null)
        {
            // Without this flag, the caller must supply the follower's real capabilities.
            if (!configuration.FleetFollowerUsesLeaderPlanningParameters)
                throw new InvalidOperationException("尚未确认副车旋转规划参数。只有确认两车轮位、完整轮距、转向限位、限速及加减速能力一致后，才能启用 "
                    + "FleetFollowerUsesLeaderPlanningParameters；否则须显式提供副车实际规划能力。");
            // The copied follower reuses the leader's wheel list and acceleration limits.
            followerCapabilities = FleetMotionCapabilities.Create(layout.FollowerVehicleId, leader.Wheels,
                leader.MaximumLinearAccelerationMetersPerSecondSquared, leader.MaximumLinearDecelerationMetersPerSecondSquared);
        }
        // Supplied follower capabilities must carry the layout's follower id.
        if (followerCapabilities.VehicleId != layout.FollowerVehicleId)
            throw new InvalidOperationException("副车规划能力的车号与已建立的编队不一致。");
        return new FleetMotionCapabilitiesSnapshot(layout, leader, followerCapabilities);
    }

    private static FleetMotionCapabilities CaptureLeader(int vehicleId, MultiWheelChassis chassis)
    {
        // A non-zero origin bias is rejected so that wheel positions are measured from the real
        // body origin.
        if (chassis.GetOriginBias() != System.Numerics.Vector3.Zero)
            throw new InvalidOperationException("FleetGo 规划能力必须使用真实车体原点和车头方向。");
        List<FleetWheelCapabilities> wheels = new();
        foreach (SteerWheel steer in chassis.GetSteerWheels())
        {
            // A single wheel group that is not a DiffSteerWheel aborts the whole capture.
            if (steer is not DiffSteerWheel diff) throw new InvalidOperationException("FleetGo 规划能力仅支持差速转向轮组。");
            var position = diff.PhysicalPosition;
            // The configured position must equal the physical one, the zero direction must be 0,
            // and both coordinates must be finite and non-zero, so every wheel lies in a definite
            // quadrant.
            if (diff.Position != position || diff.ZeroDirection != 0f || !float.IsFinite(position.X) || !float.IsFinite(position.Y) || position.X == 0f || position.Y == 0f)
                throw new InvalidOperationException("轮组必须使用真实安装位置及机械零位，并能明确区分前后、左右。");
            if (!float.IsFinite(steer.AngleLimitMarginDeg) || steer.AngleLimitMarginDeg < 0f)
                throw new InvalidOperationException("轮组转向安全余量必须是有限非负数。");
            // The id comes from the quadrant: X = 500, Y = -400 gives "RF", and X = -500, Y = 400
            // gives "LR".
            string id = (position.Y > 0f ? "L" : "R") + (position.X > 0f ? "F" : "R");
            // Positions are divided by 1000 to give the metre values the planning types expect.
            double xMeters = position.X / 1000.0;
            double yMeters = position.Y / 1000.0;
            // WheelDistance is doubled to give the full spacing, so 150 gives 0.3 m.
            double spacingMeters = diff.WheelDistance * 2 / 1000.0;
            // The chassis maximum speed is used for both wheel speed limits.
            double maximumSpeed = chassis.MaxSpeed;
            // The steering range shrinks by the margin at each end and is converted to radians.
            // For example, limits of -90° and 90° with a 5° margin become about -1.4835 and 1.4835
            // rad.
            double minimumSteering = ((double)steer.AngleLowerLimit + steer.AngleLimitMarginDeg) * Math.PI / 180.0;
            double maximumSteering = ((double)steer.AngleUpperLimit - steer.AngleLimitMarginDeg) * Math.PI / 180.0;
            wheels.Add(new FleetWheelCapabilities(id, xMeters, yMeters, spacingMeters, maximumSpeed, maximumSpeed,
                minimumSteering, maximumSteering));
        }
        return FleetMotionCapabilities.Create(vehicleId, wheels, chassis.AccPerSecond, chassis.DeAccPerSecond);
    }
}
