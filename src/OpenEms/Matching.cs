using System.Globalization;
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>The four lumped parts of a ladder: in series with the line, or across it to ground.</summary>
public enum MatchElementKind { SeriesL, SeriesC, ShuntL, ShuntC }

/// <summary>One part of a matching network: its kind and its value in H or F.</summary>
public sealed record MatchElement(MatchElementKind Kind, double Value)
{
    /// <summary>True for the inductor kinds (value in H), false for the capacitors (F).</summary>
    internal static bool IsInductor(MatchElementKind kind) => kind is MatchElementKind.SeriesL or MatchElementKind.ShuntL;
}

/// <summary>A ladder of parts, listed from the antenna toward the source.</summary>
public sealed class MatchingNetwork
{
    public List<MatchElement> Elements { get; } = [];

    /// <summary>A text key of the ladder, e.g. "ShuntC 1.2pF | SeriesL 3.3nH".</summary>
    public string ToLadder() => string.Join(" | ", Elements.Select(e =>
        $"{e.Kind} {Engineering(e.Value)}{(MatchElement.IsInductor(e.Kind) ? "H" : "F")}"));

    /// <summary>The impedance seen at the source end when the antenna end sees <paramref name="z"/>.</summary>
    public Complex Apply(Complex z, double hz)
    {
        var w = 2 * Math.PI * hz;
        foreach (var e in Elements)
        {
            var part = new Complex(0, MatchElement.IsInductor(e.Kind) ? w * e.Value : -1 / (w * e.Value));
            z = e.Kind is MatchElementKind.SeriesL or MatchElementKind.SeriesC ? z + part : 1 / (1 / z + 1 / part);
        }
        return z;
    }

    /// <summary>The port as the source sees it through the network, over the whole sweep.</summary>
    public PortResults Apply(PortResults port) => new()
    {
        FrequencyHz = port.FrequencyHz,
        Zin = port.Zin.Select((z, k) => Apply(z, port.FrequencyHz[k])).ToArray(),
        Z0 = port.Z0,
    };

    /// <summary>Three significant digits with an SI prefix: 1.2e-12 gives "1.2p".</summary>
    private static string Engineering(double v)
    {
        string[] prefixes = ["f", "p", "n", "µ", "m", ""];
        // The prefix is the one the value has once rounded to three digits: 0.9997e-9 is "1n", not "1E+03p".
        var k = prefixes.Length - 1;
        while (k > 0 && Math.Abs(v) < 0.9995 * Math.Pow(1000, k - 5)) k--;
        return (v / Math.Pow(1000, k - 5)).ToString("G3", CultureInfo.InvariantCulture) + prefixes[k];
    }
}

/// <summary>A listed part: its value in H or F.</summary>
public sealed record ComponentPart(double Value);

/// <summary>
/// A real parts list: the inductor (H) and capacitor (F) values a board can be fitted with. Each
/// listed part serves both as a series and as a shunt part.
/// </summary>
public sealed class ComponentSeries(IEnumerable<double> inductorsH, IEnumerable<double> capacitorsF)
{
    private readonly List<ComponentPart> inductors = [.. inductorsH.Select(v => new ComponentPart(v))],
        capacitors = [.. capacitorsF.Select(v => new ComponentPart(v))];

    /// <summary>The listed parts that can be the given kind.</summary>
    public IReadOnlyList<ComponentPart> For(MatchElementKind kind) => MatchElement.IsInductor(kind) ? inductors : capacitors;
}
