/*
 * Exposes a narrowed view of an Ackermann queue runtime. Diagnostics, stop state, failure reason,
 * held stations, Enqueue and Stop are forwarded unchanged, and nothing else of the wrapped queue
 * is reachable. The constructor is internal and requires a non-null queue.
 */
namespace MultiWheelC.TaskExecution;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MultiWheelC.Fleet;
using VehicleMotionControl.Primitives;

/// <summary>Read-only queue boundary deliberately hiding paired actuator movers and command state.</summary>
public sealed class FleetQueueRuntime
{
    private readonly AckermannQueueRuntime queue;

    internal FleetQueueRuntime(AckermannQueueRuntime queue) => this.queue = queue ?? throw new ArgumentNullException(nameof(queue));
    public AckermannDiagnosticLog Diagnostics => queue.Diagnostics;
    public bool StopRequested => queue.StopRequested;
    public string? FailureReason => queue.FailureReason;
    public IReadOnlyList<int> HeldStationIds => queue.HeldStationIds;
    /// <summary>
    /// The segment and its scheduling delegate go straight to the wrapped queue.
    /// </summary>
    public AckermannSegmentHandle Enqueue(AckermannSegment segment, Action<Func<Task>, Func<Task>> schedule) => queue.Enqueue(segment, schedule);
    public void Stop() => queue.Stop();
}
