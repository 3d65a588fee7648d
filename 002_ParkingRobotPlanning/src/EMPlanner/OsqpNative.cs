/*
 * Managed mirrors of the OSQP quadratic-programming solver's native settings, info, solution and
 * solver structs for interop, plus the public status a QP solve reports. Every struct uses
 * sequential layout with 8-byte packing, so field order and types must match the native
 * declarations exactly; reordering or resizing one field shifts every later offset. IntPtr fields
 * refer to native memory and must be copied out through Marshal calls rather than read directly.
 */
using System;
using System.Runtime.InteropServices;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Mixes native solver outcomes with managed-side failures such as an unavailable solver, an
/// invalid problem or a native error.
/// </summary>
public enum QpSolveStatus
{
    Solved,
    SolvedInaccurate,
    PrimalInfeasible,
    DualInfeasible,
    MaximumIterations,
    TimeLimit,
    Cancelled,
    SolverUnavailable,
    InvalidProblem,
    NativeError
}

/// <summary>
/// With Pack = 8, an int followed by a double gets padding so the double sits on an 8-byte
/// boundary, as a C compiler lays it out.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct OsqpSettings
{
    public int Device;
    public int LinearSystemSolver;
    public int AllocateSolution;
    public int Verbose;
    public int ProfilerLevel;
    public int WarmStarting;
    public int Scaling;
    public int Polishing;
    public double Rho;
    public int RhoIsVector;
    public double Sigma;
    public double Alpha;
    public int ConjugateGradientMaximumIterations;
    public int ConjugateGradientToleranceReduction;
    public double ConjugateGradientToleranceFraction;
    public int ConjugateGradientPreconditioner;
    public int AdaptiveRho;
    public int AdaptiveRhoInterval;
    public double AdaptiveRhoFraction;
    public double AdaptiveRhoTolerance;
    public int MaximumIterations;
    public double AbsoluteTolerance;
    public double RelativeTolerance;
    public double PrimalInfeasibilityTolerance;
    public double DualInfeasibilityTolerance;
    public int ScaledTermination;
    public int CheckTermination;
    public int CheckDualityGap;
    public double TimeLimit;
    public double PolishingDelta;
    public int PolishingRefinementIterations;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct OsqpInfo
{
    /// <summary>
    /// Marshalled inline as a fixed 32-byte buffer of single bytes; SizeConst must equal the native
    /// array length or every later field is misread.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.I1)]
    public byte[] Status;

    public int StatusValue;
    public int PolishingStatus;
    public double ObjectiveValue;
    public double DualObjectiveValue;
    public double PrimalResidual;
    public double DualResidual;
    public double DualityGap;
    public int Iterations;
    public int RhoUpdates;
    public double RhoEstimate;
    public double SetupTime;
    public double SolveTime;
    public double UpdateTime;
    public double PolishingTime;
    public double RunTime;
    public double PrimalDualIntegral;
    public double RelativeKktError;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct OsqpSolution
{
    public IntPtr Primal;
    public IntPtr Dual;
    public IntPtr PrimalInfeasibilityCertificate;
    public IntPtr DualInfeasibilityCertificate;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct OsqpSolverPrefix
{
    public IntPtr Settings;
    public IntPtr Solution;
    public IntPtr Info;
    public IntPtr Workspace;
}
