using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>The port's input impedance over the sweep, and the S11 it gives against Z0.</summary>
public sealed class PortResults
{
    public double[] FrequencyHz { get; init; } = [];
    public Complex[] Zin { get; init; } = [];
    /// <summary>The reference impedance (the feed's), Ω.</summary>
    public double Z0 { get; init; } = 50.0;

    /// <summary>The reflection coefficient (Zin − Z0) / (Zin + Z0) at each frequency.</summary>
    public Complex[] S11 => Zin.Select(z => (z - Z0) / (z + Z0)).ToArray();

    /// <summary>|S11| in dB; floored at −200 dB so a perfect match stays finite.</summary>
    public double[] S11dB => S11.Select(s => 20 * Math.Log10(Math.Max(s.Magnitude, 1e-10))).ToArray();

    /// <summary>
    /// The lowest S11 and the run of frequencies around it that stay under the threshold; the
    /// band edges are null when the lowest S11 does not get under it.
    /// </summary>
    public (double Hz, double MinDb, double? LowHz, double? HighHz) Resonance(double thresholdDb)
    {
        var db = S11dB;
        var i = Array.IndexOf(db, db.Min());
        if (db[i] > thresholdDb) return (FrequencyHz[i], db[i], null, null);
        int lo = i, hi = i;
        while (lo > 0 && db[lo - 1] <= thresholdDb) lo--;
        while (hi + 1 < db.Length && db[hi + 1] <= thresholdDb) hi++;
        return (FrequencyHz[i], db[i], FrequencyHz[lo], FrequencyHz[hi]);
    }
}

/// <summary>
/// The far field at one frequency on a θ × φ grid (degrees): the two field components at
/// <see cref="Radius"/>, and the powers nf2ff reports.
/// </summary>
public sealed class FarFieldResult
{
    /// <summary>The free-space wave impedance, Ω.</summary>
    private const double Eta0 = 376.730313668;

    public double FrequencyHz { get; init; }
    public double[] ThetaDeg { get; init; } = [];
    public double[] PhiDeg { get; init; } = [];
    public Complex[,] ETheta { get; init; } = new Complex[0, 0];
    public Complex[,] EPhi { get; init; } = new Complex[0, 0];
    /// <summary>The power that leaves through the near-field box, W.</summary>
    public double RadiatedPower { get; init; }
    /// <summary>The peak directivity (linear).</summary>
    public double Directivity { get; init; }
    /// <summary>The power that enters the port, W.</summary>
    public double AcceptedPower { get; init; }
    /// <summary>The radius the fields are given at, m.</summary>
    public double Radius { get; init; } = 1.0;

    /// <summary>Radiated over accepted power: the losses in the copper and the dielectric.</summary>
    public double Efficiency => AcceptedPower > 0 ? RadiatedPower / AcceptedPower : 0;

    public double DirectivityDbi => 10 * Math.Log10(Math.Max(Directivity, 1e-12));

    /// <summary>The IEEE gain at one grid point, dBi: 4π U / accepted power, U = r² |E|² / (2 η0).</summary>
    public double GainTotalDbi(int theta, int phi)
    {
        var e2 = ETheta[theta, phi].Magnitude * ETheta[theta, phi].Magnitude +
                 EPhi[theta, phi].Magnitude * EPhi[theta, phi].Magnitude;
        var u = Radius * Radius * e2 / (2 * Eta0);
        return 10 * Math.Log10(Math.Max(4 * Math.PI * u / AcceptedPower, 1e-12));
    }

    /// <summary>The highest gain on the grid and where it points; the first of equal peaks wins.</summary>
    public (double Dbi, double ThetaDeg, double PhiDeg) PeakGain()
    {
        var best = (Dbi: double.NegativeInfinity, ThetaDeg: 0.0, PhiDeg: 0.0);
        for (var t = 0; t < ThetaDeg.Length; t++)
            for (var p = 0; p < PhiDeg.Length; p++)
                if (GainTotalDbi(t, p) is var g && g > best.Dbi) best = (g, ThetaDeg[t], PhiDeg[p]);
        return best;
    }
}

/// <summary>The surface current density on each metal layer at one frequency.</summary>
public sealed class SurfaceCurrentResult
{
    public double FrequencyHz { get; init; }
    public List<CurrentLayer> Layers { get; init; } = [];
}

/// <summary>One metal layer's |J| sampled on an x × y grid (mm) at height Z.</summary>
public sealed class CurrentLayer
{
    public string Layer { get; init; } = "";
    public int MetalIndex { get; init; }
    public double Z { get; init; }
    public double[] X { get; init; } = [];
    public double[] Y { get; init; } = [];
    public double[,] J { get; init; } = new double[0, 0];
}

/// <summary>A measured S11 trace imported to compare against; the complex trace is optional.</summary>
public sealed class ReferenceTrace
{
    public string Name { get; init; } = "";
    public double[] FrequencyHz { get; init; } = [];
    public double[] S11dB { get; init; } = [];
    public Complex[]? S11 { get; init; }
}

/// <summary>The phases a simulation passes through, locally or on a remote machine.</summary>
public enum SimulationPhase { Preparing, Uploading, Queued, Running, Downloading, Done }

/// <summary>Where a run is: its phase and the fraction (0 to 1) of it that is done.</summary>
public sealed record ProgressSnapshot(SimulationPhase Phase, double Fraction);

/// <summary>One report from a running simulation: a log line, a new position, or the machine's load.</summary>
public sealed class SimulationProgress
{
    public string? LogLine { get; init; }
    public ProgressSnapshot? State { get; init; }
    public string? Load { get; init; }
}
