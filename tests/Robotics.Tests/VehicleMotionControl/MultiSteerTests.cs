/*
 * Exercises four-wheel multi-steer kinematics and the setpoint generator that sits on top of them.
 * Run closes the loop by feeding each step's module states back as the next feedback, as if the
 * modules tracked their targets exactly. The generator tests cover aligning before moving,
 * acceleration-limited ramps, reversing through zero without flipping modules, preparing for spin,
 * and requests outside the steering limits. A final test covers the per-module differential wheel
 * allocator's split and scaling.
 */
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Chassis.Wheels;
using VehicleMotionControl.Primitives;
using Status = VehicleMotionControl.Chassis.MultiSteer.MultiSteerSetpointStatus;

namespace Robotics.Tests.VehicleMotionControl;

public class MultiSteerTests
{
    /// <summary>
    /// Control step of 20 ms, used for every generator and kinematics call.
    /// </summary>
    private const double Dt = 0.02;
    /// <summary>
    /// Passed as both generator limits; with Dt it caps each module's speed change at 0.5 × 0.02 =
    /// 0.01 m/s per step.
    /// </summary>
    private const double Acceleration = 0.5;

    /// <summary>
    /// Wheels at x = ±0.5 m and y = ±0.3 m; the default steering limit is ±100° in radians.
    /// </summary>
    private static MultiSteerLayout Layout(double limit = 100 * Math.PI / 180) => new(new[]
    {
        Wheel("LF", 0.5, 0.3, limit), Wheel("LR", -0.5, 0.3, limit),
        Wheel("RF", 0.5, -0.3, limit), Wheel("RR", -0.5, -0.3, limit),
    });

    private static DiffSteerWheel Wheel(string id, double x, double y, double limit) =>
        new(id, new Point2D(x, y), 1.0, -limit, limit, 0.4, 1.5);

    /// <summary>
    /// Four default tuples, so every module starts at angle 0 with speed 0.
    /// </summary>
    private static (double, double)[] AtRest() => new (double, double)[4];

    /// <summary>Runs until the status is reached, with the modules following their targets exactly.</summary>
    private static List<(Status Status, (double AngleRadians, double SpeedMetersPerSecond)[] States, double Omega)> Run(
        MultiSteerSetpointGenerator generator, Twist2D twist, ref (double, double)[] feedback, Status until)
    {
        // Every frame is kept, including the one that reaches the target status, so tests can
        // inspect the whole ramp.
        var frames = new List<(Status, (double, double)[], double)>();
        // At most 500 steps, which is 10 s at Dt; if the status never appears, the frames simply
        // stop there.
        for (int i = 0; i < 500; i++)
        {
            var result = generator.Compute(twist, feedback, Dt);
            frames.Add(result);
            // Feedback is passed by ref and replaced each step, so a later Run continues from the
            // last states.
            feedback = result.States;
            if (result.Status == until) break;
        }

        return frames;
    }

    [Fact]
    public void InverseThenForwardKinematicsReturnsTheTwist()
    {
        var layout = Layout();
        var modules = new MultiSteerKinematics(layout).Compute(new Twist2D(0.3, 0.1, 0.2));
        // Forward kinematics of the inverse solution must recover the same twist to 9 digits.
        var twist = new MultiSteerForwardKinematics(layout).Compute(modules);
        Assert.Equal(0.3, twist.VxMetersPerSecond, 9);
        Assert.Equal(0.1, twist.VyMetersPerSecond, 9);
        Assert.Equal(0.2, twist.OmegaRadiansPerSecond, 9);
    }

    [Fact]
    public void GeneratorAlignsAtRestThenRampsToTheTwist()
    {
        var layout = Layout();
        var generator = new MultiSteerSetpointGenerator(layout, Acceleration, Acceleration);
        var feedback = AtRest();
        // Runs from rest until the generator reports Running, the state after alignment and
        // ramp-up.
        var frames = Run(generator, new Twist2D(0.3, 0.1, 0.2), ref feedback, Status.Running);

        // No speed and no body rate before the modules have reached their angles.
        Assert.Equal(Status.AligningAndSpinning, frames[0].Status);
        Assert.All(frames[0].States, module => Assert.Equal(0.0, module.SpeedMetersPerSecond));
        Assert.Equal(0.0, frames[0].Omega);
        // Every step stays within the acceleration limit and keeps tracking while limited.
        for (int i = 1; i < frames.Count; i++)
        {
            for (int m = 0; m < 4; m++)
            {
                // Adjacent frames may differ by at most Acceleration × Dt = 0.01 m/s per module,
                // plus a 1e-12 tolerance.
                Assert.True(Math.Abs(frames[i].States[m].SpeedMetersPerSecond - frames[i - 1].States[m].SpeedMetersPerSecond)
                    <= Acceleration * Dt + 1e-12);
            }
        }

        // Reaching 0.3 m/s at 0.01 m/s per step takes many steps, so some frames must report the
        // limited state.
        Assert.Contains(frames, frame => frame.Status == Status.SpeedLimited);
        var last = frames[^1];
        Assert.Equal(Status.Running, last.Status);
        var twist = new MultiSteerForwardKinematics(layout).Compute(last.States);
        Assert.Equal(0.3, twist.VxMetersPerSecond, 9);
        Assert.Equal(0.1, twist.VyMetersPerSecond, 9);
        Assert.Equal(0.2, twist.OmegaRadiansPerSecond, 9);
        // The body rate reported with the frame must also equal the requested 0.2 rad/s.
        Assert.Equal(0.2, last.Omega, 9);
    }

    [Fact]
    public void ReversalFlipsNoModuleAndPausesAtZero()
    {
        var generator = new MultiSteerSetpointGenerator(Layout(), Acceleration, Acceleration);
        var feedback = AtRest();
        Run(generator, new Twist2D(0.2, 0, 0), ref feedback, Status.Running);
        // The second run starts from the forward-moving states the first run left in feedback.
        var frames = Run(generator, new Twist2D(-0.2, 0, 0), ref feedback, Status.Running);

        // Heading π is outside ±100°, so each module keeps angle 0 and runs backwards.
        var pause = frames.FindIndex(frame => frame.Status == Status.ReversalPaused);
        // A pause index above 0 proves at least one frame came before the pause.
        Assert.True(pause > 0);
        Assert.All(frames[pause].States, module => Assert.Equal(0.0, module.SpeedMetersPerSecond));
        // Module 0 is still moving forward in every frame before the pause, so speed runs down
        // through zero rather than the module turning around.
        Assert.All(frames.Take(pause), frame => Assert.True(frame.States[0].SpeedMetersPerSecond > 0));
        // At the end every module is back at angle 0, driving at −0.2 m/s.
        Assert.All(frames[^1].States, module => Assert.Equal((0.0, -0.2), (module.AngleRadians, module.SpeedMetersPerSecond)));
    }

    [Fact]
    public void PrepareRotationTurnsModulesTangentAtZeroSpeed()
    {
        var layout = Layout();
        var generator = new MultiSteerSetpointGenerator(layout, Acceleration, Acceleration);
        var feedback = AtRest();
        // The first call only starts turning the modules, so it reports the aligning status.
        var result = generator.PrepareRotation(0.5, feedback, Dt);
        Assert.Equal(Status.AligningAndSpinning, result.Status);
        // Allows up to three more steps for the modules to reach their tangent angles.
        for (int i = 0; i < 3 && result.Status != Status.Prepared; i++)
        {
            feedback = result.States;
            result = generator.PrepareRotation(0.5, feedback, Dt);
        }

        Assert.Equal(Status.Prepared, result.Status);
        for (int i = 0; i < 4; i++)
        {
            Point2D position = layout.Wheels[i].PositionInBodyFrame;
            // Direction from the body centre to the wheel; for LF at (0.5, 0.3) it is about 0.54
            // rad.
            double radial = Math.Atan2(position.YMeters, position.XMeters);
            // A cosine of 0 means the module angle is 90° from that radial direction, which is
            // tangent to the spin circle.
            Assert.Equal(0.0, Math.Cos(result.States[i].AngleRadians - radial), 9);
            Assert.Equal(0.0, result.States[i].SpeedMetersPerSecond);
        }

        // Spinning then starts without a second alignment.
        Assert.Equal(Status.SpeedLimited, generator.Compute(new Twist2D(0, 0, 0.5), result.States, Dt).Status);
    }

    [Fact]
    public void RequestsOutsideTheSteeringRangeAreUnreachable()
    {
        // With the steering limit at ±0.1 rad, pure sideways motion, which needs modules at π/2,
        // cannot be reached.
        var generator = new MultiSteerSetpointGenerator(Layout(0.1), Acceleration, Acceleration);
        var crab = generator.Compute(new Twist2D(0, 0.2, 0), AtRest(), Dt);
        Assert.Equal(Status.Unreachable, crab.Status);
        // An unreachable request commands zero speed on every module.
        Assert.All(crab.States, module => Assert.Equal(0.0, module.SpeedMetersPerSecond));
        Assert.Equal(Status.Unreachable, generator.AlignWheels(Math.PI / 2, AtRest(), Dt).Status);
        // Feedback must have one entry per wheel; three entries for a four-wheel layout throw.
        Assert.Throws<ArgumentException>(() => generator.Compute(Twist2D.Zero, new (double, double)[3], Dt));
    }

    [Fact]
    public void DiffSteerAllocatorSplitsTheSpinAndScalesBothWheels()
    {
        var wheel = new DiffSteerWheel("LF", new Point2D(0.5, 0.3), 2.0, -1, 1, 0.4, 1.5);
        // A forward speed of 1.0 with a rotation input of 1.0 splits into left 0.8 and right 1.2,
        // ±0.2 around 1.0, with no scaling.
        var (left, right, scale) = new DiffSteerWheelAllocator(wheel).Compute(1.0, 0.0, 1.0);
        Assert.Equal(new[] { 0.8, 1.2, 1.0 }, new[] { left, right, scale }, (x, y) => Math.Abs(x - y) < 1e-9);

        // A wheel limit of 1.0 scales both wheels by one factor, keeping their ratio.
        var limited = new DiffSteerWheelAllocator(new DiffSteerWheel("LF", new Point2D(0.5, 0.3), 2.0, -1, 1, 0.4, 1.0))
            .Compute(1.0, 0.0, 1.0);
        // The right wheel's 1.2 exceeds the 1.0 limit, so both wheels are divided by 1.2: left
        // becomes 0.8/1.2 ≈ 0.667, right 1.0, and the scale is 1/1.2.
        Assert.Equal(new[] { 0.8 / 1.2, 1.0, 1.0 / 1.2 }, new[] { limited.Item1, limited.Item2, limited.Item3 }, (x, y) => Math.Abs(x - y) < 1e-9);
    }
}
