/*
 * Interface for lateral controllers: each cycle's context yields front/rear GCP angles, and the
 * controller can be reset.
 */
namespace MultiWheelC.Control.Abstractions;

public interface ILateralController
{
    LateralControlCommand Compute(PathTrackingContext context);

    void Reset();
}
