namespace AntennaCore.Model;

/// <summary>
/// A shape that touches its neighbour <paramref name="To"/>: along x (sharing a vertical edge)
/// or along y, on the neighbour's high side (Sign 1) or low side (Sign -1), with its centre
/// <paramref name="Offset"/> mm from the neighbour's along the other axis.
/// </summary>
public sealed record ShapeLink(ShapeDef Shape, ShapeDef To, bool AlongX, int Sign, double Offset);
