/*
 * Tracks chassis ownership for each owner object so that Fleet control and single-vehicle control
 * never overlap. Each owner gets a Gate created on first use and kept in a ConditionalWeakTable,
 * which ties the gate's lifetime to the owner. Every check and every change locks that gate.
 * Acquire returns a Lease whose Dispose undoes exactly what it took, while the Ensure methods only
 * check and throw.
 */
using System;
using System.Runtime.CompilerServices;
using VehicleMotionControl.Chassis.MultiSteer;
using VehicleMotionControl.Primitives;

namespace MultiWheelC.ControllerIntegration;

/// <summary>
/// Controls cross-mode chassis ownership.
/// </summary>
public static class MotionOwnershipCoordinator
{
    private static readonly ConditionalWeakTable<object, Gate> Gates = new();

    /// <summary>
    /// Single leases are counted, so several can coexist; among them only the output variant is
    /// exclusive.
    /// </summary>
    public static IDisposable AcquireSingle(object owner) => Acquire(owner, fleet: false, output: false);

    public static IDisposable AcquireSingleOutput(object owner) => Acquire(owner, fleet: false, output: true);

    public static IDisposable AcquireFleet(object owner) => Acquire(owner, fleet: true, output: false);

    /// <summary>
    /// Takes the same exclusive Fleet slot as AcquireFleet.
    /// </summary>
    public static IDisposable AcquireInitialization(object owner) =>
        Acquire(owner, fleet: true, output: false);

    public static void EnsureSingleAllowed(object owner)
    {
        var gate = GetGate(owner);
        lock (gate)
        {
            // Active single leases do not fail this check; only Fleet ownership does.
            if (gate.Fleet)
            {
                throw new InvalidOperationException(
                    "Fleet owns the chassis; release the formation before starting a single-vehicle task.");
            }
        }
    }

    /// <summary>
    /// Verifies that neither single-vehicle nor Fleet ownership is active.
    /// </summary>
    public static void EnsureUnoccupied(object owner)
    {
        var gate = GetGate(owner);
        lock (gate)
        {
            if (gate.Fleet || gate.Single != 0)
            {
                throw new InvalidOperationException(
                    "Motion ownership is active; complete motion cleanup before reinitializing the host.");
            }
        }
    }

    /// <summary>
    /// A null owner throws, and the first lookup for an owner creates its gate.
    /// </summary>
    private static Gate GetGate(object owner) =>
        Gates.GetValue(owner ?? throw new ArgumentNullException(nameof(owner)), _ => new Gate());

    private static IDisposable Acquire(object owner, bool fleet, bool output)
    {
        var gate = GetGate(owner);
        lock (gate)
        {
            // A Fleet lease needs the gate completely free, while a single lease is refused only
            // by Fleet or, for the output variant, by an existing output lease. For example, with
            // Single = 2 and Output = false, a single output lease succeeds and a Fleet lease
            // throws.
            var occupied = fleet ? gate.Fleet || gate.Single != 0 : gate.Fleet || (output && gate.Output);
            if (occupied)
            {
                throw new InvalidOperationException(
                    "The chassis is owned by another motion mode or output action.");
            }
            if (fleet)
            {
                gate.Fleet = true;
            }
            else
            {
                gate.Single++;
                if (output)
                {
                    gate.Output = true;
                }
            }

            return new Lease(gate, fleet, output);
        }
    }

    private sealed class Gate
    {
        internal int Single;
        internal bool Fleet;
        internal bool Output;
    }

    private sealed class Lease : IDisposable
    {
        private readonly Gate gate;
        private readonly bool fleet;
        private readonly bool output;
        private bool released;

        internal Lease(Gate gate, bool fleet, bool output)
        {
            this.gate = gate;
            this.fleet = fleet;
            this.output = output;
        }

        public void Dispose()
        {
            lock (gate)
            {
                // The flag makes repeated Dispose calls harmless, so each lease decrements Single
                // at most once.
                if (released)
                {
                    return;
                }
                released = true;
                if (fleet)
                {
                    gate.Fleet = false;
                }
                else
                {
                    gate.Single--;
                    if (output)
                    {
                        gate.Output = false;
                    }
                }
            }
        }
    }
}
