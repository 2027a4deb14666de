using System.Globalization;
using System.Text.RegularExpressions;

namespace AntennaCore.Model;

/// <summary>
/// Parses a pasted "Parameter / Value" table into parameter name/value pairs, with values
/// converted to mm.
///
/// Accepted row shapes (one per line):
///   <c>P1: 1.2mm</c>	        colon, value + unit suffix
///   <c>P1 = 1.6 cm</c>	        equals sign, space before unit
///   <c>P1 0.5e-3 mil</c>	tab-separated, scientific notation
///   <c>P1 = 42</c>	            no unit, already in mm
///
/// The unit suffix (mm / cm / m / mil / mils / um / µm / in / inch) is optional and case-insensitive.
/// Lines that don't parse — blank, commentary, headers — are skipped silently.
/// </summary>
public static class ParameterTable
{
    /// <summary>
    /// The unit alternation lists "mils" before "mil" through the optional s. Plain "m" sits last,
    /// so "mm" and "mil" win first; the trailing \s*$ also stops a partial unit match.
    /// </summary>
    private static readonly Regex Row = new(
        @"^\s*(?<name>[A-Za-z_]\w*)\s*[:=\t ]\s*(?<value>[-+]?\d+(?:[.,]\d+)?(?:[eE][-+]?\d+)?)\s*(?<unit>mm|mils?|um|µm|cm|in|inch|m)?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static List<(string Name, double ValueMm)> Parse(string text)
    {
        var rows = new List<(string, double)>();
        // Windows, Unix and old Mac-style line ends split into the same rows.
        foreach (var raw in text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None))
        {
            var m = Row.Match(raw);
            if (!m.Success) continue;
            // A decimal comma is accepted by turning it into a dot. The regex allows only one
            // separator, so thousands grouping never reaches this parse.
            var v = double.Parse(m.Groups["value"].Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture);
            var unit = m.Groups["unit"].Value.ToLowerInvariant();
            var mmPer = unit switch
            {
                "mil" or "mils" => 0.0254,
                "um" or "µm" => 0.001,
                "cm" => 10.0,
                "in" or "inch" => 25.4,
                "m" => 1000.0,
                _ => 1.0,
            };
            // Rounding to 9 places removes float noise from the unit factors, e.g. 1 in is 25.4
            // exactly instead of 25.400000000000002.
            rows.Add((m.Groups["name"].Value, Math.Round(v * mmPer, 9)));
        }
        return rows;
    }

    /// <summary>Adds each parsed name as a new Parameter, or updates its expression if a
    /// parameter with that name already exists. Names are matched case-sensitively.</summary>
    public static (int Updated, int Added) Apply(AntennaProject project, string text)
    {
        var updated = 0;
        var added = 0;
        // Duplicate names in one paste are applied in order, so the last value wins. That row
        // counts as an update, even if the first occurrence was an add.
        foreach (var (name, valueMm) in Parse(text))
        {
            // G9 matches the 9-digit rounding in Parse, so the expression round-trips the parsed
            // value.
            var expr = valueMm.ToString("G9", CultureInfo.InvariantCulture);
            var existing = project.Parameters.FirstOrDefault(p => p.Name == name);
            if (existing is not null)
            {
                existing.Expression = expr;
                updated++;
            }
            else
            {
                project.Parameters.Add(new Parameter { Name = name, Expression = expr, Description = "pasted" });
                added++;
            }
        }
        return (updated, added);
    }
}
