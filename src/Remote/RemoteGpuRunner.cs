using System.Text.Json;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

// Runs the solver on a remote machine's GPU, reached through its server with a key.
public sealed class RemoteGpuRunner(string server, string key)
{
    private readonly string _server = server;
    private readonly string _key = key;
    /// <summary>
    /// 4 GiB: 4 × 1024 × 1024 × 1024 bytes.
    /// </summary>
    private const long MaxResultBytes = 4L * 1024 * 1024 * 1024;

    public static async Task<IReadOnlyList<RemoteAgent>> AgentsAsync(string server, string key,
        CancellationToken ct)
    {
        using var api = new RemoteGpuApi(server, key);
        return await api.AgentsAsync(ct);
    }

    /// <summary>Runs the model on the server's agents and reads the result back as the local runner does.</summary>
    public async Task<OpenEmsRun> RunAsync(EvaluatedModel model, SimulationSettings settings, string dir, string name,
        IProgress<SimulationProgress>? progress, CancellationToken ct, AntennaProject project)
    {
        void Report(SimulationPhase phase) => progress?.Report(new SimulationProgress { State = State(phase) });
        Report(SimulationPhase.Preparing);
        var spec = new RemoteJobSpec
        {
            Name = name, Project = project, Simulation = settings, CellCount = OpenEmsInput.Write(model, settings, dir),
        };
        string input = RemoteGpuFiles.PackInput(dir, spec, Path.Combine(dir, "Input.h5"));

        using var api = new RemoteGpuApi(_server, _key);
        Report(SimulationPhase.Uploading);
        var (token, chunk) = await api.CreateJobAsync(name, new FileInfo(input).Length, ct);
        try
        {
            await api.UploadInputAsync(token, input, chunk, null, ct);
            await api.SubmitAsync(token, ct);
            long logFrom = 0;
            SimulationPhase? shown = null;
            string? load = null;
            RemoteJobStatus status;
            while ((status = await api.StatusAsync(token, logFrom, ct)).Status != "done")
            {
                logFrom = Follow(status);
                if (status.Status is "failed" or "cancelled")
                    throw new RemoteGpuException(status.Message is { Length: > 0 } m ? m : "The job " + status.Status + ".");
                var phase = status.Status == "running" ? SimulationPhase.Running : SimulationPhase.Queued;
                if (phase != shown) Report((shown = phase).Value);
                if (status.Progress?.Load is { } l && l != load) progress?.Report(new SimulationProgress { Load = load = l });
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
            }
            Follow(status);

            Report(SimulationPhase.Downloading);
            long size = status.ResultSize ?? throw new RemoteGpuException("The server holds no result for the job.");
            if (size > MaxResultBytes)
                throw new RemoteGpuException($"The result is too large to fetch ({RemoteText.Size(size)}).");
            string bundle = Path.Combine(dir, "Result.h5");
            await api.DownloadResultAsync(token, size, bundle, null, ct);
            var result = RemoteGpuFiles.UnpackResult(bundle, dir, MaxResultBytes);
            // The agent runs nf2ff after result.json is packed, so its error comes in the finish message.
            if (Finished(status.Message)?.FarFieldError is { } farFieldError)
                progress?.Report(new SimulationProgress { LogLine = "Far field not computed: " + farFieldError });
            var run = OpenEmsInput.ReadRun(dir, model, settings, result.Engine);
            Report(SimulationPhase.Done);
            return run;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The server passes the cancel on to the agent, which stops the solver; a job not yet
            // handed out is dropped from the queue.
            try { await api.CancelAsync(token, CancellationToken.None); }
            catch (Exception ex) when (ex is HttpRequestException or RemoteGpuException) { }
            throw;
        }

        // The agent's log arrives as whole lines, each ending in a newline.
        long Follow(RemoteJobStatus status)
        {
            foreach (var line in status.Log.Split('\n')[..^1]) progress?.Report(new SimulationProgress { LogLine = line });
            return status.LogNext;
        }
    }

    /// <summary>The result an agent finished its job with, or null when the message is not one.</summary>
    private static RemoteJobResult? Finished(string message)
    {
        try { return JsonSerializer.Deserialize<RemoteJobResult>(message, RemoteGpuApi.JsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Progress is all or nothing: 1 once the phase is Done, otherwise 0.
    /// </summary>
    private static ProgressSnapshot State(SimulationPhase phase) => new(phase, phase == SimulationPhase.Done ? 1 : 0);
}
