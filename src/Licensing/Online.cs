using System.Net.Http.Json;
using System.Reflection;

namespace AntennaCore.Licensing;

/// <summary>
/// The product's online service, which takes error reports. Its address is a setting
/// (SELROREN_ONLINE), so that no run calls a host that is not configured.
/// </summary>
public static class Online
{
    /// <summary>The program's version text, without build metadata.</summary>
    public static readonly string Version =
        (typeof(Online).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
            "").Split('+')[0];

    /// <summary>The service's address; empty (the default without SELROREN_ONLINE): there is no service.</summary>
    public static string Server { get; set; } = Environment.GetEnvironmentVariable("SELROREN_ONLINE") ?? "";

    /// <summary>Sends one message; the service's answer, or null when it could not be sent.</summary>
    public static string? Send(string machineId, string kind, bool licensed, string text)
    {
        if (Server.Length == 0) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var response = http.PostAsJsonAsync(Server.TrimEnd('/') + "/report",
                new { machineId, kind, licensed, text, version = Version }).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : null;
        }
        // A report that cannot be sent is dropped: the program must go on without the service.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                       or UriFormatException)
        {
            return null;
        }
    }
}

/// <summary>Which edition runs: licensed only with a saved licence that is valid for this machine today.</summary>
public static class Edition
{
    /// <summary>Where the licence text is saved.</summary>
    public static string LicensePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GARRETEC RF Studio", "licence.txt");

    public static bool IsLicensed
    {
        get
        {
            try
            {
                if (!File.Exists(LicensePath)) return false;
                LicenseKeys.Verify(File.ReadAllText(LicensePath), MachineId.Current(), DateOnly.FromDateTime(DateTime.Now));
                return true;
            }
            catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException
                                           or FormatException or System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
        }
    }
}
