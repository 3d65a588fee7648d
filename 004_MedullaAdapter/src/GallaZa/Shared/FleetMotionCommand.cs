/*
 * Immutable fleet-level motion request that states one twist at a chosen reference point in fleet
 * coordinates, rather than one twist per vehicle.
 */
namespace GallaZa.Shared
{
    public readonly struct FleetMotionCommand
    {
        /// <param name="referencePointInFleet">参考点在车群坐标系下的坐标</param>
        /// <param name="twistAtReferencePoint">参考点的速度场(此时是刚体旋转速度场)</param>
        public FleetMotionCommand(Point2D referencePointInFleet, Twist2D twistAtReferencePoint)
        {
            ReferencePointInFleet = referencePointInFleet;
            TwistAtReferencePoint = twistAtReferencePoint;
        }

        public Point2D ReferencePointInFleet { get; }
        public Twist2D TwistAtReferencePoint { get; }

        /// <summary>
        /// Linear parts are zero and only the angular rate is set, which makes the reference point
        /// the rotation center; for example, omega 0.5 turns the fleet at 0.5 rad/s about that
        /// point.
        /// </summary>
        public static FleetMotionCommand RotateAround(Point2D rotationCenterInFleet, double omegaRadiansPerSecond)
            => new FleetMotionCommand(rotationCenterInFleet, new Twist2D(0.0, 0.0, omegaRadiansPerSecond));

        /// <summary>
        /// Zero twist at the origin; with no motion, the reference point has no effect.
        /// </summary>
        public static FleetMotionCommand Stop()
            => new FleetMotionCommand(Point2D.Zero, Twist2D.Zero);
    }
}
