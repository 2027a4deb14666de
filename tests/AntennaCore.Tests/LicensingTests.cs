/*
 * Signs licences with a throwaway P-256 key and checks that verification depends on machine ID,
 * expiry and an untouched payload. It also checks that machine IDs normalise and that a saved
 * licence counts only when the issuer's key signed it. A last test covers the pending error report
 * and a send to a port where nothing listens. Tests that redirect XDG_DATA_HOME share a collection
 * with parallelisation off, because environment variables are process-wide, and SavedFilesTests
 * restores the previous value in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AntennaCore.Licensing;

namespace AntennaCore.Tests;

/// <summary>Tests that change environment variables (user folders, settings files) run alone.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

public class LicensingTests
{
    /// <summary>
    /// Fixed holder fields and a fixed issue day; the caller chooses the key, the machine and an
    /// optional expiry.
    /// </summary>
    internal static string Sign(ECDsa key, string machineId, DateOnly? expires = null) => LicenseKeys.Sign(new LicenseInfo
        { Name = "Ann", Email = "ann@example.org", MachineId = machineId, Issued = new(2026, 1, 1), Expires = expires }, key);

    [Fact]
    public void LicenceVerifiesOnlyForItsMachineUntilExpiryAndUnchanged()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The public key goes to Verify and Read as base64 SubjectPublicKeyInfo, in place of the
        // key the program uses by default.
        var pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var id = MachineId.FromSeed("test-machine");
        var text = Sign(key, id, new DateOnly(2027, 1, 1));
        // The ID may be typed in any case, without dashes; the expiry day itself still counts.
        Assert.Equal("Ann", LicenseKeys.Verify(text, id.Replace("-", "").ToLowerInvariant(), new(2027, 1, 1), pub).Name);
        string Refused(Action a) => Assert.Throws<LicenseException>(a).Message;
        // For an ID that is not the licence's, the refusal message names the licensed ID.
        Assert.StartsWith($"This licence is for the PC with ID {id}, but", Refused(() => LicenseKeys.Verify(text, "other", new(2026, 6, 1), pub)));
        Assert.StartsWith("This licence expired on 2027-01-01.", Refused(() => LicenseKeys.Verify(text, id, new(2027, 1, 2), pub)));

        // Takes the licence text's lines between the first and the last two, trims and joins them,
        // and splits at the dot into the encoded payload and its signature.
        var parts = string.Concat(text.Split('\n')[1..^2].Select(l => l.Trim())).Split('.');
        // Changing the holder's name in the payload while keeping the old signature must make
        // verification fail.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Replace("\"Ann\"", "\"Bob\"");
        Assert.StartsWith("The licence is not valid", Refused(() => LicenseKeys.Read(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) + "." + parts[1], pub)));
        // Only the issuer's key makes a licence that the program itself accepts.
        Assert.StartsWith("The licence is not valid", Refused(() => LicenseKeys.Read(text)));

        // The current machine's ID is four groups of four upper-case letters or digits.
        Assert.Matches("^([0-9A-Z]{4}-){3}[0-9A-Z]{4}$", MachineId.Current());
        // The seed is trimmed and compared without case, so both spellings give the same ID.
        Assert.Equal(id, MachineId.FromSeed(" Test-Machine\n"));
        Assert.True(MachineId.TryNormalize(id.ToLowerInvariant().Replace("-", " "), out var back) && back == id);
        Assert.True(MachineId.TryNormalize("oooo-iiii-llll-2222", out back) && back == "0000-1111-1111-2222");
        // A U is refused, and so are two groups that are too short.
        Assert.False(MachineId.TryNormalize("UUUU-0000-0000-0000", out _) || MachineId.TryNormalize("0000-0000", out _));
    }
}

/// <summary>The licence and the error report live in LocalApplicationData, which .NET takes from XDG_DATA_HOME here.</summary>
[Collection("Environment")]
public class SavedFilesTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own redirected folder.
    /// </summary>
    public SavedFilesTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void OnlyAValidSavedLicenceLicenses()
    {
        Assert.StartsWith(dir, Edition.LicensePath);
        Assert.False(Edition.IsLicensed);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.GetDirectoryName(Edition.LicensePath)!);
        File.WriteAllText(Edition.LicensePath, LicensingTests.Sign(key, MachineId.Current()));
        // A licence signed with any key other than the issuer's does not license the program, even
        // when it names this machine.
        Assert.False(Edition.IsLicensed);
    }

    [Fact]
    public void ErrorReportWaitsForTheNextStartAndIsNotSentToAClosedPort()
    {
        Exception thrown;
        try { throw new InvalidOperationException("boom\nagain"); }
        catch (Exception ex) { thrown = ex; }
        // The message and summary come from the inner exception, while Details still holds the
        // AggregateException that wraps it.
        var report = ErrorReport.From(new AggregateException(thrown), "crash");
        Assert.Equal("InvalidOperationException: boom\nagain", report.Message);
        // The summary puts the newline as a space and names the throwing method with its file and
        // line.
        Assert.Matches(@"^InvalidOperationException in SavedFilesTests\.ErrorReport\w+ \(LicensingTests\.cs:\d+\): boom again$", report.Summary);
        Assert.Contains("AggregateException", report.Details);

        report.SaveForNextStart();
        Assert.StartsWith(dir, ErrorReport.PendingPath);
        // TakePending hands the saved report back once and removes it, so the second call returns
        // null.
        Assert.Equal(report, ErrorReport.TakePending());
        Assert.Null(ErrorReport.TakePending());
        File.WriteAllText(ErrorReport.PendingPath, "{ broken");
        // Unreadable JSON gives null and deletes the file, so a damaged report does not come back
        // at every start.
        Assert.Null(ErrorReport.TakePending());
        Assert.False(File.Exists(ErrorReport.PendingPath));

        // Port 0 picks a free port. The listener is stopped before sending, so the connection is
        // refused and Send returns false.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Online.Server;
        Online.Server = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // Online.Server is static, so the finally block restores it for other tests.
        try { Assert.False(report.Send()); }
        finally { Online.Server = server; }
    }
}
