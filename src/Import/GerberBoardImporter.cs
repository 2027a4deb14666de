/*
 * Builds an antenna project from a set of Gerber copper, outline and drill files. Import reads the
 * copper layers, collects plated and non-plated holes from the drill files, then finds the board
 * in one of two ways. If a panel of identical boards is detected, it keeps only the bottom-left
 * one. Otherwise it chains the outline into a region, or estimates one. Everything is then shifted
 * so the board corner sits at 0, 0, and the stackup, board, copper, vias, holes and a ranked feed
 * pad are written into the project, with every problem added to the result's warnings.
 */
using System.Text.RegularExpressions;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// Builds an <see cref="AntennaProject"/> from Gerber files (copper layers, board outline)
/// and drill files, with the dielectric stack from the *.gbrjob job file when there is one.
/// Copper layers are ordered by their layer number.
/// </summary>
public static class GerberBoardImporter
{
    /// <summary>
    /// Closed outline lines smaller than this in both width and height count as mouse bites rather
    /// than board edge, in the panel case.
    /// </summary>
    private const double MaxMouseBite = 1.2;
    /// <summary>
    /// In the panel case, only outline lines drawn thinner than this count as edge marks; thicker
    /// lines are ignored.
    /// </summary>
    private const double MaxEdgeLineWidth = 0.3;

    /// <summary>
    /// A zip is loaded as it is, and any other path is replaced by its folder, so picking one file
    /// imports every file beside it.
    /// </summary>
    public static ImportResult ImportFile(string path)
    {
        var source = Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            ? path : Path.GetDirectoryName(Path.GetFullPath(path))!;
        return Import(GerberSet.Load([source]), SuggestedName([source]));
    }

    /// <summary>Name for the project created from these files: the name of the nearest
    /// folder up that is not just a "Gerbers"-style folder, or the zip's name.</summary>
    public static string SuggestedName(IReadOnlyList<string> paths)
    {
        // An empty list gets the same default name that Import uses.
        if (paths.Count == 0) return "Imported Gerber";
        var path = Path.GetFullPath(paths[0]);
        if (File.Exists(path) && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return Path.GetFileNameWithoutExtension(path);
        // For a file, the search starts at the folder that holds it.
        var dir = new DirectoryInfo(Directory.Exists(path) ? path : Path.GetDirectoryName(path)!);
        // Walks up past generic output folders but stops at the root. For example, a file in
        // Patch/gerbers/fab gives "Patch".
        while (dir.Parent is not null
               && Regex.IsMatch(dir.Name, @"^(gerbers?|outputs?|fab|fabrication|cam|production|manufacturing|plots?|gbr)$",
                   RegexOptions.IgnoreCase))
            dir = dir.Parent;
        return dir.Name;
    }

    public static ImportResult Import(GerberSet set, string name = "Imported Gerber")
    {
        var project = new AntennaProject
        {
            Name = name,
            Description = "Imported from Gerber and drill files (copper, vias, outline)",
        };
        // Feeds are cleared so that the only feeds are the ones registered from pads further down.
        project.Feeds.Clear();
        var result = new ImportResult { Project = project };
        var warnings = result.Warnings;

        // Ordering by layer number makes index 0 the top copper and the last index the bottom,
        // matching the names built below.
        var copperFiles = set.Files.Where(f => f.Role == GerberRole.Copper).OrderBy(f => f.Layer).ToList();
        if (copperFiles.Count == 0) throw new InvalidDataException("None of the files is a copper layer: set the role of the copper Gerber files.");
        // Each copper file becomes one named stack layer, so two files claiming the same layer
        // number are rejected.
        var dup = copperFiles.GroupBy(f => f.Layer).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null) throw new InvalidDataException($"Several files are copper layer {dup.Key}: {string.Join(", ", dup.Select(f => f.Name))}");
        // There are at least two metal layers. With 4 files the names are Top, Inner1, Inner2,
        // Bottom; with 1 file they are Top and Bottom, and Bottom gets no copper.
        int count = Math.Max(2, copperFiles.Count);
        var names = Enumerable.Range(0, count).Select(i => i == 0 ? "Top" : i == count - 1 ? "Bottom" : $"Inner{i}").ToList();
        if (copperFiles.Count == 1) warnings.Add("Only one copper layer: an empty Bottom layer is added under the dielectric");

        var images = new GerberImage[copperFiles.Count];
        // Each parallel iteration writes only its own array slot, and warnings are merged
        // afterwards in file order, so their order does not depend on thread timing.
        Parallel.For(0, copperFiles.Count, i => images[i] = GerberReader.Read(copperFiles[i].Text, paint: true));
        var copperByLayer = new Dictionary<string, PathsD>();
        for (int i = 0; i < copperFiles.Count; i++)
        {
            warnings.AddRange(images[i].Warnings.Select(w => copperFiles[i].Name + ": " + w));
            // A layer with no dark copper is left out of the dictionary, and later steps treat it
            // as empty.
            if (images[i].Dark.Count > 0) copperByLayer[names[i]] = images[i].Dark;
            else warnings.Add(copperFiles[i].Name + " draws no copper");
        }

        // ---- drill files ---------------------------------------------------
        var vias = new List<(PointD at, double diameter, string from, string to)>();
        var platedHoles = new List<PointD>();                       // centres of the plated holes
        var unplated = new List<(PointD at, double diameter)>();
        int slots = 0;
        foreach (var f in set.Files.Where(f => f.Role is GerberRole.PlatedDrill or GerberRole.UnplatedDrill))
        {
            bool platedFile = f.Role == GerberRole.PlatedDrill;
            // The Function attribute gives a 1-based layer span. For example, "Plated,1,4" on a
            // 2-layer board becomes from 0 and to 1 after clamping. With no match the holes span
            // every layer.
            var m = f.Function != null ? Regex.Match(f.Function, @"^(?:Non)?Plated,(\d+),(\d+)") : Match.Empty;
            int from = 0, to = count - 1;
            if (m.Success)
            {
                from = Math.Clamp(int.Parse(m.Groups[1].Value) - 1, 0, count - 1);
                to = Math.Clamp(int.Parse(m.Groups[2].Value) - 1, 0, count - 1);
                // The span is swapped if needed so that from never exceeds to.
                if (from > to) (from, to) = (to, from);
            }
            List<(PointD at, double diameter, bool plated)> flashes;
            if (f.IsExcellon)
            {
                var drill = ExcellonReader.Read(f.Text);
                slots += drill.Slots;
                warnings.AddRange(drill.Warnings.Select(w => f.Name + ": " + w));
                // A per-hole plated flag from the Excellon file overrides the file's role; the
                // role only decides holes that carry no flag.
                flashes = drill.Holes.Select(h => (h.At, h.Diameter, h.Plated ?? platedFile)).ToList();
            }
            else
                flashes = GerberReader.Read(f.Text).Flashes.Select(h => (h.At, h.Diameter, platedFile)).ToList();
            foreach (var (at, diameter, plated) in flashes)
            {
                // Non-plated holes never become vias; they are kept apart as holes with their
                // diameter.
                if (!plated) { unplated.Add((at, diameter)); continue; }
                vias.Add((at, diameter, names[from], names[to]));
                platedHoles.Add(at);
            }
        }
        // Slots are only counted for this warning; none of their geometry is imported.
        if (slots > 0) warnings.Add($"{slots} slot(s) (routed or G85) were not imported");
        if (!set.Files.Any(f => f.Role == GerberRole.PlatedDrill))
            warnings.Add("No plated drill file: the board has no vias. Add the drill file if the antenna has ground vias.");

        // ---- board outline + identical panel boards ------------------------
        // Unless a panel is found, everything is on the board.
        Func<PointD, bool> onBoard = _ => true;

        // shapes for the panel search: the non-round flashes, or all flashes and the vias
        // when there are few of them
        var shapes = images.SelectMany(i => i.Flashes).Where(f => !f.Round).Select(f => (at: f.At, diameter: f.Diameter)).ToList();
        // With fewer than 10 non-round flashes there is too little to compare, so every flash and
        // every via is used instead.
        if (shapes.Count < 10) shapes = images.SelectMany(i => i.Flashes).Select(f => (at: f.At, diameter: f.Diameter))
            .Concat(vias.Select(v => (at: v.at, diameter: v.diameter))).ToList();
        // Returns the inner board's rectangle, the board counts and the pitch, or nothing when no
        // repeated pattern is found.
        var panel = PanelDetector.Detect(shapes, copperByLayer.Values);
        PathsD board;
        if (panel is { } panelHit)
        {
            var (inner, nx, ny, dx, dy) = panelHit;
            // The test is half-open: a point exactly on the right or bottom edge is outside, while
            // the left and top edges are inside.
            onBoard = p => p.x >= inner.left && p.x < inner.right && p.y >= inner.top && p.y < inner.bottom;

            // Everything else in the panel is dropped: the copper clipped to the bottom-left
            // board, its vias and holes.
            var rect = new PathsD { new() { new PointD(inner.left, inner.top), new PointD(inner.right, inner.top), new PointD(inner.right, inner.bottom), new PointD(inner.left, inner.bottom) } };
            foreach (var layer in copperByLayer.Keys.ToList())
            {
                // A layer whose copper clips to nothing is removed rather than kept as an empty
                // entry.
                var clipped = PcbGeometry.Intersect(copperByLayer[layer], rect);
                if (clipped.Count > 0) copperByLayer[layer] = clipped;
                else copperByLayer.Remove(layer);
            }
            vias.RemoveAll(v => !onBoard(v.at));
            platedHoles.RemoveAll(p => !onBoard(p));
            unplated.RemoveAll(h => !onBoard(h.at));

            // The outline file still draws the other boards: only the thin lines on this board
            // and its mouse bites are kept.
            var outlinePoints = new List<PointD>();
            var bites = new List<PointD>();
            foreach (var f in set.Files.Where(f => f.Role == GerberRole.Outline))
            {
                var img = GerberReader.Read(f.Text);
                for (int i = 0; i < img.Lines.Count; i++)
                {
                    var points = img.Lines[i];
                    var bound = Clipper.GetBounds(new PathD(points));
                    var centre = new PointD((bound.left + bound.right) / 2, (bound.top + bound.bottom) / 2);
                    // A line that closes on itself within 0.01 and is smaller than MaxMouseBite
                    // both ways is a bite, kept only when its centre is on this board. Otherwise a
                    // thin line adds its on-board points to the outline.
                    if (Math.Abs(points[0].x - points[^1].x) < 0.01 && Math.Abs(points[0].y - points[^1].y) < 0.01
                        && bound.Width < MaxMouseBite && bound.Height < MaxMouseBite)
                    { if (onBoard(centre)) bites.Add(centre); }
                    else if (img.LineWidths[i] < MaxEdgeLineWidth) outlinePoints.AddRange(points.Where(onBoard));
                }
            }
            // Plated holes within 0.05 of a bite centre in both x and y are dropped from vias and
            // from platedHoles alike; only the via count is reported.
            int removedOnBites = vias.RemoveAll(v => bites.Any(b => Math.Abs(b.x - v.at.x) < 0.05 && Math.Abs(b.y - v.at.y) < 0.05));
            platedHoles.RemoveAll(p => bites.Any(b => Math.Abs(b.x - p.x) < 0.05 && Math.Abs(b.y - p.y) < 0.05));
            if (removedOnBites > 0) warnings.Add($"{removedOnBites} plated hole(s) on mouse bites of the panel were left out");

            // the board is the rectangle around its outline marks, its copper (without the pads
            // flashed on its holes), its holes and its mouse bites
            var holeCentres = platedHoles.Concat(unplated.Select(h => h.at)).ToList();
            // Flashed pads that sit on a hole centre, grown by 0.02, are cut from the copper
            // before its points are used, so the hole centre, not its pad, is what bounds the
            // rectangle.
            var ringPads = new PathsD(images.SelectMany(i => i.Flashes)
                .Where(fl => onBoard(fl.At) && holeCentres.Any(h => Math.Abs(h.x - fl.At.x) < 0.01 && Math.Abs(h.y - fl.At.y) < 0.01))
                .Select(fl => PcbGeometry.Rect(fl.At.x, fl.At.y, fl.Diameter + 0.02, fl.Diameter + 0.02, 0)));
            foreach (var copper in copperByLayer.Values)
                outlinePoints.AddRange((ringPads.Count > 0 ? PcbGeometry.Difference(copper, ringPads) : copper).SelectMany(p => p));
            outlinePoints.AddRange(holeCentres);
            outlinePoints.AddRange(bites);
            // A rectangle needs at least two points. It is clipped to the detected cell so it
            // never reaches into a neighbouring board.
            board = outlinePoints.Count >= 2 ? PcbGeometry.Intersect(new PathsD { Rectangle(outlinePoints) }, rect) : new PathsD();

            // Gets the imported board's size, reported in the warning for the user to check.
            var b = Clipper.GetBounds(board);
            warnings.Add($"The files hold a panel of {nx} × {ny} identical boards ({PcbGeometry.Num(dx)} × {PcbGeometry.Num(dy)} mm pitch): " +
                         $"only the bottom-left one is imported. Its shape is taken as the rectangle around its copper, holes and outline marks, " +
                         $"{PcbGeometry.Num(b.Width)} × {PcbGeometry.Num(b.Height)} mm: check it.");
        }
        else
        {
            // outline file(s) -> board region
            var outlines = new List<List<PointD>>();
            foreach (var f in set.Files.Where(f => f.Role == GerberRole.Outline))
            {
                var img = GerberReader.Read(f.Text);
                outlines.AddRange(img.Lines);
                warnings.AddRange(img.Warnings.Select(w => f.Name + ": " + w));
            }
            // Joins the outline pieces into closed loops and counts the pieces that stay open.
            var (closed, open) = PcbGeometry.ChainOutline(outlines);
            board = PcbGeometry.BoardRegion(closed);
            if (board.Count > 0 && open > 0) warnings.Add($"{open} open line(s) in the outline file were left out");
            // No closed outline: the board is estimated from the outline lines, the copper and the plated holes.
            if (board.Count == 0)
            {
                // Falls back to an estimate from the outline lines, the copper and the plated
                // holes; an empty result leaves the project with no dielectric.
                board = PcbGeometry.FallbackBoard(outlines,
                    copperByLayer.Select(u => new CopperItem { Layer = u.Key, Paths = u.Value }), platedHoles);
                warnings.Add(board.Count > 0 ? PcbGeometry.FallbackBoardWarning(outlines.Count > 0 ? "the outline file" : "any file (no outline file)", board)
                    : "No board shape: the dielectric is missing");
            }
        }
        if (unplated.Count > 0) warnings.Add($"{unplated.Count} non-plated hole(s): shown in 3D, but not cut out of the dielectric in the simulation");

        // Trims the copper to the board shape and reports anything cut off into warnings.
        PcbGeometry.ClipToBoard(copperByLayer, board, warnings);

        // origin: the corner of the board, or of the copper when there is no board
        var corner = Clipper.GetBounds(board.Count > 0 ? board : new PathsD(copperByLayer.Values.SelectMany(p => p)));
        double ox = corner.left, oy = corner.top;
        // The board, the copper and the via check all use this one shift; via and hole coordinates
        // subtract the same ox and oy directly.
        PathsD Translated(PathsD p) => Clipper.TranslatePaths(p, -ox, -oy);
        warnings.Add($"Coordinates: x = Gerber x − {PcbGeometry.Num(ox)} mm, y = Gerber y − {PcbGeometry.Num(oy)} mm (board corner at 0, 0)");

        // stackup: from the job file's dielectrics; otherwise FR-4, εr 4.4 and tanδ 0.02,
        // with the total thickness split evenly between the copper layers
        List<(double thickness, double epsilonR, double? lossTangent, bool hasEpsilonR)>? dielectrics = set.Job?.Dielectrics(count);
        if (dielectrics is null)
        {
            // the board thickness from the job file, or 1.6 mm
            double mm = set.Job?.BoardThickness is > 0 ? set.Job.BoardThickness!.Value : 1.6;
            // For example, 1.6 mm over 4 copper layers gives 3 dielectrics of about 0.5333 mm
            // each.
            double layerThickness = mm / (count - 1);
            dielectrics = Enumerable.Repeat((thickness: layerThickness, epsilonR: 4.4,
                lossTangent: (double?)null, hasEpsilonR: false), count - 1).ToList();
            warnings.Add("Gerber files have no layer stack: " + PcbGeometry.Num(mm)
                + " mm of FR-4 (εr 4.4, tanδ 0.02) split evenly between the copper layers. Set the real stackup.");
        }
        else
        {
            // a value missing from the job's dielectric lines is reported once, not once per layer
            var defaulted = new List<string>();
            // Each missing value is named once in the warning, however many layers lack it.
            if (dielectrics.Any(d => !d.hasEpsilonR)) defaulted.Add("εr (FR-4's 4.4 is used)");
            if (dielectrics.Any(d => d.lossTangent is null)) defaulted.Add("tanδ (0.02 is used)");
            warnings.Add("Stackup from the job file" + (defaulted.Count > 0
                ? ", which does not give every " + string.Join(" or ", defaulted) : "") + ". Check it.");
        }
        project.Stackup.Clear();
        // Metal and dielectric layers alternate, Top, Dielectric1, Inner1 and so on down to
        // Bottom. A dielectric list shorter than count − 1 leaves metal layers with no dielectric
        // between them.
        for (int i = 0; i < count; i++)
        {
            project.Stackup.Add(new StackLayer { Name = names[i], Kind = StackKind.Metal });
            if (i < dielectrics.Count)
                project.Stackup.Add(new StackLayer { Name = $"Dielectric{i + 1}", Kind = StackKind.Dielectric,
                    Thickness = PcbGeometry.Num(Math.Round(dielectrics[i].thickness, 4)),
                    EpsilonR = PcbGeometry.Num(Math.Round(dielectrics[i].epsilonR, 4)),
                    LossTangent = PcbGeometry.Num(Math.Round(dielectrics[i].lossTangent ?? 0.02, 5)) });
        }

        // The board shape is added only when one was found or estimated.
        if (board.Count > 0) PcbGeometry.AddShapes(project, "Board", Translated(board), "Board");
        var translatedByLayer = new Dictionary<string, PathsD>();
        // Looping over names keeps the shapes in stack order. translatedByLayer also feeds the
        // feed registration below and holds only layers that have copper.
        foreach (var n in names)
            if (copperByLayer.TryGetValue(n, out var paths))
            {
                translatedByLayer[n] = Translated(paths);
                PcbGeometry.AddShapes(project, n, translatedByLayer[n], n);
            }

        // vias
        int j = 0;
        foreach (var v in vias)
            project.Vias.Add(new ViaDef
            {
                Name = $"Via{++j}", X = PcbGeometry.Num(v.at.x - ox), Y = PcbGeometry.Num(v.at.y - oy),
                FromLayer = v.from, ToLayer = v.to, Diameter = PcbGeometry.Num(v.diameter),
            });
        // vias outside the board shape are dropped
        PcbGeometry.DropViasOutside(project, Translated(board), warnings);
        // non-plated holes
        PcbGeometry.AddHoles(project, unplated.Select(h => PcbGeometry.Circle(h.at.x, h.at.y, h.diameter / 2, 32)), ox, oy);

        // feed: a pad on the antenna's feed
        var candidates = new List<(string label, string layer, PointD at, int score)>();
        // Set once any on-board flash carries a net or part attribute; it picks which of the two
        // no-feed warnings is shown.
        bool sawNets = false;
        for (int i = 0; i < copperFiles.Count; i++)
            foreach (var fl in images[i].Flashes)
            {
                if (fl.Net is null && fl.RefDes is null) continue;
                if (!onBoard(fl.At)) continue;              // a panel board's antenna would make two feeds
                sawNets = true;
                // For example, part AE1, pin 1, pin name FEED and net RF give "AE1.1 FEED (net
                // RF)".
                string label = (fl.RefDes != null ? fl.RefDes + "." + fl.Pin : "pad") + (fl.PinName != null ? " " + fl.PinName : "") + (fl.Net != null ? " (net " + fl.Net + ")" : "");
                // Ranked as the other importers rank pads; anything below 0 is not a candidate.
                int score = PcbGeometry.FeedScore(fl.PinName ?? fl.Pin ?? "", fl.RefDes, fl.Net);
                // Negative scores mark pads that are not feed-like.
                if (score < 0) continue;
                candidates.Add((label, names[i], fl.At, score));
            }
        // This runs whether or not any pad candidate was found.
        PcbGeometry.RegisterFeedAtPoint(result, names, translatedByLayer);
        if (candidates.Count > 0)
        {
            // A lower score is better. OrderBy is stable, so tied pads keep their layer order and
            // then their flash order, and the first registered feed matches best.
            var best = candidates.OrderBy(p => p.score).First();
            PcbGeometry.RegisterFeeds(result, candidates.OrderBy(p => p.score)
                .Select(p => (p.label, p.layer, PcbGeometry.Snap(p.at.x - ox), PcbGeometry.Snap(p.at.y - oy))).ToList(),
                names, translatedByLayer);
            // Places the first feed, which is the best-scoring pad.
            result.PlaceFeed(0, warnings);
            // Only pads tied with the best score are listed, with duplicate labels merged and at
            // most eight shown.
            var alternatives = candidates.Where(p => p.score == best.score).Select(p => p.label).Distinct().ToList();
            if (alternatives.Count > 1)
                warnings.Add("Several feed-like pads (" + string.Join(", ", alternatives.Take(8)) + "); the first one is used");
        }
        else
            warnings.Add(sawNets
                ? "No feed pad found (pin named ANT/RF/FEED, on an AE*/ANT* part, or on an ANT/RF net): add the feed port in 'Feeds & vias'"
                : "The Gerber files have no net or part attributes (X2), so the feed cannot be found: add the feed port in 'Feeds & vias'");

        // The simulation settings are set after everything else and replace whatever the project
        // held.
        project.Simulation = new SimulationSettings { FineResolution = 0.25, FarFieldGHz = 0 };
        return result;
    }

    /// <summary>
    /// Returns the axis-aligned box around the points, corners in order. Min and Max need a
    /// non-empty list, which the caller ensures by requiring at least two points.
    /// </summary>
    private static PathD Rectangle(List<PointD> pts)
    {
        double x0 = pts.Min(p => p.x), x1 = pts.Max(p => p.x), y0 = pts.Min(p => p.y), y1 = pts.Max(p => p.y);
        return new PathD { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };
    }
}
