using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AntennaCore.Import;

/// <summary>What a fabrication file is for.</summary>
public enum GerberRole { Copper, Outline, PlatedDrill, UnplatedDrill, Other }

/// <summary>One fabrication file of a set: its role, its copper order and its text.</summary>
public sealed class GerberSetFile
{
    /// <summary>The file's name (without folder).</summary>
    public required string Name { get; init; }
    /// <summary>The file's whole text.</summary>
    public required string Text { get; init; }
    /// <summary>What the file is for.</summary>
    public GerberRole Role { get; set; }
    /// <summary>The copper order, from 1 at the top; 0 for files that are not copper.</summary>
    public int Layer { get; set; }
    /// <summary>A drill file's span, e.g. "Plated,1,4,PTH", or null.</summary>
    public string? Function { get; set; }
    /// <summary>True for an Excellon drill file, false for a Gerber file.</summary>
    public bool IsExcellon { get; init; }
}

/// <summary>The .gbrjob file of a set: the board thickness and the dielectric stack.</summary>
public sealed class GerberJob
{
    /// <summary>The board's thickness in mm, when the job gives it.</summary>
    public double? BoardThickness { get; init; }

    /// <summary>The job's MaterialStackup, top first: (is copper, thickness, εr, tanδ).</summary>
    internal List<(bool copper, double thickness, double? epsilonR, double? lossTangent)> Stackup { get; init; } = [];

    /// <summary>The job's file list: file name → X2 file function.</summary>
    internal Dictionary<string, string> FileFunctions { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The dielectrics between <paramref name="copperCount"/> copper layers, top first, or null
    /// when the job's stack does not have that many copper layers or a gap between them is empty.
    /// Several dielectric sheets between two copper layers are one (PcbGeometry.Series).
    /// </summary>
    public List<(double thickness, double epsilonR, double? lossTangent, bool hasEpsilonR)>? Dielectrics(int copperCount)
    {
        var coppers = Stackup.Select((s, i) => (s, i)).Where(p => p.s.copper).Select(p => p.i).ToList();
        if (coppers.Count != copperCount) return null;
        var list = new List<(double, double, double?, bool)>();
        for (int k = 1; k < coppers.Count; k++)
            if (PcbGeometry.Series([.. Stackup.Skip(coppers[k - 1] + 1).Take(coppers[k] - coppers[k - 1] - 1).Select(s => (s.thickness, s.epsilonR, s.lossTangent))]) is { } d)
                list.Add(d);
            else return null;
        return list;
    }

    /// <summary>Reads a .gbrjob (JSON); numbers may be written as numbers or as text.</summary>
    internal static GerberJob Parse(string json)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var root = doc.RootElement;
        static double? Num(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.Number ? v.GetDouble()
                : double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null : null;
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("FilesAttributes", out var fa))
            foreach (var f in fa.EnumerateArray())
                if (f.TryGetProperty("Path", out var p) && f.TryGetProperty("FileFunction", out var fn))
                    files[Path.GetFileName(p.GetString() ?? "")] = fn.GetString() ?? "";
        var stack = new List<(bool, double, double?, double?)>();
        if (root.TryGetProperty("MaterialStackup", out var ms))
            foreach (var s in ms.EnumerateArray())
            {
                string type = s.TryGetProperty("Type", out var ty) ? ty.GetString() ?? "" : "";
                if (type.Equals("Copper", StringComparison.OrdinalIgnoreCase)) stack.Add((true, Num(s, "Thickness") ?? 0, null, null));
                else if (type.Equals("Dielectric", StringComparison.OrdinalIgnoreCase))
                    stack.Add((false, Num(s, "Thickness") ?? 0, Num(s, "DielectricConstant"), Num(s, "LossTangent")));
            }
        return new GerberJob
        {
            BoardThickness = root.TryGetProperty("GeneralSpecs", out var gs) ? Num(gs, "BoardThickness") : null,
            Stackup = stack,
            FileFunctions = files,
        };
    }
}

/// <summary>A set of Gerber and drill files from zips or folders.</summary>
public sealed class GerberSet
{
    /// <summary>The Gerber and drill files; other files of the folder or zip are left out.</summary>
    public List<GerberSetFile> Files { get; } = [];
    /// <summary>The .gbrjob job file, when the set has one.</summary>
    public GerberJob? Job { get; init; }

    /// <summary>
    /// Loads every Gerber and Excellon file of the zips and folders (a .gbrjob stands for its
    /// folder) and gives each its role and copper order: from its X2 file function, else from
    /// the job's file list, else from the usual file names.
    /// </summary>
    public static GerberSet Load(IReadOnlyList<string> zipsOrFolders)
    {
        var texts = new List<(string name, string text)>();
        foreach (var source in zipsOrFolders)
        {
            // A missing zip fails in OpenRead as a missing file does, rather than standing for its folder.
            if (source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !Directory.Exists(source))
            {
                using var zip = ZipFile.OpenRead(source);
                foreach (var e in zip.Entries.Where(e => e.Length > 0 && !e.FullName.EndsWith('/')))
                {
                    using var r = new StreamReader(e.Open());
                    texts.Add((e.Name, r.ReadToEnd()));
                }
            }
            else
            {
                var dir = Directory.Exists(source) ? source : Path.GetDirectoryName(Path.GetFullPath(source))!;
                texts.AddRange(Directory.GetFiles(dir).Order().Select(f => (Path.GetFileName(f), File.ReadAllText(f))));
            }
        }
        var jobText = texts.FirstOrDefault(t => t.name.EndsWith(".gbrjob", StringComparison.OrdinalIgnoreCase)).text;
        var set = new GerberSet { Job = jobText is null ? null : GerberJob.Parse(jobText) };
        foreach (var (name, text) in texts)
        {
            bool excellon = Regex.IsMatch(text, @"^\s*M48\s*$", RegexOptions.Multiline);
            if (!excellon && !Regex.IsMatch(text, @"%FS|%MO|\bD0?[123]\*")) continue;
            var file = new GerberSetFile { Name = name, Text = text, IsExcellon = excellon };
            var fn = Regex.Match(text, @"TF\.FileFunction,([^*\r\n]+)");
            string? function = fn.Success ? fn.Groups[1].Value.Trim() : set.Job?.FileFunctions.GetValueOrDefault(name);
            if (function is not null) ByFunction(file, function);
            else ByName(file, excellon);
            set.Files.Add(file);
        }
        // By name the bottom layer's number is not known until all copper is seen: it goes last.
        var bottom = set.Files.Where(f => f.Role == GerberRole.Copper && f.Layer == int.MaxValue).ToList();
        int below = set.Files.Where(f => f.Role == GerberRole.Copper && f.Layer != int.MaxValue).Select(f => f.Layer).DefaultIfEmpty(0).Max() + 1;
        foreach (var f in bottom) f.Layer = below;
        return set;
    }

    private static void ByFunction(GerberSetFile file, string function)
    {
        var copper = Regex.Match(function, @"^Copper,L(\d+)");
        if (copper.Success) (file.Role, file.Layer) = (GerberRole.Copper, int.Parse(copper.Groups[1].Value));
        else if (function.StartsWith("Profile")) file.Role = GerberRole.Outline;
        else if (Regex.IsMatch(function, @"^(Plated|NonPlated|MixedPlating),"))
        {
            file.Role = function.StartsWith("NonPlated") ? GerberRole.UnplatedDrill : GerberRole.PlatedDrill;
            file.Function = function;
        }
        else file.Role = GerberRole.Other;
    }

    private static void ByName(GerberSetFile file, bool excellon)
    {
        string n = file.Name.ToLowerInvariant(), ext = Path.GetExtension(n);
        Match inner = Regex.Match(n, @"[-_.]in(\d+)[-_.]cu|\.g(\d+)$|copper_inner(\d+)");
        if (excellon) file.Role = Regex.IsMatch(n, @"npth|non[-_]?plated|unplated") ? GerberRole.UnplatedDrill : GerberRole.PlatedDrill;
        else if (Regex.IsMatch(n, @"[-_.]f[-_.]cu|copper_top") || ext is ".gtl" or ".cmp") (file.Role, file.Layer) = (GerberRole.Copper, 1);
        else if (Regex.IsMatch(n, @"[-_.]b[-_.]cu|copper_bottom") || ext is ".gbl" or ".sol") (file.Role, file.Layer) = (GerberRole.Copper, int.MaxValue);
        else if (inner.Success)
            (file.Role, file.Layer) = (GerberRole.Copper, 1 + int.Parse(inner.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value));
        else if (Regex.IsMatch(n, @"edge[-_.]cuts|profile|outline") || ext is ".gko" or ".gm1" or ".gml" or ".gm" or ".dim")
            file.Role = GerberRole.Outline;
        else if (Regex.IsMatch(n, @"npth") && Regex.IsMatch(n, @"drl|drill")) file.Role = GerberRole.UnplatedDrill;
        else if (Regex.IsMatch(n, @"pth") && Regex.IsMatch(n, @"drl|drill")) file.Role = GerberRole.PlatedDrill;
        else file.Role = GerberRole.Other;
    }
}
