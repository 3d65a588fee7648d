/*
 * Declares the exceptions for rejected planning candidates. The longitudinal case derives from the
 * general candidate-infeasible exception, which is itself an InvalidOperationException, so callers
 * can catch either level.
 */
namespace MultiWheelC.TaskExecution;

using System;
using System.Collections.Generic;
using System.Threading;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.EMPlanner;

public class AckermannCandidateInfeasibleException : InvalidOperationException
{
    public AckermannCandidateInfeasibleException(string message) : base(message) { }
}

/// <summary>Kinematically feasible but terminal speed exceeds the instantaneous arrival ceiling.</summary>
public sealed class AckermannLongitudinalInfeasibleException : AckermannCandidateInfeasibleException
{
    public AckermannLongitudinalInfeasibleException(string message) : base(message) { }
}
