namespace AntennaCore.OpenEms;

/// <summary>A named passband [LowHz, HighHz].</summary>
public sealed record TargetBand(string Name, double LowHz, double HighHz);

/// <summary>One score line: name, value, traffic light, and the gap-to-fix / what-to-try hint.</summary>
public sealed record ScoreItem(string Name, string Value, Rating Rating, string Hint);

/// <summary>
/// One review remark: a rating with a short title and its explanatory text.
/// </summary>
public sealed record Finding(Rating Rating, string Title, string Text);
