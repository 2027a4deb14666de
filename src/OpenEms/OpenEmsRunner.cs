using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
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
    /// <summary>The far field; null when the settings did not ask for it or nf2ff could not make it.</summary>
    public FarFieldResult? FarField { get; init; }
    /// <summary>The surface currents; null when the settings did not ask for them.</summary>
    public SurfaceCurrentResult? Currents { get; init; }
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
    /// Writes antenna.xml into dir, runs openEMS there, then nf2ff when the far field is on, and
    /// reads the results back. A failed run throws with openEMS's message; a failed nf2ff leaves the
    /// far field out and says why in the log, as a remote run does. Cancelling ends the process.
    /// </summary>
    public async Task<OpenEmsRun> RunAsync(EvaluatedModel model, SimulationSettings settings, string dir,
        IProgress<SimulationProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new SimulationProgress { State = new(SimulationPhase.Preparing, 0) });
        OpenEmsInput.Write(model, settings, dir);
        var simulator = new OpenEmsSimulator(Exe, dir);
        var engine = await simulator.RunAsync(settings, UseGpu, progress, ct);
        if (settings.FarField)
            try { await simulator.FarFieldAsync(settings, ct); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                progress?.Report(new SimulationProgress { LogLine = "Far field not computed: " + ex.Message });
            }
        var run = OpenEmsInput.ReadRun(dir, model, settings, engine);
        progress?.Report(new SimulationProgress { State = new(SimulationPhase.Done, 1) });
        return run;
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

        using var process = new Process { StartInfo = psi };
        using var log = new StreamWriter(Path.Combine(WorkDir, "openEMS.log"));
        var errors = new List<string>();
        var last = "";
        double maxSteps = Math.Max(1, settings.MaxTimesteps);
        var clock = new Stopwatch();
        var (wall, cpu) = (TimeSpan.Zero, TimeSpan.Zero);
        // The load is openEMS's share of the machine's processors since the last report.
        string? Load()
        {
            try
            {
                var (nowWall, nowCpu) = (clock.Elapsed, process.TotalProcessorTime);
                var share = (nowCpu - cpu) / ((nowWall - wall) * Environment.ProcessorCount);
                (wall, cpu) = (nowWall, nowCpu);
                return "CPU " + Math.Round(100 * share).ToString(CultureInfo.InvariantCulture) + " %";
            }
            catch (InvalidOperationException) { return null; }   // openEMS has ended
        }
        void Line(string line, bool stderr)
        {
            ProgressSnapshot? state = null;
            string? load = null;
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
                    load = Load();
                }
            }
            progress?.Report(new SimulationProgress { LogLine = line, State = state, Load = load });
        }
        async Task Pump(StreamReader reader, bool stderr)
        {
            while (await reader.ReadLineAsync(CancellationToken.None) is { } line) Line(line, stderr);
        }

        try { process.Start(); clock.Start(); }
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

    /// <summary>
    /// Runs nf2ff on the near field openEMS recorded in WorkDir, into nf2ff.xml and nf2ff.h5 there;
    /// false when there is no near field. A failure throws with nf2ff's last words.
    /// </summary>
    internal async Task<bool> FarFieldAsync(SimulationSettings sim, CancellationToken ct)
    {
        var planes = Directory.GetFiles(WorkDir, OpenEmsInput.NearField + "_E_*.h5").Select(Path.GetFileName).Order().ToList();
        if (planes.Count == 0) return false;
        // nf2ff takes its angles in radians: θ over 0..180°, φ round the circle without repeating 0°.
        string Angles(double end, bool closed) => string.Join(",",
            Enumerable.Range(0, (int)Math.Floor(end / sim.FarFieldStepDeg + 1e-9) + (closed ? 1 : 0))
                .Select(i => (i * sim.FarFieldStepDeg * Math.PI / 180).ToString("R", CultureInfo.InvariantCulture)));
        var xml = new XElement("nf2ff",
            new XAttribute("freq", sim.FarFieldFrequencyHz.ToString("R", CultureInfo.InvariantCulture)),
            new XAttribute("Outfile", OpenEmsInput.FarFieldFile),
            new XElement("theta", Angles(180, true)),
            new XElement("phi", Angles(360, false)),
            planes.Select(e => new XElement("Planes",
                new XAttribute("E_Field", e!),
                new XAttribute("H_Field", e!.Replace("_E_", "_H_")))));
        File.WriteAllText(Path.Combine(WorkDir, "nf2ff.xml"), xml.ToString());
        // A far field left from an earlier run would pass for this one's.
        string farField = Path.Combine(WorkDir, OpenEmsInput.FarFieldFile);
        File.Delete(farField);

        // nf2ff comes with openEMS and lies beside it (nf2ff.exe beside openEMS.exe).
        var start = new ProcessStartInfo(
            Path.Combine(Path.GetDirectoryName(Exe) ?? "", "nf2ff" + Path.GetExtension(Exe)), "nf2ff.xml")
        {
            WorkingDirectory = WorkDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        using var stop = ct.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        var output = process.StandardOutput.ReadToEndAsync();
        string errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        ct.ThrowIfCancellationRequested();
        if (process.ExitCode != 0 || !File.Exists(farField))
            throw new InvalidOperationException("nf2ff failed: " +
                string.Join(" ", (errors + await output).Trim().Split('\n').TakeLast(3)));
        return true;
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
            return EngineLine().Matches(text.Result).Select(m => (Name: m.Groups[1].Value, Text: m.Groups[2].Value.Trim()))
                .Where(e => e.Name != "<type>").ToArray();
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
