/*
 * Interface for longitudinal controllers: each cycle's context yields a speed, and the controller
 * can be reset.
 */
namespace MultiWheelC.Control.Abstractions;

public interface ILongitudinalController
{
    double ComputeSpeedMetersPerSecond(PathTrackingContext context);

    void Reset();
}
