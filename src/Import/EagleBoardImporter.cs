using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// Builds a project from an Eagle .brd board (the XML format of Eagle 6 and later): copper of
/// layers 1 (top) to 16 (bottom), the placed parts' pads, vias, holes and the outline drawn on
/// layer 20 (Dimension), with the stack thicknesses from the design rules' layer setup.
/// </summary>
public static class EagleBoardImporter
{
    private const int Dimension = 20;

    /// <summary>Imports the board file at <paramref name="path"/>.</summary>
    public static ImportResult ImportFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Import(stream, Path.GetFileNameWithoutExtension(path), "Eagle");
    }

    /// <summary>Imports the board XML in <paramref name="stream"/>; Fusion's boards are the same
    /// XML, so <paramref name="format"/> only names the source in the texts.</summary>
    internal static ImportResult Import(Stream stream, string name, string format)
    {
        XDocument doc;
        // The DOCTYPE names eagle.dtd, which is not at hand: it is skipped, not fetched.
        try { doc = XDocument.Load(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore })); }
        catch (XmlException e)
        {
            throw new InvalidDataException($"Not an XML {format} board ({e.Message}). Boards saved by Eagle before version 6 are binary: open and save them in a newer Eagle first.", e);
        }
        var brd = doc.Root?.Element("drawing")?.Element("board") ?? throw new InvalidDataException($"The file holds no {format} board");
        var project = new AntennaProject { Name = name, Description = $"Imported from the {format} board (copper, pads, vias, holes, outline)" };
        project.Feeds.Clear();
        var result = new ImportResult { Project = project };
        var warnings = result.Warnings;
        var rules = brd.Element("designrules")?.Elements("param").GroupBy(p => (string?)p.Attribute("name") ?? "")
            .ToDictionary(g => g.Key, g => ((string?)g.First().Attribute("value") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
        double Rule(string key, int i, double fallback) =>
            rules != null && rules.TryGetValue(key, out var v) && i < v.Length && Length(v[i]) is { } x ? x : fallback;
        // Eagle sizes a pad's or via's ring from the drill when that is larger than its diameter:
        // the restring is a share of the drill, kept between a least and a most width.
        double Ring(XElement e, string kind, double least, double most)
        {
            double drill = D(e, "drill");
            return Math.Max(D(e, "diameter"), drill + 2 * Math.Clamp(Rule("rv" + kind, 0, 0.25) * drill, Rule("rlMin" + kind, 0, least), Rule("rlMax" + kind, 0, most)));
        }

        var copper = new Dictionary<int, PathsD>();
        var cutouts = new Dictionary<int, PathsD>();
        var outlines = new List<List<PointD>>();
        var unplated = new List<(PointD at, double diameter)>();
        // Through-hole pads and vias are copper on layers only known once every layer is read.
        var drilled = new List<(PointD at, double drill, PathsD ring, int from, int to)>();
        var candidates = new List<(string label, int layer, PointD at, int score)>();
        void Put(Dictionary<int, PathsD> to, int layer, PathsD p)
        {
            if (layer is < 1 or > 16 || p.Count == 0) return;
            if (!to.TryGetValue(layer, out var list)) to[layer] = list = [];
            list.AddRange(PcbGeometry.Positive(p));
        }

        // Wires, polygons, rectangles, circles and holes, the same in the board's plain drawing,
        // its signals and its packages; tf places a package's points on the board.
        void Items(XElement c, Func<PointD, PointD> tf, bool mirror)
        {
            // A part mirrored to the bottom side puts its copper of layer n on layer 17 − n.
            int Layer(XElement e) => (int)D(e, "layer") is var l && mirror && l is >= 1 and <= 16 ? 17 - l : l;
            PathD T(IEnumerable<PointD> pts) => new(pts.Select(tf));
            foreach (var w in c.Elements("wire"))
            {
                var pts = Arc(P(w, "x1", "y1"), P(w, "x2", "y2"), D(w, "curve"));
                if (Layer(w) == Dimension) outlines.Add([.. T(pts)]);
                else if (D(w, "width") > 0) Put(copper, Layer(w), PcbGeometry.Grow(T(pts), D(w, "width") / 2));
            }
            foreach (var pg in c.Elements("polygon"))
            {
                var v = pg.Elements("vertex").ToList();
                var path = T(v.SelectMany((x, i) => Arc(P(x, "x", "y"), P(v[(i + 1) % v.Count], "x", "y"), D(x, "curve")).SkipLast(1)));
                // The pour is bounded by the centre of its outline wire, so it reaches half the
                // wire width past the vertices.
                Put((string?)pg.Attribute("pour") == "cutout" ? cutouts : copper, Layer(pg),
                    PcbGeometry.Grow(path, D(pg, "width") / 2, EndType.Polygon));
            }
            foreach (var r in c.Elements("rectangle"))
            {
                var (a, b) = (P(r, "x1", "y1"), P(r, "x2", "y2"));
                Put(copper, Layer(r), [T(PcbGeometry.Rect((a.x + b.x) / 2, (a.y + b.y) / 2, Math.Abs(b.x - a.x), Math.Abs(b.y - a.y), Rot(r).angle))]);
            }
            foreach (var ci in c.Elements("circle"))
            {
                var (at, r, w) = (tf(P(ci, "x", "y")), D(ci, "radius"), D(ci, "width"));
                if (Layer(ci) == Dimension) { var ring = PcbGeometry.Circle(at.x, at.y, r, 72); outlines.Add([.. ring, ring[0]]); }
                // A circle of width 0 is a filled disc, any other is a ring of that width.
                else Put(copper, Layer(ci), w == 0 ? [PcbGeometry.Circle(at.x, at.y, r, 72)]
                    : PcbGeometry.Difference([PcbGeometry.Circle(at.x, at.y, r + w / 2, 72)], [PcbGeometry.Circle(at.x, at.y, Math.Max(0, r - w / 2), 72)]));
            }
            foreach (var h in c.Elements("hole")) unplated.Add((tf(P(h, "x", "y")), D(h, "drill")));
        }

        if (brd.Element("plain") is { } plain) Items(plain, p => p, false);
        var nets = new Dictionary<(string, string), string>();
        foreach (var s in brd.Element("signals")?.Elements("signal") ?? [])
        {
            string net = (string?)s.Attribute("name") ?? "";
            foreach (var cr in s.Elements("contactref")) nets[((string?)cr.Attribute("element") ?? "", (string?)cr.Attribute("pad") ?? "")] = net;
            Items(s, p => p, false);
            foreach (var v in s.Elements("via"))
            {
                var span = ((string?)v.Attribute("extent") ?? "1-16").Split('-');
                var at = P(v, "x", "y");
                drilled.Add((at, D(v, "drill"), Place(PadShape((string?)v.Attribute("shape"), Ring(v, "ViaOuter", 0.2032, 0.508), 0), at, 0, p => p),
                    int.Parse(span[0], CultureInfo.InvariantCulture), int.Parse(span[^1], CultureInfo.InvariantCulture)));
            }
        }

        var libraries = brd.Element("libraries")?.Elements("library").ToList() ?? [];
        foreach (var el in brd.Element("elements")?.Elements("element") ?? [])
        {
            string refDes = (string?)el.Attribute("name") ?? "";
            // Libraries of the same name from different sources are told apart by their URN.
            var package = libraries.Where(l => (string?)l.Attribute("name") == (string?)el.Attribute("library")
                    && (string?)l.Attribute("urn") == (string?)el.Attribute("library_urn"))
                .SelectMany(l => l.Element("packages")?.Elements("package") ?? [])
                .FirstOrDefault(p => string.Equals((string?)p.Attribute("name"), (string?)el.Attribute("package"), StringComparison.OrdinalIgnoreCase));
            if (package is null) { warnings.Add($"Part {refDes}: its package is not in the file, left out"); continue; }
            var (mirror, angle) = Rot(el);
            var origin = P(el, "x", "y");
            // A mirrored part is turned first and then flipped left to right, so seen from the top
            // it turns clockwise as its angle grows.
            PointD Tf(PointD p) { var q = PcbGeometry.Turn(p, angle); return new PointD(origin.x + (mirror ? -q.x : q.x), origin.y + q.y); }
            Items(package, Tf, mirror);
            foreach (var pad in package.Elements("pad").Concat(package.Elements("smd")))
            {
                string pin = (string?)pad.Attribute("name") ?? "";
                bool smd = pad.Name == "smd";
                int layer = smd ? ((int)D(pad, "layer") is var l && mirror ? 17 - l : l) : mirror ? 16 : 1;
                var at = P(pad, "x", "y");
                var shape = smd ? SmdShape(D(pad, "dx"), D(pad, "dy"), D(pad, "roundness"))
                    : PadShape((string?)pad.Attribute("shape"), Ring(pad, "PadTop", 0.254, 0.508), D(pad, "elongation", 100));
                var placed = Place(shape, at, Rot(pad).angle, Tf);
                if (smd) Put(copper, layer, placed);
                else drilled.Add((Tf(at), D(pad, "drill"), placed, 1, 16));
                nets.TryGetValue((refDes, pin), out var net);
                int score = PcbGeometry.FeedScore(pin, refDes, net);
                if (score >= 0) candidates.Add((refDes + "." + pin + (net != null ? " (net " + net + ")" : ""), layer, Tf(at), score));
            }
        }

        // ---- copper layers in stack order ------------------------------------
        var setup = rules != null && rules.TryGetValue("layerSetup", out var ls) ? string.Concat(ls) : null;
        var used = new SortedSet<int>(copper.Keys);
        if (setup != null) used.UnionWith(Regex.Matches(setup, @"\d+").Select(m => int.Parse(m.Value, CultureInfo.InvariantCulture)).Where(n => n is >= 1 and <= 16));
        // As for Gerber files, there are always two metal layers around a dielectric.
        if (used.Count < 2) used.UnionWith([1, 16]);
        var numbers = used.ToList();
        int count = numbers.Count;
        var names = Enumerable.Range(0, count).Select(i => i == 0 ? "Top" : i == count - 1 ? "Bottom" : $"Inner{i}").ToList();
        // A span's ends are the outermost layers in use within it, so "1-16" on a board of
        // layers 1, 2, 15, 16 runs from Top to Bottom.
        int From(int n) => Math.Max(0, numbers.FindIndex(u => u >= n));
        int To(int n) => numbers.FindLastIndex(u => u <= n) is var i and >= 0 ? i : count - 1;
        foreach (var d in drilled)
            for (int i = From(d.from); i <= To(d.to); i++) Put(copper, numbers[i], d.ring);

        var copperByLayer = new Dictionary<string, PathsD>();
        for (int i = 0; i < count; i++)
            if (copper.TryGetValue(numbers[i], out var paths))
            {
                var merged = Clipper.Union(paths, [], FillRule.NonZero, PcbGeometry.Precision);
                copperByLayer[names[i]] = cutouts.TryGetValue(numbers[i], out var cut) ? PcbGeometry.Difference(merged, cut) : merged;
            }

        var (region, ox, oy) = PcbGeometry.Board(warnings, outlines, copperByLayer, drilled.Select(d => d.at), unplated.Count,
            "the Dimension layer", "any layer (nothing on the Dimension layer)");
        warnings.Add($"Coordinates: x = {format} x − {PcbGeometry.Num(ox)} mm, y = {format} y − {PcbGeometry.Num(oy)} mm (board corner at 0, 0)");

        // ---- stackup -----------------------------------------------------------
        // mtIsolate holds the thickness of the isolation under each of layers 1 to 15, so the
        // dielectric below a layer in use is the one under its number.
        bool fromSetup = setup != null && rules!.ContainsKey("mtIsolate");
        var thickness = Enumerable.Range(0, count - 1).Select(i => fromSetup ? Rule("mtIsolate", numbers[i] - 1, 1.6 / (count - 1)) : 1.6 / (count - 1)).ToList();
        warnings.Add("Eagle files do not store εr or tanδ: FR-4's 4.4 and 0.02 are used, " + (fromSetup
            ? "with the thicknesses of the file's layer setup (" + PcbGeometry.Num(Math.Round(thickness.Sum(), 4)) + " mm in all)"
            : "with 1.6 mm split evenly between the copper layers") + ". Set the real stackup.");
        PcbGeometry.AddStackup(project, names, thickness.Select(t => (t, 4.4, (double?)null, false)));

        PcbGeometry.Finish(result, names, region, copperByLayer, ox, oy,
            drilled.Select(d => (d.at, d.drill, names[From(d.from)], names[To(d.to)])), unplated,
            candidates.Select(c => (c.label, names[c.layer == 16 ? To(16) : From(c.layer)], c.at, c.score)),
            "No feed pad found (pad named ANT/RF/FEED, on an AE*/ANT* part, or on an ANT/RF signal): add the feed port in 'Feeds & vias'");
        return result;
    }

    private static double D(XElement e, string attr, double fallback = 0) =>
        double.TryParse((string?)e.Attribute(attr), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static PointD P(XElement e, string x, string y) => new(D(e, x), D(e, y));

    /// <summary>A design-rule length such as "1.5mm", "10mil" or "0.062in", in mm.</summary>
    private static double? Length(string text)
    {
        var m = Regex.Match(text, @"^(-?[\d.]+)(mm|mil|in|mic)?$");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
        return v * m.Groups[2].Value switch { "mil" => 0.0254, "in" => 25.4, "mic" => 0.001, _ => 1 };
    }

    /// <summary>"MR90" → mirrored, 90°; "SR45" (spun text) → 45°.</summary>
    private static (bool mirror, double angle) Rot(XElement e)
    {
        var m = Regex.Match((string?)e.Attribute("rot") ?? "", @"^[SM]*R(-?[\d.]+)");
        return (m.Success && m.Value.Contains('M'), m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
    }

    /// <summary>The points from a to b: a straight line, or an arc turning counter-clockwise by
    /// <paramref name="curve"/> degrees (clockwise when negative), as Eagle's curve attribute says.</summary>
    private static PathD Arc(PointD a, PointD b, double curve)
    {
        double dx = b.x - a.x, dy = b.y - a.y, c = Math.Sqrt(dx * dx + dy * dy), t = curve * Math.PI / 180;
        if (curve == 0 || c == 0) return [a, b];
        // The centre lies on the chord's left for a counter-clockwise arc under 180°.
        double h = c / 2 / Math.Tan(t / 2), cx = (a.x + b.x) / 2 - dy / c * h, cy = (a.y + b.y) / 2 + dx / c * h;
        var arc = PcbGeometry.Arc(new(cx, cy), Math.Sqrt((a.x - cx) * (a.x - cx) + (a.y - cy) * (a.y - cy)), Math.Atan2(a.y - cy, a.x - cx), t);
        arc[^1] = b;
        return arc;
    }

    /// <summary>A pad or via of diameter d about its hole: round, square, octagon, or oblong
    /// ("long" centred on the hole, "offset" with the hole in one end) of the given elongation in %.</summary>
    private static PathsD PadShape(string? shape, double d, double elongation) => shape switch
    {
        "square" => [PcbGeometry.Rect(0, 0, d, d, 0)],
        // flat sides face the axes, d across them
        "octagon" => [new PathD(Enumerable.Range(0, 8).Select(i => PcbGeometry.Turn(new PointD(d / 2 / Math.Cos(Math.PI / 8), 0), 22.5 + 45 * i)))],
        "long" => PcbGeometry.Grow([new(-d * elongation / 200, 0), new(d * elongation / 200, 0)], d / 2),
        "offset" => PcbGeometry.Grow([new(0, 0), new(d * elongation / 100, 0)], d / 2),
        _ => [PcbGeometry.Circle(0, 0, d / 2, 32)],
    };

    /// <summary>An SMD pad: a rectangle whose corners are rounded by roundness % of half its
    /// shorter side (100 makes the short ends half circles).</summary>
    private static PathsD SmdShape(double dx, double dy, double roundness)
    {
        double r = roundness / 100 * Math.Min(dx, dy) / 2, w = dx - 2 * r, h = dy - 2 * r;
        if (r <= 0) return [PcbGeometry.Rect(0, 0, dx, dy, 0)];
        // At full roundness the inner rectangle has no area left to grow, so its centre line is
        // stroked instead.
        return w > 1e-6 && h > 1e-6 ? PcbGeometry.Grow(PcbGeometry.Rect(0, 0, w, h, 0), r, EndType.Polygon)
            : PcbGeometry.Grow([new(-w / 2, -h / 2), new(w / 2, h / 2)], r);
    }

    /// <summary>A shape about the origin turned by its own angle, moved to <paramref name="at"/>
    /// and placed on the board by tf.</summary>
    private static PathsD Place(PathsD shape, PointD at, double angle, Func<PointD, PointD> tf) =>
        new(shape.Select(p => new PathD(p.Select(q => PcbGeometry.Turn(q, angle)).Select(q => tf(new PointD(q.x + at.x, q.y + at.y))))));
}
