using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>Finds a panel of identical boards in a Gerber set.</summary>
public static class PanelDetector
{
    /// <summary>The first board of the grid and the grid's size and pitch, or null when there is no panel.</summary>
    public static ((double left, double top, double right, double bottom) inner, int nx, int ny, double dx, double dy)?
        Detect(List<(PointD at, double diameter)> shapes, IEnumerable<PathsD> copper) => throw new NotImplementedException("issue 6: Gerber import");
}
