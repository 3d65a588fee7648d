/*
 * Rigid 2D pose algebra: composing, inverting and relating frames, offsetting headings and
 * positions, and moving a world velocity to another point on the same body. The methods that
 * return a pose check that their inputs and their result are finite, and they normalise headings
 * through AngleMath. LocalToWorld is the shared rotation step and performs no checks.
 */
using System;
using ParkingRobot.Planning.CoarsePath;

namespace ParkingRobot.Planning.Utils;

public static class CoordinateTransform
{
    /// <summary>
    /// The child's position is rotated by the middle heading and added to the middle position, and
    /// the two headings add. Example: middle (1,0,π/2) and child (1,0,0) give (1,1,π/2).
    /// </summary>
    public static Pose2D Compose(Pose2D parentFromMiddle, Pose2D middleFromChild)
    {
        RequirePose(parentFromMiddle);
        RequirePose(middleFromChild);
        LocalToWorld(
            parentFromMiddle.X,
            parentFromMiddle.Y,
            parentFromMiddle.Heading,
            middleFromChild.X,
            middleFromChild.Y,
            out double worldX,
            out double worldY);
        var composed = new Pose2D(
            worldX,
            worldY,
            AngleMath.NormalizeRadians(parentFromMiddle.Heading + middleFromChild.Heading));
        RequirePose(composed);
        return composed;
    }

    /// <summary>
    /// Returns the pose that undoes this one, so Compose(pose, Inverse(pose)) is the identity up to
    /// rounding; the position is rotated by −heading and negated.
    /// </summary>
    public static Pose2D Inverse(Pose2D pose)
    {
        RequirePose(pose);
        double cos = Math.Cos(pose.Heading);
        double sin = Math.Sin(pose.Heading);
        var inverse = new Pose2D(
            -cos * pose.X - sin * pose.Y,
            sin * pose.X - cos * pose.Y,
            AngleMath.NormalizeRadians(-pose.Heading));
        RequirePose(inverse);
        return inverse;
    }

    /// <summary>
    /// Gives the child pose as seen from the parent frame. Example: parent (1,0,π/2) and child
    /// (1,1,π/2) give (1,0,0).
    /// </summary>
    public static Pose2D RelativePose(Pose2D parentInWorld, Pose2D childInWorld)
    {
        return Compose(Inverse(parentInWorld), childInWorld);
    }

    public static Pose2D WithHeadingOffset(Pose2D pose, double offsetRadians)
    {
        RequirePose(pose);
        if (!NumericGuard.IsFinite(offsetRadians))
        {
            throw new ArgumentOutOfRangeException(nameof(offsetRadians));
        }
        return new Pose2D(
            pose.X,
            pose.Y,
            AngleMath.NormalizeRadians(pose.Heading + offsetRadians));
    }

    /// <summary>
    /// The heading points from tail toward head, and the result lies offsetFromHeadMeters beyond
    /// head along that line, so a negative offset moves back toward tail. Example: head (2,0), tail
    /// (0,0) and offset 1 give (3,0,0). Points closer than 1e-6 are rejected because the heading
    /// would be undefined.
    /// </summary>
    public static Pose2D PoseAlongBaseline(Pose2D head, Pose2D tail, double offsetFromHeadMeters)
    {
        RequirePose(head);
        RequirePose(tail);
        double dx = head.X - tail.X;
        double dy = head.Y - tail.Y;
        double norm = Math.Sqrt(dx * dx + dy * dy);
        if (!NumericGuard.IsFinite(offsetFromHeadMeters)
            || !NumericGuard.IsFinite(norm)
            || norm <= 1e-6)
        {
            throw new ArgumentException("A finite offset and distinct baseline points are required.");
        }
        double heading = Math.Atan2(dy, dx);
        var derived = new Pose2D(
            head.X + offsetFromHeadMeters * Math.Cos(heading),
            head.Y + offsetFromHeadMeters * Math.Sin(heading),
            heading);
        RequirePose(derived);
        return derived;
    }

    /// <summary>
    /// Rigid-body velocity transfer v + ω × r, where r is the world-frame vector from the reference
    /// pose to the offset point; only the offset's position matters. Example: ω = 1 rad/s and r =
    /// (0,1) subtract 1 m/s from vx.
    /// </summary>
    public static WorldVelocity2D VelocityAtOffset(
        Pose2D referencePose,
        Pose2D localOffset,
        WorldVelocity2D referenceWorldVelocity)
    {
        Pose2D composed = Compose(referencePose, localOffset);
        double radiusX = composed.X - referencePose.X;
        double radiusY = composed.Y - referencePose.Y;
        return new WorldVelocity2D(
            referenceWorldVelocity.VxMetersPerSecond
            - referenceWorldVelocity.OmegaRadiansPerSecond * radiusY,
            referenceWorldVelocity.VyMetersPerSecond
            + referenceWorldVelocity.OmegaRadiansPerSecond * radiusX,
            referenceWorldVelocity.OmegaRadiansPerSecond);
    }

    /// <summary>
    /// Returns false for null instead of throwing.
    /// </summary>
    public static bool IsFinitePose(Pose2D pose)
    {
        return pose != null
            && NumericGuard.IsFinite(pose.X)
            && NumericGuard.IsFinite(pose.Y)
            && NumericGuard.IsFinite(pose.Heading);
    }

    private static void RequirePose(Pose2D pose)
    {
        if (!IsFinitePose(pose))
        {
            throw new ArgumentException("A finite pose is required.", nameof(pose));
        }
    }

    /// <summary>
    /// Rotates the local point by the heading and then translates it by the origin.
    /// </summary>
    public static void LocalToWorld(
        double originX,
        double originY,
        double headingRadians,
        double localX,
        double localY,
        out double worldX,
        out double worldY)
    {
        double cos = Math.Cos(headingRadians);
        double sin = Math.Sin(headingRadians);
        worldX = originX + cos * localX - sin * localY;
        worldY = originY + sin * localX + cos * localY;
    }
}
