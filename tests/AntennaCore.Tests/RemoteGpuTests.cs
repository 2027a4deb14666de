/*
 * Starts a JobServer and one RemoteGpuAgent on the loopback interface for each test, then sends
 * simulations through them with RemoteGpuRunner. The constructor starts both and records each
 * status the agent reports when a job ends. Dispose cancels the agent, waits for it, and then
 * shuts the server down. The tests cover a patch's port results, progress phases and log lines,
 * and tuning runs routed through the server. They also cover a wrong key, a cancel that reaches
 * the agent, and far-field and current results that match a local openEMS run.
 */
using System.Net;
using System.Net.Sockets;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Remote;
using AntennaCore.Tuning;
using GpuJobServer;

namespace AntennaCore.Tests;

/// <summary>Each test runs the job server stand-in and one agent on this machine.</summary>
public sealed class RemoteGpuTests : IDisposable
{
    /// <summary>
    /// The server is built to accept only this key, so the wrong-key test just sends another key
    /// with the same prefix and length.
    /// </summary>
    private const string Key = "lwg_0123456789abcdef0123456789abcdef01234567";
    private readonly string _server;
    private readonly JobServer _jobs;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Filled from the agent's JobEnded handler and copied by Ended; both sides take the lock on
    /// this list.
    /// </summary>
    private readonly List<string> _ended = [];
    private readonly Task _agent;
    private readonly string _dir = Directory.CreateTempSubdirectory("remote-test").FullName;
    private int _runs;

    public RemoteGpuTests()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped at once so the
        // JobServer can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _jobs = new JobServer(port, [Key]);
        _server = $"http://127.0.0.1:{port}";
        var agent = new RemoteGpuAgent(new AgentSettings { Server = _server, Key = Key, Name = "test" }, OpenEmsRunner.FindOpenEms());
        agent.JobEnded += (_, status, _, _) => { lock (_ended) _ended.Add(status); };
        _agent = agent.RunAsync(_stop.Token);
    }

    public void Dispose()
    {
        // The agent is stopped and awaited before the server it talks to is disposed.
        _stop.Cancel();
        _agent.Wait();
        _jobs.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The openEMS tests' patch on a coarser grid, ending after a few thousand timesteps. The end
    /// criterion is never reached first: openEMS checks it only now and then as it runs, so a run
    /// that ends on it stops at a timestep that varies with the machine's load, and so does S11.
    /// </summary>
    private static AntennaProject Patch()
    {
        var project = OpenEmsTests.Patch();
        project.Simulation = new()
        {
            FStartGHz = 2, FStopGHz = 3, FrequencyPoints = 21, FineResolution = 2, MinResolution = 0.4, SubstrateCells = 2,
            AirMargin = 8, EndCriteriaDb = -30, MaxTimesteps = 4000, FarField = false, CurrentDistribution = false,
        };
        return project;
    }

    private Task<OpenEmsRun> Run(AntennaProject project, string key = Key, IProgress<SimulationProgress>? progress = null,
        CancellationToken ct = default) =>
        new RemoteGpuRunner(_server, key).RunAsync(GeometryBuilder.Build(project).Model!, project.Simulation,
            Path.Combine(_dir, "run" + _runs++), project.Name, progress, ct, project);

    /// <summary>
    /// Polls up to 100 times at 200 ms, about 20 s, for count ended jobs, then returns a copy. If
    /// too few arrive, the caller's assertion fails on the shorter list.
    /// </summary>
    private async Task<string[]> Ended(int count)
    {
        for (int i = 0; i < 100 && _ended.Count < count; i++) await Task.Delay(200);
        lock (_ended) return [.. _ended];
    }

    [Fact]
    public async Task ARemoteRunGivesThePortAndTheAgentReportsTheJobDone()
    {
        var phases = new List<SimulationPhase>();
        var lines = new List<string>();
        var run = await Run(Patch(), progress: new Sync<SimulationProgress>(p =>
        {
            if (p.State != null) phases.Add(p.State.Phase);
            if (p.LogLine != null) lines.Add(p.LogLine);
        }));

        // 21 matches FrequencyPoints in Patch.
        Assert.Equal(21, run.Results.Zin.Length);
        Assert.All(run.Results.S11dB, db => Assert.InRange(db, -60, 0.5));
        Assert.Equal("multithreaded", run.Engine);
        Assert.Equal(["done"], await Ended(1));
        Assert.Equal([SimulationPhase.Preparing, SimulationPhase.Uploading], phases.Take(2));
        Assert.Equal([SimulationPhase.Running, SimulationPhase.Downloading, SimulationPhase.Done], phases.TakeLast(3));
        Assert.Contains(lines, l => l.Contains("FDTD simulation size"));
    }

    [Fact]
    public async Task TuningThroughTheServerCompletesItsRunsOnTheAgent()
    {
        // MaxRuns 2 caps the tuner at two simulations, and each one becomes its own job on the
        // agent, hence the two done statuses.
        var settings = new TuneSettings { LengthParameter = "L", LengthMin = 24, LengthMax = 34, TargetHz = 2.45e9, MaxRuns = 2 };
        var evaluator = ProjectTuning.Evaluator(Patch(), ProjectTuning.Remote(_server, Key),
            Path.Combine(_dir, "tune"), _ => { });
        var outcome = await new AntennaTuner(settings, evaluator).RunAsync(new Dictionary<string, double> { ["L"] = 29.5 });

        Assert.Equal(2, outcome.Samples.Count);
        // Different L values in the two samples show that the tuner moved the length between runs.
        Assert.NotEqual(outcome.Samples[0].Values["L"], outcome.Samples[1].Values["L"]);
        Assert.Equal(["done", "done"], await Ended(2));
    }

    [Fact]
    public async Task AWrongKeyIsNotValidAndACancelReachesTheAgent()
    {
        var wrong = await Assert.ThrowsAsync<RemoteGpuException>(() => Run(Patch(), "lwg_" + new string('f', 40)));
        Assert.Contains("not valid", wrong.Message);

        // A huge timestep count and a -200 dB end criterion keep the run going long enough to
        // cancel it in the middle.
        var project = Patch();
        (project.Simulation.MaxTimesteps, project.Simulation.EndCriteriaDb) = (10_000_000, -200);
        using var cts = new CancellationTokenSource();
        // Cancels as soon as the engine's start line arrives here, so the cancel lands while
        // openEMS is running on the agent.
        var progress = new Sync<SimulationProgress>(p => { if (p.LogLine?.Contains("Running FDTD engine") == true) cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run(project, progress: progress, ct: cts.Token));
        // The agent reports cancelled, not done, so the cancel travelled through the server to the
        // agent.
        Assert.Equal(["cancelled"], await Ended(1));
    }

    [Fact]
    public async Task WithTheFarFieldOnTheRemoteRunGivesTheLocalFarField()
    {
        var project = OpenEmsTests.Dipole();
        var run = await Run(project);
        var local = await new OpenEmsRunner(OpenEmsRunner.FindOpenEms()).RunAsync(GeometryBuilder.Build(project).Model!,
            project.Simulation, Path.Combine(_dir, "local"), null, CancellationToken.None);

        Assert.Contains("<Planes", File.ReadAllText(Path.Combine(run.Directory, "nf2ff.xml")));
        var (remote, near) = (run.FarField!, local.FarField!);
        Assert.Equal(near.Directivity, remote.Directivity, 0.02);
        Assert.Equal(near.Efficiency, remote.Efficiency, 0.02);
        Assert.Equal(near.PeakGain().Dbi, remote.PeakGain().Dbi, 0.1);
        // Only the array lengths are compared, so both runs must give the same number of current
        // samples in the first layer.
        Assert.Equal(local.Currents!.Layers[0].J.Length, run.Currents!.Layers[0].J.Length);
        Assert.Equal(["done"], await Ended(1));
    }
}
