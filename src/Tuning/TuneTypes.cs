using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Tuning;

/// <summary>What to tune, toward which frequency, within which bounds and how many runs.</summary>
public sealed class TuneSettings
{
    /// <summary>The parameter that sets the resonance (an element's length).</summary>
    public string LengthParameter { get; set; } = "";
    /// <summary>The parameter that sets the match (a feed position), or null for no matching.</summary>
    public string? MatchParameter { get; set; }
    public double LengthMin { get; set; }
    public double LengthMax { get; set; }
    public double MatchMin { get; set; }
    public double MatchMax { get; set; }
    public double TargetHz { get; set; }
    /// <summary>The resonance's allowed relative offset from the target: 0.01 is 1 %.</summary>
    public double Tolerance { get; set; } = 0.01;
    public int MaxRounds { get; set; } = 3;
    public int MaxRuns { get; set; } = 12;
    /// <summary>Matching stops once a round improves S11 at the target by less than this, dB.</summary>
    public double MatchImprovementDb { get; set; } = 0.5;
}

/// <summary>One evaluated point of a tuning run.</summary>
public sealed record TuneSample(int Run, string Step, IReadOnlyDictionary<string, double> Values,
    double ResonanceHz, bool ResonanceInSweep, double S11DbAtTarget, double Vswr)
{
    /// <summary>The resonance's offset from the target, relative to it: +0.02 is 2 % high.</summary>
    public double Offset(double targetHz) => (ResonanceHz - targetHz) / targetHz;
}

/// <summary>How a tuning ended: every sample, the best one and a message for the user.</summary>
public sealed record TuneOutcome(IReadOnlyList<TuneSample> Samples, TuneSample? Best, string Message);

/// <summary>Simulates the design with the given parameter values; run counts from 1.</summary>
public delegate Task<PortResults> TuneEvaluator(IReadOnlyDictionary<string, double> values, int run,
    CancellationToken ct);

/// <summary>Runs the solver on one tuning copy of the project, locally or remotely.</summary>
public delegate Task<OpenEmsRun> TuneSimulator(AntennaProject copy, int run, EvaluatedModel model,
    SimulationSettings sim, string dir, IProgress<SimulationProgress>? progress, CancellationToken ct);
