using System.IO.Compression;

namespace AntennaCore.Import;

/// <summary>Builds a project from a Fusion .fbrd board (Eagle's board XML) or a .f3z archive
/// that holds one.</summary>
public static class FusionBoardImporter
{
    /// <summary>Imports the .fbrd file, or the first .fbrd inside the .f3z file, at <paramref name="path"/>.</summary>
    public static ImportResult ImportFile(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        if (!Path.GetExtension(path).Equals(".f3z", StringComparison.OrdinalIgnoreCase))
        {
            using var file = File.OpenRead(path);
            return EagleBoardImporter.Import(file, name, "Fusion");
        }
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".fbrd", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"{Path.GetFileName(path)} holds no .fbrd board");
        using var stream = entry.Open();
        return EagleBoardImporter.Import(stream, name, "Fusion");
    }
}
