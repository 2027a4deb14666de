using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using AntennaCore.Model;

namespace AntennaCore.Remote;

// The files a remote job uses. The file a run uploads holds only what the remote machine
// needs: the model and the settings. What goes back is the port data, the far field,
// the current dumps, the log and the result.
public static class RemoteGpuFiles
{
    public const string SpecFile = "job.json";
    public const string ResultFile = "result.json";

    /// <summary>
    /// Inputs are only the model and the job settings; anything else in an input bundle stops the
    /// unpack.
    /// </summary>
    private static readonly Regex InputName = new(
        "^(" + Regex.Escape("antenna.xml") + @"|job\.json)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Port files, far field, current dumps with a hi or lo suffix, the log and the result; the
    /// same pattern both picks what is packed and what is accepted on return.
    /// </summary>
    private static readonly Regex ResultName = new(
        @"^(port_[a-z]+_\d+|nf2ff\.h5|nf2ff\.xml|current_\d+_(hi|lo)\.h5|" +
        @"openEMS\.log|result\.json)$",
        RegexOptions.Compiled);

    // Gathers up the model and the settings of a run for a remote machine to read.
    public static string PackInput(string simDir, RemoteJobSpec spec, string zipFile)
    {
        // Create mode needs a fresh file, so any bundle left from an earlier run is removed first.
        File.Delete(zipFile);
        using var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create);
        zip.CreateEntryFromFile(Path.Combine(simDir, "antenna.xml"),
            "antenna.xml", CompressionLevel.Optimal);
        using (var stream = zip.CreateEntry(SpecFile).Open())
            JsonSerializer.Serialize(stream, spec, AntennaProject.JsonOptions);
        return zipFile;
    }

    // Reads them back on the remote machine: the model, and what is to be done.
    public static RemoteJobSpec UnpackInput(string zipFile, string dir, long maxBytes)
    {
        Extract(zipFile, dir, InputName, maxBytes);
        return JsonSerializer.Deserialize<RemoteJobSpec>(
                File.ReadAllText(Path.Combine(dir, SpecFile)), AntennaProject.JsonOptions)
               ?? throw new InvalidDataException("job.json is empty");
    }

    // Writes the result into the working directory and gathers it up with every file
    // the result patterns allow.
    public static string PackResult(string simDir, RemoteJobResult result, string zipFile)
    {
        // The result is written into the directory before packing so it travels with the other
        // files.
        File.WriteAllText(Path.Combine(simDir, ResultFile),
            JsonSerializer.Serialize(result, AntennaProject.JsonOptions));
        File.Delete(zipFile);
        using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.GetFiles(simDir))
            {
                var name = Path.GetFileName(file);
                if (ResultName.IsMatch(name))
                    zip.CreateEntryFromFile(file, name, CompressionLevel.Fastest);
            }
        }
        return zipFile;
    }

    // Unpacks the returned files into the working directory and reads the result; a
    // missing or empty result reads as a blank one.
    public static RemoteJobResult UnpackResult(string zipFile, string simDir, long maxBytes)
    {
        // Files already in simDir with the same names are overwritten.
        Extract(zipFile, simDir, ResultName, maxBytes);
        var resultPath = Path.Combine(simDir, ResultFile);
        return File.Exists(resultPath)
            ? JsonSerializer.Deserialize<RemoteJobResult>(
                  File.ReadAllText(resultPath), AntennaProject.JsonOptions) ?? new RemoteJobResult()
            : new RemoteJobResult();
    }

    private static void Extract(string zipFile, string dir, Regex allowed, long maxBytes)
    {
        Directory.CreateDirectory(dir);
        using var zip = ZipFile.OpenRead(zipFile);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            // Only flat names on the allowed list are taken: a name with any folder part fails the
            // first test, so no entry can be written outside dir.
            if (entry.FullName != entry.Name || !allowed.IsMatch(entry.Name))
                throw new InvalidDataException("Unexpected file in the remote GPU data: " +
                                                entry.FullName);
            // The limit counts the declared uncompressed sizes, summed across entries, and is
            // checked before each write, so the first entry to push the total past maxBytes is
            // never written.
            total += entry.Length;
            if (total > maxBytes)
                throw new InvalidDataException("The remote GPU data is larger than allowed.");
            entry.ExtractToFile(Path.Combine(dir, entry.Name), overwrite: true);
        }
    }
}
