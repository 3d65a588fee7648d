/*
 * Turns raw planner diagnostic strings into Chinese messages for the observation UI, appending the
 * raw text so no detail is lost. A lost seed-connected clearance interval is recognized first and
 * wins over a timeout; otherwise an expired cycle deadline is reported with the matching timeout
 * from the settings, split by phase for the bootstrap stage. Anything unrecognized, and any call
 * without settings, returns the raw text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

/// <summary>
/// Translation of structured planner diagnostics into stable Chinese messages for the bounded observation UI.
/// </summary>
internal static class EmClosedLoopDiagnosticTranslator {
    /// <summary>
    /// Captures the arc length after S= as a signed decimal with an optional exponent, such as
    /// 1.25, -.5 or 2e-3.
    /// </summary>
    private static readonly Regex SeedIntervalPattern = new(
        @"Seed-connected free interval disappeared at S=(?<s>[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    internal static string TranslateBootstrap(string rawDiagnostic, TrajectoryObservationSettings settings) {
        // Null input becomes an empty string; blank input or missing settings return the input as
        // it is.
        if(string.IsNullOrWhiteSpace(rawDiagnostic) || settings == null) return rawDiagnostic ?? string.Empty;
        string clearance = TranslateClearance(rawDiagnostic);
        if(clearance != null) return clearance;

        if(IsDeadlineExpired(rawDiagnostic)) {
            // Timeouts print with up to three decimals in invariant culture: 2.5 stays 2.5, 10
            // prints as 10 and 1.23456 as 1.235.
            string timeout = settings.BootstrapTimeoutSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            // A diagnostic naming both phases is reported as coarse, because that check runs
            // first.
            if(ContainsPhase(rawDiagnostic, "coarse")) return WithRaw($"粗路径规划超过 {timeout} 秒。", rawDiagnostic);
            if(ContainsPhase(rawDiagnostic, "smoothing")) return WithRaw($"路径平滑超过 {timeout} 秒。", rawDiagnostic);
            return WithRaw($"粗路径/平滑阶段超过 {timeout} 秒。", rawDiagnostic);
        }
        return rawDiagnostic;
    }

    internal static string TranslateEm(string rawDiagnostic, TrajectoryObservationSettings settings) {
        if(string.IsNullOrWhiteSpace(rawDiagnostic) || settings == null) return rawDiagnostic ?? string.Empty;
        string clearance = TranslateClearance(rawDiagnostic);
        if(clearance != null) return clearance;
        if(!IsDeadlineExpired(rawDiagnostic)) return rawDiagnostic;
        string timeout = settings.SolverTimeoutSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        return WithRaw($"首个方向段 EM 规划超过 {timeout} 秒。", rawDiagnostic);
    }

    private static bool IsDeadlineExpired(string diagnostic) {
        return diagnostic.IndexOf("cycleDeadlineExpired=true", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string TranslateClearance(string rawDiagnostic) {
        Match match = SeedIntervalPattern.Match(rawDiagnostic);
        if(!match.Success) return null;
        // A match that double cannot parse counts as no clearance message, leaving the caller to
        // try the timeout check.
        if(!double.TryParse(match.Groups["s"].Value, NumberStyles.Float, CultureInfo.InvariantCulture,
            out double arcLength)) return null;
        return WithRaw(
            "路径在起点后 " + arcLength.ToString("0.###", CultureInfo.InvariantCulture)
            + " 米处，车辆所需净空已经断开；请增大障碍物间距或调整放置位置。", rawDiagnostic);
    }

    private static bool ContainsPhase(string diagnostic, string phase) {
        return diagnostic.IndexOf("phase=" + phase, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string WithRaw(string chinese, string rawDiagnostic) {
        return chinese + " 原始诊断：" + rawDiagnostic;
    }
}
