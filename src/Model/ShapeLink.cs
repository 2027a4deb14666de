namespace AntennaCore.Model;

/// <summary>
/// Re-declaring the positional properties keeps them init-only but lets them carry their own
/// attributes or docs. The values are identical to those the record generates.
/// </summary>
public sealed record ShapeLink(ShapeDef Shape, ShapeDef To, bool AlongX, int Sign, double Offset)
{
    public ShapeDef Shape { get; init; } = Shape;
    public ShapeDef To { get; init; } = To;
    public bool AlongX { get; init; } = AlongX;
    public int Sign { get; init; } = Sign;
    public double Offset { get; init; } = Offset;
}
