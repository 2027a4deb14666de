using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.OpenEms;

/// <summary>What one solver run gives back: the port results and the folder that holds its files.</summary>
public sealed class OpenEmsRun
{
    public required PortResults Results { get; init; }
    public required string Directory { get; init; }
    /// <summary>Which engine ran it, as GpuEngine labels it.</summary>
    public string Engine { get; init; } = "";
}

/// <summary>
/// Simulates an evaluated model with openEMS on this machine: writes the solver input, runs it and
/// reads the port back.
/// </summary>
public sealed class OpenEmsRunner(string exe)
{
    public string Exe { get; } = exe;
    /// <summary>Run on a GPU engine when the openEMS at hand offers one.</summary>
    public bool UseGpu { get; set; }

    /// <summary>openEMS on PATH, or "" when there is none.</summary>
    public static string FindOpenEms() => throw new NotImplementedException("issue 4: openEMS simulation");

    public Task<OpenEmsRun> RunAsync(EvaluatedModel model, SimulationSettings settings, string dir,
        IProgress<SimulationProgress>? progress, CancellationToken ct) =>
        throw new NotImplementedException("issue 4: openEMS simulation");
}

/// <summary>The openEMS process runner that the local runner and the remote agent share.</summary>
public sealed class OpenEmsSimulator(string exe, string workDir)
{
    public string Exe { get; } = exe;
    public string WorkDir { get; } = workDir;

    /// <summary>
    /// Runs one remote job: <paramref name="input"/> is the bundle RemoteGpuFiles.PackInput made,
    /// <paramref name="result"/> the bundle PackResult makes. Returns the engine label.
    /// </summary>
    public Task<string> SimulateHdf5Async(string input, string result, IProgress<SimulationProgress>? progress,
        CancellationToken ct) => throw new NotImplementedException("issue 4: openEMS simulation");
}

/// <summary>Which of the engines that an openEMS offers will run a simulation.</summary>
public static class GpuEngine
{
    public static (bool Gpu, string Label) Choose(string exe, bool preferGpu, bool refresh) =>
        throw new NotImplementedException("issue 4: openEMS simulation");
}
