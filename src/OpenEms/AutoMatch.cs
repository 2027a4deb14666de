using System.Numerics;

namespace AntennaCore.OpenEms;

// One way of matching an antenna: what one is worth, and what bandwidth it leaves
public sealed record MatchProposal(MatchingNetwork Network, double S11dB,
    double? BandLowHz, double? BandHighHz, string Kind)
{
    /// <summary>
    /// Null when either edge is null, which happens when the port is not within -10 dB at the rated
    /// frequency.
    /// </summary>
    public double? BandwidthHz => BandHighHz - BandLowHz;
}

// Finds matching networks for an antenna from its simulated port impedances, either
// ideal models or built from a real parts list.
public static class AutoMatch
{
    public static List<MatchProposal> Propose(PortResults antenna, double frequencyHz,
        ComponentSeries? series = null, int max = 8)
    {
        var zl = ImpedanceAt(antenna, frequencyHz);
        var candidates = series == null ? Ideal(zl, antenna.Z0, frequencyHz)
                                        : FromSeries(zl, antenna.Z0, frequencyHz, series);
        // Networks with the same ladder are rated once; the first one found is kept.
        var proposals = candidates.GroupBy(n => n.ToLadder()).Select(g => g.First())
            .Select(n => Rate(antenna, n, frequencyHz)).ToList();
        // A network of more parts is kept only if it beats the best single part by
        // 3 dB, and any network only if it beats the bare antenna by 1 dB
        var bestSingle = proposals.Where(p => p.Network.Elements.Count == 1)
            .Select(p => p.S11dB).DefaultIfEmpty(0).Min();
        // Floor of 1e-6 keeps the log finite for a perfect match: at most -120 dB.
        var bare = 20 * Math.Log10(Math.Max(Gamma(zl, antenna.Z0), 1e-6));
        // Example: best single part at -12 dB means a two-part network must reach below -15 dB;
        // with the bare antenna at -4 dB every proposal must be below -5 dB. With no single part,
        // the bar is 3 dB below 0.
        return proposals.Where(p => p.Network.Elements.Count == 1 || p.S11dB < bestSingle - 3)
            .Where(p => p.S11dB < bare - 1).OrderBy(p => p.S11dB).Take(max).ToList();
    }

    public static Complex ImpedanceAt(PortResults r, double f)
    {
        var hz = r.FrequencyHz;
        // Outside the simulated span the nearest edge value is used, not extrapolated; the
        // frequency array must be ascending.
        if (f <= hz[0]) return r.Zin[0];
        if (f >= hz[^1]) return r.Zin[^1];
        var i = Array.BinarySearch(hz, f);
        if (i >= 0) return r.Zin[i];
        i = ~i;
        // Linear interpolation of the complex impedance: f halfway between two samples gives their
        // average.
        var t = (f - hz[i - 1]) / (hz[i] - hz[i - 1]);
        return r.Zin[i - 1] + t * (r.Zin[i] - r.Zin[i - 1]);
    }

    // Textbook L-networks for every way of matching the load to z0 at one frequency.
    public static List<MatchingNetwork> Ideal(Complex zl, double z0, double f)
    {
        var w = 2 * Math.PI * f;
        var r = zl.Real;
        var x = zl.Imaginary;
        var res = new List<MatchingNetwork>();
        // No lossless network matches a load with no positive resistance.
        if (r <= 0) return res;
        // Shunt-first matching is possible only when |zl|² ≥ z0·r, that is, the load lies outside
        // the circle the shunt part must reach.
        var disc = r * r + x * x - z0 * r;
        if (disc >= 0)
            foreach (var sign in new[] { 1, -1 })
            {
                var b = (x + sign * Math.Sqrt(r / z0) * Math.Sqrt(disc)) / (r * r + x * x);
                // A zero susceptance leaves only the series part to cancel the load reactance.
                if (Math.Abs(b) < 1e-15)
                    res.Add(Network(Reactance(-x, w)));
                else
                {
                    var za = 1 / b + x * z0 / r - z0 / (b * r);
                    res.Add(Network(Susceptance(b, w), Reactance(za, w)));
                }
            }
        if (r <= z0) // the series-first network needs a load resistance no higher than z0
            foreach (var sign in new[] { 1, -1 })
            {
                var xs = sign * Math.Sqrt(r * (z0 - r)) - x;
                var b = sign * Math.Sqrt((z0 - r) / r) / z0;
                res.Add(Network(Reactance(xs, w), Susceptance(b, w)));
            }
        // Drops networks whose parts all fell below the size thresholds.
        return res.Where(n => n.Elements.Count > 0).ToList();
    }

    // The same matching built from a real parts list: every single part and every
    // shunt/series pair is tried with each combination of listed values, and the best
    // of each ladder kept.
    public static List<MatchingNetwork> FromSeries(Complex zl, double z0, double f,
        ComponentSeries series)
    {
        var kinds = new[] { MatchElementKind.SeriesL, MatchElementKind.SeriesC,
                            MatchElementKind.ShuntL, MatchElementKind.ShuntC };
        // The four single parts come first, then the eight shunt/series pairs.
        var orders = kinds.Select(k => new[] { k }).ToList();
        // Two-part ladders pair a shunt part with a series part, in either order.
        foreach (var a in kinds) foreach (var b in kinds)
            if (IsShunt(a) != IsShunt(b)) orders.Add([ a, b ]);
        var found = new List<(MatchingNetwork Net, double S11)>();
        foreach (var order in orders)
        {
            MatchingNetwork? best = null;
            var bestS11 = double.MaxValue;
            // Every value of each part is tried with every value of the other, so a pair costs the
            // product of the two list lengths.
            foreach (var parts in Combinations(order.Select(series.For).ToList()))
            {
                var n = new MatchingNetwork();
                for (var i = 0; i < order.Length; i++)
                    n.Elements.Add(new MatchElement(order[i], parts[i].Value));
                var g = Gamma(n.Apply(zl, f), z0);
                if (g < bestS11) (best, bestS11) = (n, g);
            }
            if (best != null) found.Add((best, bestS11));
        }
        // 0.316 is the reflection magnitude of -10 dB; when nothing reaches it, the three best are
        // still offered.
        var good = found.Where(b => b.S11 < 0.316).ToList(); // -10 dB
        return (good.Count > 0 ? good : found.OrderBy(b => b.S11).Take(3).ToList())
            .Select(b => b.Net).ToList();
    }

    private static IEnumerable<ComponentPart[]> Combinations(IReadOnlyList<IReadOnlyList<ComponentPart>> lists)
    {
        // One empty list means no complete combination exists.
        if (lists.Any(l => l.Count == 0)) yield break;
        var index = new int[lists.Count];
        do
        {
            // Indices count like an odometer, last list fastest; the loop ends when they wrap back
            // to all zeros.
            yield return [.. lists.Select((l, i) => l[index[i]])];
            for (var i = lists.Count - 1; i >= 0; i--)
            {
                if (++index[i] < lists[i].Count) break;
                index[i] = 0;
            }
        }
        while (index.Any(i => i > 0));
    }

    // Rates a network on an antenna: the matched S11 at f, and the run of simulated
    // frequencies around f where the matched port stays within -10 dB.
    public static MatchProposal Rate(PortResults antenna, MatchingNetwork net, double f)
    {
        // S11 at f uses the interpolated impedance, while the band below uses only the simulated
        // points.
        var s11Db = 20 * Math.Log10(Math.Max(Gamma(net.Apply(ImpedanceAt(antenna, f), f), antenna.Z0), 1e-6));
        // Usable band: the run of simulated frequencies around f where the matched
        // port is still within 10 dB
        var matched = net.Apply(antenna).S11dB;
        var hz = antenna.FrequencyHz;
        var i = Array.BinarySearch(hz, f);
        // Between samples the next higher sample is used as the centre of the band.
        if (i < 0) i = Math.Clamp(~i, 0, hz.Length - 1);
        double? bandLow = null, bandHigh = null;
        if (matched[i] <= -10)
        {
            int lo = i, hi = i;
            while (lo > 0 && matched[lo - 1] <= -10) lo--;
            while (hi + 1 < hz.Length && matched[hi + 1] <= -10) hi++;
            (bandLow, bandHigh) = (hz[lo], hz[hi]);
        }
        return new MatchProposal(net, s11Db, bandLow, bandHigh, Kind(net));
    }

    private static string Kind(MatchingNetwork n)
    {
        var kinds = n.Elements.Select(e => e.Kind).ToList();
        if (kinds.Count == 1) return "one part";
        // Series inductors with shunt capacitors pass low frequencies; the opposite pair passes
        // high ones; a mix is called band-pass.
        if (kinds.All(e => e is MatchElementKind.SeriesL or MatchElementKind.ShuntC)) return "low-pass";
        if (kinds.All(e => e is MatchElementKind.SeriesC or MatchElementKind.ShuntL)) return "high-pass";
        return "band-pass";
    }

    private static double Gamma(Complex z, double z0) => ((z - z0) / (z + z0)).Magnitude;
    private static bool IsShunt(MatchElementKind k) => k is MatchElementKind.ShuntL or MatchElementKind.ShuntC;

    private static MatchingNetwork Network(params MatchElement?[] parts)
    {
        var n = new MatchingNetwork();
        foreach (var p in parts)
            if (p is { } e) n.Elements.Add(e);
        return n;
    }

    /// <summary>
    /// Positive reactance becomes a series inductor L = x/ω, negative a series capacitor C =
    /// -1/(ωx); values near zero give no part.
    /// </summary>
    private static MatchElement? Reactance(double x, double w) =>
        Math.Abs(x) < 1e-9 ? null : x > 0 ? new(MatchElementKind.SeriesL, x / w) : new(MatchElementKind.SeriesC, -1 / (w * x));

    /// <summary>
    /// Positive susceptance becomes a shunt capacitor C = b/ω, negative a shunt inductor L =
    /// -1/(ωb).
    /// </summary>
    private static MatchElement? Susceptance(double b, double w) =>
        Math.Abs(b) < 1e-12 ? null : b > 0 ? new(MatchElementKind.ShuntC, b / w) : new(MatchElementKind.ShuntL, -1 / (w * b));
}
