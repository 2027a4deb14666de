using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>Copper of one layer, as paths in board units (mm).</summary>
public sealed class CopperItem
{
    public required string Layer { get; init; }
    public required PathsD Paths { get; init; }
}

/// <summary>The polygon work and the project building that every board importer shares.</summary>
public static class PcbGeometry
{
    public static PathsD Intersect(PathsD subject, PathsD clip) => throw new NotImplementedException("issue 6: Gerber import");
    public static PathsD Difference(PathsD subject, PathsD clip) => throw new NotImplementedException("issue 6: Gerber import");
    public static PathD Rect(double cx, double cy, double w, double h, double angle) => throw new NotImplementedException("issue 6: Gerber import");
    public static PathD Circle(double cx, double cy, double r, int n) => throw new NotImplementedException("issue 6: Gerber import");
    public static string Num(double v) => throw new NotImplementedException("issue 6: Gerber import");
    public static double Snap(double v) => throw new NotImplementedException("issue 6: Gerber import");
    public static (PathsD closed, int open) ChainOutline(List<List<PointD>> lines) => throw new NotImplementedException("issue 6: Gerber import");
    public static PathsD BoardRegion(PathsD closed) => throw new NotImplementedException("issue 6: Gerber import");
    public static PathsD FallbackBoard(List<List<PointD>> outlines, IEnumerable<CopperItem> copper, List<PointD> platedHoles) => throw new NotImplementedException("issue 6: Gerber import");
    public static string FallbackBoardWarning(string source, PathsD board) => throw new NotImplementedException("issue 6: Gerber import");
    public static void ClipToBoard(Dictionary<string, PathsD> copperByLayer, PathsD board, List<string> warnings) => throw new NotImplementedException("issue 6: Gerber import");
    public static void AddShapes(AntennaProject project, string layer, PathsD paths, string name) => throw new NotImplementedException("issue 6: Gerber import");
    public static void DropViasOutside(AntennaProject project, PathsD board, List<string> warnings) => throw new NotImplementedException("issue 6: Gerber import");
    public static void AddHoles(AntennaProject project, IEnumerable<PathD> circles, double ox, double oy) => throw new NotImplementedException("issue 6: Gerber import");
    public static bool IsFeedPadName(string name) => throw new NotImplementedException("issue 6: Gerber import");
    public static void RegisterFeedAtPoint(ImportResult result, List<string> names, Dictionary<string, PathsD> copperByLayer) => throw new NotImplementedException("issue 6: Gerber import");
    public static void RegisterFeeds(ImportResult result, List<(string name, string layer, double x, double y)> pads,
        List<string> names, Dictionary<string, PathsD> copperByLayer) => throw new NotImplementedException("issue 6: Gerber import");
}
