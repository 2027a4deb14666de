using System.Globalization;

namespace AntennaCore.Remote;

/// <summary>Short human texts for sizes and durations in the agent's and the runner's messages.</summary>
public static class RemoteText
{
    /// <summary>"512 B", "3.4 KB", "12.0 MB", "1.50 GB" (powers of 1024).</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => Inv($"{bytes / 1024.0:0.0} KB"),
        < 1024L * 1024 * 1024 => Inv($"{bytes / (1024.0 * 1024):0.0} MB"),
        _ => Inv($"{bytes / (1024.0 * 1024 * 1024):0.00} GB"),
    };

    /// <summary>"42 s", "3 min 05 s", "2 h 07 min".</summary>
    public static string Time(TimeSpan t) =>
        t.TotalMinutes < 1 ? Inv($"{t.TotalSeconds:0} s")
        : t.TotalHours < 1 ? Inv($"{(int)t.TotalMinutes} min {t.Seconds:00} s")
        : Inv($"{(int)t.TotalHours} h {t.Minutes:00} min");

    private static string Inv(FormattableString text) => FormattableString.Invariant(text);
}
