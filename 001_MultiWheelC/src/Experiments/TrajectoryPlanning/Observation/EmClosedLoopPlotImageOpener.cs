using System.Diagnostics;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

/// <summary>
/// Opens an image with the operating-system default application.
/// </summary>
internal sealed class EmClosedLoopPlotImageOpener : IEmClosedLoopPlotImageOpener {
    public void Open(string imagePath) {
        // Shell execution lets the operating system pick the application registered for the file
        // type. Failures propagate to the caller.
        Process.Start(new ProcessStartInfo {
            FileName = imagePath,
            UseShellExecute = true
        });
    }
}
