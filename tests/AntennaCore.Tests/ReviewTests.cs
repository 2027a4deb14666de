/*
 * Checks the performance report, the matching-network search and the antenna tuner against a
 * series RLC load whose impedance is known in closed form. Rlc builds the port sweep. The tuner
 * tests wrap it in an evaluator whose resonance and resistance follow the tuned parameters, so
 * each expected number can be worked out by hand.
 */
using System.Numerics;
using AntennaCore.OpenEms;
using AntennaCore.Tuning;

namespace AntennaCore.Tests;

public class ReviewTests
{
    /// <summary>A series RLC of 20 nH resonating at f0, swept 2 to 3 GHz.</summary>
    static PortResults Rlc(double r, double f0, int n = 101)
    {
        // n points evenly spaced from 2 to 3 GHz: with n = 101 the step is 10 MHz, so 2.44 GHz is
        // sample 44.
        var f = Enumerable.Range(0, n).Select(k => 2e9 + 1e9 * k / (n - 1)).ToArray();
        // The reactance 2π·20e-9·(f − f0²/f) equals ωL(1 − f0²/f²) with L = 20 nH, which is zero
        // at f0.
        return new() { FrequencyHz = f, Zin = f.Select(x => new Complex(r, 20e-9 * 2 * Math.PI * (x - f0 * f0 / x))).ToArray() };
    }

    [Fact]
    public void ReportJudgesAPortSweepAndAFarField()
    {
        // Up (θ 0) the gain is 3 dBi over 1 W accepted; down it is 20 dB less.
        var up = Math.Sqrt(376.730313668 / Math.PI);
        var ff = new FarFieldResult { FrequencyHz = 2.44e9, ThetaDeg = [0, 90, 180], PhiDeg = [0, 180],
            ETheta = new Complex[,] { { up, up }, { up / 3, up / 3 }, { up / 10, up / 10 } },
            EPhi = new Complex[3, 2], RadiatedPower = 0.8, AcceptedPower = 1, Directivity = 2.5 };
        // At 2.44 GHz the load is exactly 50 Ω, so there is no mismatch, and 0.8 W radiated over 1
        // W accepted gives 80 %.
        var r = PerformanceReport.Compute(Rlc(50, 2.44e9), ff, 2.45e9, accuratePreset: false);
        Assert.Equal((2.45e9, 2.44e9, 20.0, 0.8), (r.DesignHz, r.ResonanceHz, Math.Round(r.FrontToBackDb!.Value, 9),
            Math.Round(r.TotalEfficiency!.Value, 9)));
        Assert.All(r.Scorecard, row => Assert.Equal(Rating.Good, row.Rating));
        var text = r.ToText("Patch");
        Assert.Contains("- 2.4 GHz ISM (BLE, Wi-Fi, Zigbee) is covered.", text);
        Assert.Contains("-10 dB band: 2.320 GHz to 2.570 GHz (250 MHz", text);
        Assert.Contains("Total efficiency (losses and mismatch): 80 %", text);
        Assert.Contains("Realized gain (with mismatch): 3.01 dBi", text);
        Assert.Contains("Pattern frequency: 2.440 GHz", text);
        Assert.Contains("- Estimate only.", text);

        // The offset is (2.44 − 2.6)/2.6 ≈ −6.2 %, and at 2.6 GHz the reactance is 2π·20e-9·(2.6e9
        // − 2.28985e9) ≈ 39.0 Ω.
        text = PerformanceReport.Compute(Rlc(50, 2.44e9), null, 2.6e9, accuratePreset: true).ToText("Patch");
        Assert.Contains("Resonance: 2.440 GHz (-6.2 %) [Poor]", text);
        Assert.Contains("shorten the radiating element by about 6 %", text);
        Assert.Contains("Z = 50.0 + j39.0 Ω (the reactance is large)", text);
        Assert.Contains("- No radiation pattern.", text);
        Assert.DoesNotContain("Estimate only", text);
    }

    [Fact]
    public void MatchingNetworksBringTheLoadToZ0()
    {
        const double f = 2.44e9;
        var antenna = Rlc(20, 2.6e9);
        var zl = AutoMatch.ImpedanceAt(antenna, f);
        var ideal = AutoMatch.Propose(antenna, f);
        Assert.Equal(4, ideal.Count);
        Assert.All(ideal, p => Assert.True((p.Network.Apply(zl, f) - 50).Magnitude < 1e-6 && p.BandLowHz < f && p.BandHighHz > f));
        // Above Z0 only the two shunt-first ladders exist.
        var high = AutoMatch.Ideal(new Complex(150, 40), 50, f);
        Assert.Equal(2, high.Count);
        Assert.All(high, n => Assert.True((n.Apply(new Complex(150, 40), f) - 50).Magnitude < 1e-6));

        // Inductors run from 1 to 68 nH and capacitors from 0.1 to 6.8 pF, both on the E6 steps.
        double[] e6 = [1, 1.5, 2.2, 3.3, 4.7, 6.8, 10, 15, 22, 33, 47, 68];
        var real = AutoMatch.Propose(antenna, f, new ComponentSeries(e6.Select(v => v * 1e-9), e6.Select(v => v * 1e-13)));
        Assert.Equal(real.OrderBy(p => p.S11dB), real);
        Assert.Equal(("ShuntL 6.8nH | SeriesL 3.3nH", -32.2), (real[0].Network.ToLadder(), Math.Round(real[0].S11dB, 1)));
        Assert.Equal("ShuntC 1nF", new MatchingNetwork { Elements = { new(MatchElementKind.ShuntC, 0.9997e-9) } }.ToLadder());
    }

    /// <summary>An antenna whose resonance goes as 1 / len (2.44 GHz at 30) and whose resistance is 20 m Ω.</summary>
    static readonly TuneEvaluator Antenna = (values, run, ct) =>
        Task.FromResult(Rlc(20 * values.GetValueOrDefault("m", 2.5), 2.44e9 * 30 / values["len"], 201));

    static Task<TuneOutcome> Tune(Action<TuneSettings> set, double len, double? m = null)
    {
        var s = new TuneSettings { LengthParameter = "len", LengthMin = 20, LengthMax = 40, TargetHz = 2.44e9, Tolerance = 0.005 };
        set(s);
        var start = new Dictionary<string, double> { ["len"] = len };
        if (m is { } v) start["m"] = v;
        return new AntennaTuner(s, Antenna).RunAsync(start);
    }

    [Fact]
    public async Task TunerTunesLengthAndMatchWithinItsLimits()
    {
        // The resonance is 2.44 GHz × 30 / len, so hitting 2.44 GHz needs len = 30.
        var o = await Tune(_ => { }, 34);
        Assert.Equal(("Tuned to the target.", 30.0), (o.Message, Math.Round(o.Best!.Values["len"], 1)));

        // Starting at m = 1 gives 20 Ω, and m = 2.5 gives 20 × 2.5 = 50 Ω, the value the best
        // sample must end near.
        o = await Tune(s => (s.MatchParameter, s.MatchMin, s.MatchMax) = ("m", 0.5, 5), 33, 1);
        Assert.True(o.Samples.Count <= 12 && o.Best!.S11DbAtTarget < -20 && Math.Abs(o.Best.Offset(2.44e9)) <= 0.005);
        Assert.Equal(2.5, o.Best.Values["m"], 0.3);

        o = await Tune(s => s.MaxRuns = 2, 45);
        Assert.Equal(("Stopped after 2 runs (the run limit).", 2), (o.Message, o.Samples.Count));
        // The 2.2 GHz target needs len ≈ 33.3, above the 32 maximum. At 32 the resonance is 2.44 ×
        // 30 / 32 = 2.2875 GHz, which is why the message begins with 2.28.
        o = await Tune(s => (s.LengthMax, s.TargetHz) = (32, 2.2e9), 25);
        Assert.StartsWith("len is at its maximum (32) and the resonance is still at 2.28", o.Message);
    }
}
