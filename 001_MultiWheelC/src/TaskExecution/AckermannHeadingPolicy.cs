/*
 * Holds one heading offset between the planning model and feedback, either as a bias added to
 * headings or as an absolute heading that replaces them. Angles are given in degrees, stored in
 * radians and wrapped by Atan2. Apply maps a model heading into the feedback frame, and
 * ToPlanningState maps a feedback state back while leaving its other fields unchanged.
 */
using System;
using ParkingRobot.Planning.EMPlanner;
namespace MultiWheelC.TaskExecution;

/// <summary>规划模型航向与反馈航向的唯一相对零点，内部弧度，外部API度。</summary>
public sealed class AckermannHeadingPolicy
{
    public AckermannHeadingPolicy(double biasDegrees, bool useAbsoluteHeading,
        double absoluteDegrees)
    {
        if (!Finite(biasDegrees) || !Finite(absoluteDegrees))
            throw new ArgumentOutOfRangeException(nameof(biasDegrees));
        // Degrees are reduced modulo 360 and then wrapped, so 450 becomes π/2 and -90 becomes
        // -π/2.
        BiasRadians = Normalize(biasDegrees % 360 * Math.PI / 180);
        UseAbsoluteHeading = useAbsoluteHeading;
        AbsoluteHeadingRadians = Normalize(absoluteDegrees % 360 * Math.PI / 180);
    }

    public double BiasRadians { get; }
    public bool UseAbsoluteHeading { get; }
    public double AbsoluteHeadingRadians { get; }
    public double Apply(double baseHeading)
    {
        return UseAbsoluteHeading ? AbsoluteHeadingRadians : Normalize(baseHeading + BiasRadians);
    }

    public bool IsEquivalentTo(AckermannHeadingPolicy? other)
    {
        // Policies in different modes are never equivalent; within one mode only the angle that
        // mode uses is compared, modulo 2π, with a 1e-9 tolerance.
        return other is not null && UseAbsoluteHeading == other.UseAbsoluteHeading &&
               (UseAbsoluteHeading ? Math.Abs(Normalize(AbsoluteHeadingRadians - other.AbsoluteHeadingRadians)) <= 1e-9
                   : Math.Abs(Normalize(BiasRadians - other.BiasRadians)) <= 1e-9);
    }

    /// <summary>航向是模型的角度平移：不改变曲率和速度，仅把位姿与反馈零点对齐。</summary>
    public VehicleMotionState ToPlanningState(VehicleMotionState state, double referenceHeading)
    {
        // With no offset, the same state instance is returned unchanged.
        if (!UseAbsoluteHeading && BiasRadians == 0) return state;
        // In absolute mode, the feedback heading's deviation from the fixed heading is laid onto
        // referenceHeading; in bias mode, the bias is subtracted, undoing Apply.
        var heading = UseAbsoluteHeading
            ? referenceHeading + Normalize(state.Pose.Heading - AbsoluteHeadingRadians)
            : state.Pose.Heading - BiasRadians;
        return new VehicleMotionState(
            new ParkingRobot.Planning.CoarsePath.Pose2D(state.Pose.X, state.Pose.Y, Normalize(heading)),
            state.SignedLongitudinalSpeedMetersPerSecond,
            state.LongitudinalAccelerationMetersPerSecondSquared, state.CapturedAtUtc,
            state.SequenceId, state.GeometricCurvaturePerMeter);
    }

    private static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static double Normalize(double value)
    {
        return Math.Atan2(Math.Sin(value), Math.Cos(value));
    }

    public static AckermannHeadingPolicy Default { get; } = new(0, false, 0);
}
