using AntennaCore.Geometry;
using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Altium.Serialization.Writers;
using OriginalCircuit.Eda.Models.Pcb;
using OriginalCircuit.Eda.Primitives;
using static AntennaCore.Export.ExportGeometry;

namespace AntennaCore.Export;

/// <summary>
/// Binary <c>.PcbLib</c> writer (OriginalCircuit.Altium). The footprint holds the board outline as
/// tracks on Mechanical 1, one copper region per shape on each metal layer (top metal on "Top Layer",
/// bottom metal on "Bottom Layer", inner metals on the mid layers), a surface-mount pad at the first
/// feed and a plated multi-layer pad per via.
/// </summary>
public static class AltiumFootprintWriter
{
    public const int TopLayer = 1;
    public const int BottomLayer = 32;
    public const int Mechanical1 = 57;
    public const int MultiLayer = 74;
    /// <summary>Width of the board outline tracks on <see cref="Mechanical1"/>.</summary>
    public const double OutlineWidth = 0.1; // mm

    public static PcbLibrary Build(EvaluatedModel model, string name, string description = "")
    {
        var g = ExportGeometry.From(model);

        var component = new PcbComponent
        {
            Name = ExportGeometry.SafeName(name, false),
            Description = string.IsNullOrWhiteSpace(description)
                ? "PCB antenna exported from SelroRen (PCB Antenna Lab)"
                : description,
        };

        // Each board polygon is closed: the last track runs from the final vertex back to the
        // first.
        foreach (var board in model.On("Board"))
            for (int i = 0; i < board.Polygon.Count; i++)
                component.AddTrack(new PcbTrack
                {
                    Start = Pt(g, board.Polygon[i]),
                    End = Pt(g, board.Polygon[(i + 1) % board.Polygon.Count]),
                    Width = Mm(OutlineWidth),
                    Layer = Mechanical1,
                });

        int metalCount = g.MetalCount;
        foreach (var metal in model.MetalLayers)
        {
            // The last metal is always the bottom layer; inner metals map to the mid layers, and
            // any index past 30 shares Mid30.
            int layer = LayerNumber(metal.MetalIndex, metalCount);
            foreach (var patch in model.On(metal.Name))
            {
                // One region per patch on its layer, with vertices in the export's local
                // coordinates.
                var region = PcbRegion.Create().OnLayer(layer).Kind(RegionKind.Copper);
                foreach (var p in patch.Polygon.Select(g.Local)) region.AddPoint(Mm(p.X), Mm(p.Y));
                component.AddRegion(region);
            }
        }

        // Only the first feed gets a pad; further feeds are not exported.
        if (model.Feeds.Count > 0)
        {
            var d = Mm(0.5);
            component.AddPad(new PcbPad
            {
                Designator = "1",
                Location = Pt(g, model.Feeds[0].Start),
                Layer = LayerNumber(g.FeedMetalIndex, metalCount) == BottomLayer ? BottomLayer : TopLayer,
                SizeTop = new CoordPoint(d, d), SizeMiddle = new CoordPoint(d, d), SizeBottom = new CoordPoint(d, d),
                ShapeTop = PadShape.Rectangular, ShapeMiddle = PadShape.Rectangular, ShapeBottom = PadShape.Rectangular,
                IsSurfaceMount = true,
            });
        }
        // All via pads share designator "2", so they act as one net terminal.
        foreach (var v in model.Vias)
        {
            var d = Mm(PadDiameter(v));
            component.AddPad(new PcbPad
            {
                Designator = "2",
                Location = Pt(g, v.Position),
                Layer = MultiLayer,
                SizeTop = new CoordPoint(d, d), SizeMiddle = new CoordPoint(d, d), SizeBottom = new CoordPoint(d, d),
                HoleSize = Mm(Drill(v)),
                IsPlated = true,
            });
        }

        var library = new PcbLibrary();
        library.Add(component);
        return library;
    }

    public static void Write(EvaluatedModel model, string name, string path, string description = "")
    {
        var library = Build(model, name, description);
        using var stream = File.Create(path);
        new PcbLibWriter().Write(library, stream);
    }

    /// <summary>Metal index → Altium layer id: Top Layer, Bottom Layer, Mid1-30, else top.</summary>
    public static int LayerNumber(int metalIndex, int metalCount)
        => metalIndex <= 0 ? TopLayer
         : metalIndex >= metalCount - 1 ? BottomLayer
         : TopLayer + Math.Min(metalIndex, 30);

    private static CoordPoint Pt(ExportGeometry g, Point2 p)
    {
        var q = g.Local(p);
        return new CoordPoint(Mm(q.X), Mm(q.Y));
    }

    // Altium internal units per millimetre
    private static Coord Mm(double mm) => Coord.FromRaw(checked((int)Math.Round(mm * 393700.78740157484)));
}
