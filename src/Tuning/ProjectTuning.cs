using System.Globalization;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Remote;

namespace AntennaCore.Tuning;

/// <summary>
/// Ties the tuner to a project: each evaluation applies the values to a copy
/// of the project, applies the tuning preset and turns off the far field and
/// the current distribution, as the frequency sweep of the run needs neither.
/// </summary>
public static class ProjectTuning
{
    /// <summary>The value of a constant parameter, or null for a derived one.</summary>
    public static double? ConstantValue(AntennaProject project, string name)
    {
        var param = project.Parameters.FirstOrDefault(p => p.Name == name);
        // Only a plain number in invariant culture counts as constant; an expression yields null.
        return param != null && double.TryParse(
            param.Expression.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    /// <summary>The parameter's bounds, or the given fraction around its value.</summary>
    public static (double Min, double Max) Bounds(AntennaProject project, string name, double fraction)
    {
        var param = project.Parameters.First(p => p.Name == name);
        // A derived parameter counts as 0, so its fallback bounds shrink to 0..0 unless Min and
        // Max are given.
        var value = ConstantValue(project, name) ?? 0;
        double min = double.TryParse(param.Min, NumberStyles.Float, CultureInfo.InvariantCulture, out var lo)
            ? lo : value - fraction * Math.Abs(value);
        double max = double.TryParse(param.Max, NumberStyles.Float, CultureInfo.InvariantCulture, out var hi)
            ? hi : value + fraction * Math.Abs(value);
        // Swapped bounds are put in order, as a negative value makes the fraction bounds come out
        // reversed.
        return (Math.Min(min, max), Math.Max(min, max));
    }

    /// <summary>Writes tuned values back into the constant parameters.</summary>
    public static void Apply(AntennaProject project, IReadOnlyDictionary<string, double> values)
    {
        foreach (var (name, value) in values)
        {
            // Names with no matching parameter are skipped.
            var param = project.Parameters.FirstOrDefault(p => p.Name == name);
            if (param != null)
                param.Expression = (Math.Round(value, 2) + 0.0).ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Evaluator that runs the project for each parameter set: clone,
    /// apply, build, simulate at the tuning preset, and report S11 and the
    /// resonance. FarField and current distributions stay off.
    /// </summary>
    public static TuneEvaluator Evaluator(AntennaProject project, string openEmsExe, string folder,
        Action<SimulationSettings> preset, IProgress<SimulationProgress>? progress = null,
        bool useGpu = true) =>
        Evaluator(project, Local(openEmsExe, useGpu), folder, preset, progress);

    /// <summary>
    /// Evaluator over any simulation source: the same clone, apply, build
    /// and projection as <see cref="Evaluator(AntennaProject, string, string, Action{SimulationSettings}, IProgress{SimulationProgress}, bool)"/>,
    /// but the solver run is asked of the source, so it can run locally or on
    /// a server.
    /// </summary>
    public static TuneEvaluator Evaluator(AntennaProject project, TuneSimulator simulate,
        string folder, Action<SimulationSettings> preset,
        IProgress<SimulationProgress>? progress = null) =>
        new(async (values, run, ct) =>
        {
            // Each run works on its own clone, so the caller's project is never changed by tuning.
            var copy = project.Clone();
            Apply(copy, values);
            preset(copy.Simulation);
            // These are set after the preset, so a preset cannot turn them back on.
            copy.Simulation.FarField = false;
            copy.Simulation.CurrentDistribution = false;
            var geometry = GeometryBuilder.Build(copy);
            // A model that does not build aborts the whole tuning, and up to three errors go into
            // the message.
            if (!geometry.Success)
                throw new TunerLimitException("The model has errors with " +
                    string.Join(", ", values.Select(kv => $"{kv.Key} = {kv.Value:0.###}")) +
                    ": " + string.Join("; ", geometry.Errors.Take(3)));
            var done = await simulate(copy, run, geometry.Model, copy.Simulation,
                Path.Combine(folder, $"run_{run:00}"), progress, ct);
            return done.Results;
        });

    /// <summary>
    /// Simulates the evaluated project on this machine with the local
    /// OpenEMS runner; the caller's <paramref name="useGpu"/> picks the engine.
    /// </summary>
    public static TuneSimulator Local(string openEmsExe, bool useGpu) =>
        (copy, run, model, sim, dir, progress, ct) =>
            new OpenEmsRunner(openEmsExe) { UseGpu = useGpu }
                .RunAsync(model, sim, dir, progress, ct);

    /// <summary>Submits each evaluation as a GPU server job, tagged by tuning run.</summary>
    public static TuneSimulator Remote(string server, string key) =>
        (copy, run, model, sim, dir, progress, ct) =>
            new RemoteGpuRunner(server, key).RunAsync(model, sim, dir,
                $"{copy.Name} (tune run {run})", progress, ct, copy);
}
