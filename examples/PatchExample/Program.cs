using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

// A probe-fed 2.4 GHz patch on 1.6 mm FR-4 (the new project's default stack) over a ground plane,
// simulated with openEMS on this machine, then reviewed and matched to 50 Ω.
// Usage: PatchExample [path to openEMS]   (default: openEMS on PATH)
var project = new AntennaProject
{
    Name = "2.4 GHz patch",
    Parameters =
    [
        new() { Name = "L", Expression = "29.5", Description = "patch length: sets the resonance" },
        new() { Name = "W", Expression = "38", Description = "patch width" },
        new() { Name = "Inset", Expression = "9", Description = "feed distance from the patch centre" },
    ],
    Shapes =
    [
        new() { Name = "Board", Layer = "Board", Length = "50", Width = "50" },
        new() { Name = "Patch", Layer = "Top", Length = "L", Width = "W" },
        new() { Name = "Ground", Layer = "Bottom", Length = "50", Width = "50" },
    ],
    Feeds = [new() { Name = "Feed", X = "-Inset", Layer = "Top", ToLayer = "Bottom", Impedance = "50" }],
};
var sim = project.Simulation;
(sim.FStartGHz, sim.FStopGHz, sim.FrequencyPoints) = (2.0, 2.8, 161);
// A coarse grid keeps the run to well under a minute; ApplyAccurate gives the fine one.
(sim.FineResolution, sim.MinResolution, sim.SubstrateCells, sim.EndCriteriaDb) = (1.0, 0.2, 3, -30);
(sim.FarField, sim.CurrentDistribution) = (false, false);

var built = GeometryBuilder.Build(project);
if (!built.Success)
{
    built.Errors.ForEach(Console.Error.WriteLine);
    return 1;
}
var exe = args.Length > 0 ? args[0] : OpenEmsRunner.FindOpenEms();
if (exe == "")
{
    Console.Error.WriteLine("openEMS is not on PATH: install it (Debian: apt-get install openems) or pass its path.");
    return 1;
}

var dir = Path.Combine(Path.GetTempPath(), "patch-example");
var progress = new Progress<SimulationProgress>(p =>
{
    if (p.State is { Phase: SimulationPhase.Running } s) Console.Write($"\rSimulating in {dir}: {s.Fraction:P0}   ");
});
var run = await new OpenEmsRunner(exe).RunAsync(built.Model, sim, dir, progress, CancellationToken.None);
Console.WriteLine();

const double designHz = 2.45e9;
Console.WriteLine(PerformanceReport.Compute(run.Results, run.FarField, designHz, accuratePreset: false).ToText(project.Name));
Console.WriteLine("Matching networks at " + PerformanceReport.Ghz(designHz) + " (from the antenna toward the source):");
foreach (var m in AutoMatch.Propose(run.Results, designHz))
    Console.WriteLine($"  {m.Kind}: {m.Network.ToLadder()}  S11 {m.S11dB:0.0} dB");
return 0;
