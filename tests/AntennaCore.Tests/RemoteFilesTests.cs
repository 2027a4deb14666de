/*
 * Checks the zip bundles that carry a job to a remote agent and bring its results back, and checks
 * the agent's settings file. The bundle test round-trips a job and a result. It checks which
 * result files are kept. It also shows that unpacking refuses oversized data, files that don't
 * belong in that bundle, and entries that climb out of the target folder. The settings test
 * redirects the settings file through an environment variable.
 */
using System.IO.Compression;
using AntennaCore.Model;
using AntennaCore.Remote;

namespace AntennaCore.Tests;

public class RemoteFilesTests
{
    [Fact]
    public void JobBundlesPackUnpackAndRefuseUnexpectedEntries()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        string In(string name) => Path.Combine(root, name);
        try
        {
            File.WriteAllText(In("antenna.xml"), "<openEMS/>");
            var spec = new RemoteJobSpec { Name = "job1", Project = new() { Shapes = [new() { Kind = ShapeKind.Meander }] } };
            var input = RemoteGpuFiles.PackInput(root, spec, In("in.zip"));
            // The last argument is a size limit: at 1 << 20 (1,048,576) this bundle unpacks, and
            // at 10 the same bundle is refused.
            var back = RemoteGpuFiles.UnpackInput(input, In("agent"), 1 << 20);
            Assert.Equal(("job1", ShapeKind.Meander), (back.Name, back.Project!.Shapes[0].Kind));
            Assert.Equal("<openEMS/>", File.ReadAllText(In("agent/antenna.xml")));
            Assert.Throws<InvalidDataException>(() => RemoteGpuFiles.UnpackInput(input, In("small"), 10));

            // notes.txt is the only file written here that the expected entry list leaves out of
            // the result bundle.
            foreach (var name in new[] { "port_ut_1", "nf2ff.h5", "current_0_hi.h5", "openEMS.log", "notes.txt" })
                File.WriteAllText(In(name), name);
            var result = RemoteGpuFiles.PackResult(root, new RemoteJobResult { Engine = "CPU" }, In("out.zip"));
            // Names are sorted ordinally so the check ignores the order they were written in;
            // PackResult adds result.json itself.
            using (var zip = ZipFile.OpenRead(result))
                Assert.Equal(["current_0_hi.h5", "nf2ff.h5", "openEMS.log", "port_ut_1", "result.json"],
                    zip.Entries.Select(e => e.Name).Order(StringComparer.Ordinal));
            Assert.Equal("CPU", RemoteGpuFiles.UnpackResult(result, In("desk"), 1 << 20).Engine);
            Assert.Equal("port_ut_1", File.ReadAllText(In("desk/port_ut_1")));

            // A result bundle is no job input, and no entry may reach outside the folder.
            Assert.StartsWith("Unexpected file in the remote GPU data: ",
                Assert.Throws<InvalidDataException>(() => RemoteGpuFiles.UnpackInput(result, In("x"), 1 << 20)).Message);
            using (var zip = ZipFile.Open(In("evil.zip"), ZipArchiveMode.Create))
                zip.CreateEntry("../port_ut_2");
            Assert.Throws<InvalidDataException>(() => RemoteGpuFiles.UnpackResult(In("evil.zip"), In("y"), 1 << 20));
            // The refusal left nothing behind: ../ from In("y") would have put the file in the
            // temp root.
            Assert.False(File.Exists(In("port_ut_2")));
        }
        finally { Directory.Delete(root, true); }
    }
}

/// <summary>
/// Tests in the Environment collection run one at a time, since this one changes a process-wide
/// variable.
/// </summary>
[Collection("Environment")]
public class AgentSettingsTests
{
    [Fact]
    public void AgentSettingsSaveAndLoadThroughTheVariable()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var old = Environment.GetEnvironmentVariable("SELROREN_AGENT_SETTINGS");
        try
        {
            // The folder "new" does not exist yet, so Load returns defaults and Save has to create
            // it.
            Environment.SetEnvironmentVariable("SELROREN_AGENT_SETTINGS", Path.Combine(dir, "new", "agent.json"));
            Assert.Equal("https://server.example", AgentSettings.Load().Server);
            new AgentSettings { Server = "http://127.0.0.1:8080", Key = "k1", OpenEms = dir }.Save();
            var s = AgentSettings.Load();
            Assert.Equal(("http://127.0.0.1:8080", "k1", dir), (s.Server, s.Key, s.OpenEms));
            // A file that is not valid JSON makes Load fall back to an empty Key rather than
            // throw.
            File.WriteAllText(AgentSettings.FilePath, "{ broken");
            Assert.Equal("", AgentSettings.Load().Key);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELROREN_AGENT_SETTINGS", old);
            Directory.Delete(dir, true);
        }
    }
}
