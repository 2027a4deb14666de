using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

/// <summary>The agent program: takes simulations from a job server and runs them with openEMS.</summary>
public static class AgentMain
{
    /// <summary>Runs the agent with the saved settings until Ctrl+C, its messages on the console.</summary>
    public static async Task<int> Main(string[] args)
    {
        var settings = AgentSettings.Load();
        var agent = new RemoteGpuAgent(settings, settings.OpenEmsExe());
        agent.Message += Console.WriteLine;
        using var stop = new CancellationTokenSource();
        // Ctrl+C ends the loop in order, so a job in hand is left for another agent, not lost.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine($"{agent.Info}, server {settings.Server} (settings in {AgentSettings.FilePath}). Ctrl+C stops.");
        try
        {
            await agent.RunAsync(stop.Token);
            return 0;
        }
        catch (ArgumentException ex)
        {
            // The key is checked before the first request; nothing can be done without one.
            Console.Error.WriteLine(ex.Message + " Set Key in " + AgentSettings.FilePath + ".");
            return 1;
        }
    }

    /// <summary>
    /// When the job recorded a near field, runs nf2ff on it and adds nf2ff.xml and nf2ff.h5 to the
    /// result bundle.
    /// </summary>
    public static async Task ExportFarFieldAsync(string exe, string result)
    {
        // The agent's layout: the bundles lie in the job folder, the simulator's files in openEMS/.
        string work = Path.Combine(Path.GetDirectoryName(result)!, "openEMS");
        var spec = JsonSerializer.Deserialize<RemoteJobSpec>(
            File.ReadAllText(Path.Combine(work, RemoteGpuFiles.SpecFile)), AntennaProject.JsonOptions)!;
        var planes = Directory.GetFiles(work, OpenEmsInput.NearField + "_E_*.h5").Select(Path.GetFileName).Order().ToList();
        if (!spec.Simulation.FarField || planes.Count == 0) return;

        var sim = spec.Simulation;
        // nf2ff takes its angles in radians: θ over 0..180°, φ round the circle without repeating 0°.
        string Angles(double end, bool closed) => string.Join(",",
            Enumerable.Range(0, (int)Math.Floor(end / sim.FarFieldStepDeg + 1e-9) + (closed ? 1 : 0))
                .Select(i => (i * sim.FarFieldStepDeg * Math.PI / 180).ToString("R", CultureInfo.InvariantCulture)));
        var xml = new XElement("nf2ff",
            new XAttribute("freq", sim.FarFieldFrequencyHz.ToString("R", CultureInfo.InvariantCulture)),
            new XAttribute("Outfile", "nf2ff.h5"),
            new XElement("theta", Angles(180, true)),
            new XElement("phi", Angles(360, false)),
            planes.Select(e => new XElement("Planes",
                new XAttribute("E_Field", e!),
                new XAttribute("H_Field", e!.Replace("_E_", "_H_")))));
        File.WriteAllText(Path.Combine(work, "nf2ff.xml"), xml.ToString());

        // nf2ff comes with openEMS and lies beside it (nf2ff.exe beside openEMS.exe).
        var start = new ProcessStartInfo(
            Path.Combine(Path.GetDirectoryName(exe) ?? "", "nf2ff" + Path.GetExtension(exe)), "nf2ff.xml")
        {
            WorkingDirectory = work,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        string errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        string farField = Path.Combine(work, "nf2ff.h5");
        if (process.ExitCode != 0 || !File.Exists(farField))
            throw new InvalidOperationException("nf2ff failed: " +
                string.Join(" ", (errors + await output).Trim().Split('\n').TakeLast(3)));

        using var zip = ZipFile.Open(result, ZipArchiveMode.Update);
        foreach (var name in new[] { "nf2ff.xml", "nf2ff.h5" })
        {
            zip.GetEntry(name)?.Delete();
            zip.CreateEntryFromFile(Path.Combine(work, name), name, CompressionLevel.Fastest);
        }
    }
}
