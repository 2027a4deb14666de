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
    public Task<OpenEmsRun> RunAsync(EvaluatedModel model, SimulationSettings settings, string dir, string name,
        IProgress<SimulationProgress>? progress, CancellationToken ct, AntennaProject project) =>
        throw new NotImplementedException("issue 5: remote GPU");

    /// <summary>
    /// Progress is all or nothing: 1 once the phase is Done, otherwise 0.
    /// </summary>
    private static ProgressSnapshot State(SimulationPhase phase) => new(phase, phase == SimulationPhase.Done ? 1 : 0);
}
