using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>One drilled hole; Plated is null when the file does not say.</summary>
public sealed record ExcellonHole(PointD At, double Diameter, bool? Plated);

/// <summary>What a drill file holds: the holes, how many slots it skipped, and warnings.</summary>
public sealed class ExcellonDrill
{
    public List<ExcellonHole> Holes { get; } = [];
    public int Slots { get; set; }
    public List<string> Warnings { get; } = [];
}

/// <summary>Reads an Excellon drill file.</summary>
public static class ExcellonReader
{
    public static ExcellonDrill Read(string text) => throw new NotImplementedException("issue 6: Gerber import");
}
