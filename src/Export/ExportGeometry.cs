using AntennaCore.Geometry;

namespace AntennaCore.Export;

/// <summary>What a footprint export needs from a model: the metal count, the feed's layer and the board's corner.</summary>
public sealed class ExportGeometry
{
    public int MetalCount { get; init; }
    public int FeedMetalIndex { get; init; }

    public static ExportGeometry From(EvaluatedModel model) => throw new NotImplementedException("issue 9: Altium");
    public Point2 Local(Point2 p) => throw new NotImplementedException("issue 9: Altium");
    public static string SafeName(string name, bool forFile) => throw new NotImplementedException("issue 9: Altium");
    public static double PadDiameter(EvaluatedVia via) => throw new NotImplementedException("issue 9: Altium");
    public static double Drill(EvaluatedVia via) => throw new NotImplementedException("issue 9: Altium");
}
