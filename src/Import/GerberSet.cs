namespace AntennaCore.Import;

/// <summary>What a fabrication file is for.</summary>
public enum GerberRole { Copper, Outline, PlatedDrill, UnplatedDrill, Other }

/// <summary>One fabrication file of a set: its role, its copper order and its text.</summary>
public sealed class GerberSetFile
{
    public required string Name { get; init; }
    public required string Text { get; init; }
    public GerberRole Role { get; set; }
    /// <summary>The copper order, from 1 at the top; 0 for files that are not copper.</summary>
    public int Layer { get; set; }
    /// <summary>A drill file's span, e.g. "Plated,1,4,PTH", or null.</summary>
    public string? Function { get; set; }
    public bool IsExcellon { get; init; }
}

/// <summary>The .gbrjob file of a set: the board thickness and the dielectric stack.</summary>
public sealed class GerberJob
{
    public double? BoardThickness { get; init; }

    /// <summary>The dielectrics between <paramref name="copperCount"/> copper layers, top first, or null.</summary>
    public List<(double thickness, double epsilonR, double? lossTangent, bool hasEpsilonR)>? Dielectrics(int copperCount) =>
        throw new NotImplementedException("issue 6: Gerber import");
}

/// <summary>A set of Gerber and drill files from zips or folders.</summary>
public sealed class GerberSet
{
    public List<GerberSetFile> Files { get; } = [];
    public GerberJob? Job { get; init; }

    public static GerberSet Load(IReadOnlyList<string> zipsOrFolders) => throw new NotImplementedException("issue 6: Gerber import");
}
