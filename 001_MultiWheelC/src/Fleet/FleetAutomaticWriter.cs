/*
 * Holds the identity of one automatic Fleet writer: the runtime, generation, task name and setup
 * it was created for, plus a WriterId drawn fresh on each construction, so two writers for the
 * same generation and task still differ.
 */
using System;

namespace MultiWheelC.Fleet;

/// <summary>
/// Identifies an automatic writer for one Fleet generation and task.
/// </summary>
public sealed class FleetAutomaticWriter
{
    public Guid WriterId { get; }
    public long Generation { get; }
    public string TaskName { get; }
    public FleetSetup Setup { get; }

    internal FleetRuntime Runtime { get; }

    internal FleetAutomaticWriter(
        FleetRuntime runtime,
        long generation,
        string taskName,
        FleetSetup setup)
    {
        Runtime = runtime;
        Generation = generation;
        TaskName = taskName;
        Setup = setup;
        WriterId = Guid.NewGuid();
    }
}
