using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.Remote;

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
    public static string FindOpenEms() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(d => new[] { Path.Combine(d, "openEMS"), Path.Combine(d, "openEMS.exe") })
            .FirstOrDefault(File.Exists) ?? "";

    /// <summary>
    /// Writes antenna.xml into dir, runs openEMS there and reads port 1 back. A failed run throws
    /// with openEMS's message; cancelling ends the openEMS process.
    /// </summary>
    public async Task<OpenEmsRun> RunAsync(EvaluatedModel model, SimulationSettings settings, string dir,
        IProgress<SimulationProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new SimulationProgress { State = new(SimulationPhase.Preparing, 0) });
        OpenEmsInput.Write(model, settings, dir);
        var engine = await new OpenEmsSimulator(Exe, dir).RunAsync(settings, UseGpu, progress, ct);
        var results = OpenEmsInput.ReadPort(dir, model, settings);
        progress?.Report(new SimulationProgress { State = new(SimulationPhase.Done, 1) });
        return new OpenEmsRun { Results = results, Directory = dir, Engine = engine };
    }
}

/// <summary>The openEMS process runner that the local runner and the remote agent share.</summary>
public sealed partial class OpenEmsSimulator(string exe, string workDir)
{
    /// <summary>An input bundle holds antenna.xml and job.json only; far more than that is not one.</summary>
    private const long MaxInputBytes = 256L * 1024 * 1024;

    public string Exe { get; } = exe;
    public string WorkDir { get; } = workDir;

    /// <summary>
    /// Runs one remote job: <paramref name="input"/> is the bundle RemoteGpuFiles.PackInput made,
    /// <paramref name="result"/> the bundle PackResult makes. Returns the engine label.
    /// </summary>
    public async Task<string> SimulateHdf5Async(string input, string result, IProgress<SimulationProgress>? progress,
        CancellationToken ct)
    {
        var spec = RemoteGpuFiles.UnpackInput(input, WorkDir, MaxInputBytes);
        var watch = Stopwatch.StartNew();
        var engine = await RunAsync(spec.Simulation, true, progress, ct);
        RemoteGpuFiles.PackResult(WorkDir,
            new RemoteJobResult { Engine = engine, Seconds = watch.Elapsed.TotalSeconds }, result);
        return engine;
    }

    /// <summary>
    /// Runs openEMS on antenna.xml in WorkDir, writing its output to openEMS.log and reporting it as
    /// progress; returns the engine label. The process is gone when this returns or throws.
    /// </summary>
    internal async Task<string> RunAsync(SimulationSettings settings, bool preferGpu,
        IProgress<SimulationProgress>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var (gpu, label) = GpuEngine.Choose(Exe, preferGpu, false);
        var psi = new ProcessStartInfo(Exe)
        {
            WorkingDirectory = WorkDir, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.ArgumentList.Add(OpenEmsInput.InputFile);
        if (gpu || label == GpuEngine.Multithreaded) psi.ArgumentList.Add("--engine=" + label);
        if (label == GpuEngine.Multithreaded && settings.Threads > 0)
            psi.ArgumentList.Add("--numThreads=" + settings.Threads.ToString(CultureInfo.InvariantCulture));

        using var log = new StreamWriter(Path.Combine(WorkDir, "openEMS.log"));
        var errors = new List<string>();
        var last = "";
        double maxSteps = Math.Max(1, settings.MaxTimesteps);
        void Line(string line, bool stderr)
        {
            ProgressSnapshot? state = null;
            lock (log)
            {
                log.WriteLine(line);
                if (line.Trim() is { Length: > 0 } text)
                {
                    last = text;
                    if (stderr || text.Contains("Error", StringComparison.OrdinalIgnoreCase)) errors.Add(text);
                }
                if (MaxSteps().Match(line) is { Success: true } m) maxSteps = Math.Max(1, Parse(m));
                if (Step().Match(line) is { Success: true } step)
                {
                    // openEMS stops at MaxTimesteps or once the energy has fallen to the end criteria,
                    // whichever comes first.
                    var energy = Energy().Match(line) is { Success: true } e && settings.EndCriteriaDb < 0
                        ? Parse(e) / -settings.EndCriteriaDb : 0;
                    state = new(SimulationPhase.Running, Math.Clamp(Math.Max(Parse(step) / maxSteps, energy), 0, 1));
                }
            }
            progress?.Report(new SimulationProgress { LogLine = line, State = state });
        }
        async Task Pump(StreamReader reader, bool stderr)
        {
            while (await reader.ReadLineAsync(CancellationToken.None) is { } line) Line(line, stderr);
        }

        using var process = new Process { StartInfo = psi };
        try { process.Start(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            throw new InvalidOperationException($"openEMS could not be started ({Exe}): {ex.Message}", ex);
        }
        progress?.Report(new SimulationProgress { State = new(SimulationPhase.Running, 0) });
        var pumps = Task.WhenAll(Pump(process.StandardOutput, false), Pump(process.StandardError, true));
        try
        {
            await process.WaitForExitAsync(ct);
        }
        finally
        {
            if (!process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                await process.WaitForExitAsync(CancellationToken.None);
            }
            // The output is read to its end before the log closes, also after a cancel.
            await pumps;
        }
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"openEMS failed (exit code {process.ExitCode}): " +
                (errors.Count > 0 ? string.Join(" ", errors) : last));
        return label;
    }

    private static double Parse(Match m) => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);

    [GeneratedRegex(@"Max\. number of timesteps:\s*(\d+)")]
    private static partial Regex MaxSteps();
    [GeneratedRegex(@"Timestep:\s*(\d+)")]
    private static partial Regex Step();
    [GeneratedRegex(@"\(-\s*([\d.]+)\s*dB\)")]
    private static partial Regex Energy();
}

/// <summary>Which of the engines that an openEMS offers will run a simulation.</summary>
public static partial class GpuEngine
{
    internal const string Multithreaded = "multithreaded";
    private static readonly ConcurrentDictionary<string, (string Name, string Text)[]> Offered = new();

    /// <summary>
    /// A GPU engine when <paramref name="exe"/> lists one and it is wanted, else its CPU engine. The
    /// list is read once per exe (openEMS prints it when started without a file); refresh reads it again.
    /// </summary>
    public static (bool Gpu, string Label) Choose(string exe, bool preferGpu, bool refresh)
    {
        if (refresh) Offered.TryRemove(exe, out _);
        var engines = Offered.GetOrAdd(exe, Read);
        if (preferGpu && engines.FirstOrDefault(e => GpuName().IsMatch(e.Name + " " + e.Text)) is { Name: not null } gpu)
            return (true, gpu.Name);
        // "fastest" is openEMS's own default; naming the multithreaded engine lets Threads apply.
        return (false, engines.Any(e => e.Name == Multithreaded) ? Multithreaded : "fastest");
    }

    private static (string Name, string Text)[] Read(string exe)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            var text = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(10_000)) p.Kill(entireProcessTree: true);
            return EngineLine().Matches(text.Result).Select(m => (m.Groups[1].Value, m.Groups[2].Value.Trim()))
                .Where(e => e.Item1 != "<type>").ToArray();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return [];
        }
    }

    [GeneratedRegex(@"--engine=(\S+)[ \t]+(.*)")]
    private static partial Regex EngineLine();
    [GeneratedRegex(@"gpu|cuda|opencl", RegexOptions.IgnoreCase)]
    private static partial Regex GpuName();
}
