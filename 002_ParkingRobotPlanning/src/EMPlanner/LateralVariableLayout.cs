/*
 * Defines the flat order of the lateral QP's variables. Offsets for every station come first, then
 * every first derivative, then every second derivative, and then one third derivative per interval
 * between stations. The index methods turn a station or interval number into a position in that
 * vector and reject indices outside its range.
 */
namespace ParkingRobot.Planning.EMPlanner;

public sealed class LateralVariableLayout
{
    public LateralVariableLayout(int stationCount)
    {
        if (stationCount < 2) throw new ArgumentOutOfRangeException(nameof(stationCount), "At least two reference-S stations are required.");
        StationCount = stationCount;
        LStart = 0;
        DLStart = stationCount;
        DDLStart = 2 * stationCount;
        DDDLStart = 3 * stationCount;
        // Three station blocks plus N-1 interval values. Example: N = 3 gives L 0–2, DL 3–5, DDL
        // 6–8, DDDL 9–10, for 11 variables in total.
        VariableCount = (4 * stationCount) - 1;
    }

    public int StationCount { get; }
    public int LStart { get; }
    public int DLStart { get; }
    public int DDLStart { get; }
    public int DDDLStart { get; }
    public int VariableCount { get; }

    public int L(int stationIndex)
    {
        RequireStationIndex(stationIndex);
        return LStart + stationIndex;
    }

    public int DL(int stationIndex)
    {
        RequireStationIndex(stationIndex);
        return DLStart + stationIndex;
    }

    public int DDL(int stationIndex)
    {
        RequireStationIndex(stationIndex);
        return DDLStart + stationIndex;
    }

    /// <summary>
    /// Valid intervals are 0 to StationCount-2, one fewer than stations.
    /// </summary>
    public int DDDL(int intervalIndex)
    {
        if (intervalIndex < 0 || intervalIndex >= StationCount - 1)
        {
            throw new ArgumentOutOfRangeException(nameof(intervalIndex));
        }

        return DDDLStart + intervalIndex;
    }

    private void RequireStationIndex(int stationIndex)
    {
        if (stationIndex < 0 || stationIndex >= StationCount)
        {
            throw new ArgumentOutOfRangeException(nameof(stationIndex));
        }
    }
}
