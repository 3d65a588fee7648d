/*
 * Immutable row and column cell key with value equality, so it can serve as a dictionary or set
 * key.
 */
namespace ParkingRobot.Planning.Utils;

public readonly struct GridIndex : System.IEquatable<GridIndex>
{
    public GridIndex(int row, int col)
    {
        Row = row;
        Col = col;
    }

    public int Row { get; }

    public int Col { get; }

    public bool Equals(GridIndex other)
    {
        return Row == other.Row && Col == other.Col;
    }

    public override bool Equals(object? obj)
    {
        return obj is GridIndex index && Equals(index);
    }

    public override int GetHashCode()
    {
        // Multiplying Row by 397 before the XOR keeps (1,2) and (2,1) from getting the same hash.
        return (Row * 397) ^ Col;
    }

    public static bool operator ==(GridIndex left, GridIndex right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(GridIndex left, GridIndex right)
    {
        return !left.Equals(right);
    }
}
