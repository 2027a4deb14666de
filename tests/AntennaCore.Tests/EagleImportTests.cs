/*
 * Imports one board text as an Eagle file, as a Fusion board file and as a Fusion archive, and
 * checks the shapes, stack, via, hole, feeds and warnings derived from it. Coordinates come back
 * relative to the outline's lower-left corner (10, 20), so a point at (x, y) mm imports at (x −
 * 10, y − 20).
 */
using System.IO.Compression;
using System.Text.Json;
using AntennaCore.Import;
using AntennaCore.Model;

namespace AntennaCore.Tests;

public class EagleImportTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("eagle").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // A 40 × 30 mm two-layer board with its corner at (10, 20): a top patch on signal RF fed by
    // the pad of AE1 (turned 90°), a bottom ground pour with a via, a mounting hole, and ANT2,
    // mirrored to the bottom side and turned.
    private const string Board = """
        <?xml version="1.0" encoding="utf-8"?>
        <!DOCTYPE eagle SYSTEM "eagle.dtd">
        <eagle version="9.6.2"><drawing><board>
        <plain>
        <wire x1="10" y1="20" x2="50" y2="20" width="0" layer="20"/>
        <wire x1="50" y1="20" x2="50" y2="50" width="0" layer="20"/>
        <wire x1="50" y1="50" x2="10" y2="50" width="0" layer="20"/>
        <wire x1="10" y1="50" x2="10" y2="20" width="0" layer="20"/>
        <hole x="14" y="24" drill="3.2"/>
        </plain>
        <libraries><library name="rf"><packages><package name="P">
        <smd name="1" x="1" y="0.5" dx="1" dy="2" layer="1"/>
        </package></packages></library></libraries>
        <designrules name="d"><param name="layerSetup" value="(1*16)"/><param name="mtIsolate" value="0.8mm 0.15mm"/></designrules>
        <elements>
        <element name="AE1" library="rf" package="P" x="30.5" y="29" rot="R90"/>
        <element name="ANT2" library="rf" package="P" x="30" y="30" rot="MR90"/>
        </elements>
        <signals>
        <signal name="RF"><contactref element="AE1" pad="1"/>
        <polygon width="0" layer="1"><vertex x="20" y="30"/><vertex x="40" y="30"/><vertex x="40" y="45"/><vertex x="20" y="45"/></polygon>
        </signal>
        <signal name="GND">
        <polygon width="0.2" layer="16"><vertex x="12" y="22"/><vertex x="48" y="22"/><vertex x="48" y="35" curve="90"/><vertex x="12" y="35"/></polygon>
        <via x="45" y="25" extent="1-16" drill="0.4"/>
        </signal>
        </signals>
        </board></drawing></eagle>
        """;

    /// <summary>
    /// Writes the text into the test directory and returns its path; the project takes its name
    /// from the file name, so "patch.brd" gives "patch".
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void EagleBoardImportsShapesViasHoleFeedAndWarnings()
    {
        var r = PcbImporter.ImportFile(Write("patch.brd", Board));
        var p = r.Project;

        Assert.Equal("patch", p.Name);
        Assert.Equal(["Top", "Dielectric1", "Bottom"], p.Stackup.Select(s => s.Name));
        // The dielectric thickness is the 0.8 mm from mtIsolate. Eagle stores no permittivity, so
        // εr is 4.4 and the warning is a form topic.
        Assert.Equal(("0.8", "4.4"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR));
        Assert.Contains(r.Warnings, w => w.StartsWith("Eagle files do not store") && ImportResult.IsFormTopic(w));
        Assert.Equal(["Board", "Bottom", "Top"], p.Shapes.Select(s => s.Layer).Distinct().Order());
        // ANT2's pad, mirrored into the ground pour, merges with it rather than cutting a hole.
        Assert.Single(p.Shapes, s => s.Layer == "Bottom");

        var via = Assert.Single(p.Vias);
        // The via at (45, 25) imports at (35, 5). It runs Top to Bottom, following its extent of
        // 1-16, and takes the 0.4 mm drill as its diameter.
        Assert.Equal(("35", "5", "Top", "Bottom", "0.4"), (via.X, via.Y, via.FromLayer, via.ToLayer, via.Diameter));
        var hole = Assert.Single(p.Holes);
        // The 3.2 mm mounting hole at (14, 24) lands at (4, 4).
        Assert.Equal(("4", "4"), (hole.X, hole.Y));
        Assert.Contains(r.Warnings, w => w.StartsWith("1 non-plated hole"));

        // AE1's pad (1, 0.5) turned 90° lands at (30, 30), the patch's edge: (20, 10) from the corner.
        Assert.StartsWith("AE1.1 (net RF)", r.FeedChoices[0]);
        var feed = Assert.Single(p.Feeds);
        Assert.Equal(("20", "10", "Top"), (feed.X, feed.Y, feed.Layer));
        // Both elements use the same package pad, so the warning names both candidates, and only
        // the first is placed.
        Assert.Contains(r.Warnings, w => w.StartsWith("Several feed-like pads (AE1.1 (net RF), ANT2.1)"));

        // ANT2 is turned, then flipped left to right: its pad goes to (30.5, 31) on the bottom.
        Assert.True(r.PlaceFeed!(1, r.Warnings));
        Assert.Equal(("20.5", "11", "Bottom"), (p.Feeds[^1].X, p.Feeds[^1].Y, p.Feeds[^1].Layer));
    }

    [Fact]
    public void FusionBoardAndArchiveImportLikeTheEagleBoard()
    {
        // Serializes the imported parts with the project's JSON options, so two imports compare as
        // one string.
        static string Json(ImportResult r) => JsonSerializer.Serialize(
            new object[] { r.Project.Shapes, r.Project.Stackup, r.Project.Vias, r.Project.Holes, r.Project.Feeds, r.FeedChoices }, AntennaProject.JsonOptions);
        string eagle = Json(PcbImporter.ImportFile(Write("patch.brd", Board)));

        var fbrd = PcbImporter.ImportFile(Write("patch.fbrd", Board));
        Assert.Equal(eagle, Json(fbrd));
        // The Fusion file adds a note on the 10 mm shift in x.
        Assert.Contains(fbrd.Warnings, w => w.StartsWith("Coordinates: x = Fusion x − 10 mm"));

        var f3z = Path.Combine(dir, "patch.f3z");
        // The using blocks close the writer and then the archive before the import, so the entry
        // is complete on disk when the importer opens the file.
        using (var zip = ZipFile.Open(f3z, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("design/patch.fbrd").Open()))
            w.Write(Board);
        // The entry sits in a folder inside the archive and still imports like the plain file.
        Assert.Equal(eagle, Json(PcbImporter.ImportFile(f3z)));
    }
}
