/*
 * Collects an observation report in memory and writes it to one text file per session. The
 * constructor requires a positive session id, picks the directory and writes a header stamped in
 * UTC. Append adds lines stamped with local time to the millisecond, ignoring null or empty text.
 * Append and Save share one lock, so a save never captures a half-written line. Save can be called
 * repeatedly and overwrites the file each time with everything appended so far.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using MultiWheelC.Experiments.TrajectoryPlanning;
using ParkingRobot.Planning.PathSmoothing;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation
{
    public sealed class TrajectoryObservationReportWriter
    {
        private readonly long _sessionId;
        private readonly string _reportDirectory;
        private readonly StringBuilder _content = new StringBuilder();
        private readonly object _sync = new object();

        public TrajectoryObservationReportWriter(long sessionId, string reportDirectory = null)
        {
            if (sessionId <= 0) throw new ArgumentOutOfRangeException(nameof(sessionId));
            _sessionId = sessionId;
            // A null directory defaults to a subfolder of the working directory as it is at
            // construction time.
            _reportDirectory = reportDirectory ?? Path.Combine(Environment.CurrentDirectory, "TrajectoryObservationReports");
            AppendHeader();
        }

        public string FilePath
        {
            // For session 42, the file name is trajectory-observation-session-42.txt.
            get { return Path.Combine(_reportDirectory, "trajectory-observation-session-" + _sessionId.ToString(CultureInfo.InvariantCulture) + ".txt"); }
        }

        public void Append(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (_sync)
            {
                _content.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                _content.Append(" | ");
                _content.AppendLine(text);
            }
        }

        public string Save()
        {
            lock (_sync)
            {
                Directory.CreateDirectory(_reportDirectory);
                // The directory is created first so the write does not fail on a missing folder,
                // and the text is written as UTF-8 without a byte order mark.
                File.WriteAllText(FilePath, _content.ToString(), new UTF8Encoding(false));
                return FilePath;
            }
        }

        private void AppendHeader()
        {
            _content.AppendLine("EM trajectory observation report");
            _content.AppendLine("session=" + _sessionId.ToString(CultureInfo.InvariantCulture));
            _content.AppendLine("OBSERVE_ONLY: no chassis command is sent.");
            _content.AppendLine("reportGeneratedUtc=" + DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            _content.AppendLine();
        }
    }
}
