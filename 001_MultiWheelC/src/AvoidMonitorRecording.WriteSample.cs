/*
 * Builds one comma-separated row from the pilot's ultrasonic, GA, theory-limit and chassis
 * velocity readings, plus the limits and timestamps the caller passes in, and writes it to _writer
 * as a single line. Local helpers add the cells: values are formatted with the invariant culture,
 * so decimal points and dates read the same on any machine.
 */
using System.Globalization;
using System.Text;

namespace MultiWheelC;

internal sealed partial class AvoidMonitorRecording
{
    /// <summary>
    /// Writes one CSV row in CsvHeader's column order. SendThresSpeed is the M layer's own value,
    /// which the C layer does not receive, so that column stays empty.
    /// </summary>
    private void WriteSample(DateTime utcNow, DateTime triggerUtc, bool useGa, float theory, float gaLimit,
        float sonicLimit, string driveTasks)
    {
        var p = _pilot;
        var conf = PilotDefinition.Conf;
        var (cmdX, cmdY, cmdW) = AvoidCommandSpeeds(p);
        // Bit 0 is set when theory is limited, bit 1 for gaLimit and bit 2 for sonicLimit; if
        // theory and sonic are limited but GA is not, the mask is 1 | 4 = 5.
        int limitMask = (IsLimited(theory) ? 1 : 0) | (IsLimited(gaLimit) ? 2 : 0) | (IsLimited(sonicLimit) ? 4 : 0);
        var sonic = p.SonicDecision;
        var ga = p.GaDecision;
        var row = new StringBuilder(512);
        // A comma goes before every value except the first, so the row never starts with a
        // separator.
        void Add(string value) => row.Append(row.Length == 0 ? "" : ",").Append(value);
        // Times use the round-trip "O" format. A null time writes an empty cell, so a missing
        // sonic or GA decision still keeps every later column in place.
        void AddTime(DateTime? t) => Add(t?.ToString("O", CultureInfo.InvariantCulture) ?? "");
        string B(bool value) => value ? "1" : "0";
        string I(long value) => value.ToString(CultureInfo.InvariantCulture);

        AddTime(utcNow);
        Add(I(new DateTimeOffset(utcNow).ToUnixTimeMilliseconds()));
        Add(I(p.UltrasonicMRxUnixMs));
        Add(I(p.UltrasonicRxSequence));
        Add(B(p.UltrasonicFrameValid));
        // The six distances always fill six columns in this fixed order.
        foreach (var d in new[] { p.UltrasonicDist1, p.UltrasonicDist2, p.UltrasonicDist3,
                     p.UltrasonicDist4, p.UltrasonicDist5, p.UltrasonicDist6 })
            Add(I(d));
        Add(F(p.UltrasonicFiltMinDistCm));
        Add(I(p.UltrasonicActiveMask));
        Add(B(conf?.UseUltrasonicAvoidance ?? false));
        Add(B(p.ShieldUltrasonicAvoid));
        Add(F(sonicLimit));
        Add(B(useGa));
        Add(B(p.ShieldGaTire));
        Add(B(p.ShieldGaMain));
        Add(F(gaLimit));
        Add(I(p.GaMergePointCount));
        Add(I(p.GaTrustedClearEmpty));
        Add(I(p.GaUntrustedEmpty));
        Add(B(p.GaEmptySticky));
        Add(F(theory));
        Add(F(p.TheoryThresSpeed));
        Add(B(p.AvoidTheoryOnly));
        Add("");
        Add(B(p.ClumsyControl));
        Add(I(p.ChassisMode));
        Add(F(cmdX));
        Add(F(cmdY));
        Add(F(cmdW));
        Add(F(p.ClumsySpeedX));
        Add(F(p.ClumsySpeedY));
        Add(F(p.ClumsySpeedW));
        Add(F(p.ActualBodyVx));
        Add(F(p.ActualBodyVy));
        Add(F(p.ActualBodyOmega));
        Add(B(p.ActualBodyVelocityValid));
        AddTime(triggerUtc);
        Add(I(limitMask));
        Add(driveTasks);
        AddTime(sonic?.StartUtc);
        AddTime(sonic?.OutputUtc);
        AddTime(ga?.StartUtc);
        AddTime(ga?.OutputUtc);
        // The row is written only after every column has been added, so this method never leaves a
        // partial line; _writer must already be set when it is called.
        _writer!.WriteLine(row.ToString());
    }
}
