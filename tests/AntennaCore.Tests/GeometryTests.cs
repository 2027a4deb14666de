/*
 * Builds the geometric model from a project's text fields, checking stack heights, shape outlines,
 * feeds, vias and volumes against worked numbers. Also checks shapes linked through parameters and
 * the errors reported for bad fields. Rectangles are centred on their X and Y, and rotation turns
 * a shape about that point.
 */
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.Tests;

public class GeometryTests
{
    [Fact]
    public void LinkedRectanglesKeepTouchingWhenTheFirstGrows()
    {
        var p = new AntennaProject { Feeds = [] };
        p.Shapes.Add(new ShapeDef { Name = "Rectangle", Length = "10", Width = "4" });
        // The first rectangle spans x from −5 to 5; the second, 5 wide and centred at 7.5, spans 5
        // to 10, so their edges meet at x = 5.
        p.Shapes.Add(new ShapeDef { Name = "Rectangle2", X = "7.5", Y = "1", Length = "5", Width = "2" });
        var links = ShapeParameters.FindLinks(p, p.Shapes);
        Assert.Single(links);
        // Turns both sizes into parameters tied by the link. R_L = 16 widens the first rectangle
        // to span −8 to 8, and the second must then start at 8, still centred on y = 1.
        ShapeParameters.Apply(p, ShapeParameters.Propose(p, p.Shapes, new HashSet<ShapeDimension> { ShapeDimension.Size }, links), links);
        p.Parameters.Single(x => x.Name == "R_L").Expression = "16";

        var r = GeometryBuilder.Build(p);
        Assert.True(r.Success, string.Join("\n", r.Errors));
        Bounds a = r.Model.Shapes[0].Bounds, b = r.Model.Shapes[1].Bounds;
        Assert.Equal(8, a.MaxX, 9);
        Assert.Equal(a.MaxX, b.MinX, 9);
        Assert.Equal(1, (b.MinY + b.MaxY) / 2, 9);
    }

    [Fact]
    public void BuildsShapesStackFeedViaAndVolumes()
    {
        var p = new AntennaProject
        {
            Parameters = [new() { Name = "h", Expression = "1.6mm" }],
            Stackup =
            [
                new() { Name = "Top", Kind = StackKind.Metal },
                new() { Name = "Core", Kind = StackKind.Dielectric, Thickness = "h", EpsilonR = "4.4", LossTangent = "0.02" },
                new() { Name = "Inner", Kind = StackKind.Metal },
                new() { Name = "Prepreg", Kind = StackKind.Dielectric, Thickness = "0.2" },
                new() { Name = "Bottom", Kind = StackKind.Metal },
            ],
            Shapes =
            [
                new() { Name = "Outline", Layer = "Board", Length = "30", Width = "20" },
                new() { Name = "Patch", X = "1", Y = "2", Length = "10", Width = "4", Rotation = "90" },
                new() { Name = "Disc", Kind = ShapeKind.Circle, Layer = "Bottom", X = "5", Y = "5", Radius = "3" },
                new() { Name = "Snake", Kind = ShapeKind.Meander, Length = "5", Width = "0.5", Pitch = "2", Folds = "3" },
                new() { Name = "Tri", Kind = ShapeKind.Polygon, X = "10", Points = "0, 0; 4, 0; 0, 3", Rotation = "90" },
            ],
            Feeds = [new() { X = "1", Y = "2", ToLayer = "Inner", Impedance = "h * 25" }],
            Vias = [new() { X = "-3", Y = "4", Diameter = "12mil" }],
            Volumes =
            [
                new() { Name = "Case", Length = "10", Width = "8", Z = "-1", Height = "6", Wall = "1" },
                new() { Name = "Off", Enabled = false },
            ],
        };
        var r = GeometryBuilder.Build(p);
        Assert.True(r.Success, string.Join("\n", r.Errors));
        var m = r.Model;

        // Metal layers have no thickness, and z counts up from Bottom at 0: the 0.2 prepreg
        // reaches Inner at 0.2, and the 1.6 core reaches Top at 1.8.
        Assert.Equal([1.8, 0.2, 0.2, 0, 0], m.Layers.Select(l => Math.Round(l.ZBottom, 9)));
        Assert.Equal([1.8, 1.8, 0.2, 0.2, 0], m.Layers.Select(l => Math.Round(l.ZTop, 9)));
        Assert.Equal([0, 1, 2], m.MetalLayers.Select(l => l.MetalIndex));
        Assert.Equal(4.4, m.Layers[1].EpsilonR);

        Assert.Equal(new Bounds(-15, -10, 15, 10), m.On("Board").Single().Bounds);
        var patch = m.Shapes[1];
        Assert.True(patch.IsAxisRect);
        // Unturned, the 10 × 4 patch at (1, 2) spans x −4 to 6 and y 0 to 4; turned 90° about (1,
        // 2), it spans x −1 to 3 and y −3 to 7.
        Assert.Equal(new Bounds(-1, -3, 3, 7), patch.Bounds);
        Assert.Equal(new Point2(1, 2), patch.Origin);
        Assert.All(m.On("Bottom").Single().Polygon, q => Assert.Equal(3, Math.Sqrt((q.X - 5) * (q.X - 5) + (q.Y - 5) * (q.Y - 5)), 6));
        // The bounds reach 0.25, half the 0.5 width, beyond 0 to 6 in x and 0 to 5 in y.
        Assert.Equal(new Bounds(-0.25, -0.25, 6.25, 5.25), m.Shapes[3].Bounds);
        // Each point is turned 90° and then moved to x = 10: (4, 0) goes to (0, 4) and then (10,
        // 4), and (0, 3) goes to (−3, 0) and then (7, 0).
        Assert.Equal([new(10, 0), new(10, 4), new(7, 0)], m.Shapes[4].Polygon);

        // Mirroring the meander left-right about its origin must give the mirror image of its outline.
        Assert.True(Transform.Mirror(p.Shapes[3], true, 0));
        Assert.Equal(new Bounds(-6.25, -0.25, 0.25, 5.25), GeometryBuilder.Build(p).Model!.Shapes[3].Bounds);

        var f = m.Feeds.Single();
        // Start equals stop, from Top at 1.8 down to Inner at 0.2; the impedance h × 25 with h =
        // 1.6 is 40.
        Assert.Equal((new Point2(1, 2), new Point2(1, 2), 1.8, 0.2, 40.0), (f.Start, f.Stop, f.Z1, f.Z2, f.Impedance));
        var v = m.Vias.Single();
        // This via, with no layers given, spans 1.8 to 0, and 12 mil is 0.3048 mm.
        Assert.Equal((new Point2(-3, 4), 1.8, 0.0), (v.Position, v.Z1, v.Z2));
        Assert.Equal(0.3048, v.Diameter, 9);

        var box = m.Volumes.Single();
        // The disabled volume is not built. The 10 × 8 × 6 case with 1 mm walls becomes six boxes
        // whose volume is 480 − 8 × 6 × 4 = 288, the outer box less the hollow.
        Assert.Equal(6, box.Boxes.Count);
        Assert.Equal(new Box3(-5, -4, -1, 5, 4, 5), box.OutlineBoxes.Single());
        Assert.Equal(10 * 8 * 6 - 8 * 6 * 4, box.Boxes.Sum(b => (b.MaxX - b.MinX) * (b.MaxY - b.MinY) * (b.MaxZ - b.MinZ)), 9);
    }

    [Fact]
    public void ReportsBadFieldsAndUnknownLayers()
    {
        // Each bad field gives its own error. Shapes A and B are left out while C builds, and the
        // via fails twice: on its layer, and on the parameter w, which fails itself.
        var p = new AntennaProject
        {
            Parameters = [new() { Name = "w", Expression = "2 *" }],
            Shapes =
            [
                new() { Name = "A", Length = "3 +" },
                new() { Name = "B", Layer = "Topp" },
                new() { Name = "C" },
            ],
            Vias = [new() { Name = "V", ToLayer = "Nowhere", Diameter = "w" }],
        };
        var r = GeometryBuilder.Build(p);
        Assert.False(r.Success);
        Assert.Equal(["C"], r.Model!.Shapes.Select(s => s.Name));
        // Parameter errors come first, then shape errors, then via errors.
        Assert.Equal(5, r.Errors.Count);
        Assert.StartsWith("Parameter \"w\": ", r.Errors[0]);
        Assert.StartsWith("Shape \"A\", Length: ", r.Errors[1]);
        Assert.Equal("Shape \"B\", Layer: no stack layer is named \"Topp\"", r.Errors[2]);
        Assert.Equal("Via \"V\", ToLayer: no stack layer is named \"Nowhere\"", r.Errors[3]);
        Assert.StartsWith("Via \"V\", Diameter: ", r.Errors[4]);

        // With no stack and nothing else buildable there is no model at all.
        var empty = GeometryBuilder.Build(new AntennaProject { Stackup = [], Feeds = [], Shapes = [new()] });
        Assert.Null(empty.Model);
        Assert.Single(empty.Errors);
    }
}
