using AntennaCore.Geometry;

namespace AntennaCore.Export;

/// <summary>What a footprint export needs from a model: the metal count, the feed's layer and the board's corner.</summary>
public sealed class ExportGeometry
{
    // Copper ring left around a via's drill on each side, mm; a common fab minimum.
    private const double AnnularRing = 0.15;

    /// <summary>The number of metal layers in the stack.</summary>
    public int MetalCount { get; init; }
    /// <summary>The metal index of the layer the first feed starts on; 0 (top) when there is no feed.</summary>
    public int FeedMetalIndex { get; init; }
    // The board's lower-left corner: the footprint's origin.
    private Point2 Corner { get; init; }

    /// <summary>Reads the export's figures off a built model.</summary>
    public static ExportGeometry From(EvaluatedModel model)
    {
        var metals = model.MetalLayers.ToList();
        // Without a board outline the copper's extent places the origin, so the footprint still
        // starts at 0, 0; an empty model keeps the drawing's own origin.
        var outline = model.On("Board").SelectMany(s => s.Polygon).ToList();
        if (outline.Count == 0) outline = model.Shapes.SelectMany(s => s.Polygon).ToList();
        var corner = outline.Count == 0 ? new Point2(0, 0) : new Point2(outline.Min(p => p.X), outline.Min(p => p.Y));
        // The feed's start height is its layer's bottom: the metal nearest to it is its layer.
        int feedMetal = model.Feeds.Count == 0 || metals.Count == 0 ? 0
            : metals.MinBy(l => Math.Abs(l.Z - model.Feeds[0].Z1))!.MetalIndex;
        return new ExportGeometry { MetalCount = metals.Count, FeedMetalIndex = feedMetal, Corner = corner };
    }

    /// <summary>A drawing point relative to the board's corner.</summary>
    public Point2 Local(Point2 p) => new(p.X - Corner.X, p.Y - Corner.Y);

    /// <summary>
    /// A name with only letters, digits, '-', '_' and '.' (and spaces, unless it names a file); any
    /// other character becomes '_'. An empty result gives "Antenna".
    /// </summary>
    public static string SafeName(string name, bool forFile)
    {
        var chars = name.Trim().Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' || (c == ' ' && !forFile) ? c : '_');
        // Leading or trailing dots and spaces are dropped: some file systems refuse them.
        var safe = new string(chars.ToArray()).Trim('.', ' ');
        return safe.Length == 0 ? "Antenna" : safe;
    }

    /// <summary>The via's pad: its drill with the annular ring around it, mm.</summary>
    public static double PadDiameter(EvaluatedVia via) => Drill(via) + 2 * AnnularRing;

    /// <summary>The via's drill, mm: the via's own diameter, the barrel the simulation models.</summary>
    public static double Drill(EvaluatedVia via) => via.Diameter;
}
