using System.Text.RegularExpressions;
using AntennaCore.Model;
using Clipper2Lib;
using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Altium.Serialization.Readers;
using OriginalCircuit.Eda.Models.Pcb;
using OriginalCircuit.Eda.Primitives;

namespace AntennaCore.Import;

/// <summary>
/// Builds a project from an Altium .PcbDoc board, read through OriginalCircuit: the copper layers
/// with the board's layer stack, the board outline, tracks, arcs, regions and pads on copper, vias
/// with their span, holes and the feed pad.
/// </summary>
public static class AltiumBoardImporter
{
    private const int TopLayer = 1, BottomLayer = 32, MultiLayer = 74;

    /// <summary>Reads the board file and builds the project from it.</summary>
    public static ImportResult ImportFile(string path)
    {
        PcbDocument doc;
        using (var stream = File.OpenRead(path)) doc = new PcbDocReader().Read(stream);
        var project = new AntennaProject
        {
            Name = Path.GetFileNameWithoutExtension(path),
            Description = "Imported from an Altium board (copper, vias, outline)",
        };
        project.Feeds.Clear();
        var result = new ImportResult { Project = project };
        var warnings = result.Warnings;

        // Copper layers top to bottom: the stack's, or without one Top, Bottom and every mid layer
        // (Mid1..Mid30 are ids 2..31) that something is drawn on.
        var stack = doc.LayerStack;
        int first = stack.FindIndex(l => !l.IsDielectric), last = stack.FindLastIndex(l => !l.IsDielectric);
        var ids = first >= 0 ? stack.Where(l => !l.IsDielectric).Select(l => l.Layer).ToList()
            : doc.Tracks.Select(t => t.Layer).Concat(doc.Arcs.Select(a => a.Layer)).Concat(doc.Regions.Select(r => r.Layer))
                .Concat(doc.Pads.Select(p => p.Layer)).Where(l => l is > TopLayer and < BottomLayer)
                .Append(TopLayer).Append(BottomLayer).Distinct().Order().ToList();
        int count = ids.Count;
        var names = Enumerable.Range(0, count).Select(i => i == 0 ? "Top" : i == count - 1 ? "Bottom" : $"Inner{i}").ToList();

        // copper per layer, in board mm
        var drawn = ids.ToDictionary(id => id, _ => new PathsD());
        var cutouts = ids.ToDictionary(id => id, _ => new PathsD());
        void Put(int layer, PathsD paths) { if (drawn.TryGetValue(layer, out var c)) c.AddRange(paths); }
        foreach (var t in doc.Tracks) Put(t.Layer, Stroke([P(t.Start), P(t.End)], Mm(t.Width)));
        foreach (var a in doc.Arcs) Put(a.Layer, Stroke(ArcPoints(a), Mm(a.Width)));
        foreach (var r in doc.Regions)
            if (r.RegionKind == RegionKind.Cutout) { if (cutouts.TryGetValue(r.Layer, out var c)) c.Add(new PathD(r.Points.Select(P))); }
            else Put(r.Layer, [new PathD(r.Points.Select(P))]);
        // A non-plated hole's pad carries no copper.
        foreach (var pad in doc.Pads.Where(p => p.IsPlated || p.HoleSize.Raw == 0))
        {
            // A multi-layer pad has its top size on the top layer, its bottom size on the bottom
            // layer and its middle size on the inner ones; a single-layer pad uses its top size.
            if (pad.Layer != MultiLayer) Put(pad.Layer, PadPaths(pad, pad.SizeTop, pad.ShapeTop));
            else
                for (int i = 0; i < count; i++)
                    Put(ids[i], i == 0 ? PadPaths(pad, pad.SizeTop, pad.ShapeTop)
                        : i == count - 1 ? PadPaths(pad, pad.SizeBottom, pad.ShapeBottom) : PadPaths(pad, pad.SizeMiddle, pad.ShapeMiddle));
        }

        // A via spans its layers and has its land on each; a plated pad hole runs through the board.
        var vias = new List<(PointD at, double diameter, int from, int to)>();
        foreach (var v in doc.Vias)
        {
            // A layer missing from the copper layers is taken as the outer layer on its side.
            int from = Math.Max(0, ids.IndexOf(v.StartLayer)), to = ids.IndexOf(v.EndLayer) is >= 0 and var e ? e : count - 1;
            if (from > to) (from, to) = (to, from);
            var at = P(v.Location);
            vias.Add((at, Mm(v.HoleSize), from, to));
            for (int i = from; i <= to; i++) Put(ids[i], [PcbGeometry.Circle(at.x, at.y, Mm(v.Diameter) / 2, 32)]);
        }
        var unplated = new List<(PointD at, double diameter)>();
        foreach (var pad in doc.Pads.Where(p => p.HoleSize.Raw > 0))
            if (pad.IsPlated) vias.Add((P(pad.Location), Mm(pad.HoleSize), 0, count - 1));
            else unplated.Add((P(pad.Location), Mm(pad.HoleSize)));
        if (unplated.Count > 0) warnings.Add($"{unplated.Count} non-plated hole(s): shown in 3D, but not cut out of the dielectric in the simulation");

        var copperByLayer = new Dictionary<string, PathsD>();
        for (int i = 0; i < count; i++)
        {
            var merged = Clipper.Union(drawn[ids[i]], [], FillRule.NonZero, 4);
            if (cutouts[ids[i]].Count > 0) merged = PcbGeometry.Difference(merged, cutouts[ids[i]]);
            if (merged.Count > 0) copperByLayer[names[i]] = merged;
        }

        var board = doc.BoardOutline.Count >= 3 ? PcbGeometry.BoardRegion([new PathD(doc.BoardOutline.Select(P))]) : [];
        if (board.Count == 0)
        {
            board = PcbGeometry.FallbackBoard([], copperByLayer.Select(u => new CopperItem { Layer = u.Key, Paths = u.Value }),
                vias.Select(v => v.at).ToList());
            warnings.Add(board.Count > 0 ? PcbGeometry.FallbackBoardWarning("the board file", board)
                : "No board shape: the dielectric is missing");
        }
        PcbGeometry.ClipToBoard(copperByLayer, board, warnings);

        // The board's corner becomes 0, 0, as in the other importers.
        var corner = Clipper.GetBounds(board.Count > 0 ? board : new PathsD(copperByLayer.Values.SelectMany(p => p)));
        double ox = corner.left, oy = corner.top;
        PathsD Translated(PathsD p) => Clipper.TranslatePaths(p, -ox, -oy);
        warnings.Add($"Coordinates: x = Altium x − {PcbGeometry.Num(ox)} mm, y = Altium y − {PcbGeometry.Num(oy)} mm (board corner at 0, 0)");

        // The stack: the board's from its first copper layer to its last, else 1.6 mm of FR-4.
        project.Stackup.Clear();
        if (first >= 0)
        {
            int metal = 0, dielectric = 0;
            foreach (var l in stack.Skip(first).Take(last - first + 1))
                project.Stackup.Add(l.IsDielectric
                    ? new StackLayer { Name = l.Name.Length > 0 ? l.Name : $"Dielectric{++dielectric}", Kind = StackKind.Dielectric,
                        Thickness = PcbGeometry.Num(Math.Round(Mm(l.Thickness), 4)), EpsilonR = PcbGeometry.Num(l.DielectricConstant),
                        LossTangent = PcbGeometry.Num(l.LossTangent) }
                    : new StackLayer { Name = names[metal++], Kind = StackKind.Metal });
        }
        else
        {
            warnings.Add("No layer stack in the board file: 1.6 mm of FR-4 (εr 4.4, tanδ 0.02) split evenly between the copper layers. Set the real stackup.");
            for (int i = 0; i < count; i++)
            {
                project.Stackup.Add(new StackLayer { Name = names[i], Kind = StackKind.Metal });
                if (i < count - 1)
                    project.Stackup.Add(new StackLayer { Name = $"Dielectric{i + 1}", Kind = StackKind.Dielectric,
                        Thickness = PcbGeometry.Num(Math.Round(1.6 / (count - 1), 4)), EpsilonR = "4.4", LossTangent = "0.02" });
            }
        }

        if (board.Count > 0) PcbGeometry.AddShapes(project, "Board", Translated(board), "Board");
        var translatedByLayer = new Dictionary<string, PathsD>();
        foreach (var (n, paths) in copperByLayer)
        {
            translatedByLayer[n] = Translated(paths);
            PcbGeometry.AddShapes(project, n, translatedByLayer[n], n);
        }
        int j = 0;
        foreach (var v in vias)
            project.Vias.Add(new ViaDef
            {
                Name = $"Via{++j}", X = PcbGeometry.Num(v.at.x - ox), Y = PcbGeometry.Num(v.at.y - oy),
                FromLayer = names[v.from], ToLayer = names[v.to], Diameter = PcbGeometry.Num(v.diameter),
            });
        PcbGeometry.DropViasOutside(project, Translated(board), warnings);
        PcbGeometry.AddHoles(project, unplated.Select(h => PcbGeometry.Circle(h.at.x, h.at.y, h.diameter / 2, 32)), ox, oy);

        // The feed: a pad on the antenna's feed. Lower score is better: 0 for a pad named as a feed
        // pin, 1 for a non-ground pad of an AE/ANT part, 2 for a pad on a feed-like net; anything
        // else is not a candidate.
        var candidates = new List<(string label, string layer, PointD at, int score)>();
        foreach (var pad in doc.Pads)
        {
            int layer = pad.Layer == MultiLayer ? 0 : ids.IndexOf(pad.Layer);
            if (layer < 0) continue;
            int score = PcbGeometry.IsFeedPadName(pad.Designator) ? 0
                : Regex.IsMatch(pad.Component, @"^(AE|ANT)\d", RegexOptions.IgnoreCase)
                  && !Regex.IsMatch(pad.Net, @"^/?(GND|AGND|DGND|VSS|0V)\b", RegexOptions.IgnoreCase) ? 1
                : pad.Net.Length > 0 && PcbGeometry.IsFeedPadName(pad.Net.TrimStart('/')) ? 2 : -1;
            if (score < 0) continue;
            string label = (pad.Component.Length > 0 ? pad.Component + "." : "pad ") + pad.Designator + (pad.Net.Length > 0 ? " (net " + pad.Net + ")" : "");
            candidates.Add((label, names[layer], P(pad.Location), score));
        }
        PcbGeometry.RegisterFeedAtPoint(result, names, translatedByLayer);
        if (candidates.Count > 0)
        {
            // Best first, so feed 0, the one placed, is the best-scoring pad.
            var ordered = candidates.OrderBy(p => p.score).ToList();
            PcbGeometry.RegisterFeeds(result, ordered.Select(p => (p.label, p.layer, PcbGeometry.Snap(p.at.x - ox), PcbGeometry.Snap(p.at.y - oy))).ToList(),
                names, translatedByLayer);
            result.PlaceFeed!(0, warnings);
            var alternatives = ordered.Where(p => p.score == ordered[0].score).Select(p => p.label).Distinct().ToList();
            if (alternatives.Count > 1)
                warnings.Add("Several feed-like pads (" + string.Join(", ", alternatives.Take(8)) + "); the first one is used");
        }
        else
            warnings.Add("No feed pad found (pin named ANT/RF/FEED, on an AE*/ANT* part, or on an ANT/RF net): add the feed port in 'Feeds & vias'");

        project.Simulation = new SimulationSettings { FineResolution = 0.25, FarFieldGHz = 0 };
        return result;
    }

    // Altium's internal units are 10 000 per mil.
    private static double Mm(Coord c) => c.Raw * 0.0254 / 10000;

    private static PointD P(CoordPoint p) => new(Mm(p.X), Mm(p.Y));

    /// <summary>A line of the given width with round ends, as tracks and arcs are drawn.</summary>
    private static PathsD Stroke(PathD line, double width) =>
        Clipper.InflatePaths([line], width / 2, JoinType.Round, EndType.Round, precision: 4);

    /// <summary>The arc's centre line, counter-clockwise from its start angle to its end angle, in steps of at most 5°.</summary>
    private static PathD ArcPoints(PcbArc a)
    {
        double sweep = ((a.EndAngle - a.StartAngle) % 360 + 360) % 360;
        if (sweep == 0) sweep = 360;
        int n = (int)Math.Ceiling(sweep / 5);
        var c = P(a.Center);
        double r = Mm(a.Radius);
        return new PathD(Enumerable.Range(0, n + 1).Select(i => (a.StartAngle + sweep * i / n) * Math.PI / 180)
            .Select(t => new PointD(c.x + r * Math.Cos(t), c.y + r * Math.Sin(t))));
    }

    /// <summary>
    /// A pad's copper: a rectangle, or for a round pad a circle, or an oval when its sides differ
    /// (a stroke along the longer side), turned by the pad's rotation.
    /// </summary>
    private static PathsD PadPaths(PcbPad pad, CoordPoint size, PadShape shape)
    {
        var c = P(pad.Location);
        double w = Mm(size.X), h = Mm(size.Y);
        if (shape == PadShape.Rectangular) return [PcbGeometry.Rect(c.x, c.y, w, h, pad.Rotation)];
        double half = Math.Abs(w - h) / 2, t = pad.Rotation * Math.PI / 180 + (w >= h ? 0 : Math.PI / 2);
        if (half == 0) return [PcbGeometry.Circle(c.x, c.y, w / 2, 32)];
        var d = new PointD(half * Math.Cos(t), half * Math.Sin(t));
        return Stroke([new PointD(c.x - d.x, c.y - d.y), new PointD(c.x + d.x, c.y + d.y)], Math.Min(w, h));
    }
}
