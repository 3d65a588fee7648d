/*
 * Checks a numeric argument: RequireFinite throws ArgumentOutOfRangeException, naming the
 * parameter, when the value is NaN or either infinity.
 */
using System;
using System.Security.Cryptography;

namespace ParkingRobot.Planning.EMPlanner;

internal static class ContractNumeric
{
    public static void RequireFinite(double value, string parameterName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(parameterName, "A finite value is required.");
        }
    }
}
