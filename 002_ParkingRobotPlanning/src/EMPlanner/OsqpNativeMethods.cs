/*
 * Declares Cdecl delegate signatures for six OSQP exports and wraps the NativeLibrary calls that
 * load a module, free it and bind those exports. ResolveApi looks up each export by name and turns
 * its function pointer into the matching delegate. It collects them in an OsqpNativeApi, which the
 * loader caches and the solver calls. A missing export makes GetExport throw, so ResolveApi
 * returns either the complete set or nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace ParkingRobot.Planning.EMPlanner;

internal static class OsqpNativeMethods
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr VersionDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void SetDefaultSettingsDelegate(IntPtr settings);

    /// <summary>
    /// Argument order follows osqp_setup. The solver handle comes back through the out parameter,
    /// matrices and settings are passed as pointers to native structs, and constraintCount comes
    /// before variableCount.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SetupDelegate(
        out IntPtr solver,
        IntPtr upperTriangularP,
        IntPtr linearCost,
        IntPtr constraints,
        IntPtr lowerBounds,
        IntPtr upperBounds,
        int constraintCount,
        int variableCount,
        IntPtr settings);

    /// <summary>
    /// The solver passes IntPtr.Zero as dual, so it supplies only a primal guess.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WarmStartDelegate(
        IntPtr solver,
        IntPtr primal,
        IntPtr dual);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SolveDelegate(IntPtr solver);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CleanupDelegate(IntPtr solver);

    /// <summary>
    /// Throws DllNotFoundException or BadImageFormatException on failure, which are the two cases
    /// the loader maps to SolverUnavailable.
    /// </summary>
    public static IntPtr LoadLibrary(string absolutePath)
    {
        return NativeLibrary.Load(absolutePath);
    }

    public static void FreeModule(IntPtr moduleHandle)
    {
        NativeLibrary.Free(moduleHandle);
    }

    public static OsqpNativeApi ResolveApi(IntPtr moduleHandle)
    {
        return new OsqpNativeApi(
            Resolve<VersionDelegate>(moduleHandle, "osqp_version"),
            Resolve<SetDefaultSettingsDelegate>(moduleHandle, "osqp_set_default_settings"),
            Resolve<SetupDelegate>(moduleHandle, "osqp_setup"),
            Resolve<WarmStartDelegate>(moduleHandle, "osqp_warm_start"),
            Resolve<SolveDelegate>(moduleHandle, "osqp_solve"),
            Resolve<CleanupDelegate>(moduleHandle, "osqp_cleanup"));
    }

    /// <summary>
    /// Binds one export. The delegate type must match the native signature, because nothing checks
    /// the pointer against it.
    /// </summary>
    private static TDelegate Resolve<TDelegate>(
        IntPtr moduleHandle,
        string exportName)
        where TDelegate : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(
            NativeLibrary.GetExport(moduleHandle, exportName));
    }
}

/// <summary>
/// Holds the bound delegates for one loaded module. They stay valid only while that module remains
/// loaded.
/// </summary>
internal sealed class OsqpNativeApi
{
    public OsqpNativeApi(
        OsqpNativeMethods.VersionDelegate version,
        OsqpNativeMethods.SetDefaultSettingsDelegate setDefaultSettings,
        OsqpNativeMethods.SetupDelegate setup,
        OsqpNativeMethods.WarmStartDelegate warmStart,
        OsqpNativeMethods.SolveDelegate solve,
        OsqpNativeMethods.CleanupDelegate cleanup)
    {
        Version = version;
        SetDefaultSettings = setDefaultSettings;
        Setup = setup;
        WarmStart = warmStart;
        Solve = solve;
        Cleanup = cleanup;
    }

    public OsqpNativeMethods.VersionDelegate Version { get; }

    public OsqpNativeMethods.SetDefaultSettingsDelegate SetDefaultSettings { get; }

    public OsqpNativeMethods.SetupDelegate Setup { get; }

    public OsqpNativeMethods.WarmStartDelegate WarmStart { get; }

    public OsqpNativeMethods.SolveDelegate Solve { get; }

    public OsqpNativeMethods.CleanupDelegate Cleanup { get; }
}
