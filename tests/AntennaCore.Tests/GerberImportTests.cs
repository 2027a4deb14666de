/*
 * Builds Gerber and Excellon drill text for a two-layer patch board in memory and feeds it to
 * PcbImporter.ImportFile, either packed into a zip or written to a folder next to a job file. It
 * then checks the imported stackup, outline, copper pieces, vias, holes, feed choices and
 * warnings. The x2 switch decides whether file functions and part and net attributes are written,
 * so the same board also tests the job-file path. Board appends one copy of the board text for
 * each offset, which produces a panel. Each instance owns a temporary folder that Dispose deletes
 * with everything in it.
 */
using System.Globalization;
using System.IO.Compression;
using AntennaCore.Import;

namespace AntennaCore.Tests;

public class GerberImportTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("gerber").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Turns millimetres into integer coordinate text for the %FSLAX46Y46 format, which has six
    /// implied decimals: 57.5 becomes "57500000". Rounding first keeps any fraction out of the
    /// text, and the invariant culture keeps locale separators out.
    /// </summary>
    private static string C(double v) => Math.Round(v * 1e6).ToString(CultureInfo.InvariantCulture);
    private static string At(double x, double y) => $"X{C(x)}Y{C(y)}";

    /// <summary>
    /// Only the X2 variant carries the TF.FileFunction attribute; both variants declare absolute
    /// coordinates with leading zeros omitted, four integer and six decimal digits, in millimetres.
    /// </summary>
    private static string Header(bool x2, string function) =>
        (x2 ? $"%TF.FileFunction,{function}*%\n" : "") + "%FSLAX46Y46*%\n%MOMM*%\n";

    /// <summary>A 40 × 30 mm two-layer board with its corner at (100 + dx, 50): a patch with two
    /// feed-like pads (X2 attributes), a ground plane cleared round the non-plated hole, two vias.</summary>
    private static Dictionary<string, string> Board(bool x2, params double[] dxs)
    {
        // The strings accumulate over every offset in dxs, so two offsets put two boards side by
        // side in the same five files.
        string top = "", bottom = "", edge = "", pth = "", npth = "";
        foreach (var dx in dxs)
        {
            double x = 100 + dx;
            // Top copper is a 20 × 15 mm region from (x+10, 57.5) to (x+30, 72.5), then two D10
            // pad flashes. The first pad carries part, pin and net attributes and the second only
            // a net, each closed by %TD. Via pads come next, then a counter-clockwise half-circle
            // arc of radius 2.5 from (x+20, 57.5) to (x+25, 57.5).
            top += $"G01*\nG36*\n{At(x + 10, 57.5)}D02*\n{At(x + 30, 57.5)}D01*\n{At(x + 30, 72.5)}D01*\n{At(x + 10, 72.5)}D01*\n{At(x + 10, 57.5)}D01*\nG37*\n"
                + (x2 ? "%TO.P,AE1,1,ANT*%\n%TO.N,RF*%\n%TO.C,AE1*%\n" : "") + $"D10*\n{At(x + 20, 57.5)}D03*\n%TD*%\n"
                + (x2 ? "%TO.N,/RF_OUT*%\n" : "") + $"{At(x + 25, 57.5)}D03*\n%TD*%\n"
                + $"D11*\n{At(x + 5, 55)}D03*\n{At(x + 35, 55)}D03*\n{At(x + 20, 57.5)}D02*\nG75*\nG03{At(x + 25, 57.5)}I{C(2.5)}J0D01*\n";
            // The bottom plane is a dark region inset 1 mm from the board edge. A 4 mm
            // clear-polarity flash at (x+35, 75) cuts a clearance round the non-plated hole, then
            // polarity returns to dark for the via pads.
            bottom += $"%LPD*%\nG36*\n{At(x + 1, 51)}D02*\n{At(x + 39, 51)}D01*\n{At(x + 39, 79)}D01*\n{At(x + 1, 79)}D01*\n{At(x + 1, 51)}D01*\nG37*\n"
                + $"%LPC*%\nD12*\n{At(x + 35, 75)}D03*\n%LPD*%\nD11*\n{At(x + 5, 55)}D03*\n{At(x + 35, 55)}D03*\n";
            // The four sides are drawn as separate, out-of-order strokes with D02 moves between
            // them, so the importer has to chain segments to close the outline.
            edge += $"{At(x, 50)}D02*\n{At(x + 40, 50)}D01*\n{At(x + 40, 80)}D01*\n{At(x, 80)}D02*\n{At(x, 50)}D01*\n{At(x + 40, 80)}D02*\n{At(x, 80)}D01*\n";
            // The plated drills use decimal-point millimetre coordinates, and for dx 0 the first
            // line is "X105.0Y55.0". They land on the via pads, which is why the test expects vias
            // at (5, 5) and (35, 5).
            pth += $"X{x + 5}.0Y55.0\nX{x + 35}.0Y55.0\n";
            // The non-plated coordinates are written without a decimal point, so the importer
            // reads them by the header's zero mode. The second line adds a G85 slot from x+10 to
            // x+12, which the importer reports as skipped.
            npth += $"X{x + 35}Y075\nX{x + 10}Y075G85X{x + 12}Y075\n";
        }
        // Both copper files share this aperture list: D10 is a 1 mm square with an SMD pad
        // attribute that %TD ends before D11, D11 is the 0.6 mm via pad and D12 is the 4 mm
        // clearance.
        string aps = "%TA.AperFunction,SMDPad,CuDef*%\n%ADD10R,1.000000X1.000000*%\n%TD*%\n%ADD11C,0.600000*%\n%ADD12C,4.000000*%\n";
        return new()
        {
            ["board-F_Cu.gbr"] = Header(x2, "Copper,L1,Top") + aps + top + "M02*\n",
            ["board-B_Cu.gbr"] = Header(x2, "Copper,L2,Bot") + aps + bottom + "M02*\n",
            ["board-Edge_Cuts.gbr"] = Header(x2, "Profile,NP") + "%ADD10C,0.100000*%\nD10*\n" + edge + "M02*\n",
            ["board-PTH.drl"] = "M48\n" + (x2 ? "; #@! TF.FileFunction,Plated,1,2,PTH\n" : "")
                + "METRIC,TZ\n; #@! TA.AperFunction,Plated,PTH,ViaDrill\nT1C0.300\n%\nG90\nG05\nT1\n" + pth + "M30\n",
            ["board-NPTH.drl"] = "M48\n" + (x2 ? "; #@! TF.FileFunction,NonPlated,1,2,NPTH\n" : "") + "METRIC,LZ\nT1C3.000\n%\nT1\n" + npth + "M30\n",
        };
    }

    /// <summary>
    /// Disposing each StreamWriter flushes its entry, and the archive opened with using var is
    /// closed when the method returns, so the zip is complete before anyone reads it.
    /// </summary>
    private string Zip(string name, Dictionary<string, string> files)
    {
        string path = Path.Combine(dir, name + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (n, text) in files)
            using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write(text);
        return path;
    }

    [Fact]
    public void ZipImportsStackupBoardCopperViasHoleAndFeed_AndAFolderTakesTheJobStackup()
    {
        // The project name comes from the zip's file name, as the next assertion shows.
        var r = PcbImporter.ImportFile(Zip("patch", Board(true, 0)));
        var p = r.Project;
        Assert.Equal("patch", p.Name);
        Assert.Equal(["Top", "Dielectric1", "Bottom"], p.Stackup.Select(s => s.Name));
        // Neither the Gerber files nor a job file give a stackup here, so the defaults apply, and
        // a warning further down says so.
        Assert.Equal(("1.6", "4.4", "0.02"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR, p.Stackup[1].LossTangent));
        var board = Assert.Single(p.Shapes, s => s.Layer == "Board");
        // The outline moves from Gerber (100, 50) to the origin. The corners are sorted before
        // comparing because their order in Points is not fixed.
        Assert.Equal(("0", "0", "0, 0; 0, 30; 40, 0; 40, 30"), (board.X, board.Y, string.Join("; ", board.Points.Split("; ").Order())));
        Assert.Contains(p.Shapes, s => s.Layer == "Top");
        // the plane's clearance is a hole, so the plane comes in pieces without holes
        Assert.True(p.Shapes.Count(s => s.Layer == "Bottom") > 1);
        // Each plated drill becomes a via from Top to Bottom with the 0.3 mm tool diameter,
        // shifted by (−100, −50): Gerber (105, 55) becomes (5, 5).
        Assert.Equal(["5,5,Top,Bottom,0.3", "35,5,Top,Bottom,0.3"], p.Vias.Select(v => $"{v.X},{v.Y},{v.FromLayer},{v.ToLayer},{v.Diameter}"));
        var hole = Assert.Single(p.Holes);
        // The non-plated hole at Gerber (135, 75) lands at (35, 25) after the same shift.
        Assert.Equal(("35", "25", "3"), (hole.X, hole.Y, hole.Diameter));
        var feed = Assert.Single(p.Feeds);
        // The first feed choice, the attributed pad at Gerber (120, 57.5), becomes (20, 7.5) and
        // is fed from Top to Bottom.
        Assert.Equal(("20", "7.5", "Top", "Bottom"), (feed.X, feed.Y, feed.Layer, feed.ToLayer));
        Assert.Equal(["AE1.1 ANT (net RF)", "pad (net /RF_OUT)"], r.FeedChoices);
        Assert.Contains(r.Warnings, w => w.StartsWith("Feed placed at 20, 7.5 mm on Top (AE1.1 ANT (net RF)), to Bottom"));
        Assert.Contains("1 slot(s) (routed or G85) were not imported", r.Warnings);
        Assert.Contains(r.Warnings, w => w.StartsWith("1 non-plated hole(s)"));
        Assert.Contains(r.Warnings, w => w.StartsWith("Gerber files have no layer stack: 1.6 mm"));
        Assert.Contains("Coordinates: x = Gerber x − 100 mm, y = Gerber y − 50 mm (board corner at 0, 0)", r.Warnings);

        // in a folder without X2 file functions the roles come from the job's file list
        var folder = Directory.CreateDirectory(Path.Combine(dir, "Patch", "gerbers")).FullName;
        // The files go in without X2 attributes, and their names get an "x" prefix to match the
        // Path entries listed in the job's FilesAttributes.
        foreach (var (n, text) in Board(false, 0)) File.WriteAllText(Path.Combine(folder, n.Replace("board-", "x")), text);
        File.WriteAllText(Path.Combine(folder, "x.gbrjob"), """
            { "GeneralSpecs": { "BoardThickness": 0.8 },
              "FilesAttributes": [ { "Path": "xF_Cu.gbr", "FileFunction": "Copper,L1,Top" }, { "Path": "xB_Cu.gbr", "FileFunction": "Copper,L2,Bot" },
                { "Path": "xEdge_Cuts.gbr", "FileFunction": "Profile,NP" }, { "Path": "xPTH.drl", "FileFunction": "Plated,1,2,PTH" },
                { "Path": "xNPTH.drl", "FileFunction": "NonPlated,1,2,NPTH" } ],
              "MaterialStackup": [ { "Type": "Copper", "Thickness": 0.035 }, { "Type": "Dielectric", "Thickness": 0.5, "DielectricConstant": 3 },
                { "Type": "Dielectric", "Thickness": 0.3, "DielectricConstant": 6 }, { "Type": "Copper", "Thickness": 0.035 } ] }
            """);
        // The expected name "Patch" is that of the folder holding the gerbers folder, not the job
        // file's name.
        var j = PcbImporter.ImportFile(Path.Combine(folder, "x.gbrjob"));
        Assert.Equal("Patch", j.Project.Name);
        // two sheets in series: 0.8 / (0.5 / 3 + 0.3 / 6) = 3.6923
        Assert.Equal(("0.8", "3.6923", "0.02"), (j.Project.Stackup[1].Thickness, j.Project.Stackup[1].EpsilonR, j.Project.Stackup[1].LossTangent));
        Assert.Contains("Stackup from the job file, which does not give every tanδ (0.02 is used). Check it.", j.Warnings);
        // The drill roles come only from the job file here, yet both vias and the hole are still
        // found.
        Assert.Equal(2, j.Project.Vias.Count);
        Assert.Single(j.Project.Holes);
        Assert.Contains(j.Warnings, w => w.StartsWith("The Gerber files have no net or part attributes (X2)"));
    }

    [Fact]
    public void PanelOfTwoBoardsImportsOne()
    {
        // The second board sits 45 mm to the right, which gives a 45 mm pitch for a 40 mm wide
        // board.
        var r = PcbImporter.ImportFile(Zip("panel", Board(false, 0, 45)));
        var p = r.Project;
        Assert.Contains(r.Warnings, w => w.StartsWith("The files hold a panel of 2 × 1 identical boards (45 × "));
        var b = Assert.Single(p.Shapes, s => s.Layer == "Board");
        Assert.Equal("0, 0; 0, 30; 40, 0; 40, 30", string.Join("; ", b.Points.Split("; ").Order()));
        // Only one board is kept, and its vias have the same project coordinates as on a single
        // board.
        Assert.Equal(["5,5", "35,5"], p.Vias.Select(v => v.X + "," + v.Y));
        Assert.Equal("35", Assert.Single(p.Holes).X);
    }

    [Fact]
    public void SetWithoutCopperIsRefused_AndTheFeedMovesToAnotherPadOrPoint()
    {
        var files = Board(true, 0);
        // A set holding only the outline has no copper layer, so the import throws.
        var e = Assert.Throws<InvalidDataException>(() => PcbImporter.ImportFile(Zip("bare", new() { ["board-Edge_Cuts.gbr"] = files["board-Edge_Cuts.gbr"] })));
        Assert.Equal("None of the files is a copper layer: set the role of the copper Gerber files.", e.Message);

        var r = PcbImporter.ImportFile(Zip("patch", files));
        var warnings = new List<string>(r.Warnings);
        // FindFeed picks the choice whose label mentions RF_OUT, and PlaceFeed moves the feed onto
        // that pad: Gerber (125, 57.5) becomes (25, 7.5).
        Assert.True(r.PlaceFeed!(r.FindFeed("RF_OUT"), warnings));
        Assert.Equal(("25", "7.5", "Top"), (r.Project.Feeds[0].X, r.Project.Feeds[0].Y, r.Project.Feeds[0].Layer));
        // With two feed choices, index 2 is past the end and the call returns false.
        Assert.False(r.PlaceFeed(2, warnings));
        // a point only the ground plane covers: fed from the bottom against the layer above
        Assert.True(r.PlaceFeedAt!(2, 28, warnings));
        var f = Assert.Single(r.Project.Feeds);
        Assert.Equal(("2", "28", "Bottom", "Top"), (f.X, f.Y, f.Layer, f.ToLayer));
        Assert.Equal("Feed placed at 2, 28 mm on Bottom, to Top: check it.", Assert.Single(warnings, w => w.StartsWith("Feed placed at")));
        // (0.2, 0.2) falls in the 1 mm margin that no copper covers, so the call is refused and
        // leaves the earlier feed in place.
        Assert.False(r.PlaceFeedAt(0.2, 0.2, warnings));
        Assert.Contains("No copper at 0.2, 0.2 mm: the feed was not moved", warnings);
        Assert.Equal("2", r.Project.Feeds[0].X);
    }
}
