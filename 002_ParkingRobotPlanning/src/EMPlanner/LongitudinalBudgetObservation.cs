/*
 * Captures one component's timing within a planning cycle: cycle time left at admission, the
 * publication reserve, the component's grant and the time left afterwards. From these it derives
 * the margin left over the reserve and whether the reserve held.
 */
using System;

namespace ParkingRobot.Planning.EMPlanner;

internal sealed class LongitudinalBudgetObservation
{
    internal LongitudinalBudgetObservation(
        TimeSpan cycleRemainingAtAdmission,
        TimeSpan publicationReserve,
        TimeSpan componentGrant,
        TimeSpan cycleRemainingAfterComponent)
    {
        // Any negative input throws, but the exception always names cycleRemainingAtAdmission,
        // whichever argument was negative.
        if (
            cycleRemainingAtAdmission < TimeSpan.Zero
            || publicationReserve < TimeSpan.Zero
            || componentGrant < TimeSpan.Zero
            || cycleRemainingAfterComponent < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(cycleRemainingAtAdmission),
                "Longitudinal budget observations must be nonnegative.");
        }

        CycleRemainingAtAdmission = cycleRemainingAtAdmission;
        PublicationReserve = publicationReserve;
        ComponentGrant = componentGrant;
        CycleRemainingAfterComponent = cycleRemainingAfterComponent;
        // Example: 3 ms left after the component with a 5 ms reserve gives -2 ms, meaning the
        // component ran into the reserve.
        PublicationReserveMarginAfterComponent =
            cycleRemainingAfterComponent - publicationReserve;
        // A margin of exactly zero still counts as maintained.
        PublicationReserveMaintained =
            PublicationReserveMarginAfterComponent >= TimeSpan.Zero;
    }

    internal TimeSpan CycleRemainingAtAdmission { get; }

    internal TimeSpan PublicationReserve { get; }

    internal TimeSpan ComponentGrant { get; }

    internal TimeSpan CycleRemainingAfterComponent { get; }

    internal TimeSpan PublicationReserveMarginAfterComponent { get; }

    internal bool PublicationReserveMaintained { get; }
}
