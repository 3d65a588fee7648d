namespace ParkingRobot.Planning.CoarsePath;

/// <summary>
/// 原点车体坐标系中 X 轴方向上的行驶方向。
/// </summary>
public enum TravelDirection
{
    /// <summary>
    /// Validation and backtracking reject any value other than these two members.
    /// </summary>
    Forward,
    Reverse
}
