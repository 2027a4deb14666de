// Stand-in for OriginalCircuit's Altium library (not served by any registry here): only the members
// that AntennaCore calls, written from their callers. Not Altium's binary format.
using OriginalCircuit.Eda.Models.Pcb;
using OriginalCircuit.Eda.Primitives;

namespace OriginalCircuit.Eda.Models.Pcb
{
    /// <summary>The outline of a pad.</summary>
    public enum PadShape { Round, Rectangular }

    /// <summary>What a region is: copper, or a cut-out.</summary>
    public enum RegionKind { Copper, Cutout }
}

namespace OriginalCircuit.Altium.Models.Pcb
{
    /// <summary>A straight track on one layer.</summary>
    public sealed class PcbTrack
    {
        public CoordPoint Start { get; set; }
        public CoordPoint End { get; set; }
        public Coord Width { get; set; }
        public int Layer { get; set; }
    }

    /// <summary>A filled polygon on one layer, built point by point.</summary>
    public sealed class PcbRegion
    {
        public int Layer { get; private set; }
        public RegionKind RegionKind { get; private set; }
        public List<CoordPoint> Points { get; } = [];

        public static PcbRegion Create() => new();
        public PcbRegion OnLayer(int layer) { Layer = layer; return this; }
        public PcbRegion Kind(RegionKind kind) { RegionKind = kind; return this; }
        public PcbRegion AddPoint(Coord x, Coord y) { Points.Add(new CoordPoint(x, y)); return this; }
    }

    /// <summary>A pad: surface-mount on one layer, or a plated hole through all of them.</summary>
    public sealed class PcbPad
    {
        public string Designator { get; set; } = "";
        /// <summary>On a board: the designator of the component the pad belongs to, and its net.</summary>
        public string Component { get; set; } = "";
        public string Net { get; set; } = "";
        public double Rotation { get; set; }
        public CoordPoint Location { get; set; }
        public int Layer { get; set; }
        public CoordPoint SizeTop { get; set; }
        public CoordPoint SizeMiddle { get; set; }
        public CoordPoint SizeBottom { get; set; }
        public PadShape ShapeTop { get; set; }
        public PadShape ShapeMiddle { get; set; }
        public PadShape ShapeBottom { get; set; }
        public Coord HoleSize { get; set; }
        public bool IsPlated { get; set; }
        public bool IsSurfaceMount { get; set; }
    }

    /// <summary>A footprint: tracks, regions and pads.</summary>
    public sealed class PcbComponent
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public List<PcbTrack> Tracks { get; } = [];
        public List<PcbRegion> Regions { get; } = [];
        public List<PcbPad> Pads { get; } = [];

        public void AddTrack(PcbTrack track) => Tracks.Add(track);
        public void AddRegion(PcbRegion region) => Regions.Add(region);
        public void AddPad(PcbPad pad) => Pads.Add(pad);
    }

    /// <summary>A footprint library.</summary>
    public sealed class PcbLibrary
    {
        public List<PcbComponent> Components { get; } = [];
        public void Add(PcbComponent component) => Components.Add(component);
    }
}
