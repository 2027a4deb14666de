using System.Text.Json;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

/// <summary>
/// The local agent's persistent configuration.
/// </summary>
public sealed class AgentSettings
{
    public string Server { get; set; } = "https://server.example";
    public string Key { get; set; } = "";
    /// <summary>openEMS executable path; empty finds it on PATH.</summary>
    public string OpenEms { get; set; } = "";
    /// <summary>Display name shown in the server node list; empty uses the host name.</summary>
    public string Name { get; set; } = "";

    /// <summary>%AppData%\LW RF Studio\agent.json, overridable by env var (dev/tests).</summary>
    public static string FilePath =>
        Environment.GetEnvironmentVariable("SELROREN_AGENT_SETTINGS") is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SelroRen", "agent.json");

    /// <summary>Missing or unreadable file yields the defaults.</summary>
    public static AgentSettings Load()
    {
        try
        {
            // A file holding JSON null gives the defaults as well.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>Creates the folder as needed.</summary>
    public void Save()
    {
        // The key is written to this file in plain text with the other settings.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The configured path, or openEMS found on PATH when the path is unset or stale.</summary>
    public string OpenEmsExe() =>
        File.Exists(OpenEms) ? OpenEms : OpenEmsRunner.FindOpenEms();
}
