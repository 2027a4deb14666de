using AntennaCore.Export;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;

namespace AntennaCore.Tests;

public class AltiumTests
{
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
        project.Feeds[0].X = "5";
        project.Vias.Add(new ViaDef { X = "-10", Y = "5", Diameter = "0.4" });
        var built = GeometryBuilder.Build(project);
        Assert.True(built.Success, string.Join("; ", built.Errors));
        var path = Path.Combine(Path.GetTempPath(), $"altium-{Guid.NewGuid():N}.PcbLib");
        try
        {
            AltiumFootprintWriter.Write(built.Model, "Patch antenna/v2", path);
            var lines = File.ReadAllLines(path);
            Assert.Equal("COMPONENT name=\"Patch antenna_v2\"", lines[1][..(lines[1].IndexOf(" description", StringComparison.Ordinal))]);
            var tracks = lines.Where(l => l.StartsWith("TRACK ")).ToList();
            Assert.Equal(4, tracks.Count);
            Assert.All(tracks, t => Assert.StartsWith("TRACK layer=57 ", t));
            // The board's corner (-20, -15) is the footprint's origin.
            Assert.Contains($"TRACK layer=57 start=0,0 end={Raw(40)},0 width={Raw(0.1)}", tracks);
            var regions = lines.Where(l => l.StartsWith("REGION ")).ToList();
            Assert.Equal(["REGION layer=1 kind=Copper", "REGION layer=32 kind=Copper"], regions.Select(r => r[..r.IndexOf(" points", StringComparison.Ordinal)]));
            Assert.Contains($"{Raw(10)},{Raw(7)};{Raw(30)},{Raw(7)};{Raw(30)},{Raw(23)};{Raw(10)},{Raw(23)}", regions[0]);
            var pads = lines.Where(l => l.StartsWith("PAD ")).ToList();
            Assert.Equal(2, pads.Count);
            Assert.StartsWith($"PAD designator=\"1\" layer=1 location={Raw(25)},{Raw(15)} ", pads[0]);
            Assert.EndsWith("plated=False smd=True", pads[0]);
            Assert.StartsWith($"PAD designator=\"2\" layer=74 location={Raw(10)},{Raw(20)} size={Raw(0.7)},{Raw(0.7)},", pads[1]);
            Assert.Contains($" hole={Raw(0.4)} plated=True smd=False", pads[1]);
        }
        finally { File.Delete(path); }
    }
}
