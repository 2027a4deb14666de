/*
 * Talks to a job server over HTTP with a bearer key, serving both sides of a job. The submitting
 * side creates a job, uploads its input, submits it, reads its status and downloads the result.
 * The agent side polls for a job, downloads its input, reports progress and log, uploads the
 * result and finishes the job. Every JSON answer passes through ReadJsonAsync, which turns bodies
 * that are not JSON, and error statuses other than 409, into RemoteGpuException. Files move in
 * pieces addressed by byte offset, and an upload ends by asking the server how many bytes it
 * holds.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

/// <summary>Wire format of gpu-api.php.</summary>
public sealed class RemoteGpuApi : IDisposable
{
    public const string DefaultServer = "https://midarex.org";

    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive matching on read; callers
    /// use the same options to serialize the result they pass to FinishAsync.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _api;

    public RemoteGpuApi(string server, string key)
    {
        // The key is trimmed before both the check and the header. A key that fails the check
        // throws ArgumentException before any HttpClient is created.
        if (!Regex.IsMatch(key.Trim(), "^lwg_[a-f0-9]{40}$"))
            throw new ArgumentException("The key is not a remote GPU key (lwg_ and 40 hex digits).");
        _api = server.TrimEnd('/') + "/gpu-api.php";
        // The timeout covers each request on its own, so one upload piece may take up to 120 s. A
        // request that runs out of time ends in TaskCanceledException, not in a timeout exception.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key.Trim());
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SelroRen-RemoteGpu/1");
    }

    public void Dispose() => _http.Dispose();

    // ---------------------------------------------------------------- shared

    private string Url(string action, string query = "") => _api + "?action=" + action + query;

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string body = await response.Content.ReadAsStringAsync(ct);
        JsonElement root;
        // Clone gives an element that does not depend on the parsed document. Any body that is not
        // JSON, an empty one included, becomes a RemoteGpuException naming the status code.
        try { root = JsonDocument.Parse(body).RootElement.Clone(); }
        catch (JsonException) { throw new RemoteGpuException($"The server gave an unexpected answer (HTTP {(int)response.StatusCode}). Check the server address."); }

        // 409 on submit/poll means "nothing to do now", not an error worth a stop
        if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Conflict)
        {
            // The server's own error text wins. A 401 is replaced by a fixed message about the
            // key, and a missing error field falls back to the status code.
            string message = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : $"HTTP {(int)response.StatusCode}";
            throw new RemoteGpuException(response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? "The remote GPU key is not valid (unknown or revoked)." : message);
        }
        return root;
    }

    private async Task<JsonElement> PostJsonAsync(string action, string query, object? body, CancellationToken ct)
    {
        // A null body is sent as an empty JSON object, so every action still posts valid JSON.
        using var response = await _http.PostAsJsonAsync(Url(action, query), body ?? new { }, ct);
        return await ReadJsonAsync(response, ct);
    }

    private async Task<JsonElement> GetJsonAsync(string action, string query, CancellationToken ct)
    {
        using var response = await _http.GetAsync(Url(action, query), ct);
        return await ReadJsonAsync(response, ct);
    }

    // ---------------------------------------------------------------- from / to the solver

    /// <summary>Hand a job over; the size has to be known before any bytes move.</summary>
    public async Task<(string Token, int Chunk)> CreateJobAsync(string name, long size, CancellationToken ct)
    {
        // The server answers with the job token and the piece size that later uploads must use.
        var answer = await PostJsonAsync("create", "", new { name, size }, ct);
        return (answer.GetProperty("job").GetString()!, answer.GetProperty("chunk").GetInt32());
    }

    private async Task UploadFileAsync(string action, string token, string file, int chunk,
        IProgress<long>? sent, CancellationToken ct)
    {
        long pending = new FileInfo(file).Length;
        // An empty file is refused before it is opened, so the upload loop always sends at least
        // one piece.
        if (pending == 0) throw new RemoteGpuException("The file to send is empty: the solver left nothing behind.");

        await using var source = File.OpenRead(file);
        long offset = 0;
        sent?.Report(0);

        while (pending > 0)
        {
            ct.ThrowIfCancellationRequested();
            // With chunk 1048576 and a 2621440-byte file, the pieces are 1048576, 1048576 and
            // 524288 bytes, sent at offsets 0, 1048576 and 2097152.
            int size = (int)Math.Min(chunk, pending);
            byte[] data = new byte[size];

            int read = 0;
            // ReadAsync may return fewer bytes than asked, so this loop fills the buffer. A 0
            // before the buffer is full means the file got shorter.
            while (read < size)
            {
                int got = await source.ReadAsync(data.AsMemory(read, size - read), ct);
                if (got == 0) throw new RemoteGpuException("The file to send changed while it was being read.");
                read += got;
            }

            using var content = new ByteArrayContent(data);
            using var response = await _http.PostAsync(Url(action, $"&job={token}&off={offset}"), content, ct);
            if (!response.IsSuccessStatusCode)
            {
                JsonElement answer;
                try { answer = await ReadJsonAsync(response, ct); }
                catch (RemoteGpuException) when (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    // Rewinding to offset makes the loop read the same bytes again and post them
                    // at the same offset.
                    source.Position = offset;
                    continue;
                }
                // Only a 409 with a JSON body gets here, because ReadJsonAsync throws on every
                // other failure status. An error field ends the upload; without one, the piece is
                // sent again.
                if (answer.TryGetProperty("error", out var err))
                    throw new RemoteGpuException(err.GetString() ?? $"HTTP {(int)response.StatusCode}");
                source.Position = offset;
                continue;
            }

            offset += size;
            pending -= size;
            sent?.Report(offset);
        }

        // Confirm the server holds every byte that was sent.
        using var check = await _http.GetAsync(Url(action, $"&job={token}"), ct);
        var confirmation = await ReadJsonAsync(check, ct);
        // A missing received field gives -1, which never matches offset, so it fails; the message
        // shows it as 0.
        long received = confirmation.TryGetProperty("received", out var rx) ? rx.GetInt64() : -1;
        if (received != offset)
            throw new RemoteGpuException($"Part of the file was lost on the way ({RemoteText.Size(received < 0 ? 0 : received)} arrived, " +
                $"{RemoteText.Size(offset)} sent): send it again.");
    }

    private async Task DownloadFileAsync(string action, string token, long size, int chunk, string file,
        IProgress<long>? received, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // File.Create empties an existing file, so a download always starts from offset 0.
        await using var target = File.Create(file);
        long offset = 0;

        while (offset < size)
        {
            ct.ThrowIfCancellationRequested();
            // The server decides how many bytes each answer carries. The offset then moves by the
            // number of bytes that actually arrived.
            using var response = await _http.GetAsync(Url(action, $"&job={token}&off={offset}"), ct);
            if (!response.IsSuccessStatusCode)
            {
                JsonElement answer = await ReadJsonAsync(response, ct);
                string message = answer.TryGetProperty("error", out var e) ? e.GetString() ?? "" : $"HTTP {(int)response.StatusCode}";
                throw new RemoteGpuException(message);
            }

            byte[] data = await response.Content.ReadAsByteArrayAsync(ct);
            // An empty answer would leave offset unchanged and repeat the same request, so it
            // stops the download instead.
            if (data.Length == 0) throw new RemoteGpuException("The server sent nothing where a file was expected.");

            await target.WriteAsync(data, ct);
            offset += data.Length;
            received?.Report(offset);
        }

        await target.FlushAsync(ct);
        // Overshoot is caught here. With size 10 and two answers of 6 bytes, the loop ends at
        // offset 12 and the 12-byte file throws.
        if (new FileInfo(file).Length != size) throw new IOException("The downloaded file has the wrong size.");
    }

    public Task UploadInputAsync(string token, string file, int chunk, IProgress<long>? sent, CancellationToken ct)
        => UploadFileAsync("upload", token, file, chunk, sent, ct);

    public Task SubmitAsync(string token, CancellationToken ct)
        => PostJsonAsync("submit", "&job=" + token, null, ct);

    public async Task<RemoteJobStatus> StatusAsync(string token, long logFrom, CancellationToken ct)
    {
        JsonElement answer = await GetJsonAsync("status", $"&job={token}&log={logFrom}", ct);
        return JsonSerializer.Deserialize<RemoteJobStatus>(answer, JsonOptions)!;
    }

    public Task DownloadResultAsync(string token, long size, string file, IProgress<long>? received, CancellationToken ct)
        => DownloadFileAsync("result", token, size, 2 * 1024 * 1024, file, received, ct);

    public Task CancelAsync(string token, CancellationToken ct)
        => PostJsonAsync("cancel", "&job=" + token, null, ct);

    public async Task<IReadOnlyList<RemoteAgent>> AgentsAsync(CancellationToken ct)
    {
        JsonElement answer = await GetJsonAsync("agents", "", ct);
        return JsonSerializer.Deserialize<List<RemoteAgent>>(answer.GetProperty("agents"), JsonOptions) ?? new List<RemoteAgent>();
    }

    // ---------------------------------------------------------------- agent side

    public async Task<RemoteAgentJob?> PollAsync(string info, CancellationToken ct)
    {
        JsonElement answer = await PostJsonAsync("poll", "", new { info }, ct);
        // A null or any other non-string job value means no work is waiting. GetProperty throws if
        // the field is absent.
        if (answer.GetProperty("job").ValueKind != JsonValueKind.String) return null;
        return new RemoteAgentJob(
            answer.GetProperty("job").GetString()!, answer.GetProperty("name").GetString() ?? "",
            answer.GetProperty("size").GetInt64(), answer.GetProperty("chunk").GetInt32());
    }

    public Task DownloadInputAsync(RemoteAgentJob job, string file, CancellationToken ct)
        => DownloadFileAsync("input", job.Token, job.Size, job.Chunk, file, null, ct);

    public async Task<bool> ProgressAsync(string token, RemoteProgress progress, string log, CancellationToken ct)
    {
        JsonElement answer = await PostJsonAsync("progress", "&job=" + token, new { progress, log }, ct);
        // Only a literal JSON true asks for cancellation; a missing field or any other value reads
        // as false.
        return answer.TryGetProperty("cancel", out var c) && c.ValueKind == JsonValueKind.True;
    }

    public Task UploadResultAsync(string token, string file, int chunk, CancellationToken ct)
        => UploadFileAsync("result_upload", token, file, chunk, null, ct);

    /// <summary>
    /// The agent sends done, cancelled or failed as status. The message is plain text, or
    /// serialized JSON for done.
    /// </summary>
    public Task FinishAsync(string token, string status, string message, CancellationToken ct)
        => PostJsonAsync("finish", "&job=" + token, new { status, message }, ct);
}

/// <summary>Something went wrong and the message is ready to show somebody.</summary>
public sealed class RemoteGpuException : Exception
{
    /// <summary>
    /// The message is meant to be shown to the user as it stands.
    /// </summary>
    public RemoteGpuException(string message) : base(message) { }
}
