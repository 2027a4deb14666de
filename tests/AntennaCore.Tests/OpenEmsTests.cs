/*
 * Integration tests that run the openEMS executable found by OpenEmsRunner.FindOpenEms on coarsely
 * meshed models. A probe-fed patch must resonate near the transmission-line estimate, and a
 * half-wave dipole must show a plausible far field and currents on its arms. Other tests cover two
 * tuning runs, missing executables, rejected input and cancellation, and a packed HDF5 job bundle
 * run and unpacked. Every run works in its own subfolder of the instance's temporary folder, which
 * Dispose deletes. Progress goes through Sync, so callbacks run at once on the reporting thread,
 * one at a time.
 */
using System.Diagnostics;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using AntennaCore.Remote;
using AntennaCore.Tuning;

namespace AntennaCore.Tests;

public sealed class OpenEmsTests : IDisposable
{
    /// <summary>
    /// Static, so the executable is looked up once for every test in the class.
    /// </summary>
    private static readonly string Exe = OpenEmsRunner.FindOpenEms();
    private readonly string _dir = Directory.CreateTempSubdirectory("openems-test").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A probe-fed patch on 1.6 mm FR-4 over a 50 mm ground, meshed coarsely (Quick on a 1.25 mm grid).</summary>
    internal static AntennaProject Patch() => new()
    {
        Name = "Patch",
        Parameters = [new() { Name = "L", Expression = "29.5" }, new() { Name = "W", Expression = "38" }],
        Shapes =
        [
            new() { Name = "Board", Layer = "Board", Length = "50", Width = "50" },
            new() { Name = "Patch", Layer = "Top", Length = "L", Width = "W" },
            new() { Name = "Ground", Layer = "Bottom", Length = "50", Width = "50" },
        ],
        Feeds = [new() { X = "-9" }],
        Simulation = new()
        {
            FStartGHz = 1.8, FStopGHz = 3, FrequencyPoints = 61, FineResolution = 1.25, MinResolution = 0.2,
            SubstrateCells = 3, AirMargin = 10, EndCriteriaDb = -20, MaxTimesteps = 20000,
            FarField = false, CurrentDistribution = false,
        },
    };

    /// <summary>
    /// A half-wave dipole of copper in air (one metal layer, no dielectric) fed across a 2 mm gap,
    /// with a 70 × 20 mm outline so the current dumps reach beyond the arms; far field and currents on.
    /// </summary>
    internal static AntennaProject Dipole() => new()
    {
        Name = "Dipole",
        Stackup = [new() { Name = "Top", Kind = StackKind.Metal }],
        Shapes =
        [
            new() { Name = "Board", Layer = "Board", Length = "70", Width = "20" },
            new() { Name = "Left", X = "-15.5", Length = "29", Width = "2" },
            new() { Name = "Right", X = "15.5", Length = "29", Width = "2" },
        ],
        Feeds = [new() { Mode = FeedMode.Planar, X = "-1", X2 = "1", ToLayer = "Top", Impedance = "73" }],
        Simulation = new()
        {
            FStartGHz = 1.5, FStopGHz = 3.5, FrequencyPoints = 41, FineResolution = 2, MinResolution = 0.5,
            AirMargin = 20, EndCriteriaDb = -30, MaxTimesteps = 6000, FarFieldStepDeg = 15,
            FarField = true, CurrentDistribution = true,
        },
    };

    /// <summary>A folder of this test's own, removed with the others when the test ends.</summary>
    private string Temp(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    /// <summary>The transmission-line model's resonance of a patch on 1.6 mm, εr 4.4 (mm in, Hz out).</summary>
    private static double PatchHz(double l, double w)
    {
        // Uses the effective permittivity and the fringing extension dl. For L 29.5 and W 38 the
        // effective permittivity is about 4.09 and dl about 0.74 mm, giving c / (2 · 30.98 mm ·
        // 2.02) ≈ 2.39 GHz.
        const double h = 1.6, er = 4.4;
        var eff = (er + 1) / 2 + (er - 1) / 2 / Math.Sqrt(1 + 12 * h / w);
        var dl = 0.412 * h * (eff + 0.3) * (w / h + 0.264) / ((eff - 0.258) * (w / h + 0.8));
        return 299_792_458.0 / (2 * (l + 2 * dl) * 1e-3 * Math.Sqrt(eff));
    }

    [Fact]
    public async Task APatchResonatesWhereItsLengthPutsIt()
    {
        var project = Patch();
        project.Simulation.ApplyQuick();
        var lines = new List<string>();
        var fractions = new List<double>();
        // Collects every log line and the fraction of each report made while the engine is
        // running.
        var progress = new Sync<SimulationProgress>(p =>
        {
            if (p.LogLine != null) lines.Add(p.LogLine);
            if (p.State?.Phase == SimulationPhase.Running) fractions.Add(p.State.Fraction);
        });
        var run = await new OpenEmsRunner(Exe).RunAsync(GeometryBuilder.Build(project).Model!, project.Simulation,
            Temp("run"), progress, CancellationToken.None);

        // Resonance(−10) gives the S11 minimum and the edges of the band below −10 dB around it.
        var (hz, db, low, high) = run.Results.Resonance(-10);
        // The simulated resonance must lie within −10 % and +5 % of the formula's estimate.
        Assert.InRange(hz / PatchHz(29.5, 38), 0.9, 1.05);
        Assert.True(db < -10 && low <= hz && high >= hz, $"S11 {db:0.0} dB at {hz / 1e9:0.000} GHz");
        Assert.Equal(50, run.Results.Z0);
        Assert.Equal(61, run.Results.Zin.Length);
        Assert.Equal("multithreaded", run.Engine);
        Assert.Contains(lines, l => l.Contains("FDTD simulation size"));
        // At least two running reports must arrive, and the last must be past half the run.
        Assert.True(fractions.Count >= 2 && fractions[^1] > 0.5);
        Assert.True(File.Exists(Path.Combine(run.Directory, "openEMS.log")));
    }

    [Fact]
    public async Task ADipoleInAirRadiatesWhatItAcceptsAndCarriesItsCurrentOnTheCopper()
    {
        var project = Dipole();
        var run = await new OpenEmsRunner(Exe).RunAsync(GeometryBuilder.Build(project).Model!, project.Simulation,
            Temp("dipole"), null, CancellationToken.None);

        var ff = run.FarField!;
        // 2.5 GHz is the middle of the 1.5–3.5 GHz sweep.
        Assert.Equal(2.5e9, ff.FrequencyHz);
        // A 15° step gives theta 0..180 in 13 values and phi 0..345 in 24.
        Assert.Equal((13, 24), (ff.ThetaDeg.Length, ff.PhiDeg.Length));
        // The range brackets the textbook half-wave dipole directivity of about 1.64.
        Assert.InRange(ff.Directivity, 1.5, 1.8);
        Assert.InRange(ff.Efficiency, 0.8, 1.1);

        var top = Assert.Single(run.Currents!.Layers);
        Assert.Equal(("Top", 2.5e9), (top.Layer, run.Currents.FrequencyHz));
        // Takes the first grid index at or above each coordinate. The 0.01 mm margin on y lets a
        // grid line just below the exact value still count.
        double J(double x, double y) => top.J[Array.FindIndex(top.X, v => v >= x), Array.FindIndex(top.Y, v => v >= y - 0.01)];
        // The current on the arm at y 0 must be more than four times the current 10 mm beside it.
        Assert.True(J(-8, 0) > 4 * J(-8, 10), $"|J| {J(-8, 0)} on the arm, {J(-8, 10)} beside it");

        var review = PerformanceReport.Compute(run.Results, ff, 2.45e9, false);
        Assert.Equal(ff.Efficiency, review.RadiationEfficiency);
        Assert.NotNull(review.RealizedGainDbi);
        Assert.DoesNotContain("no far field", review.ToText(project.Name));
    }

    [Fact]
    public async Task TuningMovesTheResonanceTowardTheTarget()
    {
        var project = Patch();
        var settings = new TuneSettings
        {
            LengthParameter = "L", LengthMin = 20, LengthMax = 35, TargetHz = 2.45e9, Tolerance = 0.01, MaxRuns = 2,
        };
        // The later assertions show that the project's own L value and simulation settings stay
        // unchanged, although each evaluation runs at Quick.
        var evaluator = ProjectTuning.Evaluator(project, Exe, Temp("tune"), s => s.ApplyQuick());
        var outcome = await new AntennaTuner(settings, evaluator).RunAsync(new Dictionary<string, double> { ["L"] = 29.5 });

        Assert.Equal(2, outcome.Samples.Count);
        var (start, next) = (outcome.Samples[0], outcome.Samples[1]);
        // The starting sample is more than 3 % off on the negative side, and the next sample
        // shortens L.
        Assert.True(start.Offset(2.45e9) < -0.03 && next.Values["L"] < 29.5, outcome.Message);
        // The second run must at least halve the offset from the target.
        Assert.True(Math.Abs(next.Offset(2.45e9)) < Math.Abs(start.Offset(2.45e9)) / 2);
        Assert.Same(next, outcome.Best);
        Assert.Equal("29.5", project.Parameters[0].Expression);
        Assert.False(project.Simulation.IsQuick);
    }

    [Fact]
    public async Task FailedAndCancelledRunsEndWithAnErrorAndNoProcessLeft()
    {
        var project = Patch();
        var model = GeometryBuilder.Build(project).Model!;
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new OpenEmsRunner("/nonexistent/openEMS").RunAsync(model, project.Simulation, Temp("missing"), null, CancellationToken.None));
        Assert.Contains("openEMS could not be started (/nonexistent/openEMS)", missing.Message);

        // An input openEMS refuses fails with openEMS's own words.
        var dir = Temp("refused");
        // A bare FDTD element with no structure makes openEMS stop with its own error, which
        // reaches the exception message.
        File.WriteAllText(Path.Combine(dir, "antenna.xml"), "<openEMS><FDTD/></openEMS>");
        var bundle = RemoteGpuFiles.PackInput(dir, new RemoteJobSpec(), Path.Combine(dir, "Input.h5"));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new OpenEmsSimulator(Exe, Path.Combine(dir, "work")).SimulateHdf5Async(bundle, Path.Combine(dir, "Result.h5"), null, CancellationToken.None));
        Assert.Contains("No ContinuousStructure found", refused.Message);

        var cancelled = Temp("cancelled");
        using var cts = new CancellationTokenSource();
        // Cancelling when the engine starts makes sure a process is mid-run when the token fires.
        var progress = new Sync<SimulationProgress>(p => { if (p.LogLine?.Contains("Running FDTD engine") == true) cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new OpenEmsRunner(Exe).RunAsync(model, project.Simulation, cancelled, progress, cts.Token));
        // Reads each openEMS process's working folder from /proc, so this check depends on a
        // Linux-style /proc.
        Assert.DoesNotContain(Process.GetProcessesByName("openEMS"),
            p => new DirectoryInfo($"/proc/{p.Id}/cwd").LinkTarget == cancelled);
    }

    [Fact]
    public async Task ARemoteJobBundleRunsIntoAResultBundle()
    {
        var project = Patch();
        project.Simulation.ApplyFastEstimate();
        (project.Simulation.MaxTimesteps, project.Simulation.FarField, project.Simulation.CurrentDistribution) = (300, true, true);
        var model = GeometryBuilder.Build(project).Model!;
        var dir = Temp("bundle");
        OpenEmsInput.Write(model, project.Simulation, dir);
        var spec = new RemoteJobSpec { Name = "patch", Project = project, Simulation = project.Simulation };
        var input = RemoteGpuFiles.PackInput(dir, spec, Path.Combine(dir, "Input.h5"));

        var engine = await new OpenEmsSimulator(Exe, Path.Combine(dir, "work"))
            .SimulateHdf5Async(input, Path.Combine(dir, "Result.h5"), null, CancellationToken.None);
        var back = Path.Combine(dir, "back");
        var result = RemoteGpuFiles.UnpackResult(Path.Combine(dir, "Result.h5"), back, 1L << 30);

        Assert.Equal(GpuEngine.Choose(Exe, true, true), (false, engine));
        Assert.Equal(engine, result.Engine);
        Assert.True(result.Seconds > 0);
        // The unpacked folder must hold the port voltage and current, both current dumps and the
        // log.
        foreach (var name in new[] { "port_ut_1", "port_it_1", "current_0_hi.h5", "current_1_lo.h5", "openEMS.log" })
            Assert.True(File.Exists(Path.Combine(back, name)), name);
        // The port data read back still has one value for each of the Patch's 61 frequency points.
        Assert.Equal(61, OpenEmsInput.ReadPort(back, model, project.Simulation).Zin.Length);
    }
}

/// <summary>Progress reported at once on the reporting thread, one report at a time.</summary>
internal sealed class Sync<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to a synchronisation context, this calls the callback
    /// directly; locking the instance keeps concurrent reports from overlapping.
    /// </summary>
    public void Report(T value) { lock (this) report(value); }
}
