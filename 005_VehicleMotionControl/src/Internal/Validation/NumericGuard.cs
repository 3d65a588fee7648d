/*
 * Holds static precondition checks shared by the numeric types and algorithms. Each method either
 * returns normally or throws ArgumentOutOfRangeException carrying the supplied parameter name.
 */
using System;

namespace VehicleMotionControl.Internal.Validation;

internal static class NumericGuard
{
    public static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static void EnsureFinite(double value, string parameterName)
    {
        if (!IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "参数必须是有限值。");
        }
    }

    /// <summary>
    /// The multi-value overloads report the one parameterName given, whichever component is NaN or
    /// infinite.
    /// </summary>
    public static void EnsureFinite(
        double firstValue,
        double secondValue,
        string parameterName)
    {
        if (!IsFinite(firstValue) || !IsFinite(secondValue))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "所有分量都必须是有限值。");
        }
    }

    public static void EnsureFinite(
        double firstValue,
        double secondValue,
        double thirdValue,
        string parameterName)
    {
        if (!IsFinite(firstValue) ||
            !IsFinite(secondValue) ||
            !IsFinite(thirdValue))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "所有分量都必须是有限值。");
        }
    }

    /// <summary>
    /// Negative zero passes because -0.0 &lt; 0.0 is false. NaN and infinity are rejected first by
    /// EnsureFinite.
    /// </summary>
    public static void EnsureFiniteNonNegative(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);

        if (value < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "参数必须是非负有限值。");
        }
    }

    /// <summary>
    /// Unlike EnsureFiniteNonNegative, zero and negative zero both fail the &lt;= 0.0 test here.
    /// </summary>
    public static void EnsureFinitePositive(double value, string parameterName)
    {
        EnsureFinite(value, parameterName);

        if (value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "参数必须是正有限值。");
        }
    }
}
