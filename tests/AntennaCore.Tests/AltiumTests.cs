/*
 * Writes a built antenna model as a footprint library and imports boards into a project, checking
 * both through the one-record-a-line text written and read by the serialization classes. Lengths
 * in that text are raw internal units, so the tests convert expected millimetres or mils before
 * comparing. Each test instance writes into its own temporary directory, which Dispose deletes.
 */
using AntennaCore.Export;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;

namespace AntennaCore.Tests;

public class AltiumTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("altium").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // Altium internal units per mm, as the writer and the stand-in's text use them.
    private static int Raw(double mm) => (int)Math.Round(mm * 393700.78740157484);

    [Fact]
    public void FootprintHoldsOutlinePatchesFeedPadAndViaPad()
    {
        var project = new AntennaProject { Name = "Patch" };
        project.Shapes.AddRange([
            new ShapeDef { Name = "Board", Layer = "Board", Length = "40", Width = "30" },
            new ShapeDef { Name = "Patch", Layer = "Top", Length = "20", Width = "16" },
            new ShapeDef { Name = "Ground", Layer = "Bottom", Length = "40", Width = "30" },
        ]);
        // The project already holds a feed; setting only its x puts it at (5, 0).
        project.Feeds[0].X = "5";
        project.Vias.Add(new ViaDef { X = "-10", Y = "5", Diameter = "0.4" });
        var built = GeometryBuilder.Build(project);
        Assert.True(built.Success, string.Join("; ", built.Errors));
        var path = Path.Combine(dir, "a.PcbLib");
        // The slash in the name becomes an underscore on the COMPONENT line.
        AltiumFootprintWriter.Write(built.Model, "Patch antenna/v2", path);
        var lines = File.ReadAllLines(path);
        Assert.Equal("COMPONENT name=\"Patch antenna_v2\"", lines[1][..(lines[1].IndexOf(" description", StringComparison.Ordinal))]);
        var tracks = lines.Where(l => l.StartsWith("TRACK ")).ToList();
        // One track for each edge of the board outline, all on layer 57, drawn 0.1 mm wide.
        Assert.Equal(4, tracks.Count);
        Assert.All(tracks, t => Assert.StartsWith("TRACK layer=57 ", t));
        // The board's corner (-20, -15) is the footprint's origin.
        Assert.Contains($"TRACK layer=57 start=0,0 end={Raw(40)},0 width={Raw(0.1)}", tracks);
        var regions = lines.Where(l => l.StartsWith("REGION ")).ToList();
        Assert.Equal(["REGION layer=1 kind=Copper", "REGION layer=32 kind=Copper"], regions.Select(r => r[..r.IndexOf(" points", StringComparison.Ordinal)]));
        // The 20 × 16 patch centred on the origin spans (−10, −8) to (10, 8); shifted by (20, 15),
        // its corners run from (10, 7) to (30, 23).
        Assert.Contains($"{Raw(10)},{Raw(7)};{Raw(30)},{Raw(7)};{Raw(30)},{Raw(23)};{Raw(10)},{Raw(23)}", regions[0]);
        var pads = lines.Where(l => l.StartsWith("PAD ")).ToList();
        Assert.Equal(2, pads.Count);
        // The feed at (5, 0) lands at (25, 15) as a surface-mount pad on layer 1.
        Assert.StartsWith($"PAD designator=\"1\" layer=1 location={Raw(25)},{Raw(15)} ", pads[0]);
        Assert.EndsWith("plated=False smd=True", pads[0]);
        // The via becomes a plated pad through all layers (layer 74) at (−10 + 20, 5 + 15) = (10,
        // 20), with a 0.7 mm land around its 0.4 mm hole.
        Assert.StartsWith($"PAD designator=\"2\" layer=74 location={Raw(10)},{Raw(20)} size={Raw(0.7)},{Raw(0.7)},", pads[1]);
        Assert.Contains($" hole={Raw(0.4)} plated=True smd=False", pads[1]);
    }

    // The stand-in's text is in Altium's internal units, 10 000 per mil.
    private static string R(double mil) => ((int)(mil * 10000)).ToString();
    private static string P(double x, double y) => R(x) + "," + R(y);

    /// <summary>
    /// The outline corner (4000, 2000) mil becomes the origin, so a point at (x, y) mil imports at
    /// ((x − 4000) × 0.0254, (y − 2000) × 0.0254) mm.
    /// </summary>
    [Fact]
    public void BoardImportsShapesStackViasHolesAndFeed()
    {
        // The second import below leaves these stack lines out.
        var stack = $"LAYER id=1 name=\"Top Layer\"\nDIELECTRIC name=\"Core\" thickness={R(40)} er=3.66 tand=0.004\nLAYER id=32 name=\"Bottom Layer\"\n";
        var sq = $"{P(40, 40)},{P(40, 40)},{P(40, 40)}";
        // The arc has radius 200 about (4900, 2600) and runs from 180° to 270°, so it ends at
        // (4900, 2400), where the track ends. The last pad has a hole but plated=False.
        var items = $"""
            BOARD outline={P(4000, 2000)};{P(5000, 2000)};{P(5000, 2800)};{P(4000, 2800)}
            TRACK layer=1 start={P(4100, 2400)} end={P(4900, 2400)} width={R(20)}
            ARC layer=1 center={P(4900, 2600)} radius={R(200)} start=180 end=270 width={R(10)}
            TRACK layer=57 start={P(0, 0)} end={P(9000, 9000)} width={R(10)}
            REGION layer=32 kind=Copper points={P(4000, 2000)};{P(4000, 2800)};{P(5000, 2800)};{P(5000, 2000)}
            PAD designator="1" component="AE1" net="RF" layer=1 location={P(4100, 2400)} size={sq} shape=Rectangular,Rectangular,Rectangular hole=0 plated=False smd=True
            PAD designator="2" component="AE1" net="GND" layer=32 location={P(4100, 2300)} size={sq} shape=Round,Round,Round
            PAD designator="" layer=74 location={P(4900, 2700)} size={sq} shape=Round,Round,Round hole={R(40)} plated=False smd=False
            VIA location={P(4600, 2400)} diameter={R(24)} hole={R(12)} from=1 to=32
            """;
        File.WriteAllText(Path.Combine(dir, "a.PcbDoc"), "PcbDoc 1\n" + stack + items);
        var result = PcbImporter.ImportFile(Path.Combine(dir, "a.PcbDoc"));
        var p = result.Project;
        Assert.Equal(["Top", "Core", "Bottom"], p.Stackup.Select(l => l.Name));
        // The 40 mil core is 1.016 mm.
        Assert.Equal(("1.016", "3.66", "0.004"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR, p.Stackup[1].LossTangent));
        // Track, arc, pad and via land join on Top, and the clockwise region with the via land
        // and pad on Bottom; the mechanical track is not copper.
        Assert.Equal([("Board", "Board"), ("Top", "Top"), ("Bottom", "Bottom")], p.Shapes.Select(s => (s.Name, s.Layer)));
        var via = Assert.Single(p.Vias);
        // (600, 400) mil is (15.24, 10.16) mm, and the diameter is the 12 mil hole, 0.3048 mm, not
        // the 24 mil land.
        Assert.Equal(("15.24", "10.16", "Top", "Bottom", "0.3048"), (via.X, via.Y, via.FromLayer, via.ToLayer, via.Diameter));
        var hole = Assert.Single(p.Holes);
        // The unplated pad at (900, 700) mil becomes this hole.
        Assert.Equal(("22.86", "17.78"), (hole.X, hole.Y));
        // The AE1 pad on the RF net is the feed; its ground pin is no candidate.
        var feed = Assert.Single(p.Feeds);
        // The RF pad at (100, 400) mil gives (2.54, 10.16).
        Assert.Equal(("2.54", "10.16", "Top", "Bottom"), (feed.X, feed.Y, feed.Layer, feed.ToLayer));
        Assert.Equal(["AE1.1 (net RF)"], result.FeedChoices.Concat(result.OtherPads));
        Assert.Contains(result.Warnings, w => w.StartsWith("1 non-plated hole(s)"));
        Assert.DoesNotContain(result.Warnings, w => w.StartsWith("No layer stack"));

        File.WriteAllText(Path.Combine(dir, "b.PcbDoc"), "PcbDoc 1\n" + items);
        result = PcbImporter.ImportFile(Path.Combine(dir, "b.PcbDoc"));
        // Without LAYER or DIELECTRIC records, the stack falls back to Top, Dielectric1 and
        // Bottom, with a 1.6 mm dielectric.
        Assert.Equal(["Top", "Dielectric1", "Bottom"], result.Project.Stackup.Select(l => l.Name));
        Assert.Equal("1.6", result.Project.Stackup[1].Thickness);
        Assert.Contains(result.Warnings, w => w.StartsWith("No layer stack") && ImportResult.IsFormTopic(w));
    }
}
