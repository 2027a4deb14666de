// Stand-in for the remote GPU job server (gpu-api.php), the product's own service, which is not part
// of this repository. It serves every action RemoteGpuApi calls, for tests and for trying the agent
// on one machine: jobs in memory, their files in a temp folder, no persistence and no accounts.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GpuJobServer;

/// <summary>The job server stand-in: /gpu-api.php on 127.0.0.1 at one port, for the given keys.</summary>
public sealed class JobServer : IDisposable
{
    /// <summary>The chunk size handed out for uploads, and the most a download answer carries.</summary>
    private const int Chunk = 1 << 20;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class Job(string token, string name, long size, long order)
    {
        public string Token { get; } = token;
        public string Name { get; } = name;
        public long Size { get; } = size;
        public long Order { get; } = order;
        public string Status = "uploading", Message = "", Agent = "";
        public readonly StringBuilder Log = new();
        public JsonNode? Progress;
        public bool Cancel;
    }

    private sealed record Answer(int Code, object? Body, byte[]? Bytes = null);

    private readonly HttpListener _http = new();
    private readonly HashSet<string> _keys;
    private readonly string _files = Directory.CreateTempSubdirectory("GpuJobServer").FullName;
    private readonly Dictionary<string, Job> _jobs = [];
    private readonly Dictionary<string, (string Info, DateTime Seen)> _agents = [];

    /// <summary>Starts serving at once; Dispose stops it and removes the files.</summary>
    public JobServer(int port, IEnumerable<string> keys)
    {
        _keys = keys.Select(k => k.Trim()).ToHashSet();
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>GpuJobServer &lt;port&gt; &lt;key&gt; [key ...]: serves until Ctrl+C.</summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: GpuJobServer <port> <key> [key ...]");
            return 2;
        }
        using var server = new JobServer(port, args[1..]);
        Console.WriteLine($"Job server stand-in at http://127.0.0.1:{port}/gpu-api.php; Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
        return 0;
    }

    public void Dispose()
    {
        _http.Close();
        try { Directory.Delete(_files, true); } catch (IOException) { }
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // Runner and agent talk at the same time, so no request waits for another's transfer.
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        Answer answer;
        try
        {
            string auth = request.Headers["Authorization"] ?? "";
            using var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            if (request.Url!.AbsolutePath != "/gpu-api.php") answer = new(404, new { error = "Not found." });
            else if (!auth.StartsWith("Bearer ") || !_keys.Contains(auth[7..])) answer = new(401, new { error = "Unknown key." });
            else lock (_jobs) answer = Act(request.QueryString["action"] ?? "", request.HttpMethod == "POST", request.QueryString, body.ToArray());
        }
        catch (Exception e)
        {
            // Every request gets an answer: a missing field, a bad number or a file that is not
            // there (a result asked of a job finished without one) would otherwise leave it hanging.
            answer = new(400, new { error = "Bad request: " + e.Message });
        }
        try
        {
            response.StatusCode = answer.Code;
            response.ContentType = answer.Bytes != null ? "application/octet-stream" : "application/json";
            byte[] bytes = answer.Bytes ?? JsonSerializer.SerializeToUtf8Bytes(answer.Body, Json);
            response.OutputStream.Write(bytes);
            response.Close();
        }
        catch (HttpListenerException) { /* the client went away */ }
    }

    private Answer Act(string action, bool post, System.Collections.Specialized.NameValueCollection query, byte[] body)
    {
        JsonNode? json = post && body.Length > 0 && action is not ("upload" or "result_upload") ? JsonNode.Parse(body) : null;
        if (action == "create")
        {
            var job = new Job(Guid.NewGuid().ToString("N"), (string?)json!["name"] ?? "", (long)json["size"]!, _jobs.Count);
            _jobs[job.Token] = job;
            return new(200, new { job = job.Token, chunk = Chunk });
        }
        if (action == "agents")
            return new(200, new { agents = _agents.Select(a => new { name = a.Key, info = a.Value.Info,
                lastSeen = a.Value.Seen.ToString("u"), online = DateTime.UtcNow - a.Value.Seen < TimeSpan.FromSeconds(30) }) });
        if (action == "poll")
        {
            string info = (string?)json?["info"] ?? "";
            string agent = info.Split(": ")[0];
            _agents[agent] = (info, DateTime.UtcNow);
            // Queued jobs go out in the order they were created.
            var next = _jobs.Values.Where(j => j.Status == "queued").MinBy(j => j.Order);
            if (next == null) return new(200, new { job = (string?)null });
            (next.Status, next.Agent) = ("running", agent);
            return new(200, new { job = next.Token, name = next.Name, size = next.Size, chunk = Chunk });
        }

        if (!_jobs.TryGetValue(query["job"] ?? "", out var j)) return new(404, new { error = "No such job." });
        string input = Path.Combine(_files, j.Token + ".in"), result = Path.Combine(_files, j.Token + ".out");
        switch (action)
        {
            case "upload" or "result_upload":
                string file = action == "upload" ? input : result;
                if (j.Status != (action == "upload" ? "uploading" : "running"))
                    return new(409, new { error = "The job takes no files now." });
                if (!post) return new(200, new { received = File.Exists(file) ? new FileInfo(file).Length : 0 });
                return Store(file, long.Parse(query["off"]!), body, action == "upload" ? j.Size : long.MaxValue);
            case "submit":
                if (j.Status != "uploading") return new(409, new { status = j.Status });
                if (!File.Exists(input) || new FileInfo(input).Length != j.Size)
                    return new(400, new { error = "The job's file has not fully arrived." });
                j.Status = "queued";
                return new(200, new { status = j.Status });
            case "status":
                int from = Math.Clamp(int.Parse(query["log"] ?? "0"), 0, j.Log.Length);
                return new(200, new
                {
                    status = j.Status, message = j.Message, log = j.Log.ToString(from, j.Log.Length - from),
                    logNext = j.Log.Length, progress = j.Progress, agent = j.Agent,
                    resultSize = j.Status == "done" && File.Exists(result) ? new FileInfo(result).Length : (long?)null,
                    ahead = j.Status == "queued" ? _jobs.Values.Count(o => o.Status == "queued" && o.Order < j.Order) : 0,
                });
            case "result" or "input":
                if (j.Status != (action == "input" ? "running" : "done")) return new(409, new { error = "The file is not ready." });
                return Read(action == "input" ? input : result, long.Parse(query["off"] ?? "0"));
            case "cancel":
                // A job no agent holds ends at once; a running one ends when its agent hears of it.
                if (j.Status is "uploading" or "queued") (j.Status, j.Message) = ("cancelled", "Cancelled.");
                else if (j.Status == "running") j.Cancel = true;
                return new(200, new { status = j.Status });
            case "progress":
                j.Progress = json?["progress"]?.DeepClone() ?? j.Progress;
                j.Log.Append((string?)json?["log"] ?? "");
                return new(200, new { cancel = j.Cancel });
            case "finish":
                (j.Status, j.Message) = ((string?)json!["status"] ?? "failed", (string?)json["message"] ?? "");
                return new(200, new { status = j.Status });
            default:
                return new(400, new { error = "Unknown action: " + action });
        }
    }

    /// <summary>Writes a chunk at its offset; a resent chunk overwrites, a gap is refused.</summary>
    private static Answer Store(string file, long offset, byte[] data, long limit)
    {
        using var stream = new FileStream(file, FileMode.OpenOrCreate);
        if (offset > stream.Length) return new(409, new { error = "A chunk before this one is missing." });
        if (offset + data.Length > limit) return new(400, new { error = "More data than the job announced." });
        stream.Position = offset;
        stream.Write(data);
        stream.SetLength(offset + data.Length);
        return new(200, new { received = stream.Length });
    }

    private static Answer Read(string file, long offset)
    {
        using var stream = File.OpenRead(file);
        if (offset < 0 || offset >= stream.Length) return new(400, new { error = "Nothing at that offset." });
        byte[] data = new byte[Math.Min(Chunk, stream.Length - offset)];
        stream.Position = offset;
        stream.ReadExactly(data);
        return new(200, null, data);
    }
}
