/*
 * Unit tests of the project model that need no simulator. They cover length units and pasted
 * parameter tables, and turning shape fields into parameters while links keep neighbouring shapes
 * touching. They also cover rotate and mirror rewrites, the arrange helpers, accuracy presets that
 * survive JSON, and stored results that round-trip through the project document and throw when
 * damaged.
 */
using System.Numerics;
using System.Text.Json;
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Tests;

public class ModelTests
{
    [Fact]
    public void LengthUnitsConvertFormatAndReadSuffixes()
    {
        Assert.Equal(25.4, LengthUnit.Inch.ToMm(1));
        // 1 mm is 1 / 25.4 = 0.03937 in, shown as 0.0394.
        Assert.Equal("0.0394 in", LengthUnit.Inch.Format(1));
        // 1 mm is 39.37 mil, shown as 39.4 without the unit.
        Assert.Equal("39.4", LengthUnit.Mil.Format(1, withSymbol: false));
        // Suffixes are matched without case and may be plural; the factor is millimetres per unit.
        Assert.True(LengthUnits.TryFactorOfSuffix("MILS", out var f) && f == 0.0254);
        Assert.False(LengthUnits.TryFactorOfSuffix("m", out _));
    }

    [Fact]
    public void PastedTableAddsUpdatesAndSkipsJunk()
    {
        var p = new AntennaProject { Parameters = [new() { Name = "L", Expression = "5" }] };
        // The result is one update and three additions. The header row and "see: below" are
        // skipped, and tab, colon, equals and space all separate names from values. 1.2 cm becomes
        // 12, 20 mil becomes 0.508, the decimal comma in 0,5 gives 0.5, and 1 in becomes 25.4.
        Assert.Equal((1, 3), ParameterTable.Apply(p, "Parameter\tValue\r\nL: 1.2cm\nW = 20 mil\nH\t0,5\nsee: below\nG 1in\n"));
        Assert.Equal(["L=12", "W=0.508", "H=0.5", "G=25.4"], p.Parameters.Select(q => q.Name + "=" + q.Expression));
    }

    [Fact]
    public void ShapeFieldsBecomeParametersAndLinkedShapesStayTouching()
    {
        var a = new ShapeDef { Name = "Rectangle", Length = "20", Width = "4" };
        var b = new ShapeDef { Name = "Rectangle2", X = "12", Y = "1", Length = "4", Width = "2" };
        var p = new AntennaProject { Shapes = [a, b], Parameters = [new() { Name = "r_l", Expression = "1" }] };
        var link = new ShapeLink(b, a, true, 1, 1);
        var items = ShapeParameters.Propose(p, p.Shapes, new HashSet<ShapeDimension> { ShapeDimension.Position, ShapeDimension.Size }, [link]);
        // The linked shape's position is left to the link; names clash whatever their case.
        Assert.Equal(["R_X", "R_Y", "R_L2", "R_W", "R2_L", "R2_W"], items.Select(i => i.Name));
        // Check returns null when every proposed name is acceptable, and otherwise a message.
        Assert.Null(ShapeParameters.Check(p, items));
        items[0].Name = "2x";
        Assert.Contains("not a valid name", ShapeParameters.Check(p, items));
        items[0].Name = "R_W";
        Assert.Equal("R_W is used twice.", ShapeParameters.Check(p, items));
        items[0].Name = "R_l";
        Assert.Equal("R_l is already a parameter.", ShapeParameters.Check(p, items));
        items[0].Name = "R_X";

        ShapeParameters.Apply(p, items, [link]);
        // b's X now follows a: 0 + 20/2 + 4/2 = 12, its old value. Its Y keeps the offset of 1
        // from a's Y.
        Assert.Equal(("R_X + R_L2/2 + R2_L/2", "R_Y + 1", "R2_L"), (b.X, b.Y, b.Length));
        var scope = new ParameterScope(p.Parameters.Select(q => KeyValuePair.Create(q.Name, q.Expression)));
        Assert.Equal((12.0, 1.0), (scope.Eval(b.X), scope.Eval(b.Y)));

        // A quarter-turned neighbour runs its length along y; a formula is halved when evaluated.
        var turned = new ShapeDef { X = "3", Y = "w + 1", Length = "20", Rotation = "-90" };
        // The turned shape's length of 20 runs along y, so half of it, 10, comes off its y
        // together with half the other shape's width.
        Assert.Equal([("X", "3 - 1"), ("Y", "(w + 1) - 10 - (a+b)/2")],
            ShapeParameters.LinkFormulas(new ShapeLink(new ShapeDef { Width = "a+b" }, turned, false, -1, -1)));

        // With Rotation chosen the link still sees the quarter-turn: the width runs along x.
        var q = new AntennaProject { Feeds = [], Shapes = [new() { Length = "20", Width = "4" },
            new() { Name = "Rectangle3", X = "11", Y = "1", Length = "4", Width = "2", Rotation = "90" }] };
        // FindLinks sees the shapes touch: the first ends at x = 10, and the turned second, whose
        // width of 2 runs along x, begins at 11 − 1 = 10.
        var links = ShapeParameters.FindLinks(q, q.Shapes);
        ShapeParameters.Apply(q, ShapeParameters.Propose(q, q.Shapes,
            new HashSet<ShapeDimension> { ShapeDimension.Size, ShapeDimension.Rotation }, links), links);
        // The X formula uses R3_W because the quarter-turn puts the width along x, even though
        // Rotation is now a parameter.
        Assert.Equal(("0 + R_L/2 + R3_W/2", "R3_ROT"), (q.Shapes[1].X, q.Shapes[1].Rotation));
        q.Parameters.Single(x => x.Name == "R3_L").Expression = "6";
        var built = GeometryBuilder.Build(q).Model!.Shapes;
        // After R3_L changes, the built shapes still touch: the first's right edge equals the
        // second's left edge to nine decimals.
        Assert.Equal(built[0].Bounds.MaxX, built[1].Bounds.MinX, 9);
    }

    [Fact]
    public void RotateAndMirrorRewriteShapesButRefuseExpressions()
    {
        var rect = new ShapeDef { X = "10", Rotation = "30" };
        Assert.True(Transform.Rotate(rect, 90, 0, 0));
        // A 90° turn about the origin takes (10, 0) to (0, 10) and adds 90 to the rotation: 30 +
        // 90 = 120.
        Assert.Equal(("0", "10", "120"), (rect.X, rect.Y, rect.Rotation));
        var poly = new ShapeDef { Kind = ShapeKind.Polygon, X = "1", Y = "1", Points = "1, 0; 0, 2" };
        Assert.True(Transform.Rotate(poly, 90, 1, 1) && Transform.Mirror(poly, false, 0));
        // Turning about (1, 1) leaves the position alone and takes (1, 0) to (0, 1) and (0, 2) to
        // (−2, 0). Mirroring with false at 0 then negates every y.
        Assert.Equal(("1", "-1", "0, -1; -2, 0"), (poly.X, poly.Y, poly.Points));
        var meander = new ShapeDef { Kind = ShapeKind.Meander, X = "5", Length = "8" };
        Assert.True(Transform.Mirror(meander, true, 0));
        // Mirroring across x = 0 negates X, sets the rotation to 180 and negates the length.
        Assert.Equal(("-5", "180", "-8"), (meander.X, meander.Rotation, meander.Length));

        var bound = new ShapeDef { Kind = ShapeKind.Polygon, X = "2", Points = "1, 0; 0, gap" };
        var before = JsonSerializer.Serialize(bound);
        // A point holding the expression gap cannot be rewritten, so both calls refuse and the
        // serialised shape stays the same.
        Assert.False(Transform.Rotate(bound, 90, 0, 0) || Transform.Mirror(bound, true, 0));
        Assert.Equal(before, JsonSerializer.Serialize(bound));
    }

    [Fact]
    public void ArrangeJoinsAlignsAndBoxes()
    {
        var reference = new Bounds(0, 0, 10, 4);
        // The shape on the right moves left until its edge meets the reference's edge at 10: 12 −
        // 10 = 2.
        Assert.Equal((-2.0, 0.0), Arrange.Join(reference, new Bounds(12, 1, 15, 3)));
        Assert.Equal((0.0, -2.0), Arrange.Join(reference, new Bounds(2, 6, 5, 8)));
        // An overlapping shape is pushed out to the right, so its left edge of 8 moves to 10.
        Assert.Equal((2.0, 0.0), Arrange.Join(reference, new Bounds(8, 1, 12, 3)));
        Assert.Equal((-12.0, 0.0), Arrange.Align(AlignKind.Left, reference, new Bounds(12, 1, 15, 3)));
        // The reference's centre y is 2 and the shape's is 1, so the shape moves up by 1.
        Assert.Equal((0.0, 1.0), Arrange.Align(AlignKind.CenterY, reference, new Bounds(0, 0, 1, 2)));
        // An empty list has no bounding box.
        Assert.Null(Arrange.Around([]));
        Assert.Equal(new Bounds(-1, 0, 10, 9), Arrange.Around([reference, new Bounds(-1, 5, 2, 9)]));
    }

    [Fact]
    public void AccuracyPresetsSurviveJsonRoundTrip()
    {
        var p = new AntennaProject();
        p.Simulation.ApplyQuick();
        var s = p.Simulation;
        Assert.Equal((0.4, 0.1, 3, 0.25, -30.0, false), (s.FineResolution, s.MinResolution, s.SubstrateCells,
            s.AutoAirWavelengths, s.EndCriteriaDb, s.FarField));

        // The presets are switched after a JSON round trip, so whatever they rely on has to
        // survive serialisation.
        p = JsonSerializer.Deserialize<AntennaProject>(JsonSerializer.Serialize(p, AntennaProject.JsonOptions), AntennaProject.JsonOptions)!;
        p.Simulation.ApplyFastEstimate();
        s = p.Simulation;
        Assert.Equal((0.6, 0.15, 2, -20.0, true), (s.FineResolution, s.MinResolution, s.SubstrateCells, s.EndCriteriaDb, s.IsFast));
        s.ApplyQuick();   // from fast back to plain Quick, off the Accurate values
        Assert.Equal((0.4, false), (s.FineResolution, s.IsFast));
        s.ApplyAccurate();
        Assert.Equal((0.25, 0.05, 4, 0.5, -40.0, true, false), (s.FineResolution, s.MinResolution, s.SubstrateCells,
            s.AutoAirWavelengths, s.EndCriteriaDb, s.FarField, s.IsQuick));

        // Without a snapshot Accurate tightens to the defaults and keeps what is finer.
        s = new SimulationSettings { FineResolution = 0.5, MinResolution = 0.01, FarField = false };
        s.ApplyAccurate();
        Assert.Equal((0.25, 0.01, true), (s.FineResolution, s.MinResolution, s.FarField));
    }

    [Fact]
    public void StoredResultsRoundTripAndRefuseDamage()
    {
        var port = new PortResults { FrequencyHz = [1e9, 2e9], Zin = [new(50, 1), new(20, -3)], Z0 = 75 };
        var e = new Complex[,] { { new(1, 2), new(3, 4), new(5, 6) }, { new(7, 8), new(9, 0), new(0, 1) } };
        var ff = new FarFieldResult { FrequencyHz = 2e9, ThetaDeg = [0, 90], PhiDeg = [0, 90, 180], ETheta = e,
            EPhi = new Complex[2, 3], RadiatedPower = 0.8, AcceptedPower = 1, Radius = 3 };
        var j = new double[,] { { 1, 2, 3 }, { 4, 5, 6 } };
        var cur = new SurfaceCurrentResult { Layers = [new() { Layer = "Top", Z = 1.6, X = [0, 1], Y = [0, 1, 2], J = j }] };
        var reference = new ReferenceTrace { FrequencyHz = [1e9, 2e9], S11dB = [-3, -12], S11 = [0.7, 0.25] };
        Assert.Null(StoredResults.Capture(null, null, null, null, " ", "h", DateTime.Now));
        // The matching text is stored trimmed. The earlier call, with nothing to store, returned
        // null.
        var stored = StoredResults.Capture(port, ff, cur, reference, " ShuntC 1pF ", "h", DateTime.Now)!;
        // Through the project document, as they are saved.
        var json = JsonSerializer.Serialize(new AntennaProject { Results = stored }, AntennaProject.JsonOptions);
        stored = JsonSerializer.Deserialize<AntennaProject>(json, AntennaProject.JsonOptions)!.Results!;

        Assert.Equal("ShuntC 1pF", stored.Matching);
        Assert.Equal(port.Zin, stored.Port!.ToResults().Zin);
        var f2 = stored.FarField!.ToResult();
        // Complex two-dimensional arrays come back equal element by element.
        Assert.Equal(e, f2.ETheta);
        Assert.Equal((ff.PeakGain(), 0.8, 3.0), (f2.PeakGain(), f2.Efficiency, f2.Radius));
        Assert.Equal(j, stored.Currents!.ToResult().Layers.Single().J);
        Assert.Equal(reference.S11, stored.Reference!.ToTrace().S11);

        stored.Port.ZinReal = Convert.ToBase64String(new byte[8]);
        // Damaged stored data makes ToResults throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => stored.Port.ToResults());
        stored.FarField.EPhi = "";
        Assert.Throws<InvalidDataException>(() => stored.FarField.ToResult());
    }
}
