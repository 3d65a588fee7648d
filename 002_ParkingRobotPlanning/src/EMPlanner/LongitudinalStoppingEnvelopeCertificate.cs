/*
 * Holds one nonnegative, finite excess value per envelope segment together with the largest of
 * them. The constructor rejects an empty list and any NaN, infinite or negative entry, copies the
 * values into a read-only list and tracks the maximum as it goes. For example, [0.1, 0.0, 0.3]
 * gives a maximum of 0.3. Copy builds a new instance from the stored list, which repeats the same
 * validation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// Immutable evidence that one proof interval's bounded-jerk speed ramp reaches its terminal
/// speed before the configured dense collision-support enclosure is exhausted.
/// </summary>
internal sealed class LongitudinalStoppingEnvelopeCertificate
{
    internal LongitudinalStoppingEnvelopeCertificate(IReadOnlyList<double> maximumExcessBySegment)
    {
        if (maximumExcessBySegment is null || maximumExcessBySegment.Count < 1)
            throw new ArgumentException("A stopping certificate requires at least one envelope segment.", nameof(maximumExcessBySegment));

        var excess = new List<double>(maximumExcessBySegment.Count);
        // Starting at zero is exact here, because every accepted value is nonnegative and at least
        // one is present.
        double maximum = 0.0;
        for (int index = 0; index < maximumExcessBySegment.Count; index++)
        {
            double value = maximumExcessBySegment[index];
            if (!IsFinite(value) || value < 0.0)
                throw new ArgumentOutOfRangeException(nameof(maximumExcessBySegment));
            excess.Add(value);
            if (value > maximum) maximum = value;
        }
        MaximumExcessBySegment = new ReadOnlyCollection<double>(excess);
        MaximumExcessMetersPerSecond = maximum;
    }

    internal IReadOnlyList<double> MaximumExcessBySegment { get; }
    internal double MaximumExcessMetersPerSecond { get; }

    internal LongitudinalStoppingEnvelopeCertificate Copy() => new(MaximumExcessBySegment);

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
