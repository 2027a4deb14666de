using AntennaCore.OpenEms;

namespace AntennaCore.Tuning;

/// <summary>
/// Tunes an antenna by frequency scaling and matching refinement.
/// Pure sequencing logic: the caller supplies the evaluation delegate, so
/// the same loop runs against the local and the remote GPU pipeline.
/// </summary>
public sealed class AntennaTuner
{
    readonly TuneSettings settings;
    readonly TuneEvaluator evaluate;
    readonly List<TuneSample> _samples = [];
    readonly Dictionary<string, double> _values = new(StringComparer.Ordinal);

    public AntennaTuner(TuneSettings settings, TuneEvaluator evaluate)
    {
        this.settings = settings;
        this.evaluate = evaluate;
    }

    /// <summary>Every step taken, in order.</summary>
    public IReadOnlyList<TuneSample> Samples => _samples;

    /// <summary>
    /// Tunes starting from <paramref name="start"/>: the length parameter in
    /// the settings plus the match parameter, when there is one.
    /// </summary>
    public async Task<TuneOutcome> RunAsync(IReadOnlyDictionary<string, double> start,
        IProgress<TuneSample>? progress = null, CancellationToken ct = default)
    {
        // Start values are copied into the state, so keys not in the start set keep what an
        // earlier call to RunAsync left.
        foreach (var (name, value) in start)
            _values[name] = value;
        if (!_values.ContainsKey(settings.LengthParameter))
            throw new ArgumentException("no start value for " + settings.LengthParameter);
        if (settings.MatchParameter != null && !_values.ContainsKey(settings.MatchParameter))
            throw new ArgumentException("no start value for " + settings.MatchParameter);
        var message = "";
        try
        {
            // The start run counts toward MaxRuns like every other run, and it seeds both the
            // length and the match search.
            var current = await Run("Start", progress, ct);
            double? lastMatchDb = null;
            // The first match step is 15 % of the match range and halves each round, so later
            // rounds probe closer to the best point.
            var matchStep = 0.15 * (settings.MatchMax - settings.MatchMin);
            for (var round = 0; round < settings.MaxRounds && HasRunsLeft; round++)
            {
                current = await TuneLength(current, progress, ct);
                if (settings.MatchParameter == null)
                {
                    message = Tuned(current) ? "Tuned to the target." : message;
                    break;
                }
                if (!HasRunsLeft)
                    break;
                current = await TuneMatch(current, matchStep, progress, ct);
                matchStep /= 2;
                // The loop stops early only when the resonance is on target and the match gained
                // less than MatchImprovementDb over the round before; the first round has nothing
                // to compare against.
                if (lastMatchDb is double lastDb &&
                    lastDb - current.S11DbAtTarget < settings.MatchImprovementDb &&
                    Tuned(current))
                {
                    message = "Tuned and matched: the last round improved the match by less than " +
                        Inv($"{settings.MatchImprovementDb:0.#}") + " dB.";
                    break;
                }
                lastMatchDb = current.S11DbAtTarget;
            }
            // Matching can pull the resonance off target, so one more length pass runs when runs
            // are left.
            if (settings.MatchParameter != null && HasRunsLeft && !Tuned(current))
                current = await TuneLength(current, progress, ct);
            // An earlier message from the early stop or from the length-only path is kept; a limit
            // or cancel message replaces the whole try block.
            if (message == "")
                message = !HasRunsLeft
                    ? $"Stopped after {settings.MaxRuns} runs (the run limit)."
                    : "Done.";
        }
        catch (OperationCanceledException)
        {
            message = "Stopped.";
        }
        catch (TunerLimitException lim)
        {
            message = lim.Message;
        }
        // Best comes from every sample, so a stop, a cancel or a limit still returns the best
        // point reached so far.
        return new(_samples, Best(), message);
    }

    /// <summary>
    /// Runs are counted from samples, so every Run call, the start included, uses up the budget.
    /// </summary>
    bool HasRunsLeft => _samples.Count < settings.MaxRuns;

    static string Inv(FormattableString text) =>
        FormattableString.Invariant(text);

    /// <summary>
    /// A resonance at the sweep edge never counts as tuned, whatever its offset.
    /// </summary>
    bool Tuned(TuneSample s) =>
        s.ResonanceInSweep && Math.Abs(s.Offset(settings.TargetHz)) <= settings.Tolerance;

    /// <summary>
    /// The most-tuned, best-matched point seen. With matching on, matching
    /// wins: a run whose resonance is out of the chart can still be the best
    /// match in band.
    /// </summary>
    public TuneSample? Best() =>
        settings.MatchParameter == null
            ? _samples.OrderBy(s => s.ResonanceInSweep ? 0 : 1)
                .ThenBy(s => Math.Abs(s.Offset(settings.TargetHz)))
                .FirstOrDefault()
            : _samples.OrderBy(s => s.S11DbAtTarget).FirstOrDefault();

    /// <summary>
    /// Multiplies the length parameter until the resonance reaches the target,
    /// using the local scaling gain for each step and clamping the length to
    /// its bounds.
    /// </summary>
    async Task<TuneSample> TuneLength(TuneSample current, IProgress<TuneSample>? progress, CancellationToken ct)
    {
        var p = settings.LengthParameter;
        var history = new List<TuneSample> { current };
        while (!Tuned(current) && HasRunsLeft)
        {
            var x = current.Values[p];
            // Edge-clamped resonances are left out of the gain, since their frequency is the sweep
            // edge and not a real minimum.
            var resonant = history.Where(s => s.ResonanceInSweep).ToList();
            var prev = resonant.Count >= 2 ? resonant[^2] : null;
            var last = resonant.Count >= 1 ? resonant[^1] : null;
            double next;
            if (prev != null && last != null &&
                Math.Abs(last.Values[p] - prev.Values[p]) > 1e-9 &&
                Math.Abs(last.ResonanceHz - prev.ResonanceHz) > 1)
            {
                // Local gain d(resonance)/d(length) through the last two sweeps,
                // extrapolated exactly to the target.
                var gain = (last.ResonanceHz - prev.ResonanceHz) /
                    (last.Values[p] - prev.Values[p]);
                // Example: prev 10 mm at 2.5 GHz, last 11 mm at 2.4 GHz gives a gain of -0.1 GHz
                // per mm; a 2.45 GHz target gives 10.5 mm.
                next = last.Values[p] + (settings.TargetHz - last.ResonanceHz) / gain;
            }
            else
            {
                // No previous resonant sweep to take a gain from, or the resonance
                // did not move between the two.
                var ratio = Math.Clamp(current.ResonanceHz / settings.TargetHz, 0.7, 1.3);
                // A resonance above the target lengthens the element and one below shortens it;
                // the 0.7 to 1.3 clamp keeps an edge resonance from asking for a wild ratio.
                next = x * ratio;
            }
            // No big leaps: every step at most 40 % from the value it started.
            next = Math.Clamp(next, x - 0.4 * Math.Abs(x), x + 0.4 * Math.Abs(x));
            // The bounds clamp comes after the 40 % clamp, so the bounds always win.
            next = Math.Clamp(next, settings.LengthMin, settings.LengthMax);
            // A step too small to move means the length is pinned at a bound, and going on would
            // only spend runs on the same point.
            if (Math.Abs(next - x) < 1e-6)
                throw new TunerLimitException(
                    Inv($"{p} is at its {(next <= settings.LengthMin ? "minimum" : "maximum")} ({next:0.###}) and the resonance is still at ") +
                    Inv($"{current.ResonanceHz / 1e9:0.###} GHz: widen the bounds of {p}."));
            // Rounding to 4 places matches the rounding in TuneMatch, so repeated values compare
            // equal.
            _values[p] = Math.Round(next, 4);
            current = await Run("Frequency", progress, ct);
            history.Add(current);
        }
        return current;
    }

    /// <summary>
    /// Refines the match by parabolic interpolation on the match parameter,
    /// keeping the best S11: two probes locate the valley, then a parabola
    /// through the best point and its neighbours suggests the vertex, capped
    /// at one step beyond the outer points and clamped to the bounds.
    /// </summary>
    async Task<TuneSample> TuneMatch(TuneSample current, double step, IProgress<TuneSample>? progress, CancellationToken ct)
    {
        var p = settings.MatchParameter!;
        var x0 = current.Values[p];
        var lo = settings.MatchMin;
        var hi = settings.MatchMax;
        // The step never falls below 1 % of the match range, however many rounds have halved it.
        step = Math.Max(step, (hi - lo) * 0.01);
        var tried = new List<TuneSample> { current };
        async Task<TuneSample?> Try(double x)
        {
            x = Math.Round(Math.Clamp(x, lo, hi), 4);
            // A value already simulated is reused instead of run again, which saves a run when
            // clamping folds probes onto the same point.
            if (tried.FirstOrDefault(s => Math.Abs(s.Values[p] - x) < 1e-6) is { } known)
                return known;
            // A null result means the run limit stopped the probe; the callers then work with the
            // samples they already have.
            if (!HasRunsLeft)
                return null;
            _values[p] = x;
            var s = await Run("Match", progress, ct);
            tried.Add(s);
            return s;
        }
        // Two spread probes locate the valley before refining.
        var probe = await Try(x0 + step);
        if (probe != null)
        {
            // When the first probe improves, the search goes further the same way; otherwise it
            // probes the other side.
            if (probe.S11DbAtTarget < current.S11DbAtTarget)
                await Try(x0 + 2 * step);
            else
                await Try(x0 - step);
        }
        var sorted = tried.OrderBy(s => s.Values[p]).ToList();
        if (sorted.Count >= 3 && HasRunsLeft)
        {
            // The index is clamped inward so a minimum at either end still has two neighbours for
            // the parabola.
            var i = Math.Clamp(sorted.IndexOf(sorted.MinBy(q => q.S11DbAtTarget)!), 1, sorted.Count - 2);
            var (x1, x2, x3) = (sorted[i - 1].Values[p], sorted[i].Values[p], sorted[i + 1].Values[p]);
            var (y1, y2, y3) = (sorted[i - 1].S11DbAtTarget, sorted[i].S11DbAtTarget, sorted[i + 1].S11DbAtTarget);
            // The denominator is zero when two x values match; the fit is then skipped.
            var denom = (x1 - x2) * (x1 - x3) * (x2 - x3);
            if (Math.Abs(denom) > 1e-12)
            {
                var a = (x3 * (y2 - y1) + x2 * (y1 - y3) + x1 * (y3 - y2)) / denom;
                var b = (x3 * x3 * (y1 - y2) + x2 * x2 * (y3 - y1) + x1 * x1 * (y2 - y3)) / denom;
                // With a > 0 the parabola opens upward and -b/2a is its minimum; otherwise the
                // search steps outward past the lower end.
                var target = a > 0 ? -b / (2 * a) : (y1 < y3 ? x1 - step : x3 + step);
                target = Math.Clamp(target, x1 - step, x3 + step);
                // A target within 0.5 % of the range of a point already tried is not worth a run.
                if (tried.All(s => Math.Abs(s.Values[p] - Math.Clamp(target, lo, hi)) > (hi - lo) * 0.005))
                    await Try(target);
            }
        }
        var best = tried.MinBy(s => s.S11DbAtTarget)!;
        // Put the best match point back in the state.
        _values[p] = best.Values[p];
        foreach (var (name, value) in best.Values) _values[name] = value;
        return best;
    }

    async Task<TuneSample> Run(string step, IProgress<TuneSample>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The copy decouples the sample's values from later changes to the state.
        var values = new Dictionary<string, double>(_values, StringComparer.Ordinal);
        var run = _samples.Count + 1;
        var results = await evaluate(values, run, ct);
        var (res, inSweep) = Resonance(results);
        var s11 = S11DbAt(results, settings.TargetHz);
        // 20 log10(s) = s11  ->  s = 10 ^ (s11 / 20), clamped away from 1.
        var s = Math.Min(Math.Pow(10, s11 / 20), 0.999999);
        var sample = new TuneSample(run, step, values, res, inSweep, s11, (1 + s) / (1 - s));
        _samples.Add(sample);
        progress?.Report(sample);
        return sample;
    }

    /// <summary>
    /// The sweep minimum refined by parabola fitting over three points.
    /// When the minimum sits at the sweep edge, the edge frequency is returned
    /// and the second value is false.
    /// </summary>
    public static (double Hz, bool InSweep) Resonance(PortResults r)
    {
        var s11 = r.S11dB;
        // The first minimum wins on ties.
        var i = Array.IndexOf(s11, s11.Min());
        if (i == 0 || i == s11.Length - 1)
            return (r.FrequencyHz[i], false);
        var (a, b, c) = (s11[i - 1], s11[i], s11[i + 1]);
        var curvature = a - 2 * b + c;
        // Only an upward-curving triple is refined; a flat or inverted one keeps the grid point.
        var offset = curvature > 0 ? 0.5 * (a - c) / curvature : 0;
        var step = r.FrequencyHz[i + 1] - r.FrequencyHz[i];
        // The offset is clamped to half a step so the refined frequency stays beside its grid
        // point; the step is taken on the upper side.
        return (r.FrequencyHz[i] + Math.Clamp(offset, -0.5, 0.5) * step, true);
    }

    /// <summary>S11 in dB at the frequency by linear interpolation, clamped to the sweep.</summary>
    public static double S11DbAt(PortResults r, double hz)
    {
        var f = r.FrequencyHz;
        var s = r.S11dB;
        if (hz <= f[0]) return s[0];
        if (hz >= f[^1]) return s[^1];
        // The edge checks above ensure j is at least 1 here.
        var j = Array.FindIndex(f, x => x >= hz);
        var u = (hz - f[j - 1]) / (f[j] - f[j - 1]);
        return s[j - 1] + u * (s[j] - s[j - 1]);
    }
}
