using System.Text.RegularExpressions;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// Builds a project from a KiCad .kicad_pcb board (format of KiCad 6 to 8): the copper of every
/// copper layer (tracks, filled zones, copper graphics, footprint pads), the Edge.Cuts outline,
/// vias, non-plated holes, the physical stackup and the feed pad, as the Gerber importer does.
/// </summary>
public static class KiCadBoardImporter
{
    /// <summary>Reads one board file; text that is not an S-expression is refused with the reader's message.</summary>
    public static ImportResult ImportFile(string path)
    {
        var root = SExpr.Parse(File.ReadAllText(path));
        if (root.Head != "kicad_pcb") throw new InvalidDataException($"not a KiCad board: the file starts with ({root.Head}, not (kicad_pcb");
        // KiCad 5 wrote footprints as (module) and arcs by centre and angle: read as they are, they
        // would lose their pads and arcs without a word.
        if (root["version"]?.D(1) is < 20211014 and var version)
            throw new InvalidDataException($"The board is in KiCad 5's format (version {version}): open it in KiCad 6 or newer and save it again.");
        var project = new AntennaProject
        {
            Name = Path.GetFileNameWithoutExtension(path),
            Description = "Imported from a KiCad board (copper, vias, holes, outline)",
        };
        project.Feeds.Clear();
        var result = new ImportResult { Project = project };
        var warnings = result.Warnings;

        // Stack order by name, not by the layer numbers: KiCad 9 numbers B.Cu before the inner layers.
        var cu = (root["layers"]?.Items ?? []).Select(l => l.S(1)).OfType<string>().Where(n => n.EndsWith(".Cu", StringComparison.Ordinal))
            .OrderBy(n => n == "F.Cu" ? 0 : n == "B.Cu" ? int.MaxValue : int.TryParse(Regex.Match(n, @"^In(\d+)\.Cu$").Groups[1].Value, out var k) ? k : int.MaxValue - 1)
            .ToList();
        if (cu.Count == 0) throw new InvalidDataException("The board has no copper layers.");
        int count = Math.Max(2, cu.Count);
        var names = Enumerable.Range(0, count).Select(i => i == 0 ? "Top" : i == count - 1 ? "Bottom" : $"Inner{i}").ToList();
        var layerOf = cu.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => names[p.i]);
        // A pad or via on "*.Cu" (or the older "F&B.Cu") is on every copper layer / both outer ones.
        List<string> On(SExpr? layers) => (layers?.Atoms ?? []).SelectMany(a => a == "*.Cu" ? cu : a == "F&B.Cu" ? ["F.Cu", "B.Cu"] : [a])
            .Where(layerOf.ContainsKey).Select(a => layerOf[a]).Distinct().ToList();

        var copper = names.ToDictionary(n => n, _ => new PathsD());
        var outlines = new List<List<PointD>>();
        var vias = new List<(PointD at, double diameter, string from, string to)>();
        var unplated = new List<(PointD at, double diameter)>();
        var candidates = new List<(string label, string layer, PointD at, int score)>();

        // A graphic item or track, given about a footprint's origin (fx, fy) turned by fa.
        void Graphic(SExpr g, double fx, double fy, double fa)
        {
            var layer = g["layer"]?.S(1);
            if (layer == "Edge.Cuts" && Trace(g) is { Count: > 1 } path) outlines.Add(Place([path], fx, fy, fa)[0]);
            else if (layer != null && layerOf.TryGetValue(layer, out var n)) copper[n].AddRange(Place(Copper(g), fx, fy, fa));
        }

        foreach (var item in root.Items)
            switch (item.Head)
            {
                case "gr_line" or "gr_arc" or "gr_circle" or "gr_rect" or "gr_poly" or "segment" or "arc":
                    Graphic(item, 0, 0, 0);
                    break;
                case "via":
                    var span = On(item["layers"]).Select(n => names.IndexOf(n)).DefaultIfEmpty(0).ToList();
                    var (vx, vy) = (item["at"]?.D(1) ?? 0, item["at"]?.D(2) ?? 0);
                    int from = span.Min(), to = span.Count > 1 ? span.Max() : count - 1;
                    // The via's ring is copper on each layer it passes, as a Gerber plot shows it.
                    for (int i = from; i <= to; i++) copper[names[i]].AddRange(Place([PcbGeometry.Circle(0, 0, (item["size"]?.D(1) ?? 0) / 2, 32)], vx, vy, 0));
                    vias.Add((new PointD(vx, -vy), Drill(item), names[from], names[to]));
                    break;
                case "zone":
                    foreach (var fill in item.All("filled_polygon"))
                        if (fill["layer"]?.S(1) is { } zl && layerOf.TryGetValue(zl, out var zn))
                            copper[zn].AddRange(Place([Points(fill["pts"])], 0, 0, 0));
                    if (item["filled_polygon"] is null && item["keepout"] is null)
                        warnings.Add($"Zone {item["net_name"]?.S(1)} on {string.Join(", ", On(item["layers"] ?? item["layer"]))} is not filled, so its copper is missing: fill the zones in KiCad (B) and save again");
                    break;
                case "footprint":
                    var at = item["at"];
                    double fx = at?.D(1) ?? 0, fy = at?.D(2) ?? 0, fa = at?.D(3) ?? 0;
                    // KiCad 8 keeps the reference as a property, KiCad 6 and 7 as an fp_text.
                    var refDes = item.All("property").FirstOrDefault(p => p.S(1) == "Reference")?.S(2)
                                 ?? item.All("fp_text").FirstOrDefault(p => p.S(1) == "reference")?.S(2);
                    foreach (var g in item.Items.Where(g => g.Head is "fp_line" or "fp_arc" or "fp_circle" or "fp_rect" or "fp_poly"))
                        Graphic(g, fx, fy, fa);
                    foreach (var pad in item.All("pad"))
                    {
                        // The pad's position is in the footprint's frame, but its angle is already the
                        // board's (it includes the footprint's turn).
                        var t = PcbGeometry.Turn(new(pad["at"]?.D(1) ?? 0, pad["at"]?.D(2) ?? 0), -fa);
                        double px = fx + t.x, py = fy + t.y;
                        var centre = new PointD(px, -py);
                        if (pad.S(2) == "np_thru_hole") { unplated.Add((centre, Drill(pad))); continue; }
                        var layers = On(pad["layers"]);
                        var shape = Place(PadShape(pad), px, py, pad["at"]?.D(3) ?? 0);
                        foreach (var l in layers) copper[l].AddRange(shape);
                        if (pad.S(2) == "thru_hole" && Drill(pad) > 0) vias.Add((centre, Drill(pad), names[0], names[^1]));
                        if (layers.Count == 0) continue;
                        string pin = pad.S(1) ?? "", net = pad["net"] is { } ns ? ns.S(ns.Items.Count - 1) ?? "" : "";
                        var pinName = pad["pinfunction"]?.S(1) is { Length: > 0 } pf ? pf : null;
                        int score = PcbGeometry.FeedScore(pinName ?? pin, refDes, net);
                        if (score >= 0)
                            candidates.Add(((refDes ?? "pad") + "." + pin + (pinName != null ? " " + pinName : "") + (net.Length > 0 ? " (net " + net + ")" : ""),
                                layers[0], centre, score));
                    }
                    break;
            }

        var copperByLayer = new Dictionary<string, PathsD>();
        foreach (var (n, paths) in copper)
            if (Clipper.Union(paths, new PathsD(), FillRule.NonZero, PcbGeometry.Precision) is { Count: > 0 } merged) copperByLayer[n] = merged;
        // The board's corner is the lowest x and, since y is negated, KiCad's largest y.
        var (board, ox, oy) = PcbGeometry.Board(warnings, outlines, copperByLayer, vias.Select(v => v.at), unplated.Count,
            "the Edge.Cuts layer", "the copper (nothing on Edge.Cuts)");
        warnings.Add($"Coordinates: x = KiCad x − {PcbGeometry.Num(ox)} mm, y = {PcbGeometry.Num(-oy)} mm − KiCad y (board corner at 0, 0)");

        PcbGeometry.SetStackup(result, names, Dielectrics(root["setup"]?["stackup"], count), "the board's physical stackup",
            "No physical stackup in the board file", root["general"]?["thickness"]?.D(1) is double th && th > 0 ? th : 1.6);
        PcbGeometry.Finish(result, names, board, copperByLayer, ox, oy, vias, unplated, candidates);
        return result;
    }

    /// <summary>
    /// The dielectric between each pair of copper layers from setup/stackup, or null when the
    /// board has none or it does not match the copper layers.
    /// </summary>
    private static List<(double thickness, double epsilonR, double? lossTangent, bool hasEpsilonR)>? Dielectrics(SExpr? stackup, int count)
    {
        if (stackup is null) return null;
        // One list per copper layer of the dielectric sub-layers under it ("addsublayer" starts a
        // new one, each with its own thickness first).
        var gaps = new List<List<(double t, double? er, double? tan)>>();
        foreach (var layer in stackup.All("layer"))
            if (layer["type"]?.S(1) == "copper") gaps.Add([]);
            else if (gaps.Count > 0 && layer["type"]?.S(1) is "core" or "prepreg")
                foreach (var item in layer.Items)
                    if (item.Head == "thickness") gaps[^1].Add((item.D(1), null, null));
                    else if (gaps[^1].Count == 0) continue;
                    else if (item.Head == "epsilon_r") gaps[^1][^1] = gaps[^1][^1] with { er = item.D(1) };
                    else if (item.Head == "loss_tangent") gaps[^1][^1] = gaps[^1][^1] with { tan = item.D(1) };
        var list = gaps.Take(count - 1).Select(PcbGeometry.Series).ToList();
        return gaps.Count == count && list.All(d => d is not null) ? [.. list.Select(d => d!.Value)] : null;
    }

    /// <summary>The drill of a via or pad: its first number, so "(drill oval 1 2)" gives 1.</summary>
    private static double Drill(SExpr item) =>
        item["drill"] is { } d ? Enumerable.Range(1, d.Items.Count - 1).Select(i => d.D(i, double.NaN)).FirstOrDefault(double.IsFinite) : 0;

    /// <summary>
    /// The path an item draws, in its own frame: open for a line or arc, closed (first point
    /// repeated) for a circle, rectangle or polygon. Tracks are read as the line or arc they are.
    /// </summary>
    private static PathD Trace(SExpr g)
    {
        PointD P(string tag) => new(g[tag]?.D(1) ?? 0, g[tag]?.D(2) ?? 0);
        PathD path = Kind(g) switch
        {
            "line" => [P("start"), P("end")],
            "arc" => Arc(P("start"), P("mid"), P("end")),
            "circle" => PcbGeometry.Circle(P("center").x, P("center").y, Math.Sqrt(Math.Pow(P("end").x - P("center").x, 2) + Math.Pow(P("end").y - P("center").y, 2)), 64),
            "rect" => [P("start"), new(P("end").x, P("start").y), P("end"), new(P("start").x, P("end").y)],
            "poly" => Points(g["pts"]),
            _ => [],
        };
        if (Kind(g) is "circle" or "rect" or "poly" && path.Count > 0) path.Add(path[0]);
        return path;
    }

    private static string Kind(SExpr g) => g.Head switch { "segment" => "line", var h when h.StartsWith("gr_") || h.StartsWith("fp_") => h[3..], var h => h };

    /// <summary>
    /// The copper of a graphic item or track in its own frame: the filled shape, grown by half the
    /// line width, or the stroke along it.
    /// </summary>
    private static PathsD Copper(SExpr g)
    {
        var path = Trace(g);
        double half = ((g["stroke"] ?? g)["width"]?.D(1) ?? 0) / 2;
        bool closed = Kind(g) is "circle" or "rect" or "poly";
        // Polygons are filled unless they say otherwise; older files write (fill solid), newer (fill yes).
        if (closed && (g["fill"]?.S(1) is { } f ? f is "solid" or "yes" : Kind(g) == "poly"))
            return half > 0 ? PcbGeometry.Grow(path, half, EndType.Polygon) : [path];
        return half > 0 ? PcbGeometry.Grow(path, half, closed ? EndType.Joined : EndType.Round) : [];
    }

    /// <summary>
    /// A pad's copper about its centre, unturned: rect (and trapezoid), roundrect, circle, oval,
    /// or a custom pad's anchor with its primitives. Rounded corners are the two cross rectangles
    /// and a circle at each corner.
    /// </summary>
    private static PathsD PadShape(SExpr pad)
    {
        double w = pad["size"]?.D(1) ?? 0, h = pad["size"]?.D(2) ?? w;
        var shape = pad.S(3) == "custom" ? pad["options"]?["anchor"]?.S(1) ?? "rect" : pad.S(3);
        double r = shape switch
        {
            "circle" or "oval" => Math.Min(w, h) / 2,
            "roundrect" => Math.Min(w, h) * (pad["roundrect_rratio"]?.D(1) ?? 0.25),
            _ => 0,
        };
        var paths = new PathsD { PcbGeometry.Rect(0, 0, w, h - 2 * r, 0), PcbGeometry.Rect(0, 0, w - 2 * r, h, 0) };
        if (r > 0)
            foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                paths.Add(PcbGeometry.Circle(sx * (w / 2 - r), sy * (h / 2 - r), r, 32));
        foreach (var g in pad["primitives"]?.Items.Skip(1) ?? []) paths.AddRange(Copper(g));
        return Clipper.Union(paths, new PathsD(), FillRule.NonZero, PcbGeometry.Precision);
    }

    /// <summary>The points of a (pts (xy x y) ... (arc (start) (mid) (end))) list.</summary>
    private static PathD Points(SExpr? pts)
    {
        var path = new PathD();
        foreach (var p in pts?.Items.Skip(1) ?? [])
            if (p.Head == "xy") path.Add(new PointD(p.D(1), p.D(2)));
            else if (p.Head == "arc")
                path.AddRange(Arc(new(p["start"]?.D(1) ?? 0, p["start"]?.D(2) ?? 0), new(p["mid"]?.D(1) ?? 0, p["mid"]?.D(2) ?? 0), new(p["end"]?.D(1) ?? 0, p["end"]?.D(2) ?? 0)));
        return path;
    }

    /// <summary>The arc from a through m to b; a straight line when the three are in line.</summary>
    private static PathD Arc(PointD a, PointD m, PointD b)
    {
        double d = 2 * (a.x * (m.y - b.y) + m.x * (b.y - a.y) + b.x * (a.y - m.y));
        if (Math.Abs(d) < 1e-12) return [a, b];
        double a2 = a.x * a.x + a.y * a.y, m2 = m.x * m.x + m.y * m.y, b2 = b.x * b.x + b.y * b.y;
        double cx = (a2 * (m.y - b.y) + m2 * (b.y - a.y) + b2 * (a.y - m.y)) / d;
        double cy = (a2 * (b.x - m.x) + m2 * (a.x - b.x) + b2 * (m.x - a.x)) / d;
        double t0 = Math.Atan2(a.y - cy, a.x - cx);
        double Sweep(PointD p) => (Math.Atan2(p.y - cy, p.x - cx) - t0 + 4 * Math.PI) % (2 * Math.PI);
        // The arc runs the way that passes m.
        var path = PcbGeometry.Arc(new(cx, cy), Math.Sqrt((a.x - cx) * (a.x - cx) + (a.y - cy) * (a.y - cy)), t0,
            Sweep(m) < Sweep(b) ? Sweep(b) : Sweep(b) - 2 * Math.PI);
        path[^1] = b;
        return path;
    }

    /// <summary>
    /// Paths given about an origin at KiCad's (ox, oy) turned by deg, in board coordinates: y is
    /// negated, so the board reads as on screen rather than mirrored; wound as copper is merged.
    /// KiCad turns counter-clockwise as seen on screen, where y grows downward: clockwise in its
    /// own numbers, hence −deg.
    /// </summary>
    private static PathsD Place(PathsD local, double ox, double oy, double deg) =>
        PcbGeometry.Positive(new(local.Select(p => new PathD(p.Select(q => PcbGeometry.Turn(q, -deg)).Select(t => new PointD(ox + t.x, -(oy + t.y)))))));
}
