using System.Text.Json.Serialization;

namespace AntennaCore.Model;

/// <summary>
/// Holds one run's sweep, grid, boundary and output options. The accuracy fields are switched
/// between three tiers (Accurate, Quick, fast estimate) by the Apply methods below.
/// </summary>
public class SimulationSettings
{
    /// <summary>
    /// Default auto air gap, in wavelengths.
    /// </summary>
    public const double DefaultAutoAirWavelengths = 0.5;

    public double AirMargin { get; set; }
    public int Threads { get; set; }
    /// <summary>Frequency (GHz) at which the radiation pattern is computed (far field / NF2FF).</summary>
    public double FarFieldGHz { get; set; }
    /// <summary>Resolved near-to-far field frequency (Hz): the configured value, or, when left at 0,
    /// the simulated sweep's mid-band frequency.</summary>
    public double FarFieldFrequencyHz => (FarFieldGHz > 0 ? FarFieldGHz : 0.5 * (FStartGHz + FStopGHz)) * 1e9;
    /// <summary>The "Accurate" settings captured when the Quick preset is applied, so turning
    /// Quick back off restores Accurate wholesale. Null while the simulation is not in Quick mode.</summary>
    public AccuracySettings? AccurateSettings { get; set; }
    /// <summary>
    /// Quick mode is derived from the snapshot rather than stored, so it cannot drift out of step
    /// with AccurateSettings after a round trip through JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsQuick => AccurateSettings is not null;
    /// <summary>
    /// Fast is only ever set by ApplyFastEstimate, which always applies Quick first, so IsFast
    /// implies IsQuick unless the serialized state says otherwise.
    /// </summary>
    public bool IsFast { get; set; }

    /// <summary>
    /// "Quick" preset: accuracy traded for runtime — a coarser grid, fewer substrate cells, a smaller
    /// air gap, looser end criteria and no far field.
    /// Stashes the Accurate settings the first time, so ApplyAccurate can restore them.
    /// </summary>
    public void ApplyQuick()
    {
        // Leaving fast goes through Accurate first, so the snapshot is restored and the Quick
        // factors apply to the accurate grid rather than the fast one.
        if (IsFast) ApplyAccurate();   // Quick is not combinable with fast → dropping to the Quick tier means full Accurate.
        // Quick applied twice is a no-op; otherwise the grid would keep coarsening and the
        // snapshot would capture Quick values.
        if (IsQuick) return;
        AccurateSettings = AccuracySettings.From(this);
        // Example: the default 0.25 fine and 0.05 min become 0.4 and 0.1.
        FineResolution = Math.Round(FineResolution * 1.6, 3);
        MinResolution = Math.Round(MinResolution * 2.0, 3);
        // Never drops below 2 cells; with the default of 4 it becomes 3.
        SubstrateCells = Math.Max(2, SubstrateCells - 1);
        AutoAirWavelengths = Math.Min(AutoAirWavelengths, 0.25);
        EndCriteriaDb = Math.Max(EndCriteriaDb, -30.0);
        FarField = false;   // near-field only: drops the 3-D pattern NF2FF, which is a meaningful chunk of runtime.
    }

    /// <summary>
    /// The "fast estimate" overlay: one tier above <see cref="ApplyQuick"/>. Starts again from Accurate,
    /// applies the Quick preset (which stashes the Accurate settings), then coarsens the grid further,
    /// uses the minimum substrate subdivision and loosens the end criteria.
    /// </summary>
    public void ApplyFastEstimate()
    {
        // Fast is only applied once; from Quick it resets to Accurate so the fast factors stack on
        // Quick exactly once.
        if (IsFast) return;
        if (IsQuick) ApplyAccurate();
        ApplyQuick();
        IsFast = true;
        // Combined with Quick this gives 2.4x fine (0.25 to 0.6) and 3x min (0.05 to 0.15).
        FineResolution = Math.Round(FineResolution * 1.5, 3);
        MinResolution = Math.Round(MinResolution * 1.5, 3);
        SubstrateCells = 2;
        // The end criterion is only ever loosened: -40 becomes -30 under Quick, then -20 here.
        EndCriteriaDb = Math.Max(EndCriteriaDb, -20.0);
    }

    /// <summary>
    /// Back to the "Accurate" preset: via the snapshot ApplyQuick saved if there is one, otherwise each
    /// accuracy setting is tightened to at least this class's own defaults and the far field is switched on.
    /// </summary>
    public void ApplyAccurate()
    {
        if (AccurateSettings is not null)
        {
            // The snapshot also restores AutoAirWavelengths and FarField, which the fallback
            // branch only tightens or forces on.
            AccurateSettings.ApplyTo(this);
        }
        else
        {
            // With no snapshot, a fresh instance supplies the defaults. Each value keeps whichever
            // of the current and default is stricter, so user settings finer than the defaults
            // survive.
            var accurate = new SimulationSettings();
            FineResolution = Math.Min(FineResolution, accurate.FineResolution);
            MinResolution = Math.Min(MinResolution, accurate.MinResolution);
            SubstrateCells = Math.Max(SubstrateCells, accurate.SubstrateCells);
            AutoAirWavelengths = Math.Max(AutoAirWavelengths, accurate.AutoAirWavelengths);
            EndCriteriaDb = Math.Min(EndCriteriaDb, accurate.EndCriteriaDb);
            FarField = true;
        }
        // Cleared only after restoring, because IsQuick depends on this being null.
        AccurateSettings = null;
        IsFast = false;   // back to Accurate also drops the fast overlay — Fast is layered (optional) on Quick, not a second exclusive tier.
    }

    public double FStartGHz { get; set; } = 2.0;
    public double FStopGHz { get; set; } = 3.0;
    public int FrequencyPoints { get; set; } = 401;
    public double FineResolution { get; set; } = 0.25;
    public double MinResolution { get; set; } = 0.05;
    public int SubstrateCells { get; set; } = 4;
    public double GradingRatio { get; set; } = 1.3;
    /// <summary>
    /// The auto air gap, in wavelengths.
    /// </summary>
    public double AutoAirWavelengths { get; set; } = DefaultAutoAirWavelengths;
    public BoundaryType Boundary { get; set; } = BoundaryType.PML_8;
    public int MaxTimesteps { get; set; } = 300_000;
    public double EndCriteriaDb { get; set; } = -40.0;
    /// <summary>Whether to also run the 3-D far-field pattern (NF2FF).</summary>
    public bool FarField { get; set; } = true;
    /// <summary>Also export the current distribution.</summary>
    public bool CurrentDistribution { get; set; } = true;
    /// <summary>Angular step (degrees) of the 3-D far-field pattern grid.</summary>
    public double FarFieldStepDeg { get; set; } = 2.0;
}
