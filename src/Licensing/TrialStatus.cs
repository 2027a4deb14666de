namespace AntennaCore.Licensing;

/// <summary>A trial: its first and last day, whether it is running, the days left, and what is
/// wrong with it, if anything.</summary>
public sealed record TrialStatus(DateOnly Start, DateOnly End, bool Active, int DaysLeft, string? Problem);
