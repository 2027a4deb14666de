// Stand-in for OriginalCircuit's Altium library (not served by any registry here): only the members
// that AntennaCore calls, written from their callers. Not Altium's binary format.
namespace OriginalCircuit.Eda.Primitives;

/// <summary>A length in Altium's internal units (10 000 per mil).</summary>
public readonly record struct Coord(int Raw)
{
    public static Coord FromRaw(int raw) => new(raw);
}

/// <summary>A point or a size in internal units.</summary>
public readonly record struct CoordPoint(Coord X, Coord Y);
