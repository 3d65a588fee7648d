using System.Collections.ObjectModel;

namespace ParkingRobot.Planning.EMPlanner;

/// <summary>
/// A dense lateral linearization whose continuous and station physics use one integrator.
/// </summary>
/// <remarks>
/// Continuous third-degree trajectories are integrated with a single exact chord layout
/// which keeps value, slope, curvature, and third-derivative control on the same station span.
/// The same exact discrete update supplies every dynamic Jacobian row consumed by the SQP.
/// </remarks>
public sealed class LateralCandidate
{
    /// <summary>
    /// Creates a candidate after validating dense arrays and segment-aligned control values.
    /// </summary>
    /// <param name="referenceStations">Strictly increasing abscissas with at least two finite stations.</param>
    /// <param name="l">Finite lateral offsets, one per reference station.</param>
    /// <param name="dl">Finite lateral slopes, one per reference station.</param>
    /// <param name="ddl">Finite lateral second derivatives, one per reference station.</param>
    /// <param name="dddl">One finite third derivative per adjacent station segment.</param>
    public LateralCandidate(
        IReadOnlyList<double> referenceStations,
        IReadOnlyList<double> l,
        IReadOnlyList<double> dl,
        IReadOnlyList<double> ddl,
        IReadOnlyList<double> dddl)
    {
        // Stations are validated first, and their count n fixes the layout: n values per station
        // array and n - 1 segment controls.
        ReferenceStations = CopyStations(referenceStations);
        int count = ReferenceStations.Count;
        L = CopyValues(l, count, nameof(l));
        DL = CopyValues(dl, count, nameof(dl));
        DDL = CopyValues(ddl, count, nameof(ddl));
        DDDL = CopyValues(dddl, count - 1, nameof(dddl));
    }

    /// <summary>Dense reference-S stations.</summary>
    public IReadOnlyList<double> ReferenceStations { get; }
    /// <summary>Lateral offsets at ReferenceStations.</summary>
    public IReadOnlyList<double> L { get; }
    /// <summary>First lateral derivatives at ReferenceStations.</summary>
    public IReadOnlyList<double> DL { get; }
    /// <summary>Second lateral derivatives at ReferenceStations.</summary>
    public IReadOnlyList<double> DDL { get; }
    /// <summary>One piecewise-constant third derivative for each adjacent station segment.</summary>
    public IReadOnlyList<double> DDDL { get; }

    /// <summary>
    /// Integrates one station-aligned third-derivative profile from an explicit initial state.
    /// </summary>
    /// <param name="referenceStations">Strictly increasing abscissas with at least two finite stations.</param>
    /// <param name="initialL">Finite starting lateral offset.</param>
    /// <param name="initialDL">Finite starting lateral slope.</param>
    /// <param name="initialDDL">Finite starting lateral second derivative.</param>
    /// <param name="dddl">One finite third derivative per adjacent station segment.</param>
    /// <returns>A dense candidate whose recurrence exactly matches the control values.</returns>
    public static LateralCandidate Integrate(
        IReadOnlyList<double> referenceStations,
        double initialL,
        double initialDL,
        double initialDDL,
        IReadOnlyList<double> dddl)
    {
        IReadOnlyList<double> stations = CopyStations(referenceStations);
        if (!IsFinite(initialL) || !IsFinite(initialDL) || !IsFinite(initialDDL))
        {
            throw new ArgumentOutOfRangeException(nameof(initialL));
        }

        var controls = CopyValues(dddl, stations.Count - 1, nameof(dddl));
        double[] l = new double[stations.Count];
        double[] dl = new double[stations.Count];
        double[] ddl = new double[stations.Count];
        l[0] = initialL;
        dl[0] = initialDL;
        ddl[0] = initialDDL;

        // With a constant third derivative on each interval, the cubic Taylor step is exact. For h
        // = 0.5, a zero state and dddl = 6, the results are ddl = 3, dl = 0.75 and l = 0.125.
        for (int index = 0; index < controls.Count; index++)
        {
            double h = stations[index + 1] - stations[index];
            double coefficient = controls[index];
            ddl[index + 1] = ddl[index] + h * coefficient;
            dl[index + 1] = dl[index] + h * ddl[index] + 0.5 * h * h * coefficient;
            // Each step reads only index and writes index + 1, so the order of the three updates
            // does not matter.
            l[index + 1] = l[index] + h * dl[index]
                + 0.5 * h * h * ddl[index]
                + h * h * h * coefficient / 6.0;
        }

        // The constructor copies and validates again. If large controls overflow an integrated
        // value to infinity, construction throws ArgumentOutOfRangeException.
        return new LateralCandidate(stations, l, dl, ddl, controls);
    }

    /// <summary>
    /// Proves that each station record obeys the exact chord recurrence supplied to the QP.
    /// </summary>
    /// <param name="tolerance">Finite nonnegative residual tolerance.</param>
    /// <returns>
    /// True when every integrated variable matches the stored vector
    /// solely because both use the same exact recurrence.
    /// </returns>
    public bool SatisfiesExactDiscreteDynamics(double tolerance)
    {
        if (!IsFinite(tolerance) || tolerance < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance));
        }

        // These residuals use the same coefficients as the equality rows in AddExactDynamics. The
        // first segment whose residual exceeds the tolerance returns false.
        for (int index = 0; index < DDDL.Count; index++)
        {
            double h = ReferenceStations[index + 1] - ReferenceStations[index];
            double control = DDDL[index];
            if (Math.Abs(DDL[index + 1] - (DDL[index] + h * control)) > tolerance
                || Math.Abs(DL[index + 1] - (DL[index] + h * DDL[index] + 0.5 * h * h * control))
                    > tolerance
                || Math.Abs(
                    L[index + 1]
                    - (L[index] + h * DL[index]
                        + 0.5 * h * h * DDL[index]
                        + h * h * h * control / 6.0)) > tolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// At least two stations are required, and they must be strictly increasing. A duplicate throws
    /// because value &lt;= previous. Starting from negative infinity lets any finite first value
    /// pass.
    /// </summary>
    private static IReadOnlyList<double> CopyStations(IReadOnlyList<double> values)
    {
        if (values == null || values.Count < 2)
        {
            throw new ArgumentException(
                "At least two reference-S stations are required.",
                nameof(values));
        }

        var copy = new List<double>(values.Count);
        double previous = double.NegativeInfinity;
        for (int index = 0; index < values.Count; index++)
        {
            double value = values[index];
            if (!IsFinite(value) || value <= previous)
            {
                throw new ArgumentException(
                    "Reference-S stations must be finite and strictly increasing.",
                    nameof(values));
            }

            copy.Add(value);
            previous = value;
        }

        return new ReadOnlyCollection<double>(copy);
    }

    /// <summary>
    /// The count must match exactly. Values are copied into a new read-only list, so later edits to
    /// the caller's list do not reach the candidate.
    /// </summary>
    private static IReadOnlyList<double> CopyValues(
        IReadOnlyList<double> values,
        int expectedCount,
        string parameterName)
    {
        if (values == null || values.Count != expectedCount)
        {
            throw new ArgumentException(
                "Lateral value count does not match the station layout.",
                parameterName);
        }

        var copy = new List<double>(values.Count);
        for (int index = 0; index < values.Count; index++)
        {
            if (!IsFinite(values[index]))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }

            copy.Add(values[index]);
        }

        return new ReadOnlyCollection<double>(copy);
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
