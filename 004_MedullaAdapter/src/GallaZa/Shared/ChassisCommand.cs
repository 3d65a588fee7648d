/*
 * Immutable value that pairs one vehicle id with the twist that vehicle should follow, so commands
 * are passed by copy.
 */
namespace GallaZa.Shared
{
    public readonly struct ChassisCommand
    {
        public ChassisCommand(int vehicleId, Twist2D bodyTwist)
        {
            VehicleId = vehicleId;
            BodyTwist = bodyTwist;
        }

        public int VehicleId { get; }
        public Twist2D BodyTwist { get; }

        /// <summary>
        /// Uses Twist2D.Zero to command the given vehicle to stand still.
        /// </summary>
        public static ChassisCommand Stop(int vehicleId)
            => new ChassisCommand(vehicleId, Twist2D.Zero);
    }
}
