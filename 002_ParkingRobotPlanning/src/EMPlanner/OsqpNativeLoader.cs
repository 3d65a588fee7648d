/*
 * Loads the OSQP native library once per process from the directory of this assembly, then hands
 * out a cached load result and the resolved entry points. Load runs under a lock and checks, in
 * order, for an x64 process on Windows or Linux, the marshaled struct layouts, the file, the
 * module load, the exports and an exact "1.0.0" version string. Every outcome, failures included,
 * is stored as the cached result, so later calls return it without retrying. TryGetLoadedApi is
 * what the solver calls, and it pairs that result with the resolved API.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Immutable outcome of one load attempt. Status Solved marks success, and a null version or
/// diagnostic is stored as an empty string.
/// </summary>
public sealed class OsqpNativeLoadResult
{
    internal OsqpNativeLoadResult(
        QpSolveStatus status,
        string version,
        IntPtr moduleHandle,
        string diagnostic)
    {
        Status = status;
        Version = version ?? string.Empty;
        ModuleHandle = moduleHandle;
        Diagnostic = diagnostic ?? string.Empty;
    }

    public QpSolveStatus Status { get; }

    public string Version { get; }

    /// <summary>
    /// Handle of the loaded module on success and IntPtr.Zero on every failure. The loader does not
    /// free a handle once it is cached as successful.
    /// </summary>
    public IntPtr ModuleHandle { get; }

    public string Diagnostic { get; }
}

public static class OsqpNativeLoader
{
    /// <summary>
    /// Guards the cached state so that concurrent first calls load the library only once.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Set by the first Load call whatever the outcome. Once it is non-null, no further load
    /// attempt is made.
    /// </summary>
    private static OsqpNativeLoadResult? cachedResult;

    /// <summary>
    /// Entry points resolved from the module. They are assigned only together with a successful
    /// cached result.
    /// </summary>
    private static OsqpNativeApi? loadedApi;

    public static OsqpNativeLoadResult Load()
    {
        lock (Sync)
        {
            if (cachedResult is not null)
            {
                return cachedResult;
            }

            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                return CacheFailure(
                    QpSolveStatus.SolverUnavailable,
                    "OSQP v1.0.0 requires an x64 process.");
            }

            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
            {
                return CacheFailure(
                    QpSolveStatus.SolverUnavailable,
                    "OSQP v1.0.0 supports Windows x64 and Linux x64 only.");
            }

            try
            {
                // Throws InvalidOperationException on a layout mismatch, and the outer catch
                // reports that as NativeError rather than SolverUnavailable.
                OsqpNativeStructures.ValidatePinnedLayout();
                string nativePath = ResolveNativePath();
                if (!File.Exists(nativePath))
                {
                    return CacheFailure(
                        QpSolveStatus.SolverUnavailable,
                        $"OSQP native library was not found at {nativePath}.");
                }

                IntPtr moduleHandle;
                try
                {
                    // Only missing-library and wrong-image errors are mapped here. Any other
                    // exception reaches the outer catch and is reported as NativeError.
                    moduleHandle = OsqpNativeMethods.LoadLibrary(nativePath);
                }
                catch (Exception exception)
                    when (exception is DllNotFoundException or BadImageFormatException)
                {
                    return CacheFailure(
                        QpSolveStatus.SolverUnavailable,
                        $"OSQP native library could not be loaded from {nativePath}: {exception.Message}");
                }

                // Stays false on every failure path, so the finally block frees the module. It
                // becomes true only after the handle is stored in the cached result.
                bool moduleOwnershipTransferred = false;
                try
                {
                    OsqpNativeApi api = OsqpNativeMethods.ResolveApi(moduleHandle);
                    // The version export returns a C string pointer. A null pointer gives an empty
                    // string, which then fails the exact ordinal comparison.
                    string version = Marshal.PtrToStringAnsi(api.Version()) ?? string.Empty;
                    if (!string.Equals(version, "1.0.0", StringComparison.Ordinal))
                    {
                        return CacheFailure(
                            QpSolveStatus.SolverUnavailable,
                            $"OSQP native library version {version} does not match required version 1.0.0.");
                    }

                    loadedApi = api;
                    cachedResult = new OsqpNativeLoadResult(
                        QpSolveStatus.Solved,
                        version,
                        moduleHandle,
                        string.Empty);
                    moduleOwnershipTransferred = true;
                    return cachedResult;
                }
                catch (Exception exception)
                {
                    // Missing exports, which make GetExport throw, and failures of the version
                    // call end up here. The finally block still frees the module.
                    return CacheFailure(
                        QpSolveStatus.SolverUnavailable,
                        $"OSQP native library exports could not be initialized: {exception.Message}");
                }
                finally
                {
                    if (!moduleOwnershipTransferred)
                    {
                        OsqpNativeMethods.FreeModule(moduleHandle);
                    }
                }
            }
            catch (Exception exception)
            {
                return CacheFailure(
                    QpSolveStatus.NativeError,
                    $"OSQP native loader failed: {exception.Message}");
            }
        }
    }

    internal static bool TryGetLoadedApi(
        out OsqpNativeApi? api,
        out OsqpNativeLoadResult result)
    {
        result = Load();
        api = loadedApi;
        // Success needs both the Solved status and a resolved API.
        return result.Status == QpSolveStatus.Solved && api is not null;
    }

    private static OsqpNativeLoadResult CacheFailure(
        QpSolveStatus status,
        string diagnostic)
    {
        // Overwrites the cache, so this failure is what every later Load call returns.
        cachedResult = new OsqpNativeLoadResult(
            status,
            string.Empty,
            IntPtr.Zero,
            diagnostic);
        return cachedResult;
    }

    /// <summary>
    /// Builds the library path next to this assembly: osqp.dll on Windows and libosqp.so otherwise,
    /// which here means Linux. An empty or relative Assembly.Location throws, and Load reports that
    /// as NativeError.
    /// </summary>
    private static string ResolveNativePath()
    {
        string assemblyPath = typeof(OsqpNativeLoader).Assembly.Location;
        if (string.IsNullOrEmpty(assemblyPath) || !Path.IsPathRooted(assemblyPath))
        {
            throw new InvalidOperationException(
                "The EM Planner assembly location must be an absolute file path.");
        }

        string? plugInDirectory = Path.GetDirectoryName(assemblyPath);
        if (string.IsNullOrEmpty(plugInDirectory))
        {
            throw new InvalidOperationException(
                "The EM Planner assembly location has no plugin directory.");
        }

        string fileName = OperatingSystem.IsWindows() ? "osqp.dll" : "libosqp.so";
        return Path.GetFullPath(Path.Combine(plugInDirectory, fileName));
    }
}
