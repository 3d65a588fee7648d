/*
 * These predicates return false instead of throwing, which leaves the choice of error to the
 * caller.
 */
namespace ParkingRobot.Planning.Utils;

/// <summary>
/// Centralized finite-value checks, including rejection of NaN and infinity.
/// </summary>
public static class NumericGuard
{
    public static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    public static bool IsPositiveFinite(double value)
    {
        return IsFinite(value) && value > 0.0;
    }

    /// <summary>
    /// Both bounds are inclusive; a NaN value fails, while infinite bounds are accepted.
    /// </summary>
    public static bool IsInRange(float value, float minimum, float maximum)
    {
        return IsFinite(value) && value >= minimum && value <= maximum;
    }
}
