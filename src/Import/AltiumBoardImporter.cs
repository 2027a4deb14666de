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
        void Put(int layer, PathsD paths) { if (drawn.TryGetValue(layer, out var c)) c.AddRange(PcbGeometry.Positive(paths)); }
        foreach (var t in doc.Tracks) Put(t.Layer, PcbGeometry.Grow([P(t.Start), P(t.End)], Mm(t.Width) / 2));
        foreach (var a in doc.Arcs) Put(a.Layer, PcbGeometry.Grow(ArcPoints(a), Mm(a.Width) / 2));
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
        var vias = new List<(PointD at, double diameter, string from, string to)>();
        foreach (var v in doc.Vias)
        {
            // A layer missing from the copper layers is taken as the outer layer on its side.
            int from = Math.Max(0, ids.IndexOf(v.StartLayer)), to = ids.IndexOf(v.EndLayer) is >= 0 and var e ? e : count - 1;
            if (from > to) (from, to) = (to, from);
            var at = P(v.Location);
            vias.Add((at, Mm(v.HoleSize), names[from], names[to]));
            for (int i = from; i <= to; i++) Put(ids[i], [PcbGeometry.Circle(at.x, at.y, Mm(v.Diameter) / 2, 32)]);
        }
        var unplated = new List<(PointD at, double diameter)>();
        foreach (var pad in doc.Pads.Where(p => p.HoleSize.Raw > 0))
            if (pad.IsPlated) vias.Add((P(pad.Location), Mm(pad.HoleSize), names[0], names[^1]));
            else unplated.Add((P(pad.Location), Mm(pad.HoleSize)));

        var copperByLayer = new Dictionary<string, PathsD>();
        for (int i = 0; i < count; i++)
        {
            var merged = Clipper.Union(drawn[ids[i]], [], FillRule.NonZero, PcbGeometry.Precision);
            if (cutouts[ids[i]].Count > 0) merged = PcbGeometry.Difference(merged, cutouts[ids[i]]);
            if (merged.Count > 0) copperByLayer[names[i]] = merged;
        }

        // The board's corner becomes 0, 0, as in the other importers.
        var (board, ox, oy) = PcbGeometry.Board(warnings, doc.BoardOutline.Count > 0 ? [[.. doc.BoardOutline.Select(P), P(doc.BoardOutline[0])]] : [],
            copperByLayer, vias.Select(v => v.at), unplated.Count, "the board outline", "the board file");
        warnings.Add($"Coordinates: x = Altium x − {PcbGeometry.Num(ox)} mm, y = Altium y − {PcbGeometry.Num(oy)} mm (board corner at 0, 0)");

        // The stack: the board's from its first copper layer to its last, else 1.6 mm of FR-4.
        if (first >= 0)
        {
            project.Stackup.Clear();
            int metal = 0, dielectric = 0;
            foreach (var l in stack.Skip(first).Take(last - first + 1))
                project.Stackup.Add(l.IsDielectric
                    ? new StackLayer { Name = l.Name.Length > 0 ? l.Name : $"Dielectric{++dielectric}", Kind = StackKind.Dielectric,
                        Thickness = PcbGeometry.Num(Math.Round(Mm(l.Thickness), 4)), EpsilonR = PcbGeometry.Num(l.DielectricConstant),
                        LossTangent = PcbGeometry.Num(l.LossTangent) }
                    : new StackLayer { Name = names[metal++], Kind = StackKind.Metal });
        }
        else PcbGeometry.SetStackup(result, names, null, "", "No layer stack in the board file");

        // The feed: a pad on the antenna's feed.
        var candidates = new List<(string label, string layer, PointD at, int score)>();
        foreach (var pad in doc.Pads)
        {
            int layer = pad.Layer == MultiLayer ? 0 : ids.IndexOf(pad.Layer);
            if (layer < 0) continue;
            int score = PcbGeometry.FeedScore(pad.Designator, pad.Component, pad.Net);
            if (score < 0) continue;
            string label = (pad.Component.Length > 0 ? pad.Component + "." : "pad ") + pad.Designator + (pad.Net.Length > 0 ? " (net " + pad.Net + ")" : "");
            candidates.Add((label, names[layer], P(pad.Location), score));
        }
        PcbGeometry.Finish(result, names, board, copperByLayer, ox, oy, vias, unplated, candidates);
        return result;
    }

    // Altium's internal units are 10 000 per mil.
    private static double Mm(Coord c) => c.Raw * 0.0254 / 10000;

    private static PointD P(CoordPoint p) => new(Mm(p.X), Mm(p.Y));

    /// <summary>The arc's centre line, counter-clockwise from its start angle to its end angle.</summary>
    private static PathD ArcPoints(PcbArc a)
    {
        double sweep = ((a.EndAngle - a.StartAngle) % 360 + 360) % 360;
        return PcbGeometry.Arc(P(a.Center), Mm(a.Radius), a.StartAngle * Math.PI / 180, (sweep == 0 ? 360 : sweep) * Math.PI / 180);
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
        return PcbGeometry.Grow([new PointD(c.x - d.x, c.y - d.y), new PointD(c.x + d.x, c.y + d.y)], Math.Min(w, h) / 2);
    }
}
