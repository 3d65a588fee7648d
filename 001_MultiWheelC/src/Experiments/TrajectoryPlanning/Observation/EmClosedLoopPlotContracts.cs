using MultiWheelC.TaskExecution;

namespace MultiWheelC.Experiments.TrajectoryPlanning.Observation;

/// <summary>Turns a saved tracking CSV into the summary plot and shows it; never throws.</summary>
internal interface IEmClosedLoopPlotGenerator
{
    void GenerateAndOpen(string csvPath);
}

/// <summary>Runs one process to its end or to the timeout.</summary>
internal interface IEmClosedLoopPlotProcessRunner
{
    EmClosedLoopPlotProcessResult Run(string executable, IReadOnlyList<string> arguments, TimeSpan timeout);
}

/// <summary>Shows an image file to the operator.</summary>
internal interface IEmClosedLoopPlotImageOpener
{
    void Open(string imagePath);
}

/// <summary>Collects control cycles between Start and StopAndSave and writes them to one file.</summary>
internal interface IEmClosedLoopTrackingRecorder
{
    /// <summary>Empty until StopAndSave has written a file.</summary>
    string SavedFilePath { get; }

    void Start();

    void Observe(VehicleControlCycle cycle);

    void StopAndSave();
}
