/*
 * Immutable value that places one vehicle, identified by its id, at a pose in the fleet coordinate
 * frame.
 */
namespace GallaZa.Shared
{
    public readonly struct VehicleLayout
    {
        /// <param name="poseInFleet">车在车群坐标系下的位姿</param>
        public VehicleLayout(int vehicleId, Pose2D poseInFleet)
        {
            VehicleId = vehicleId;
            PoseInFleet = poseInFleet;
        }

        public int VehicleId { get; }
        public Pose2D PoseInFleet { get; }
    }
}
