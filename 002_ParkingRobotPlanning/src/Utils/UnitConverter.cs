/*
 * Fixed scale factors between millimetres and metres and between degrees and radians, with no
 * validation, so NaN and infinity pass through.
 */
using System;

namespace ParkingRobot.Planning.Utils;

public static class UnitConverter
{
    public static double MillimetersToMeters(double value)
    {
        return value / 1000.0;
    }

    public static double MetersToMillimeters(double value)
    {
        return value * 1000.0;
    }

    public static double DegreesToRadians(double value)
    {
        return value * Math.PI / 180.0;
    }

    public static double RadiansToDegrees(double value)
    {
        return value * 180.0 / Math.PI;
    }
}
