using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>Finds a panel of identical boards in a Gerber set.</summary>
public static class PanelDetector
{
    /// <summary>
    /// The first (lowest x and y) board of the grid and the grid's size and pitch, or null when
    /// there is no panel. A pitch must be found twice over: at least ~half of the shapes (same
    /// size, same row or column) repeat at it, and every copper layer repeats at it with a strip
    /// free of copper between the boards. The latter keeps an array antenna on one ground plane,
    /// or a row of connector pins, from being taken for a panel. Along an axis without a pitch
    /// the cell spans the copper, widened by half the gap between the boards.
    /// </summary>
    public static ((double left, double top, double right, double bottom) inner, int nx, int ny, double dx, double dy)?
        Detect(List<(PointD at, double diameter)> shapes, IEnumerable<PathsD> copper)
    {
        var layers = copper.Where(c => c.Count > 0).ToList();
        if (shapes.Count < 2 || layers.Count == 0) return null;
        var b = Clipper.GetBounds(new PathsD(layers.SelectMany(l => l)) { new PathD(shapes.Select(s => s.at)) });
        var px = Period(shapes, layers, b, true);
        var py = Period(shapes, layers, b, false);
        if (px is null && py is null) return null;
        double margin = Math.Max(px?.gap ?? 0, py?.gap ?? 0) / 2;
        // A cell starts half a gap before the first board's copper, so the boards' edges, which
        // lie in the gaps, fall inside their own cells.
        (double start, double size, int n) Cell((double pitch, int n, double gap)? p, double lo, double hi) =>
            p is { } q ? (lo - q.gap / 2, q.pitch, q.n) : (lo - margin, hi - lo + 2 * margin, 1);
        var (x0, w, nx) = Cell(px, b.left, b.right);
        var (y0, h, ny) = Cell(py, b.top, b.bottom);
        return ((x0, y0, x0 + w, y0 + h), nx, ny, w, h);
    }

    private static (double pitch, int n, double gap)? Period(List<(PointD at, double diameter)> shapes, List<PathsD> layers, RectD b, bool alongX)
    {
        double Along(PointD p) => alongX ? p.x : p.y;
        double Across(PointD p) => alongX ? p.y : p.x;
        var counts = new Dictionary<long, int>();
        foreach (var g in shapes.GroupBy(s => (Math.Round(s.diameter, 2), Math.Round(Across(s.at), 2))))
        {
            var c = g.Select(s => Along(s.at)).Order().ToList();
            for (int i = 0; i < c.Count; i++)
                for (int j = i + 1; j < c.Count; j++)
                    if (c[j] - c[i] > 1 && (long)Math.Round((c[j] - c[i]) * 100) is var k) counts[k] = counts.GetValueOrDefault(k) + 1;
        }
        double lo = alongX ? b.left : b.top, hi = alongX ? b.right : b.bottom;
        foreach (var (key, count) in counts.Where(k => k.Value >= 0.45 * shapes.Count).OrderByDescending(k => k.Value).ThenBy(k => k.Key).Take(5))
        {
            double d = key / 100.0;
            int n = (int)Math.Ceiling((hi - lo) / d - 1e-6);
            double gap = n * d - (hi - lo);
            if (n < 2 || gap < 0.1) continue;
            RectD Band(double start, double end) => alongX ? new RectD(start, b.top - 1, end, b.bottom + 1) : new RectD(b.left - 1, start, b.right + 1, end);
            var gaps = new PathsD(Enumerable.Range(1, n - 1).Select(k => Band(lo + k * d - gap + 0.01, lo + k * d - 0.01).AsPath()));
            var window = new PathsD { Band(lo + d, hi).AsPath() };
            bool Repeats(PathsD c)
            {
                var here = PcbGeometry.Intersect(c, window);
                var shifted = PcbGeometry.Intersect(Clipper.TranslatePaths(c, alongX ? d : 0, alongX ? 0 : d), window);
                return Math.Abs(Clipper.Area(Clipper.Xor(here, shifted, FillRule.NonZero, PcbGeometry.Precision))) <= 0.01 * Math.Abs(Clipper.Area(here)) + 0.01;
            }
            if (layers.All(c => PcbGeometry.Intersect(c, gaps).Count == 0 && Repeats(c))) return (d, n, gap);
        }
        return null;
    }
}
