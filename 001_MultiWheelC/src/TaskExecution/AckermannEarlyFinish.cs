/*
 * Carries the result of finishing early at a station: the confirmed station and the stations to
 * withdraw. Defines the exception raised when finishing early is not possible, and a fixed route
 * snapshot with its starting arc length.
 */
namespace MultiWheelC.TaskExecution;



public sealed class AckermannEarlyFinishResult
{
    /// <summary>
    /// The constructor stores the array it is given. Each read of WithdrawStationIds returns a
    /// fresh clone, so callers cannot change the stored array through it.
    /// </summary>
    private readonly int[] withdrawStationIds;
    internal AckermannEarlyFinishResult(int stationId, int[] withdrawStationIds)
    {
        StationId = stationId;
        this.withdrawStationIds = withdrawStationIds;
    }
    /// <summary>提前确认的目标工位号。</summary>
    public int StationId { get; }
    /// <summary>需要撤销的工位号。</summary>
    public int[] WithdrawStationIds => (int[])withdrawStationIds.Clone();
}

public sealed class AckermannEarlyFinishUnavailableException : InvalidOperationException
{
    public AckermannEarlyFinishUnavailableException(string message)
        : base(message) { }
}

public sealed class AckermannRouteSnapshot : System.Collections.ObjectModel.ReadOnlyCollection<AckermannSegment>
{
    /// <summary>
    /// ToArray copies the segments, so later changes to the source sequence do not reach the
    /// snapshot. Null segments throw, as does a negative, NaN or infinite StartRouteS.
    /// </summary>
    public AckermannRouteSnapshot(IEnumerable<AckermannSegment>? segments, double startRouteS)
        : base((segments ?? throw new ArgumentNullException(nameof(segments))).ToArray())
    {
        if (!double.IsFinite(startRouteS) || startRouteS < 0)
            throw new ArgumentOutOfRangeException(nameof(startRouteS));
        StartRouteS = startRouteS;
    }
    public double StartRouteS { get; }
}
