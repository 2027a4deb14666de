/*
 * Writes small .kicad_pcb S-expression texts to one file in a temporary folder and checks what
 * PcbImporter.ImportFile makes of them: stackup, shapes, vias, holes, feeds and warnings. The
 * expected coordinates show KiCad's downward y flipped upward and the board's lower-left corner
 * made the origin. Bounds turns each shape's relative points back into absolute extents, so the
 * assertions do not depend on point order or on how a shape was split.
 */
using System.Globalization;
using AntennaCore.Import;
using AntennaCore.Model;

namespace AntennaCore.Tests;

public class KiCadImportTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("kicad").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Write(string text)
    {
        // Every call overwrites the same file, so each test reads only the text it wrote last.
        var path = Path.Combine(dir, "board.kicad_pcb");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Emits one Edge.Cuts segment. The numbers go through the current culture, and the values used
    /// in these tests are integers.
    /// </summary>
    private static string Line(double x0, double y0, double x1, double y1) =>
        $"(gr_line (start {x0} {y0}) (end {x1} {y1}) (stroke (width 0.1) (type default)) (layer \"Edge.Cuts\"))";

    /// <summary>The bounds (left, right, bottom, top) of each shape on a layer, in project coordinates.</summary>
    private static List<(double, double, double, double)> Bounds(ImportResult r, string layer) =>
        r.Project.Shapes.Where(s => s.Layer == layer).Select(s =>
        {
            // Points are stored as "x, y; x, y" relative to the shape's X and Y, so each pair is
            // offset by them; the space left after splitting is accepted by double.Parse.
            var pts = s.Points.Split(';').Select(p => p.Split(',')).Select(p => (x: N(s.X) + N(p[0]), y: N(s.Y) + N(p[1]))).ToList();
            // Rounding to three decimals lets the tuples compare exactly despite floating-point
            // error.
            return (Math.Round(pts.Min(q => q.x), 3), Math.Round(pts.Max(q => q.x), 3), Math.Round(pts.Min(q => q.y), 3), Math.Round(pts.Max(q => q.y), 3));
        }).ToList();

    private static double N(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    [Fact]
    public void TwoLayerBoardImportsStackupShapesViasHoleAndFeed()
    {
        // A 40 × 30 mm board at KiCad (100, 50)..(140, 80); y grows downward in KiCad.
        var path = Write($$"""
            (kicad_pcb (version 20240108) (generator "pcbnew")
              (general (thickness 1.57))
              (layers (0 "F.Cu" signal) (31 "B.Cu" signal) (44 "Edge.Cuts" user))
              (setup (stackup
                (layer "F.Cu" (type "copper") (thickness 0.035))
                (layer "dielectric 1" (type "core") (thickness 1.5) (material "FR4") (epsilon_r 4.3) (loss_tangent 0.015))
                (layer "B.Cu" (type "copper") (thickness 0.035))))
              (net 0 "") (net 1 "GND") (net 2 "/RF_OUT")
              {{Line(100, 50, 140, 50)}} {{Line(140, 80, 140, 50)}} {{Line(140, 80, 100, 80)}} {{Line(100, 80, 100, 50)}}
              (footprint "Ant:Patch" (layer "F.Cu") (at 120 60 90)
                (property "Reference" "AE1" (at 0 0 0) (layer "F.SilkS"))
                (fp_poly (pts (xy 0 -2) (xy 10 -2) (xy 10 2) (xy 0 2)) (stroke (width 0) (type solid)) (fill solid) (layer "F.Cu"))
                (pad "1" smd rect (at -1 0 90) (size 2 1) (layers "F.Cu" "F.Mask") (net 2 "/RF_OUT")))
              (footprint "Hole:M3" (layer "F.Cu") (at 105 55)
                (property "Reference" "H1" (at 0 0 0) (layer "F.SilkS"))
                (pad "" np_thru_hole circle (at 0 0) (size 3 3) (drill 3) (layers "*.Cu" "*.Mask")))
              (via (at 130 75) (size 0.8) (drill 0.4) (layers "F.Cu" "B.Cu") (net 1))
              (zone (net 1) (net_name "GND") (layer "B.Cu")
                (polygon (pts (xy 100 50) (xy 140 50) (xy 140 80) (xy 100 80)))
                (filled_polygon (layer "B.Cu") (pts (xy 100 50) (xy 100 80) (xy 140 80) (xy 140 50))))
            )
            """);
        var r = PcbImporter.ImportFile(path);
        var p = r.Project;

        Assert.Equal(["Top", "Dielectric1", "Bottom"], p.Stackup.Select(l => l.Name));
        // The dielectric takes its 1.5 mm from the stackup, not the 1.57 mm general thickness.
        Assert.Equal(("1.5", "4.3", "0.015"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR, p.Stackup[1].LossTangent));
        Assert.Contains(r.Warnings, w => w.StartsWith("Stackup from the board"));

        // The patch points up from the footprint (turned 90°), so it lies in the upper part of
        // the board, 18..22 × 20..30 mm (its pad 18..20) from the board's lower-left corner: not mirrored.
        Assert.Equal([(0, 40, 0, 30)], Bounds(r, "Board"));
        Assert.Contains((18, 22, 18, 30), Bounds(r, "Top"));
        // The via at (130, 75) with size 0.8 becomes a ring 30 ± 0.4 by 80 − 75 = 5 ± 0.4.
        Assert.Contains((29.6, 30.4, 4.6, 5.4), Bounds(r, "Top"));          // the via's ring
        // The zone's fill is wound against the via's ring, which still merges into it.
        Assert.Equal([(0, 40, 0, 30)], Bounds(r, "Bottom"));

        var via = Assert.Single(p.Vias);
        // The via's diameter is its 0.4 drill, not its 0.8 size.
        Assert.Equal(("30", "5", "Top", "Bottom", "0.4"), (via.X, via.Y, via.FromLayer, via.ToLayer, via.Diameter));
        var hole = Assert.Single(p.Holes);
        // The M3 footprint at (105, 55) gives x 105 − 100 = 5 and y 80 − 55 = 25, with the 3 mm
        // drill as diameter.
        Assert.Equal(("5", "25", "3"), (hole.X, hole.Y, hole.Diameter));
        Assert.Contains(r.Warnings, w => w.StartsWith("1 non-plated hole"));

        // The pad at local (-1, 0) of the turned footprint sits at KiCad (120, 61).
        var feed = Assert.Single(p.Feeds);
        // x 120 − 100 = 20 and y 80 − 61 = 19 mm.
        Assert.Equal(("20", "19", "Top", "Bottom"), (feed.X, feed.Y, feed.Layer, feed.ToLayer));
        Assert.Equal(["AE1.1 (net /RF_OUT)"], r.FeedChoices);
        Assert.Contains(r.Warnings, w => w.StartsWith("Feed placed at 20, 19 mm on Top"));
    }

    [Fact]
    public void BoardWithoutStackupSplitsItsThicknessInStackOrderWithWarning()
    {
        // KiCad 9 numbers B.Cu before the inner layers; the stack is still top to bottom.
        var path = Write("""
            (kicad_pcb (version 20241229) (general (thickness 1.2))
              (layers (0 "F.Cu" signal) (2 "B.Cu" signal) (4 "In1.Cu" signal) (6 "In2.Cu" signal) (25 "Edge.Cuts" user))
              (gr_rect (start 0 0) (end 20 10) (stroke (width 0.05) (type solid)) (fill none) (layer "Edge.Cuts")))
            """);
        var r = PcbImporter.ImportFile(path);
        // The layer numbers 0, 2, 4 and 6 would put B.Cu second, but the stack lists F.Cu, In1,
        // In2 and then B.Cu.
        Assert.Equal(["Top", "Dielectric1", "Inner1", "Dielectric2", "Inner2", "Dielectric3", "Bottom"], r.Project.Stackup.Select(l => l.Name));
        // Without a stackup, the 1.2 mm thickness is split evenly over the three dielectrics: 1.2
        // / 3 = 0.4.
        Assert.All(r.Project.Stackup.Where(l => l.Kind == StackKind.Dielectric), l => Assert.Equal("0.4", l.Thickness));
        var warning = Assert.Single(r.Warnings, w => w.StartsWith("No physical stackup"));
        Assert.True(ImportResult.IsFormTopic(warning));
    }

    [Fact]
    public void FileThatIsNotAnSExpressionIsRefused()
    {
        // Without an opening parenthesis the text is not read as an S-expression.
        var e = Assert.Throws<InvalidDataException>(() => PcbImporter.ImportFile(Write("kicad_pcb (version 20240108)")));
        Assert.Equal("not an S-expression file", e.Message);
    }
}
