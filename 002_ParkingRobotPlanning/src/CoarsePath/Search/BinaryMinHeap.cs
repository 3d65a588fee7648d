/*
 * Keeps a priority queue of search items in a list-backed binary heap, where every parent entry
 * compares no greater than its children. Push checks the three costs, stamps the entry with a
 * rising sequence number and sifts it up. Pop takes the root, moves the last entry into its place
 * and sifts it down. Ties are broken by F, then H, then larger G, then earlier insertion, so items
 * with equal costs leave in a repeatable order.
 */
using ParkingRobot.Planning.Utils;

namespace ParkingRobot.Planning.CoarsePath.Search;

// Orders by F, then H, then larger G, then insertion sequence for deterministic ties.
public sealed class BinaryMinHeap<T>
{
    private readonly List<HeapEntry> _entries = new();
    /// <summary>
    /// This counter keeps growing across Clear calls; the exhaustion check in Push guards its upper
    /// end.
    /// </summary>
    private long _nextInsertionSequence;

    public int Count => _entries.Count;

    public void Push(T item, double f, double h, double g)
    {
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        ValidateCost(f, nameof(f));
        ValidateCost(h, nameof(h));
        ValidateCost(g, nameof(g));
        // The check runs before the increment, so the counter can never wrap to a negative value
        // and scramble the first-in-first-out ties.
        if (_nextInsertionSequence == long.MaxValue)
        {
            throw new InvalidOperationException(
                "The binary heap insertion sequence has been exhausted.");
        }

        var entry = new HeapEntry(item, f, h, g, _nextInsertionSequence);
        _nextInsertionSequence++;
        _entries.Add(entry);
        SiftUp(_entries.Count - 1);
    }

    public T Pop()
    {
        if (_entries.Count == 0)
        {
            throw new InvalidOperationException("The binary heap is empty.");
        }

        var root = _entries[0];
        var lastIndex = _entries.Count - 1;
        // With a single entry there is nothing to move into the root, so the entry is simply
        // removed.
        if (lastIndex == 0)
        {
            _entries.RemoveAt(0);
            return root.Item;
        }

        _entries[0] = _entries[lastIndex];
        _entries.RemoveAt(lastIndex);
        SiftDown(0);
        return root.Item;
    }

    public void Clear()
    {
        _entries.Clear();
    }

    private void SiftUp(int index)
    {
        while (index > 0)
        {
            // Children of index i sit at 2i+1 and 2i+2, so the parent is (i-1)/2; for index 5 that
            // is 2.
            var parentIndex = (index - 1) / 2;
            // Stopping on equal keeps an entry from swapping past an equal parent, although
            // distinct insertion sequences mean no two entries ever compare equal.
            if (Compare(_entries[index], _entries[parentIndex]) >= 0)
            {
                break;
            }

            Swap(index, parentIndex);
            index = parentIndex;
        }
    }

    private void SiftDown(int index)
    {
        while (true)
        {
            var leftIndex = index * 2 + 1;
            if (leftIndex >= _entries.Count)
            {
                break;
            }

            var bestIndex = leftIndex;
            var rightIndex = leftIndex + 1;
            // The smaller child is picked so that, after a swap, the parent is no larger than
            // either child.
            if (rightIndex < _entries.Count &&
                Compare(_entries[rightIndex], _entries[leftIndex]) < 0)
            {
                bestIndex = rightIndex;
            }

            if (Compare(_entries[bestIndex], _entries[index]) >= 0)
            {
                break;
            }

            Swap(index, bestIndex);
            index = bestIndex;
        }
    }

    private void Swap(int firstIndex, int secondIndex)
    {
        (_entries[firstIndex], _entries[secondIndex]) =
            (_entries[secondIndex], _entries[firstIndex]);
    }

    private static int Compare(HeapEntry left, HeapEntry right)
    {
        var comparison = left.F.CompareTo(right.F);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.H.CompareTo(right.H);
        if (comparison != 0)
        {
            return comparison;
        }

        // The arguments are reversed here, so among equal F and H the entry with the larger G pops
        // first; for example, G=4 leaves before G=3.
        comparison = right.G.CompareTo(left.G);
        if (comparison != 0)
        {
            return comparison;
        }

        return left.InsertionSequence.CompareTo(right.InsertionSequence);
    }

    private static void ValidateCost(double value, string parameterName)
    {
        // Values that are not finite or are negative throw ArgumentOutOfRangeException, so Compare
        // only ever sees ordered, non-negative costs.
        if (!NumericGuard.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Search costs must be finite and non-negative.");
        }
    }

    private sealed class HeapEntry
    {
        public HeapEntry(T item, double f, double h, double g, long insertionSequence)
        {
            Item = item;
            F = f;
            H = h;
            G = g;
            InsertionSequence = insertionSequence;
        }

        public T Item { get; }
        public double F { get; }
        public double H { get; }
        public double G { get; }
        public long InsertionSequence { get; }
    }
}
