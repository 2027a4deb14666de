namespace AntennaCore.Model;

/// <summary>
/// The fields Quick mode rewrites — the subset of <see cref="SimulationSettings"/> covering
/// grid fineness, substrate subdivision, air-box margin, convergence (auto-end) criteria, and
/// whether the 3-D far-field pattern runs. Everything else stays at whatever the user had configured.
/// </summary>
public class AccuracySettings
{
    /// <summary>
    /// Mirrors the SimulationSettings fields that ApplyQuick and ApplyFastEstimate change. A new
    /// field touched by those presets must be added here, in From and in ApplyTo, or Accurate will
    /// not restore it.
    /// </summary>
    public double FineResolution { get; set; }
    public double MinResolution { get; set; }
    public int SubstrateCells { get; set; }
    public double EndCriteriaDb { get; set; }
    public bool FarField { get; set; }

    /// <summary>Snapshot of every field Quick rewrites, taken just before it first does.</summary>
    public static AccuracySettings From(SimulationSettings s) => new()
    {
        FineResolution = s.FineResolution,
        MinResolution = s.MinResolution,
        SubstrateCells = s.SubstrateCells,
        AutoAirWavelengths = s.AutoAirWavelengths,
        EndCriteriaDb = s.EndCriteriaDb,
        FarField = s.FarField,
    };

    /// <summary>Puts this snapshot's fields back onto <paramref name="s"/>, leaving every other field untouched.</summary>
    public void ApplyTo(SimulationSettings s)
    {
        s.FineResolution = FineResolution;
        s.MinResolution = MinResolution;
        s.SubstrateCells = SubstrateCells;
        s.AutoAirWavelengths = AutoAirWavelengths;
        s.EndCriteriaDb = EndCriteriaDb;
        s.FarField = FarField;
    }
    /// <summary>
    /// The default matches SimulationSettings.DefaultAutoAirWavelengths; From always overwrites it.
    /// </summary>
    public double AutoAirWavelengths { get; set; } = SimulationSettings.DefaultAutoAirWavelengths;
}
