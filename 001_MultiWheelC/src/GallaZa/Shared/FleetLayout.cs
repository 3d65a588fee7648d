/*
 * Holds a fixed set of vehicles, each with a positive unique id and a finite pose in the shared
 * fleet frame, plus the small value types that carry fleet-level velocity commands and per-vehicle
 * results. FleetLayout validates and copies its input once in the constructor, so
 * FleetKinematics.Decompose can rely on every stored pose being finite.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GallaZa.Shared
{
    /// <summary>表示一套不可变的编队刚体布局。</summary>
    public sealed class FleetLayout
    {
        private readonly ReadOnlyCollection<VehicleLayout> _vehicles;

        public FleetLayout(IReadOnlyList<VehicleLayout> vehicles)
        {
            if (vehicles == null)
                throw new ArgumentNullException(nameof(vehicles));
            if (vehicles.Count == 0)
                throw new ArgumentException("编队布局至少需要包含一辆车。", nameof(vehicles));

            // The caller's list is copied into a private array before wrapping, so later edits to
            // that list do not change this layout.
            VehicleLayout[] copy = new VehicleLayout[vehicles.Count];
            System.Collections.Generic.HashSet<int> ids = new System.Collections.Generic.HashSet<int>();
            for (int index = 0; index < vehicles.Count; index++)
            {
                VehicleLayout vehicle = vehicles[index];
                // Ids must be above zero: the first bad entry throws ArgumentOutOfRangeException
                // with its index, and a repeated id throws ArgumentException naming the duplicate.
                if (vehicle.VehicleId <= 0)
                    throw new ArgumentOutOfRangeException(
                        nameof(vehicles),
                        $"第{index}辆车的编号必须大于零。");
                if (!ids.Add(vehicle.VehicleId))
                    throw new ArgumentException(
                        $"编队布局包含重复车号{vehicle.VehicleId}。",
                        nameof(vehicles));
                NumericGuard.EnsureFinite(vehicle.PoseInFleet, $"{nameof(vehicles)}[{index}].{nameof(VehicleLayout.PoseInFleet)}");
                copy[index] = vehicle;
            }

            _vehicles = Array.AsReadOnly(copy);
        }

        public IReadOnlyList<VehicleLayout> Vehicles => _vehicles;
        public int VehicleCount => _vehicles.Count;

        public bool TryGetVehicle(int vehicleId, out VehicleLayout vehicle)
        {
            // Linear scan in layout order; because stored ids are unique, at most one entry can
            // match.
            for (int index = 0; index < _vehicles.Count; index++)
            {
                if (_vehicles[index].VehicleId == vehicleId)
                {
                    vehicle = _vehicles[index];
                    return true;
                }
            }

            // On a miss the out value is the default struct with id 0, which no stored vehicle can
            // have.
            vehicle = default(VehicleLayout);
            return false;
        }
    }

    /// <summary>编队中的一辆参考车，所有成员都属于同一个刚性布局。</summary>
    public readonly struct VehicleLayout
    {
        /// <summary>
        /// No checks here; validation happens only when the value is passed to FleetLayout.
        /// </summary>
        public VehicleLayout(int vehicleId, Pose2D poseInFleet)
        {
            VehicleId = vehicleId;
            PoseInFleet = poseInFleet;
        }

        public int VehicleId { get; }
        public Pose2D PoseInFleet { get; }
    }

    /// <summary>车队坐标系中的刚体速度命令。由任务用例指定参考点。</summary>
    public readonly struct FleetMotionCommand
    {
        public FleetMotionCommand(Point2D referencePointInFleet, Twist2D twistAtReferencePoint)
        {
            ReferencePointInFleet = referencePointInFleet;
            TwistAtReferencePoint = twistAtReferencePoint;
        }

        public Point2D ReferencePointInFleet { get; }
        public Twist2D TwistAtReferencePoint { get; }

        /// <summary>
        /// Linear speed at the center is zero, so after Decompose each member moves on a circle
        /// around that point at ω times its distance from it.
        /// </summary>
        public static FleetMotionCommand RotateAround(Point2D rotationCenterInFleet, double omegaRadiansPerSecond)
        {
            return new FleetMotionCommand(
                rotationCenterInFleet,
                new Twist2D(0.0, 0.0, omegaRadiansPerSecond));
        }

        public static FleetMotionCommand Stop()
        {
            return new FleetMotionCommand(Point2D.Zero, Twist2D.Zero);
        }
    }

    /// <summary>反向运动学的结果。速度始终表达在对应车辆的机体坐标系中。</summary>
    public readonly struct FleetMemberCommand
    {
        public FleetMemberCommand(int vehicleId, Twist2D twistInVehicleBody)
        {
            VehicleId = vehicleId;
            TwistInVehicleBody = twistInVehicleBody;
        }

        public int VehicleId { get; }
        public Twist2D TwistInVehicleBody { get; }
    }
}
