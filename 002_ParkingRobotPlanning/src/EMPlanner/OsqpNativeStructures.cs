/*
 * Checks at load time that the marshaled layout of the native OSQP structs matches fixed sizes and
 * field offsets, and creates the unmanaged setup memory the solver fills. The check uses
 * Marshal.SizeOf and Marshal.OffsetOf, so it tests the marshaled layout rather than the managed
 * one. It throws InvalidOperationException at the first mismatch, which the loader reports as
 * NativeError before resolving any export. The solver reads and writes these structs through raw
 * pointers, so any change to a struct definition has to keep these numbers in agreement with the
 * native library.
 */
using System;
using System.Runtime.InteropServices;

namespace ParkingRobot.Planning.EMPlanner;

internal static class OsqpNativeStructures
{
    /// <summary>
    /// Checks the size of each struct and only selected field offsets within it.
    /// </summary>
    public static void ValidatePinnedLayout()
    {
        AssertSize(typeof(OsqpCscMatrix), 48);
        AssertOffset(typeof(OsqpCscMatrix), nameof(OsqpCscMatrix.ColumnPointers), 8);
        AssertOffset(typeof(OsqpCscMatrix), nameof(OsqpCscMatrix.Values), 24);
        AssertOffset(typeof(OsqpCscMatrix), nameof(OsqpCscMatrix.MaximumNonZeroCount), 32);

        AssertSize(typeof(OsqpSettings), 192);
        AssertOffset(typeof(OsqpSettings), nameof(OsqpSettings.Rho), 32);
        AssertOffset(typeof(OsqpSettings), nameof(OsqpSettings.Sigma), 48);
        AssertOffset(typeof(OsqpSettings), nameof(OsqpSettings.ConjugateGradientToleranceFraction), 72);
        AssertOffset(typeof(OsqpSettings), nameof(OsqpSettings.AdaptiveRhoFraction), 96);
        AssertOffset(typeof(OsqpSettings), nameof(OsqpSettings.AbsoluteTolerance), 120);
        AssertOffset(typeof(OsqpSettings), nameof(OsqpSettings.TimeLimit), 168);
        AssertOffset(typeof(OsqpSettings), nameof(OsqpSettings.PolishingRefinementIterations), 184);

        AssertSize(typeof(OsqpInfo), 152);
        AssertOffset(typeof(OsqpInfo), nameof(OsqpInfo.StatusValue), 32);
        AssertOffset(typeof(OsqpInfo), nameof(OsqpInfo.ObjectiveValue), 40);
        AssertOffset(typeof(OsqpInfo), nameof(OsqpInfo.Iterations), 80);
        AssertOffset(typeof(OsqpInfo), nameof(OsqpInfo.SetupTime), 96);
        AssertOffset(typeof(OsqpInfo), nameof(OsqpInfo.RelativeKktError), 144);

        AssertSize(typeof(OsqpSolution), 32);
        // OsqpSolverPrefix is read directly from the solver handle, so its 32 bytes must match the
        // leading fields of the native solver struct, with Workspace at 24.
        AssertSize(typeof(OsqpSolverPrefix), 32);
        AssertOffset(typeof(OsqpSolverPrefix), nameof(OsqpSolverPrefix.Workspace), 24);
    }

    /// <summary>
    /// Rejects a null delegate before constructing the setup memory.
    /// </summary>
    public static OsqpNativeSetupMemory AllocateSetupMemory(
        OsqpNativeMethods.SetDefaultSettingsDelegate setDefaultSettings)
    {
        if (setDefaultSettings is null)
        {
            throw new ArgumentNullException(nameof(setDefaultSettings));
        }

        return new OsqpNativeSetupMemory(setDefaultSettings);
    }

    private static void AssertSize(Type type, int expectedSize)
    {
        int nativeSize = Marshal.SizeOf(type);
        if (nativeSize != expectedSize)
        {
            throw new InvalidOperationException(
                $"{type.Name} has native size {nativeSize} instead of {expectedSize}.");
        }
    }

    private static void AssertOffset(Type type, string fieldName, int expectedOffset)
    {
        // OffsetOf throws ArgumentException for an unknown field name, and the checked conversion
        // throws if an offset exceeds the int range.
        int nativeOffset = checked(
            (int)Marshal.OffsetOf(type, fieldName).ToInt64());
        if (nativeOffset != expectedOffset)
        {
            throw new InvalidOperationException(
                $"{type.Name}.{fieldName} has native offset {nativeOffset} instead of {expectedOffset}.");
        }
    }
}
