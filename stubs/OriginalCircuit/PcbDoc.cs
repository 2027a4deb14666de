// Stand-in for OriginalCircuit's Altium library (not served by any registry here): the board model,
// with only the members that AntennaCore calls, written from their callers. Not Altium's binary format.
using OriginalCircuit.Eda.Primitives;

namespace OriginalCircuit.Altium.Models.Pcb;

/// <summary>An arc (part of a circle) drawn with a width on one layer; angles in degrees, counter-clockwise from +x.</summary>
public sealed class PcbArc
{
    public CoordPoint Center { get; set; }
    public Coord Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    public Coord Width { get; set; }
    public int Layer { get; set; }
}

/// <summary>A plated via from one copper layer to another.</summary>
public sealed class PcbVia
{
    public CoordPoint Location { get; set; }
    public Coord Diameter { get; set; }
    public Coord HoleSize { get; set; }
    public int StartLayer { get; set; }
    public int EndLayer { get; set; }
}

/// <summary>One entry of the layer stack, top to bottom: a copper layer (its id) or a dielectric (id 0).</summary>
public sealed class PcbStackLayer
{
    public int Layer { get; set; }
    public string Name { get; set; } = "";
    public bool IsDielectric => Layer == 0;
    public Coord Thickness { get; set; }
    public double DielectricConstant { get; set; }
    public double LossTangent { get; set; }
}

/// <summary>A board: its outline, layer stack and the primitives on its layers.</summary>
public sealed class PcbDocument
{
    public List<CoordPoint> BoardOutline { get; } = [];
    public List<PcbStackLayer> LayerStack { get; } = [];
    public List<PcbTrack> Tracks { get; } = [];
    public List<PcbArc> Arcs { get; } = [];
    public List<PcbRegion> Regions { get; } = [];
    public List<PcbPad> Pads { get; } = [];
    public List<PcbVia> Vias { get; } = [];
}
