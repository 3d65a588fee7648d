/*
 * Plans an in-place turn of a two-vehicle fleet to a quarter-turn yaw, samples the reference
 * halfway and at its end, and checks speed sign, a bound on the farthest drive wheel's linear
 * speed, and the final pose.
 */
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.FleetPlanning;

namespace Robotics.Tests.ParkingRobotPlanning;

public class FleetRotationPlannerTests
{
    /// <summary>
    /// Each vehicle carries two wheels 0.4 m ahead of and behind its own origin; the test places
    /// the vehicles at x = 1 and x = −1.
    /// </summary>
    private static PlanningFleetVehicle Vehicle(int id, double x) => new(id, new Pose2D(x, 0.0, 0.0),
        new[] { new PlanningFleetWheel("F", 0.4, 0.0, 0.3, 0.6, 0.8, -Math.PI, Math.PI), new PlanningFleetWheel("R", -0.4, 0.0, 0.3, 0.6, 0.8, -Math.PI, Math.PI) },
        0.3, 0.3);

    [Fact]
    public void Plan_TurnsTheFleetToTheTargetYawWithinTheWheelLimits()
    {
        FleetRotationReference reference = FleetRotationPlanner.Plan(
            new Pose2D(1.0, 2.0, 0.0), Math.PI / 2, new PlanningFleetCapabilities(Vehicle(1, 1.0), Vehicle(2, -1.0)));

        FleetRotationSample middle = reference.Sample(reference.DurationSeconds / 2);
        FleetRotationSample end = reference.Sample(reference.DurationSeconds);
        Assert.True(middle.AngularSpeedRadiansPerSecond > 0.0);
        // Angular speed times the farthest drive wheel radius is that wheel's linear speed; it
        // must stay at or below 0.5 m/s, with a 1e-9 tolerance for rounding.
        Assert.True(middle.AngularSpeedRadiansPerSecond * reference.FarthestDriveWheelRadiusMeters <= 0.5 + 1e-9);
        Assert.Equal(Math.PI / 2, end.Pose.Heading, 9);
        // The turn is in place, so the fleet pose keeps the start X of 1.0.
        Assert.Equal(1.0, end.Pose.X, 9);
    }
}
