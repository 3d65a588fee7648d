/*
 * Exposes a RotateInPlace movement's step sequence by returning its Get() enumeration unchanged.
 */
using System.Collections.Generic;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.TaskExecution
{
    internal static class RotationOutputAdapter
    {
        internal static IEnumerable<bool> GetWithOwnedOutput(this RotateInPlace movement)
            => movement.Get();
    }
}
