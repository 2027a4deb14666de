namespace AntennaCore.Tuning;

/// <summary>
/// Tuning cannot continue: a parameter sits at its bound while the resonance
/// is still away, or the model does not build. Reported with its own message;
/// aborts the run.
/// </summary>
public sealed class TunerLimitException : Exception
{
    /// <summary>
    /// The message is shown to the user as the tuning result.
    /// </summary>
    public TunerLimitException(string message) : base(message) { }
}
