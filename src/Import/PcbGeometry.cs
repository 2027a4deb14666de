using System.Globalization;
using System.Text.RegularExpressions;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>Copper of one layer, as paths in board units (mm).</summary>
public sealed class CopperItem
{
    /// <summary>The metal layer's name (Top, Inner1, ..., Bottom).</summary>
    public required string Layer { get; init; }
    /// <summary>The copper as closed paths: outer contours and their holes.</summary>
    public required PathsD Paths { get; init; }
}

/// <summary>The polygon work and the project building that every board importer shares.</summary>
public static class PcbGeometry
{
    /// <summary>Decimals kept in polygon operations: 0.1 µm, finer than any board file's grid.</summary>
    internal const int Precision = 4;
    private const double JoinTolerance = 0.01;

    /// <summary>The area covered by both (non-zero fill).</summary>
    public static PathsD Intersect(PathsD subject, PathsD clip) => Clipper.Intersect(subject, clip, FillRule.NonZero, Precision);

    /// <summary>The subject without the clip (non-zero fill).</summary>
    public static PathsD Difference(PathsD subject, PathsD clip) => Clipper.Difference(subject, clip, FillRule.NonZero, Precision);

    /// <summary>A w × h rectangle centred on cx, cy, turned by angle degrees (counter-clockwise).</summary>
    public static PathD Rect(double cx, double cy, double w, double h, double angle)
    {
        double a = angle * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        return new PathD(new (int sx, int sy)[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }
            .Select(p => new PointD(cx + p.sx * w / 2 * c - p.sy * h / 2 * s, cy + p.sx * w / 2 * s + p.sy * h / 2 * c)));
    }

    /// <summary>A circle of radius r about cx, cy as an n-gon whose first vertex lies at angle 0.</summary>
    public static PathD Circle(double cx, double cy, double r, int n) =>
        new(Enumerable.Range(0, n).Select(i => new PointD(cx + r * Math.Cos(2 * Math.PI * i / n), cy + r * Math.Sin(2 * Math.PI * i / n))));

    /// <summary>p turned by deg degrees (counter-clockwise) about the origin.</summary>
    internal static PointD Turn(PointD p, double deg)
    {
        double a = deg * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        return new PointD(p.x * c - p.y * s, p.x * s + p.y * c);
    }

    /// <summary>
    /// The arc about c of radius r from angle a0 turning by sweep (radians, counter-clockwise when
    /// positive), both ends included, in steps of at most 5°.
    /// </summary>
    internal static PathD Arc(PointD c, double r, double a0, double sweep)
    {
        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
        return new(Enumerable.Range(0, n + 1).Select(i => new PointD(c.x + r * Math.Cos(a0 + sweep * i / n), c.y + r * Math.Sin(a0 + sweep * i / n))));
    }

    /// <summary>
    /// The path grown by <paramref name="by"/> on each side, round at its corners: a line of width
    /// 2 × by with round ends, a ring along a closed path (Joined) or a grown filled outline (Polygon).
    /// </summary>
    internal static PathsD Grow(PathD path, double by, EndType end = EndType.Round) =>
        Clipper.InflatePaths([path], by, JoinType.Round, end, 2, Precision);

    /// <summary>Invariant number text with at most 6 decimals; -0 prints as "0".</summary>
    public static string Num(double v) => (Math.Round(v, 6) + 0).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>A coordinate rounded to 1 µm, so a pad position prints without float noise.</summary>
    public static double Snap(double v) => Math.Round(v, 3) + 0;

    /// <summary>
    /// Joins outline strokes end to end (ends within 0.01 mm, either direction) into closed paths;
    /// <c>open</c> counts the chains that never close.
    /// </summary>
    public static (PathsD closed, int open) ChainOutline(List<List<PointD>> lines)
    {
        static bool Near(PointD a, PointD b) => Math.Abs(a.x - b.x) < JoinTolerance && Math.Abs(a.y - b.y) < JoinTolerance;
        var left = lines.Where(l => l.Count >= 2).Select(l => new List<PointD>(l)).ToList();
        var closed = new PathsD();
        int open = 0;
        while (left.Count > 0)
        {
            var chain = left[0];
            left.RemoveAt(0);
            for (bool grew = true; grew && !(chain.Count > 2 && Near(chain[0], chain[^1]));)
            {
                grew = false;
                for (int i = 0; i < left.Count && !grew; i++)
                {
                    var l = left[i];
                    if (Near(chain[^1], l[^1]) || Near(chain[0], l[0])) l.Reverse();
                    if (Near(chain[^1], l[0])) chain.AddRange(l.Skip(1));
                    else if (Near(chain[0], l[^1])) chain.InsertRange(0, l.SkipLast(1));
                    else continue;
                    left.RemoveAt(i);
                    grew = true;
                }
            }
            if (chain.Count > 3 && Near(chain[0], chain[^1]) && Math.Abs(Clipper.Area(new PathD(chain))) > 1e-6)
                closed.Add(new PathD(chain.SkipLast(1)));
            else open++;
        }
        return (closed, open);
    }

    /// <summary>
    /// The board from its closed outlines: even-odd, so an outline inside another is a cut-out
    /// and an outline inside a cut-out is board again.
    /// </summary>
    public static PathsD BoardRegion(PathsD closed) => Clipper.Union(closed, new PathsD(), FillRule.EvenOdd, Precision);

    /// <summary>The rectangle around the outline lines, the copper and the plated holes; empty when it has no area.</summary>
    public static PathsD FallbackBoard(List<List<PointD>> outlines, IEnumerable<CopperItem> copper, List<PointD> platedHoles)
    {
        var points = new PathD(outlines.SelectMany(l => l).Concat(copper.SelectMany(c => c.Paths.SelectMany(p => p))).Concat(platedHoles));
        if (points.Count < 2) return new PathsD();
        var b = Clipper.GetBounds(points);
        return b.Width > 0 && b.Height > 0 ? new PathsD { b.AsPath() } : new PathsD();
    }

    /// <summary>The warning for a board taken from <see cref="FallbackBoard"/>; source says where no outline was found.</summary>
    public static string FallbackBoardWarning(string source, PathsD board)
    {
        var b = Clipper.GetBounds(board);
        return $"No closed board outline in {source}: the board is taken as the rectangle around the outline lines, copper and holes, " +
               $"{Num(b.Width)} × {Num(b.Height)} mm. Check it.";
    }

    /// <summary>
    /// Cuts every layer's copper to the board; a layer left without copper is removed. One warning
    /// names the layers that lost copper. No board: nothing is cut.
    /// </summary>
    public static void ClipToBoard(Dictionary<string, PathsD> copperByLayer, PathsD board, List<string> warnings)
    {
        if (board.Count == 0) return;
        var cut = new List<string>();
        foreach (var layer in copperByLayer.Keys.ToList())
        {
            var clipped = Intersect(copperByLayer[layer], board);
            // Copper that only touches the edge keeps its area up to rounding, so it is not reported.
            if (Math.Abs(Clipper.Area(copperByLayer[layer])) - Math.Abs(Clipper.Area(clipped)) > 0.01) cut.Add(layer);
            if (clipped.Count > 0) copperByLayer[layer] = clipped;
            else copperByLayer.Remove(layer);
        }
        if (cut.Count > 0) warnings.Add($"Copper outside the board was cut off ({string.Join(", ", cut)})");
    }

    /// <summary>
    /// The board of a board file from the outline strokes drawn on <paramref name="layer"/>: their
    /// closed chains, else the rectangle of <see cref="FallbackBoard"/> (<paramref name="fallbackSource"/>
    /// says where it looked when nothing is drawn there), each with its warnings; then the
    /// non-plated holes' warning and the copper cut to the board. Gives the board and its corner
    /// (the copper's without a board), which becomes 0, 0.
    /// </summary>
    internal static (PathsD board, double ox, double oy) Board(List<string> warnings, List<List<PointD>> outlines,
        Dictionary<string, PathsD> copperByLayer, IEnumerable<PointD> platedHoles, int unplatedCount, string layer, string fallbackSource)
    {
        var (closed, open) = ChainOutline(outlines);
        var board = BoardRegion(closed);
        if (board.Count > 0 && open > 0) warnings.Add($"{open} open line(s) on {layer} were left out");
        if (board.Count == 0)
        {
            board = FallbackBoard(outlines, copperByLayer.Select(u => new CopperItem { Layer = u.Key, Paths = u.Value }), platedHoles.ToList());
            warnings.Add(board.Count > 0 ? FallbackBoardWarning(outlines.Count > 0 ? layer : fallbackSource, board) : "No board shape: the dielectric is missing");
        }
        if (unplatedCount > 0) warnings.Add($"{unplatedCount} non-plated hole(s): shown in 3D, but not cut out of the dielectric in the simulation");
        ClipToBoard(copperByLayer, board, warnings);
        var corner = Clipper.GetBounds(board.Count > 0 ? board : new PathsD(copperByLayer.Values.SelectMany(p => p)));
        return (board, corner.left, corner.top);
    }

    /// <summary>
    /// The dielectric sheets between two copper layers as one, or null without thickness: εr of the
    /// sheets in series as capacitors add (4.4 for a sheet without), tanδ weighted by thickness.
    /// </summary>
    internal static (double thickness, double epsilonR, double? lossTangent, bool hasEpsilonR)? Series(List<(double t, double? er, double? tan)> sheets)
    {
        double t = sheets.Sum(s => s.t);
        if (!(t > 0)) return null;
        return (t, t / sheets.Sum(s => s.t / (s.er is > 0 ? s.er.Value : 4.4)),
            sheets.All(s => s.tan != null) ? sheets.Sum(s => s.t * s.tan!.Value) / t : null, sheets.All(s => s.er is > 0));
    }

    /// <summary>
    /// Sets the stackup with one warning on where it came from: the dielectrics between the metal
    /// layers, or without them <paramref name="mm"/> of FR-4 split evenly, the warning then starting
    /// with <paramref name="none"/>.
    /// </summary>
    internal static void SetStackup(ImportResult result, List<string> names,
        List<(double thickness, double epsilonR, double? lossTangent, bool hasEpsilonR)>? dielectrics, string from, string none, double mm = 1.6)
    {
        if (dielectrics is null)
        {
            dielectrics = Enumerable.Repeat((mm / (names.Count - 1), 4.4, (double?)null, false), names.Count - 1).ToList();
            result.Warnings.Add(none + ": " + Num(mm) + " mm of FR-4 (εr 4.4, tanδ 0.02) split evenly between the copper layers. Set the real stackup.");
        }
        else
        {
            // a value missing from the dielectrics is reported once, not once per layer
            var defaulted = new List<string>();
            if (dielectrics.Any(d => !d.hasEpsilonR)) defaulted.Add("εr (FR-4's 4.4 is used)");
            if (dielectrics.Any(d => d.lossTangent is null)) defaulted.Add("tanδ (0.02 is used)");
            result.Warnings.Add("Stackup from " + from + (defaulted.Count > 0
                ? ", which does not give every " + string.Join(" or ", defaulted) : "") + ". Check it.");
        }
        AddStackup(result.Project, names, dielectrics);
    }

    /// <summary>
    /// Replaces the stackup: the metal layers of names with Dielectric1, ... between them, from
    /// the dielectrics in stack order; a missing tanδ is 0.02.
    /// </summary>
    internal static void AddStackup(AntennaProject project, List<string> names,
        IEnumerable<(double thickness, double epsilonR, double? lossTangent, bool hasEpsilonR)> dielectrics)
    {
        project.Stackup.Clear();
        var d = dielectrics.ToList();
        for (int i = 0; i < names.Count; i++)
        {
            project.Stackup.Add(new StackLayer { Name = names[i], Kind = StackKind.Metal });
            if (i < d.Count)
                project.Stackup.Add(new StackLayer { Name = $"Dielectric{i + 1}", Kind = StackKind.Dielectric,
                    Thickness = Num(Math.Round(d[i].thickness, 4)), EpsilonR = Num(Math.Round(d[i].epsilonR, 4)),
                    LossTangent = Num(Math.Round(d[i].lossTangent ?? 0.02, 5)) });
        }
    }

    /// <summary>
    /// Adds the paths as polygon shapes on the layer. The solver's polygons have no holes, so a
    /// polygon with holes is cut into pieces without them; pieces are numbered when there are several.
    /// </summary>
    public static void AddShapes(AntennaProject project, string layer, PathsD paths, string name)
    {
        var tree = new PolyTreeD();
        Clipper.BooleanOp(ClipType.Union, paths, new PathsD(), tree, FillRule.NonZero, Precision);
        var pieces = new PathsD();
        void Walk(PolyPathD node)
        {
            Split(node.Polygon!, new PathsD(Children(node).Select(h => h.Polygon!)), pieces);
            foreach (var island in Children(node).SelectMany(Children)) Walk(island);
        }
        foreach (var node in Children(tree)) Walk(node);
        int k = 0;
        foreach (var p in pieces)
        {
            var b = Clipper.GetBounds(p);
            project.Shapes.Add(new ShapeDef
            {
                Name = pieces.Count == 1 ? name : name + ++k, Kind = ShapeKind.Polygon, Layer = layer,
                X = Num(b.left), Y = Num(b.top), Rotation = "0",
                Points = string.Join("; ", p.Select(q => Num(q.x - b.left) + ", " + Num(q.y - b.top))),
            });
        }
    }

    private static IEnumerable<PolyPathD> Children(PolyPathBase node) => node.Cast<PolyPathD>();

    /// <summary>
    /// Cuts along the vertical line through the middle hole (by x): every piece of that hole then
    /// opens onto the cut, so each step removes a hole and the recursion ends; cutting in the
    /// middle halves the holes each side, so a plane with many clearances splits quickly.
    /// </summary>
    private static void Split(PathD outer, PathsD holes, PathsD pieces)
    {
        if (holes.Count == 0) { pieces.Add(outer); return; }
        var hb = holes.Select(Clipper.GetBounds).OrderBy(h => h.left + h.right).ElementAt(holes.Count / 2);
        var ob = Clipper.GetBounds(outer);
        double cx = (hb.left + hb.right) / 2;
        foreach (var half in new[] { new RectD(ob.left - 1, ob.top - 1, cx, ob.bottom + 1), new RectD(cx, ob.top - 1, ob.right + 1, ob.bottom + 1) })
        {
            var tree = new PolyTreeD();
            Clipper.BooleanOp(ClipType.Intersection, new PathsD(holes) { outer }, new PathsD { half.AsPath() }, tree, FillRule.EvenOdd, Precision);
            foreach (var node in Children(tree)) Split(node.Polygon!, new PathsD(Children(node).Select(h => h.Polygon!)), pieces);
        }
    }

    /// <summary>
    /// One copper item wound counter-clockwise (its holes the other way). A layer's items are
    /// merged with the non-zero rule, so an item wound the other way, such as a region drawn
    /// clockwise or a mirrored part, would cut a hole where it overlaps other copper.
    /// </summary>
    internal static PathsD Positive(PathsD item) => Clipper.Area(item) < 0 ? Clipper.ReversePaths(item) : item;

    /// <summary>True when the point lies on or inside the paths (even-odd, so holes are outside).</summary>
    internal static bool Inside(PathsD paths, PointD p)
    {
        var results = paths.Select(path => Clipper.PointInPolygon(p, path, Precision)).ToList();
        return results.Contains(PointInPolygonResult.IsOn) || results.Count(r => r == PointInPolygonResult.IsInside) % 2 == 1;
    }

    /// <summary>Removes the vias whose centre lies outside the board (already in project coordinates); no board: none.</summary>
    public static void DropViasOutside(AntennaProject project, PathsD board, List<string> warnings)
    {
        if (board.Count == 0) return;
        int n = project.Vias.RemoveAll(v => !Inside(board, new PointD(double.Parse(v.X, CultureInfo.InvariantCulture), double.Parse(v.Y, CultureInfo.InvariantCulture))));
        if (n > 0) warnings.Add($"{n} via(s) outside the board were left out");
    }

    /// <summary>Adds a non-plated hole for each circle, moved by −ox, −oy; its diameter is the circle's width.</summary>
    public static void AddHoles(AntennaProject project, IEnumerable<PathD> circles, double ox, double oy)
    {
        foreach (var c in circles)
        {
            var b = Clipper.GetBounds(c);
            project.Holes.Add(new HoleDef
            {
                Name = $"Hole{project.Holes.Count + 1}", X = Num((b.left + b.right) / 2 - ox), Y = Num((b.top + b.bottom) / 2 - oy),
                Diameter = Num(Math.Max(b.Width, b.Height)),
            });
        }
    }

    /// <summary>A pin or net name that marks an antenna feed: ANT, ANTENNA, RF or FEED, with an optional IN/OUT/IO suffix or number.</summary>
    public static bool IsFeedPadName(string name) =>
        Regex.IsMatch(name.Trim(), @"^(ANT(ENNA)?|RF|FEED)[_\-. ]?(IN|OUT|IO|ANT|FEED)?\d*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// A pad's rank as the feed, lower is better: 0 for a pin named as a feed, 1 for a non-ground
    /// pin of an AE/ANT part, 2 for a pad on a feed-like net; -1 for none of these. The optional
    /// "/" matches hierarchical net names; the look-ahead keeps "GNDA" from matching "GND", while
    /// "GND_RF" still matches.
    /// </summary>
    internal static int FeedScore(string pin, string? part, string? net) =>
        IsFeedPadName(pin) ? 0
        : Regex.IsMatch(part ?? "", @"^(AE|ANT)\d", RegexOptions.IgnoreCase)
          && !Regex.IsMatch(net ?? "", @"^/?(GND|AGND|DGND|VSS|0V)(?![A-Za-z0-9])", RegexOptions.IgnoreCase) ? 1
        : IsFeedPadName((net ?? "").TrimStart('/')) ? 2 : -1;

    /// <summary>
    /// Sets PlaceFeedAt: a feed at a chosen point, on the topmost layer with copper there (the
    /// copper in project coordinates); refused with a warning where no layer has copper.
    /// </summary>
    public static void RegisterFeedAtPoint(ImportResult result, List<string> names, Dictionary<string, PathsD> copperByLayer) =>
        result.PlaceFeedAt = (x, y, warnings) =>
        {
            int i = names.FindIndex(n => copperByLayer.TryGetValue(n, out var c) && Inside(c, new PointD(x, y)));
            if (i >= 0) return Place(result, names, i, x, y, null, warnings);
            warnings.Add($"No copper at {Num(x)}, {Num(y)} mm: the feed was not moved");
            return false;
        };

    /// <summary>
    /// Registers the pads a feed may be placed on, best first: index i of PlaceFeed is pads[i]. The
    /// leading pads whose label names a feed (a feed-like word, or an AE*/ANT* part) are the
    /// FeedChoices, the rest OtherPads, so the index runs over both as ImportResult.FindFeed counts.
    /// </summary>
    public static void RegisterFeeds(ImportResult result, List<(string name, string layer, double x, double y)> pads,
        List<string> names, Dictionary<string, PathsD> copperByLayer)
    {
        static bool FeedLike(string label) => Regex.Split(label, @"[^A-Za-z0-9_]+")
            .Any(t => IsFeedPadName(t) || Regex.IsMatch(t, @"^(AE|ANT)\d", RegexOptions.IgnoreCase));
        int lead = pads.TakeWhile(p => FeedLike(p.name)).Count();
        result.FeedChoices.AddRange(pads.Take(lead).Select(p => p.name));
        result.OtherPads.AddRange(pads.Skip(lead).Select(p => p.name));
        result.PlaceFeed = (index, warnings) =>
        {
            if (index < 0 || index >= pads.Count || names.IndexOf(pads[index].layer) is var i && i < 0) return false;
            return Place(result, names, i, pads[index].x, pads[index].y, pads[index].name, warnings);
        };
    }

    /// <summary>
    /// The end of a board import, everything moved so the corner ox, oy is 0, 0: the board and
    /// each layer's copper as shapes, the vias (Via1, ...) less those outside the board, the
    /// non-plated holes, and the feed on the best-scoring candidate pad (ties in their order, a
    /// warning naming them), or <paramref name="noFeed"/> without one; then the simulation defaults.
    /// </summary>
    internal static void Finish(ImportResult result, List<string> names, PathsD board, Dictionary<string, PathsD> copperByLayer, double ox, double oy,
        IEnumerable<(PointD at, double diameter, string from, string to)> vias, IEnumerable<(PointD at, double diameter)> unplated,
        IEnumerable<(string label, string layer, PointD at, int score)> candidates,
        string noFeed = "No feed pad found (pin named ANT/RF/FEED, on an AE*/ANT* part, or on an ANT/RF net): add the feed port in 'Feeds & vias'")
    {
        var (project, warnings) = (result.Project, result.Warnings);
        PathsD Translated(PathsD p) => Clipper.TranslatePaths(p, -ox, -oy);
        if (board.Count > 0) AddShapes(project, "Board", Translated(board), "Board");
        var translatedByLayer = new Dictionary<string, PathsD>();
        foreach (var n in names)
            if (copperByLayer.TryGetValue(n, out var paths))
            {
                translatedByLayer[n] = Translated(paths);
                AddShapes(project, n, translatedByLayer[n], n);
            }
        int j = 0;
        foreach (var v in vias)
            project.Vias.Add(new ViaDef
            {
                Name = $"Via{++j}", X = Num(v.at.x - ox), Y = Num(v.at.y - oy), FromLayer = v.from, ToLayer = v.to, Diameter = Num(v.diameter),
            });
        DropViasOutside(project, Translated(board), warnings);
        AddHoles(project, unplated.Select(h => Circle(h.at.x, h.at.y, h.diameter / 2, 32)), ox, oy);

        RegisterFeedAtPoint(result, names, translatedByLayer);
        var ranked = candidates.OrderBy(c => c.score).ToList();
        if (ranked.Count > 0)
        {
            RegisterFeeds(result, ranked.Select(c => (c.label, c.layer, Snap(c.at.x - ox), Snap(c.at.y - oy))).ToList(), names, translatedByLayer);
            result.PlaceFeed!(0, warnings);
            var alternatives = ranked.Where(c => c.score == ranked[0].score).Select(c => c.label).Distinct().ToList();
            if (alternatives.Count > 1)
                warnings.Add("Several feed-like pads (" + string.Join(", ", alternatives.Take(8)) + "); the first one is used");
        }
        else warnings.Add(noFeed);
        project.Simulation = new SimulationSettings { FineResolution = 0.25, FarFieldGHz = 0 };
    }

    /// <summary>
    /// Makes the project's one feed: vertical, from layer i to the next metal layer below (from
    /// the bottom layer, the one above). The older "Feed placed at" line gives way to the new one.
    /// </summary>
    private static bool Place(ImportResult result, List<string> names, int i, double x, double y, string? pad, List<string> warnings)
    {
        if (names.Count < 2) return false;
        int to = i < names.Count - 1 ? i + 1 : i - 1;
        result.Project.Feeds.Clear();
        result.Project.Feeds.Add(new FeedDef
        {
            Name = "Feed1", Mode = FeedMode.Vertical, X = Num(x), Y = Num(y), Layer = names[i], ToLayer = names[to], Impedance = "50",
        });
        warnings.RemoveAll(w => w.StartsWith("Feed placed at", StringComparison.Ordinal));
        warnings.Add($"Feed placed at {Num(x)}, {Num(y)} mm on {names[i]}{(pad != null ? " (" + pad + ")" : "")}, to {names[to]}: check it.");
        return true;
    }
}
