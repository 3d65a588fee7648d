/*
 * Allocates three unmanaged blocks (two sized for OsqpCscMatrix, one for OsqpSettings), zero-fills
 * them, and then lets the supplied callback write defaults into the settings block. Callers read
 * the raw pointers through the properties. If any allocation or the callback throws, the
 * constructor frees whatever was already allocated and rethrows. Dispose frees each non-zero block
 * and resets its pointer to IntPtr.Zero, so a second call frees nothing and the properties then
 * return IntPtr.Zero.
 */
using System.Runtime.InteropServices;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class OsqpNativeSetupMemory : IDisposable
{
    private IntPtr upperTriangularP;
    private IntPtr constraints;
    private IntPtr settings;

    public OsqpNativeSetupMemory(OsqpNativeMethods.SetDefaultSettingsDelegate setDefaultSettings)
    {
        try
        {
            upperTriangularP = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OsqpCscMatrix)));
            constraints = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OsqpCscMatrix)));
            settings = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OsqpSettings)));
            // AllocHGlobal does not clear memory, so zeroing comes before the callback; any field
            // the callback leaves alone reads as zero rather than leftover heap bytes.
            Zero(upperTriangularP, Marshal.SizeOf(typeof(OsqpCscMatrix)));
            Zero(constraints, Marshal.SizeOf(typeof(OsqpCscMatrix)));
            Zero(settings, Marshal.SizeOf(typeof(OsqpSettings)));
            setDefaultSettings(settings);
        }
        catch
        {
            // Dispose copes with a partly built object because any block not yet allocated still
            // holds IntPtr.Zero and is skipped.
            Dispose();
            throw;
        }
    }

    public IntPtr UpperTriangularP => upperTriangularP;
    public IntPtr Constraints => constraints;
    public IntPtr Settings => settings;

    public void Dispose()
    {
        if (settings != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(settings);
            settings = IntPtr.Zero;
        }

        if (constraints != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(constraints);
            constraints = IntPtr.Zero;
        }

        if (upperTriangularP != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(upperTriangularP);
            upperTriangularP = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Clears the block one byte at a time from offset 0 up to byteCount - 1.
    /// </summary>
    private static void Zero(IntPtr memory, int byteCount)
    {
        for (var offset = 0; offset < byteCount; offset++)
        {
            Marshal.WriteByte(memory, offset, 0);
        }
    }
}
