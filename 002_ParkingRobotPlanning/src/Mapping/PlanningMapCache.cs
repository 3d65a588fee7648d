/*
 * Keeps two small most-recently-used caches behind one lock. One holds built maps with their
 * per-source results, keyed by an input descriptor; the other holds occupancy maps keyed by a
 * hash. Each list holds up to four entries, a hit or re-add moves the entry to the front, and
 * adding past capacity drops entries from the back. Occupancy lookups also require OccupancyEquals
 * to match, so an equal hash alone never returns a different grid. The stored map then serves as
 * the one shared instance for that occupancy.
 */
using System.Collections.Generic;

namespace ParkingRobot.Planning.Mapping;

internal sealed class PlanningMapCache
{
    /// <summary>
    /// The capacity applies to each list separately; lists this short are searched linearly.
    /// </summary>
    private const int Capacity = 4;
    /// <summary>
    /// One lock guards both lists, so lookups and adds on either are serialised.
    /// </summary>
    private readonly object _gate = new();
    private readonly LinkedList<InputEntry> _inputs = new();
    private readonly LinkedList<OccupancyEntry> _occupancies = new();

    public bool TryGetInput(string descriptor, out PlanningGridMap map,
        out IReadOnlyList<ObstacleProjectionResult> sourceResults)
    {
        lock (_gate)
        {
            for (LinkedListNode<InputEntry> node = _inputs.First; node != null; node = node.Next)
            {
                if (!string.Equals(node.Value.Descriptor, descriptor, System.StringComparison.Ordinal))
                {
                    continue;
                }

                map = node.Value.Map;
                sourceResults = node.Value.SourceResults;
                // Moving the hit to the front leaves the back entry as the least recently used one
                // for eviction.
                _inputs.Remove(node);
                _inputs.AddFirst(node);
                return true;
            }

            map = null;
            sourceResults = null;
            return false;
        }
    }

    public bool TryGetOccupancy(string hash, PlanningGridMap candidate, out PlanningGridMap canonical)
    {
        lock (_gate)
        {
            for (LinkedListNode<OccupancyEntry> node = _occupancies.First; node != null; node = node.Next)
            {
                // The hash only narrows the search; OccupancyEquals confirms the grids match, so a
                // hash collision is not taken as a hit.
                if (!string.Equals(node.Value.Hash, hash, System.StringComparison.Ordinal)
                    || !node.Value.Map.OccupancyEquals(candidate))
                {
                    continue;
                }

                canonical = node.Value.Map;
                _occupancies.Remove(node);
                _occupancies.AddFirst(node);
                return true;
            }

            canonical = null;
            return false;
        }
    }

    public void AddInput(string descriptor, PlanningGridMap map,
        IReadOnlyList<ObstacleProjectionResult> sourceResults)
    {
        lock (_gate)
        {
            for (LinkedListNode<InputEntry> node = _inputs.First; node != null; node = node.Next)
            {
                if (!string.Equals(node.Value.Descriptor, descriptor, System.StringComparison.Ordinal))
                {
                    continue;
                }

                // An existing descriptor has its map and results replaced in place and is moved to
                // the front, so the count does not grow on a repeat.
                node.Value.Map = map;
                node.Value.SourceResults = sourceResults;
                _inputs.Remove(node);
                _inputs.AddFirst(node);
                return;
            }

            _inputs.AddFirst(new InputEntry(descriptor, map, sourceResults));
            // Drops from the back, where the least recently used entries sit.
            while (_inputs.Count > Capacity)
            {
                _inputs.RemoveLast();
            }
        }
    }

    public void AddOccupancy(string hash, PlanningGridMap map)
    {
        lock (_gate)
        {
            for (LinkedListNode<OccupancyEntry> node = _occupancies.First; node != null; node = node.Next)
            {
                if (!string.Equals(node.Value.Hash, hash, System.StringComparison.Ordinal)
                    || !node.Value.Map.OccupancyEquals(map))
                {
                    continue;
                }

                // When an equal occupancy is already cached, the new map is not stored; the
                // earlier instance stays the one TryGetOccupancy returns.
                _occupancies.Remove(node);
                _occupancies.AddFirst(node);
                return;
            }

            _occupancies.AddFirst(new OccupancyEntry(hash, map));
            while (_occupancies.Count > Capacity)
            {
                _occupancies.RemoveLast();
            }
        }
    }

    private sealed class InputEntry
    {
        public InputEntry(string descriptor, PlanningGridMap map,
            IReadOnlyList<ObstacleProjectionResult> sourceResults)
        {
            Descriptor = descriptor;
            Map = map;
            SourceResults = sourceResults;
        }

        public string Descriptor { get; }
        /// <summary>
        /// These are settable so AddInput can overwrite an existing entry without allocating a new
        /// one.
        /// </summary>
        public PlanningGridMap Map { get; set; }
        public IReadOnlyList<ObstacleProjectionResult> SourceResults { get; set; }
    }

    private sealed class OccupancyEntry
    {
        public OccupancyEntry(string hash, PlanningGridMap map)
        {
            Hash = hash;
            Map = map;
        }

        public string Hash { get; }
        public PlanningGridMap Map { get; }
    }
}
