using System.Diagnostics;
using System.Reflection;
using System.Text;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

/// <summary>
/// Remote GPU agent: polls the server for jobs and runs each one with the same
/// <see cref="OpenEmsSimulator"/> the desktop uses, then ships the HDF5 back.
/// </summary>
public sealed class RemoteGpuAgent
{
    /// <summary>
    /// Only the part before '+' is kept, so build metadata appended to the informational version
    /// never shows; with no attribute the version is empty.
    /// </summary>
    public static readonly string Version =
        (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
            "").Split('+')[0];

    private readonly AgentSettings _config;
    private readonly string _exe;

    public RemoteGpuAgent(AgentSettings settings, string openEmsExe)
    {
        _config = settings;
        _exe = openEmsExe;
        // The engine is picked once per agent and reported in every poll through Info.
        Engine = GpuEngine.Choose(openEmsExe, true, false);
    }

    public event Action<string>? Message;
    public event Action<AgentJob?>? JobChanged;
    public event Action<SimulationProgress>? Progress;
    public event Action<AgentJob, string, string, TimeSpan>? JobEnded;
    public event Action<bool>? Connection;

    public (bool Gpu, string Label) Engine { get; }
    /// <summary>
    /// An empty configured name falls back to the machine name, so the server always gets some
    /// name.
    /// </summary>
    public string Name => _config.Name != "" ? _config.Name : Environment.MachineName;
    public string Info => $"{Name}: {(Engine.Gpu ? "GPU " + Engine.Label : "CPU (" + Engine.Label + ")")}, agent {Version}";

    private void Say(string text) => Message?.Invoke(text);

    /// <summary>Runs until the token is cancelled.</summary>
    public async Task RunAsync(CancellationToken stop)
    {
        using var api = new RemoteGpuApi(_config.Server, _config.Key);
        string work = Path.Combine(Path.GetTempPath(), "SelroRenAgent");
        bool waitingSaid = false;
        int failures = 0;

        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A successful poll also proves the connection, so the failure count and the
                // connection state are reset here.
                RemoteAgentJob? next = await api.PollAsync(Info, stop);
                if (failures > 0) Say("Connected to the server again.");
                failures = 0;
                Connection?.Invoke(true);
                if (next == null)
                {
                    // The waiting message is said once per idle stretch, not every three seconds.
                    if (!waitingSaid) { Say("Waiting for simulations..."); waitingSaid = true; }
                    await Task.Delay(TimeSpan.FromSeconds(3), stop);
                    continue;
                }
                waitingSaid = false;
                // Each job works in its own folder named by its token, so a leftover from another
                // job cannot mix in.
                await RunJobAsync(api, next, Path.Combine(work, next.Token), stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (RemoteGpuException ex)
            {
                // An unknown or revoked key will not fix itself by retrying quickly
                Say("Server: " + ex.Message);
                waitingSaid = false;
                // Wait swallows cancellation, so the loop test ends the run instead of an
                // exception.
                await Wait(TimeSpan.FromSeconds(30), stop);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A request that timed out (stop is not set, see above) counts as a lost connection.
                // Only the first failure in a row is reported; the back-off grows by 5 s per
                // failure up to 60 s (1 failure 5 s, 12 or more 60 s).
                if (failures++ == 0) Say("No connection to the server (" + ex.Message + "): trying again.");
                Connection?.Invoke(false);
                waitingSaid = false;
                await Wait(TimeSpan.FromSeconds(Math.Min(60, 5 * failures)), stop);
            }
        }
        Say("Stopped.");
    }

    private static async Task Wait(TimeSpan time, CancellationToken ct)
    {
        // A cancelled delay just ends early; the caller checks the token itself.
        try { await Task.Delay(time, ct); } catch (OperationCanceledException) { }
    }

    private async Task RunJobAsync(RemoteGpuApi api, RemoteAgentJob job, string dir, CancellationToken stop)
    {
        var session = new AgentJob { Name = job.Name, Started = DateTime.Now };
        JobChanged?.Invoke(session);

        var log = new StringBuilder();
        var latest = new RemoteProgress();
        bool cancelledByUser = false;

        try
        {
            Directory.CreateDirectory(dir);
            var input = Path.Combine(dir, "Input.h5");
            var result = Path.Combine(dir, "Result.h5");

            Say("Job " + Name + ": " + job.Name + " (" + RemoteText.Size(job.Size) + ")");
            Say("  downloading the job");
            await api.DownloadInputAsync(job, input, stop);

            // The server reported the size it keeps on this same file: confirm the copy made it
            // over as it was handed out
            if (new FileInfo(input).Length != job.Size)
                throw new RemoteGpuException("The job did not come over completely: try the job again.");

            var simulator = new OpenEmsSimulator(_exe, Path.Combine(dir, "openEMS"));
            // Progress is reported on the simulator's thread, so the log and the latest position
            // are guarded by the lock on log.
            var progress = new SyncProgress(p =>
            {
                lock (log)
                {
                    // Log lines pile up here and are drained on each send, so each line goes to
                    // the server once.
                    if (p.LogLine != null) log.Append(p.LogLine).Append('\n');
                    if (p.State != null || p.Load != null)
                        latest = new RemoteProgress { State = p.State ?? latest.State, Load = p.Load ?? latest.Load };
                }
                Progress?.Invoke(p);
            });

            // Linked to stop so that both program shutdown and a user cancel from the server stop
            // the solver.
            using var jobCts = CancellationTokenSource.CreateLinkedTokenSource(stop);

            // Send the log and the position while the simulation runs; the answer says whether
            // the user cancelled the job.
            using var reportCts = new CancellationTokenSource();

            async Task SendProgressAsync(CancellationToken ct)
            {
                string text;
                RemoteProgress p;
                lock (log) { text = log.ToString(); log.Clear(); p = latest; }
                bool cancelled;
                // A failed send puts its lines back in front, so the next send carries them.
                try { cancelled = await api.ProgressAsync(job.Token, p, text, ct); }
                catch { lock (log) log.Insert(0, text); throw; }
                // The first cancel answer counts; cancelledByUser tells the catch below to finish
                // the job as cancelled rather than leave it.
                if (cancelled && !jobCts.IsCancellationRequested)
                {
                    cancelledByUser = true;
                    Say("  cancelled by the user");
                    jobCts.Cancel();
                }
            }

            // One send per second; network and server errors are dropped so a missed report never
            // fails the job.
            Task reporting = Task.Run(async () =>
            {
                while (!reportCts.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), reportCts.Token);
                        await SendProgressAsync(reportCts.Token);
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) when (ex is HttpRequestException || ex is RemoteGpuException) { }
                }
            });

            var watch = Stopwatch.StartNew();
            string engine;
            string? farFieldError;
            try
            {
                engine = await simulator.SimulateHdf5Async(input, result, progress, jobCts.Token);
                watch.Stop();
                try
                {
                    // A far-field export failure does not fail the job; its message goes back in
                    // the result instead.
                    await AgentMain.ExportFarFieldAsync(_exe, result);
                    farFieldError = null;
                }
                catch (Exception ex) { farFieldError = ex.Message; }

                Say("  sending the result");
                // The upload uses stop, not jobCts, so a user cancel after the solver ends does
                // not abort the result upload.
                await api.UploadResultAsync(job.Token, result, job.Chunk, stop);
            }
            finally
            {
                // Reporting is stopped and awaited before finishing, so no progress call races the
                // finish call.
                reportCts.Cancel();
                try { await reporting; } catch (OperationCanceledException) { }
                // One last send carries the lines that came after the last report.
                try { await SendProgressAsync(stop); }
                catch (Exception ex) when (ex is HttpRequestException or RemoteGpuException or OperationCanceledException) { }
            }

            Say($"  done on the {engine}, " + RemoteText.Time(watch.Elapsed));
            await api.FinishAsync(job.Token, "done", System.Text.Json.JsonSerializer.Serialize(new RemoteJobResult
            {
                Engine = engine,
                Seconds = watch.Elapsed.TotalSeconds,
                FarFieldError = farFieldError
            }, RemoteGpuApi.JsonOptions), stop);
            JobEnded?.Invoke(session, "done", engine, watch.Elapsed);
        }
        catch (OperationCanceledException) when (cancelledByUser)
        {
            Say("  stopped");
            // Only reached when the server asked for the cancel; the job is closed as cancelled
            // there.
            await api.FinishAsync(job.Token, "cancelled", "Cancelled.", stop);
            JobEnded?.Invoke(session, "cancelled", "", TimeSpan.Zero);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // The PC went to sleep or the user closed the program: leave the job for another agent
            Say("  left unfinished: the server will give the job to another PC");
            // No finish call is made here: the job stays open on the server.
            JobEnded?.Invoke(session, "cancelled", "", TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            Say("  failed: " + ex.Message);
            // CancellationToken.None so the failure is still reported even while stop is being
            // set.
            try { await api.FinishAsync(job.Token, "failed", ex.Message, CancellationToken.None); }
            catch { /* the server finishes it as lost anyway */ }
            JobEnded?.Invoke(session, "failed", "", TimeSpan.Zero);
        }
        finally
        {
            // Whatever this job left in the work folder goes when the job is done, whatever it was.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { /* locked until it exits anyway */ }
            JobChanged?.Invoke(null);
        }
    }

    /// <summary>IProgress that reports on the calling thread.</summary>
    private sealed class SyncProgress : IProgress<SimulationProgress>
    {
        private readonly Action<SimulationProgress> _report;
        public SyncProgress(Action<SimulationProgress> report) => _report = report;
        /// <summary>
        /// Runs the callback on the reporting thread, unlike Progress&lt;T&gt;, which would post to
        /// a captured context.
        /// </summary>
        public void Report(SimulationProgress value) => _report(value);
    }
}
