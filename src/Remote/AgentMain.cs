using System.IO.Compression;
using System.Text.Json;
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
        if (!spec.Simulation.FarField || !await new OpenEmsSimulator(exe, work).FarFieldAsync(spec.Simulation, CancellationToken.None))
            return;

        using var zip = ZipFile.Open(result, ZipArchiveMode.Update);
        foreach (var name in new[] { "nf2ff.xml", OpenEmsInput.FarFieldFile })
        {
            zip.GetEntry(name)?.Delete();
            zip.CreateEntryFromFile(Path.Combine(work, name), name, CompressionLevel.Fastest);
        }
    }
}
