/*
 * Holds the single-output lease from MotionOwnershipCoordinator for the given owner. Disposing
 * this wrapper disposes that lease.
 */
using System;

using MultiWheelC.ControllerIntegration;

namespace MultiWheelC.TaskExecution
{
    public sealed class VehicleControlOutputLease : IDisposable
    {
        private readonly IDisposable lease;
        private VehicleControlOutputLease(IDisposable lease) => this.lease = lease;
        public static VehicleControlOutputLease Acquire(object outputOwner) => new(MotionOwnershipCoordinator.AcquireSingleOutput(outputOwner));
        public void Dispose() => lease.Dispose();
    }
}
