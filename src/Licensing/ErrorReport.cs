using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace AntennaCore.Licensing;

/// <summary>An unhandled error. It is saved to disk at once and sent when the program next starts.</summary>
/// <remarks>The pending file is removed whether it can be read or not, and long details are cut.</remarks>
public sealed record ErrorReport(string Kind, string Message, string Details, DateTime Time, string Summary = "")
{
    /// <summary>
    /// Message and Details are cut by UTF-16 length, not bytes; only the summary has a byte limit.
    /// </summary>
    public const int MaxMessage = 500;
    public const int MaxDetails = 16000;

    public static ErrorReport From(Exception ex, string kind)
    {
        // An aggregate that holds a single error: report that one, not the wrapper.
        var cause = ex is AggregateException { InnerExceptions.Count: 1 } a ? a.InnerExceptions[0] : ex;
        var message = Cut(cause.GetType().Name + ": " + cause.Message, MaxMessage);
        // The header comes first so that, when the cut is made, the version and system survive and
        // the end of the stack is lost.
        var details = Cut(
            $"GARRETEC RF Studio {Online.Version}{Environment.NewLine}" +
            $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), .NET {Environment.Version}" +
            $"{Environment.NewLine}{DateTime.Now:yyyy-MM-dd HH:mm:ss}, {kind}{Environment.NewLine}" +
            $"{Environment.NewLine}{ex}", MaxDetails);
        return new ErrorReport(kind, message, details, DateTime.Now, Summarize(cause));
    }

    /// <summary>The most bytes a summary may take.</summary>
    public const int MaxSummaryBytes = 255;

    /// <summary>The error type, where it was thrown and the message, on one line.</summary>
    public static string Summarize(Exception ex)
    {
        // Frames are read from the exception, not the current thread, so they show where it was
        // thrown; with no trace the summary has no "in" part.
        var frames = new StackTrace(ex, true).GetFrames() ?? [];
        static string Where(StackFrame? f)
        {
            // A lambda is named for the method that contains it, and compiler names are cut.
            var m = f?.GetMethod();
            var t = m?.DeclaringType;
            while (t?.DeclaringType is not null && t.Name.Contains('<')) t = t.DeclaringType;
            var n = m?.Name ?? "?";
            // A compiler name such as "<Load>b__0" becomes "Load"; an end index of 1 would mean an
            // empty name, so it is left as it is.
            if (n.StartsWith('<') && n.IndexOf('>') is int end and > 1) n = n[1..end];
            else if (m?.DeclaringType?.Name is { } outer && outer.StartsWith('<') && outer.IndexOf('>') is int oe and > 1)
                n = outer[1..oe];
            var method = m is null ? "?" : (t?.Name ?? "") + "." + n;
            return f?.GetFileLineNumber() is > 0 and var line
                ? $"{method} ({Path.GetFileName(f!.GetFileName())}:{line})" : method;
        }
        static bool Ours(StackFrame o) =>
            o.GetMethod()?.DeclaringType?.Namespace is { } ns &&
            (ns.StartsWith("AntennaCore", StringComparison.Ordinal) ||
             ns.StartsWith("AntennaDesigner", StringComparison.Ordinal) ||
             ns.StartsWith("SmithMatch", StringComparison.Ordinal) ||
             ns.StartsWith("LwUi", StringComparison.Ordinal));

        // The first frame is where the throw happened, even when that is in a library.
        var where = frames.Length == 0 ? "" : " in " + Where(frames[0]);
        // Where it was thrown is a library: the line is the caller. "Ours" is us, by namespace.
        if (frames.Length > 0 && !Ours(frames[0]) &&
            frames.FirstOrDefault(Ours) is { } f) where += " from " + Where(f);
        // The message is put on one line so the summary stays a single line before it is cut.
        return CutBytes(ex.GetType().Name + where + ": " + ex.Message.ReplaceLineEndings(" "), MaxSummaryBytes);
    }

    /// <summary>Cut to a number of UTF-8 bytes, without leaving half of a surrogate pair.</summary>
    private static string CutBytes(string text, int maxBytes)
    {
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;
        int length = text.Length;
        while (length > 0 && Encoding.UTF8.GetByteCount(text.AsSpan(0, length)) > maxBytes) length--;
        // A high surrogate at the end would be half a pair, which UTF-8 cannot encode as it
        // stands.
        if (length > 0 && char.IsHighSurrogate(text[length - 1])) length--;
        return text[..length];
    }

    private static string Cut(string text, int max) => text.Length > max ? text[..max] : text;

    /// <summary>Where a report waits for the next start.</summary>
    public static string PendingPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GARRETEC RF Studio", "error-report.json");

    public void SaveForNextStart()
    {
        try
        {
            // The folder may not exist on a first run; an error that cannot be saved is dropped
            // rather than thrown while already handling a crash.
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
            File.WriteAllText(PendingPath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>What was saved when the last run fell over, with the file deleted.</summary>
    public static ErrorReport? TakePending()
    {
        try
        {
            if (!File.Exists(PendingPath)) return null;
            // A file holding "null" gives a null report, which is still deleted and returned as
            // null.
            var report = JsonSerializer.Deserialize<ErrorReport>(File.ReadAllText(PendingPath));
            // Deleted only after a good read, so the report is taken once and not sent again on
            // the next start.
            File.Delete(PendingPath);
            return report;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A file that cannot be read is deleted too, or the same broken record would come
            // back on every start.
            try { File.Delete(PendingPath); } catch (Exception) { }
            return null;
        }
    }

    public bool Send()
    {
        // The summary is preferred; a report saved without one falls back to the message.
        return Online.Send(MachineId.Current(), "error", Edition.IsLicensed, Summary.Length > 0 ? Summary : Message) is not null;
    }
}
