/*
 * Holds an imported antenna project, its warning texts and its candidate feed pad names, with
 * helpers that find a feed by name, parse an "x,y" point and pick out certain warnings by their
 * opening words.
 */
using AntennaCore.Model;
using System.Globalization;

namespace AntennaCore.Import;

public class ImportResult
{
    public List<string> Warnings { get; } = [];

    public List<string> FeedChoices { get; } = [];

    public List<string> OtherPads { get; } = [];

    public required AntennaProject Project { get; init; }

    public int FindFeed(string text)
    {
        // Feed choices come first, so any index below FeedChoices.Count is a feed choice; an exact
        // case-insensitive match wins, otherwise the first name containing the text, otherwise -1.
        List<string> names = [.. FeedChoices, .. OtherPads];
        int i = names.FindIndex(n => n.Equals(text, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? names.FindIndex(n => n.Contains(text, StringComparison.OrdinalIgnoreCase)) : i;
    }

    public Func<int, List<string>, bool>? PlaceFeed { get; set; }

    public Func<double, double, List<string>, bool>? PlaceFeedAt { get; set; }

    public static bool TryParsePoint(string text, out double x, out double y)
    {
        x = y = 0;
        // Exactly one comma is needed: "1.5, -2" gives 1.5 and -2, but "1,5,2" fails; x may keep
        // its parsed value when only y fails.
        string[] parts = text.Split(',');
        return parts.Length == 2
            && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
    }

    /// <summary>
    /// Prefixes are compared ordinally, so case must match.
    /// </summary>
    public static bool IsFormTopic(string warning) =>
        warning.StartsWith("Feed placed at", StringComparison.Ordinal)
        || warning.StartsWith("Several feed-like", StringComparison.Ordinal)
        || warning.StartsWith("Eagle files do not store", StringComparison.Ordinal)
        || warning.StartsWith("No physical stackup", StringComparison.Ordinal)
        || warning.StartsWith("No layer stack", StringComparison.Ordinal)
        || warning.StartsWith("Gerber files have no layer stack", StringComparison.Ordinal);
}
