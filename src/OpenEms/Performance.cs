using System.Globalization;
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>A frequency band the antenna is supposed to cover.</summary>
public sealed record TargetBand(string Name, double LowHz, double HighHz);

/// <summary>Traffic-light rating of one score or one finding.</summary>
public enum Rating { Good, Fair, Poor, Unknown }

/// <summary>One row of the scorecard: the main figures at a glance.</summary>
public sealed record ScoreItem(string Name, string Value, Rating Rating, string Why);

/// <summary>One paragraph of the judgment: what the simulation shows and what to do about it.</summary>
public sealed record Finding(Rating Rating, string Title, string Text);

/// <summary>
/// Turns the raw openEMS outputs (the S11 curve and the far field) into an engineer's
/// judgment, in plain words and against design targets: is the resonance on frequency, is
/// the band covered, how much power is lost in the antenna and the board, how much reaches
/// the air, and where to look next.
/// </summary>
public sealed class PerformanceReport
{
    /// <summary>Common target bands (ISM, SRD, GNSS and Wi-Fi).</summary>
    public static readonly TargetBand[] Bands =
    [
        new("433 MHz ISM", 433.050e6, 434.790e6),
        new("868 MHz SRD (EU)", 863.0e6, 870.0e6),
        new("915 MHz ISM (US)", 902.0e6, 928.0e6),
        new("GNSS L1", 1559.0e6, 1610.0e6),
        new("2.4 GHz ISM (BLE, Wi-Fi, Zigbee)", 2400.0e6, 2483.5e6),
        new("5 GHz Wi-Fi", 5150.0e6, 5850.0e6),
        new("6 GHz Wi-Fi 6E", 5925.0e6, 7125.0e6)
    ];

    public IReadOnlyList<ScoreItem> Scorecard { get; private set; } = [];      // the traffic lights, in display order
    public IReadOnlyList<Finding> Findings { get; private set; } = [];         // the paragraphs: resonance, match, band, efficiency, pattern

    public double DesignHz { get; private init; }
    public TargetBand Band { get; private init; } = null!;
    public bool KnownBand { get; private init; }        // the design frequency falls inside one of Bands
    public double ResonanceHz { get; private init; }    // frequency of the lowest S11
    public double S11MinDb { get; private init; }
    public double? MatchLowHz { get; private init; }    // the -10 dB (VSWR 2) band around the resonance
    public double? MatchHighHz { get; private init; }
    public double S11AtDesignDb { get; private init; }
    public double VswrAtDesign { get; private init; }
    public Complex ZAtDesign { get; private init; }     // the impedance at the design frequency
    public double WorstS11InBandDb { get; private init; }

    public double MismatchEfficiency { get; private init; }   // 1 - |S11|²: what actually enters the antenna
    public double? RadiationEfficiency { get; private init; } // the far field's: radiated / accepted, ohmic and dielectric losses only
    /// <summary>
    /// This is null whenever there is no far field, because the lifted multiplication propagates
    /// null.
    /// </summary>
    public double? TotalEfficiency => RadiationEfficiency * PatternMismatchEfficiency;  // the fraction of the generator power that leaves the antenna
    public double? DirectivityDbi { get; private init; }
    public double? PeakGainDbi { get; private init; }     // the IEEE gain (mismatch excluded)
    public double PeakThetaDeg { get; private init; }
    public double PeakPhiDeg { get; private init; }
    /// <summary>The realized gain: the IEEE gain plus the mismatch efficiency, in dB.</summary>
    public double? RealizedGainDbi => PeakGainDbi + 10.0 * Math.Log10(Math.Max(PatternMismatchEfficiency, 1e-6));
    public double PatternMismatchEfficiency { get; private init; }
    public double? FrontToBackDb { get; private init; }
    public double? PatternHz { get; private init; }       // the frequency the far field was computed at

    /// <summary>Invariant formatting: report strings never follow the UI culture (decimal comma).</summary>
    private static string F(double v, string format) => v.ToString(format, CultureInfo.InvariantCulture);
    /// <summary>
    /// Three decimals in GHz give 1 MHz resolution. This is coarser than the 433 MHz band's 1.74
    /// MHz width allows for fine detail.
    /// </summary>
    public static string Ghz(double hz) => F(hz / 1e9, "0.000") + " GHz";
    public static string Pct(double v) => F(100.0 * v, "0") + " %";

    public static PerformanceReport Compute(PortResults results, FarFieldResult? farField,
                                            double designHz, bool accuratePreset)
    {
        // The pattern keeps its own frequency (PatternHz); the figures "at the design frequency"
        // refer to the requested one.
        double f0 = designHz;
        var band = Bands.FirstOrDefault(b => f0 >= b.LowHz && f0 <= b.HighHz);
        bool knownBand = band != null;
        // Outside every listed band, a ±1 % window is used. At 1 GHz, for example, that is 0.99 to
        // 1.01 GHz.
        band ??= new TargetBand($"±1 % around {Ghz(f0)}", f0 * 0.99, f0 * 1.01);
        var f = results.FrequencyHz;
        var s = results.S11;
        var db = results.S11dB;
        var (resHz, minDb, low, high) = results.Resonance(-10.0);
        var g0 = Interpolate(f, s, f0);
        // |Γ|² is clamped just below 1 so the VSWR denominator stays positive and every log stays
        // finite, even for total reflection. For example, |Γ| = 0.316 gives 0.1, which is S11 -10
        // dB and VSWR about 1.92.
        double mismatch = Math.Min(g0.Magnitude * g0.Magnitude, 0.999999);

        // S11 at the design frequency and the worst in the band (in-band samples plus the two edges).
        var zDesign = Interpolate(f, results.Zin, f0);
        var inBand = Enumerable.Range(0, f.Length)
                               .Where(k => f[k] >= band.LowHz && f[k] <= band.HighHz)
                               .Select(k => db[k]).ToList();
        // Grid samples can miss the band edges, so the edges are interpolated and added. This is
        // done only when an edge lies inside the sweep, because Interpolate would otherwise return
        // the end sample.
        foreach (double edge in new[] { band.LowHz, band.HighHz })
            if (edge >= f[0] && edge <= f[^1])
                inBand.Add(20.0 * Math.Log10(Math.Max(Interpolate(f, s, edge).Magnitude, 1e-12)));
        // NaN means no sample and no edge fell in the band. RateS11 turns it into Unknown, and the
        // report prints "outside the sweep".
        double worst = inBand.Count > 0 ? inBand.Max() : double.NaN;

        // Efficiencies (far field part) and the gain figures.
        double? rad = null, dir = null, gain = null, frontToBack = null;
        // Without a far field, the pattern mismatch falls back to the one at f0. The realized gain
        // is then null anyway, because the peak gain is null.
        double theta = 0, phi = 0, patternMismatch = 1 - mismatch;
        if (farField != null)
        {
            rad = farField.Efficiency;
            dir = farField.DirectivityDbi;
            var (pg, pt, pp) = farField.PeakGain();
            gain = pg;
            theta = pt;
            phi = pp;
            // The opposite direction mirrors θ about the horizon and turns φ by half a turn. For
            // example, θ 30°, φ 90° becomes θ 150°, φ 270°. GainAt clamps θ and wraps φ.
            frontToBack = pg - GainAt(farField, 180.0 - theta, phi + 180.0);   // the back lobe
            var g = Interpolate(f, s, farField.FrequencyHz);
            // The mismatch is taken again at the far field's own frequency, with the same clamp as
            // above, so the realized gain and the total efficiency match the pattern.
            patternMismatch = 1 - Math.Min(g.Magnitude * g.Magnitude, 0.999999);
        }

        var report = new PerformanceReport
        {
            DesignHz = f0,
            Band = band,
            KnownBand = knownBand,
            ResonanceHz = resHz,
            S11MinDb = minDb,
            MatchLowHz = low,
            MatchHighHz = high,
            S11AtDesignDb = 10.0 * Math.Log10(Math.Max(mismatch, 1e-12)),
            VswrAtDesign = (1 + Math.Sqrt(mismatch)) / (1 - Math.Sqrt(mismatch)),
            ZAtDesign = zDesign,
            WorstS11InBandDb = worst,
            MismatchEfficiency = 1.0 - mismatch,
            RadiationEfficiency = rad,
            DirectivityDbi = dir,
            PeakGainDbi = gain,
            PeakThetaDeg = theta,
            PeakPhiDeg = phi,
            PatternMismatchEfficiency = patternMismatch,
            FrontToBackDb = frontToBack,
            PatternHz = farField?.FrequencyHz
        };
        // The scorecard and the findings read the initialized properties, so they can only be
        // built after the object initializer has run.
        report.Scorecard = report.MakeScorecard();
        report.Findings = report.MakeFindings(accuratePreset);
        return report;
    }

    // -----------------------------------------------------------------------
    //  Ratings
    // -----------------------------------------------------------------------

    private static Rating RateS11(double db) => double.IsNaN(db) ? Rating.Unknown
        : db <= -10.0 ? Rating.Good : db <= -6.0 ? Rating.Fair : Rating.Poor;
    private static Rating RateEff(double? e) => e is null ? Rating.Unknown
        : e.Value >= 0.7 ? Rating.Good : e.Value >= 0.45 ? Rating.Fair : Rating.Poor;

    // -----------------------------------------------------------------------
    //  Scorecard
    // -----------------------------------------------------------------------

    /// <summary>The resonance offset in % of the design frequency.</summary>
    private double OffsetPct => 100.0 * (ResonanceHz - DesignHz) / DesignHz;
    private bool ResonanceInBand => ResonanceHz >= Band.LowHz && ResonanceHz <= Band.HighHz;

    private IReadOnlyList<ScoreItem> MakeScorecard()
    {
        var rows = new List<ScoreItem>();

        // Resonance: inside the band (or within 2 % of the design frequency) is on target.
        var r = ResonanceInBand || Math.Abs(OffsetPct) <= 2.0 ? Rating.Good
              : Math.Abs(OffsetPct) <= 5.0 ? Rating.Fair : Rating.Poor;
        // Offsets under 0.5 % are not printed, because they would round to noise.
        rows.Add(new ScoreItem("Resonance", Ghz(ResonanceHz)
            + (Math.Abs(OffsetPct) >= 0.5 ? $" ({(OffsetPct > 0 ? "+" : "")}{F(OffsetPct, "0.0")} %)" : ""),
            r, "The frequency of the lowest S11, and how far it is from the design frequency."));

        // S11 at the design frequency.
        rows.Add(new ScoreItem("Match", $"S11 {F(S11AtDesignDb, "0.0")} dB at {Ghz(DesignHz)}",
            RateS11(S11AtDesignDb), "S11 at the design frequency: below -10 dB (VSWR < 2) is a good match."));

        // The band.
        rows.Add(new ScoreItem("Band", double.IsNaN(WorstS11InBandDb) ? "outside the sweep"
            : $"worst {F(WorstS11InBandDb, "0.0")} dB", RateS11(WorstS11InBandDb),
            $"The worst S11 over {Band.Name}, {Ghz(Band.LowHz)} to {Ghz(Band.HighHz)}."));

        // Efficiency (needs a far field).
        rows.Add(new ScoreItem("Efficiency", TotalEfficiency is { } t ? $"total {Pct(t)}" : "no far field",
            RateEff(TotalEfficiency), "Total efficiency: the part of the power fed to the antenna that is radiated "
            + "(losses and mismatch included)."));
        rows.Add(new ScoreItem("Realized gain", RealizedGainDbi is { } rg ? $"{F(rg, "0.0")} dBi" : "no far field",
            RealizedGainDbi is { } g ? (g >= 0.0 ? Rating.Good : g >= -3.0 ? Rating.Fair : Rating.Poor) : Rating.Unknown,
            "The peak gain with the mismatch: what a receiver in the best direction sees."));
        return rows;
    }

    // -----------------------------------------------------------------------
    //  The paragraphs (the interpretation)
    // -----------------------------------------------------------------------

    private IReadOnlyList<Finding> MakeFindings(bool accuratePreset)
    {
        var list = new List<Finding>();

        // 1) Resonance.
        if (ResonanceInBand || Math.Abs(OffsetPct) <= 2.0)
        {
            list.Add(new Finding(Rating.Good, "The antenna resonates on frequency",
                $"The lowest S11 is at {Ghz(ResonanceHz)}"
                + (KnownBand ? $", inside {Band.Name}" : $", within {F(Math.Abs(OffsetPct), "0.0")} % of {Ghz(DesignHz)}")
                + "."));
        }
        else
        {
            string which = OffsetPct < 0 ? "low" : "high";
            // The resonance goes as 1 / length, so a resonance that is too low calls for a shorter
            // element.
            string how = OffsetPct < 0 ? "shorten" : "lengthen";
            list.Add(new Finding(Math.Abs(OffsetPct) <= 5.0 ? Rating.Fair : Rating.Poor,
                $"The resonance is {F(Math.Abs(OffsetPct), "0")} % too {which}",
                $"The lowest S11 is at {Ghz(ResonanceHz)} instead of {Ghz(DesignHz)}. The resonant frequency goes "
                + $"roughly as 1 / length: {how} the radiating element by about {F(Math.Abs(OffsetPct), "0")} %. "
                + "Simulate > Tune to frequency finds the length for you."));
        }

        // 2) The match at the design frequency (S11, VSWR and impedance).
        var z = ZAtDesign;
        double rZ = z.Real, xZ = z.Imaginary;
        // The reactance sign is printed separately so a negative X reads "- j12.0" rather than "+
        // j-12.0".
        string zText = $"{F(rZ, "0.0")} {(xZ >= 0 ? "+" : "-")} j{F(Math.Abs(xZ), "0.0")} Ω";
        if (S11AtDesignDb <= -10.0)
        {
            list.Add(new Finding(Rating.Good, "Good match to 50 Ω",
                $"At {Ghz(DesignHz)}: S11 {F(S11AtDesignDb, "0.0")} dB, VSWR {F(VswrAtDesign, "0.00")}, Z = {zText}. "
                + $"{Pct(MismatchEfficiency)} of the power enters the antenna."));
        }
        else
        {
            // The checks run in order: the resistance first, then the reactance. "Off resonance"
            // covers only the case of R between 25 and 100 Ω with |X| of 30 Ω or less.
            string why = rZ < 25 ? "the resistance is low" : rZ > 100 ? "the resistance is high"
                      : Math.Abs(xZ) > 30 ? "the reactance is large" : "it is off resonance";
            list.Add(new Finding(S11AtDesignDb <= -6.0 ? Rating.Fair : Rating.Poor,
                "The match to 50 Ω needs work",
                $"At {Ghz(DesignHz)}: S11 {F(S11AtDesignDb, "0.0")} dB, VSWR {F(VswrAtDesign, "0.0")}, Z = {zText} "
                + $"({why}). {Pct(1 - MismatchEfficiency)} of the power "
                + "is reflected. A matching network (Matching tab: Propose) brings it to 50 Ω; on the antenna itself, "
                + "the position of the feed and of the short (IFA) sets the resistance."));
        }

        // 3) The band.
        if (!double.IsNaN(WorstS11InBandDb))
        {
            // The -10 dB band comes from Resonance(-10.0). It may be absent even when some band
            // samples are below -10 dB.
            string cover = MatchLowHz is { } ml && MatchHighHz is { } mh
                ? $"The -10 dB band is {Ghz(ml)} to {Ghz(mh)} ({F((mh - ml) / 1e6, "0")} MHz). "
                : "S11 never reaches -10 dB. ";
            list.Add(WorstS11InBandDb <= -10.0
                ? new Finding(Rating.Good, (KnownBand ? Band.Name : "The band") + " is covered",
                    cover + $"The worst S11 in the band is {F(WorstS11InBandDb, "0.0")} dB.")
                : new Finding(WorstS11InBandDb <= -6.0 ? Rating.Fair : Rating.Poor,
                    (KnownBand ? Band.Name : "The band") + " is not fully covered",
                    cover + $"The worst S11 in the band, {Ghz(Band.LowHz)} to {Ghz(Band.HighHz)}, is "
                    + $"{F(WorstS11InBandDb, "0.0")} dB."));
        }

        // 4) Efficiency, the losses, and the gain (needs the far field).
        if (RadiationEfficiency != null && TotalEfficiency != null && PeakGainDbi != null && RealizedGainDbi != null)
        {
            double e = RadiationEfficiency.Value, tot = TotalEfficiency.Value;
            // The 0.7 threshold here is the same as RateEff's Good limit, so the title and the
            // rating agree.
            list.Add(new Finding(RateEff(e), e >= 0.7 ? "Low losses in the antenna" : "Much power is lost in the antenna and the board",
                $"Radiation efficiency {Pct(e)}: of the power that enters the antenna, {Pct(1 - e)} is lost as heat in "
                + "the copper and the " + $"dielectric (tanδ) {(e < 0.7 ? "or in parts close to it. A small antenna close to the ground and lossy FR-4 lower it; more clearance helps." : "before it is radiated.")}"));
            list.Add(new Finding(RateEff(tot), $"Total efficiency {Pct(tot)} ({F(10.0 * Math.Log10(Math.Max(tot, 1e-6)), "0.0")} dB)",
                $"Radiation efficiency {Pct(e)} × mismatch efficiency {Pct(PatternMismatchEfficiency)}. The peak gain is "
                + $"{F(PeakGainDbi.Value, "0.0")} dBi (IEEE gain, " + $"mismatch excluded) and the realized gain {F(RealizedGainDbi.Value, "0.0")} dBi, at θ "
                + $"{F(PeakThetaDeg, "0")}°, φ {F(PeakPhiDeg, "0")}°"
                + (DirectivityDbi is {} dv ? $"; directivity {F(dv, "0.0")} dBi." : ".")));

            // 5) The pattern shape.
            if (FrontToBackDb is { } f2b)
                list.Add(new Finding(Rating.Unknown,
                    f2b >= 10.0 ? "Directional pattern" : "Wide pattern",
                    f2b >= 10.0 ? $"The front-to-back ratio is {F(f2b, "0")} dB: the antenna radiates mostly to one side."
                        : $"The gain in the opposite direction is only {F(f2b, "0")} dB below the peak: the antenna "
                        + "covers a wide angle, as usual for a printed IFA or monopole."));
        }
        else
            list.Add(new Finding(Rating.Unknown, "No radiation pattern",
                "Turn on 'Radiation pattern' (Board & simulation tab) to get the efficiency and the gain."));

        // The preset warning is always added last, after the pattern findings.
        if (!accuratePreset)
            list.Add(new Finding(Rating.Fair, "Estimate only",
                "These results come from the Fast or Standard preset (coarser mesh): confirm with the Accurate preset."));
        return list;
    }

    /// <summary>Plain text for the copy/save: the scorecard first, then the figures and the paragraphs.</summary>
    public string ToText(string title)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(title);
        sb.AppendLine();
        // The rating is written as the enum name (Good, Fair, Poor, Unknown), so renaming a member
        // changes the copied text.
        foreach (var row in Scorecard)
            sb.AppendLine($"{row.Name}: {row.Value} [{row.Rating}]");
        sb.AppendLine();
        foreach (var (name, value) in Figures())
            sb.AppendLine($"{name}: {value}");
        sb.AppendLine();
        foreach (var f in Findings)
            sb.AppendLine($"- {f.Title}. {f.Text}");
        return sb.ToString();
    }

    /// <summary>The figures the judgment is based on, for the report.</summary>
    public IEnumerable<(string Name, string Value)> Figures()
    {
        yield return ("Design frequency", Ghz(DesignHz) + (KnownBand ? $" ({Band.Name})" : ""));
        yield return ("Resonance (lowest S11)", $"{Ghz(ResonanceHz)}, S11 {F(S11MinDb, "0.0")} dB");
        // The fractional bandwidth is relative to the resonance, not the design frequency. For
        // example, 100 MHz at 2.44 GHz is 4.1 %.
        yield return ("-10 dB band", MatchLowHz is { } l && MatchHighHz is { } h
            ? $"{Ghz(l)} to {Ghz(h)} ({F((h - l) / 1e6, "0")} MHz, {F(100.0 * (h - l) / ResonanceHz, "0.0")} %)"
            : "none");
        yield return ("S11 / VSWR at the design frequency", $"{F(S11AtDesignDb, "0.0")} dB / {F(VswrAtDesign, "0.00")}");
        yield return ("Impedance at the design frequency", $"{F(ZAtDesign.Real, "0.0")} {(ZAtDesign.Imaginary >= 0 ? "+" : "-")} j{F(Math.Abs(ZAtDesign.Imaginary), "0.0")} Ω");
        yield return ("Worst S11 in " + Band.Name, double.IsNaN(WorstS11InBandDb) ? "outside the sweep" : F(WorstS11InBandDb, "0.0") + " dB");
        yield return ("Mismatch efficiency (1 - |Γ|²)", Pct(MismatchEfficiency) + $" ({F(10.0 * Math.Log10(Math.Max(MismatchEfficiency, 1e-6)), "0.00")} dB)");
        if (RadiationEfficiency != null)
        {
            // The pattern frequency is listed only when it differs from DesignHz by more than 1
            // Hz.
            if (PatternHz is { } ph && Math.Abs(ph - DesignHz) > 1.0)
                yield return ("Pattern frequency", Ghz(ph));
            yield return ("Radiation efficiency (losses only)", Pct(RadiationEfficiency.Value));
            // The null-forgiving operators rely on these values being set from the same far field
            // as RadiationEfficiency. TotalEfficiency is non-null whenever RadiationEfficiency is.
            yield return ("Total efficiency (losses and mismatch)", Pct(TotalEfficiency!.Value)
                + $" ({F(10.0 * Math.Log10(Math.Max(TotalEfficiency!.Value, 1e-6)), "0.0")} dB)");
            yield return ("Directivity", F(DirectivityDbi!.Value, "0.00") + " dBi");
            yield return ("Peak gain (IEEE, mismatch excluded)", $"{F(PeakGainDbi!.Value, "0.00")} dBi at θ {F(PeakThetaDeg, "0")}°, φ {F(PeakPhiDeg, "0")}°");
            yield return ("Realized gain (with mismatch)", F(RealizedGainDbi!.Value, "0.00") + " dBi");
            if (FrontToBackDb is { } f2b)
                yield return ("Front-to-back ratio", F(f2b, "0.0") + " dB");
        }
    }

    // -----------------------------------------------------------------------
    //  Helpers
    // -----------------------------------------------------------------------

    /// <summary>Complex linear interpolation over the (sorted) frequency grid.</summary>
    public static Complex Interpolate(double[] f, Complex[] v, double hz)
    {
        // Interpolate expects f non-empty and ascending, with v the same length. Outside the grid
        // it holds the end value instead of extrapolating.
        if (hz <= f[0]) return v[0];
        if (hz >= f[^1]) return v[^1];
        int k = Array.BinarySearch(f, hz);
        if (k >= 0) return v[k];
        // After the two guards, k lies between 1 and Length - 1, so f[k-1] and f[k] both exist.
        k = ~k;                                    // f[k-1] < hz < f[k]
        // t runs from 0 to 1. For example, hz halfway between two samples gives the average of
        // their values.
        double t = (hz - f[k - 1]) / (f[k] - f[k - 1]);
        return v[k - 1] + (v[k] - v[k - 1]) * t;
    }

    /// <summary>The gain at a direction, nearest grid sample, in dBi.</summary>
    private static double GainAt(FarFieldResult ff, double thetaDeg, double phiDeg)
    {
        thetaDeg = Math.Clamp(thetaDeg, 0.0, 180.0);
        // This maps any angle to [0, 360). For example, -90 becomes 270 and 540 becomes 180.
        phiDeg = ((phiDeg % 360.0) + 360.0) % 360.0;
        int it = Nearest(ff.ThetaDeg, thetaDeg, wrap: false);
        int ip = Nearest(ff.PhiDeg, phiDeg, wrap: true);
        return ff.GainTotalDbi(it, ip);
    }

    private static int Nearest(double[] values, double target, bool wrap)
    {
        double D(double v)
        {
            double d = Math.Abs(v - target);
            // With wrap on, 359° and 1° are 2° apart, not 358°.
            return wrap ? Math.Min(d, 360.0 - d) : d;
        }
        int best = 0;
        // The strict < keeps the first index on ties. An empty array returns 0, which the caller
        // then indexes.
        for (int i = 1; i < values.Length; i++)
            if (D(values[i]) < D(values[best])) best = i;
        return best;
    }
}
