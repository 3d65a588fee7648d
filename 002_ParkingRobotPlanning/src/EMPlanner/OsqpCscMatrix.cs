/*
 * Compressed-column sparse matrix header passed to native OSQP calls. Sequential layout with
 * 8-byte packing fixes the field order and alignment used when marshaling.
 */
using System.Runtime.InteropServices;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// 单次 OSQP 调用期间保持只读的列压缩矩阵视图。
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct OsqpCscMatrix
{
    public int RowCount;
    public int ColumnCount;
    public IntPtr ColumnPointers;
    public IntPtr RowIndices;
    public IntPtr Values;
    public int MaximumNonZeroCount;
    public int NonZeroCount;
    public int OwnsData;
}
