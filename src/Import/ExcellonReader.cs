using System.Globalization;
using System.Text.RegularExpressions;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>One drilled hole; Plated is null when the file does not say.</summary>
public sealed record ExcellonHole(PointD At, double Diameter, bool? Plated);

/// <summary>What a drill file holds: the holes, how many slots it skipped, and warnings.</summary>
public sealed class ExcellonDrill
{
    /// <summary>The drilled holes, in mm.</summary>
    public List<ExcellonHole> Holes { get; } = [];
    /// <summary>The routed (M15…M16) and G85 slots, which are counted but not read.</summary>
    public int Slots { get; set; }
    /// <summary>What could not be read.</summary>
    public List<string> Warnings { get; } = [];
}

/// <summary>Reads an Excellon drill file.</summary>
public static class ExcellonReader
{
    /// <summary>
    /// Reads the header's tools and units (METRIC/INCH or M71/M72, LZ/TZ, and the digit format)
    /// and the holes. A hole is plated or not by its tool's X2 attribute, else the file's, else
    /// a TYPE=PLATED / NON_PLATED comment; otherwise Plated stays null.
    /// </summary>
    public static ExcellonDrill Read(string text)
    {
        var drill = new ExcellonDrill();
        var tools = new Dictionary<int, (double diameter, bool? plated)>();
        bool inch = false, trailingKept = false, routing = false;
        int intDigits = 3, dec = 3;
        bool? filePlated = null, toolPlated = null;
        (int, int)? format = null;                                // an Altium-style ;FILE_FORMAT=2:5 comment
        double scale = 1, x = 0, y = 0;
        int tool = -1;

        // TZ keeps the trailing zeros (the leading ones are missing, digits align right); LZ the leading ones.
        double Coord(string v) => GerberReader.Number(v, !trailingKept, intDigits, dec) * scale;
        static bool? Plating(string s) =>
            Regex.IsMatch(s, @"NonPlated|NON_PLATED|NPTH", RegexOptions.IgnoreCase) ? false
            : Regex.IsMatch(s, @"PLATED|PTH", RegexOptions.IgnoreCase) ? true : null;

        foreach (var raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith(';'))
            {
                if (line.Contains("TF.FileFunction")) filePlated = Plating(line);
                else if (line.Contains("TA.AperFunction")) toolPlated = Plating(line);
                else if (Regex.IsMatch(line, @"TYPE=(NON_)?PLATED", RegexOptions.IgnoreCase)) filePlated = Plating(line);
                else if (Regex.Match(line, @"FILE_FORMAT=(\d):(\d)") is { Success: true } ff) format = (int.Parse(ff.Groups[1].Value), int.Parse(ff.Groups[2].Value));
                continue;
            }
            var unit = Regex.Match(line, @"^(METRIC|INCH)(?:,(LZ|TZ))?(?:,(0+)\.(0+))?");
            if (unit.Success)
            {
                inch = unit.Groups[1].Value == "INCH";
                scale = inch ? 25.4 : 1;
                trailingKept = unit.Groups[2].Value == "TZ";
                (intDigits, dec) = unit.Groups[3].Success ? (unit.Groups[3].Length, unit.Groups[4].Length) : format ?? (inch ? (2, 4) : (3, 3));
                continue;
            }
            if (line is "M71" or "M72")
            {
                inch = line == "M72";
                (scale, intDigits, dec) = inch ? (25.4, 2, 4) : (1, 3, 3);
                if (format is { } f) (intDigits, dec) = f;
                continue;
            }
            var def = Regex.Match(line, @"^T(\d+)(?:[FSBH][\d.]+)*C([\d.]+)");
            if (def.Success)
            {
                tools[int.Parse(def.Groups[1].Value)] = (double.Parse(def.Groups[2].Value, CultureInfo.InvariantCulture) * scale, toolPlated);
                toolPlated = null;
                continue;
            }
            var sel = Regex.Match(line, @"^T(\d+)$");
            if (sel.Success) { tool = int.Parse(sel.Groups[1].Value); continue; }
            if (line.StartsWith("M15")) { routing = true; drill.Slots++; continue; }
            if (line.StartsWith("M16") || line.StartsWith("M17")) { routing = false; continue; }
            bool route = Regex.IsMatch(line, @"^G0?[0-3]\b|^G0?[0-3]X");
            var xm = Regex.Match(line, @"X([+-]?[\d.]+)");
            var ym = Regex.Match(line, @"Y([+-]?[\d.]+)");
            if (!xm.Success && !ym.Success) continue;
            // A coordinate missing from a hole line keeps its last value.
            if (xm.Success) x = Coord(xm.Groups[1].Value);
            if (ym.Success) y = Coord(ym.Groups[1].Value);
            if (line.Contains("G85")) { drill.Slots++; continue; }
            if (routing || route) continue;                      // positioning and routing moves are no holes
            if (!tools.TryGetValue(tool, out var t)) { Warn(drill, $"Holes with the undefined tool T{tool} were left out"); continue; }
            drill.Holes.Add(new ExcellonHole(new PointD(x, y), t.diameter, t.plated ?? filePlated));
        }
        return drill;
    }

    private static void Warn(ExcellonDrill drill, string w) { if (!drill.Warnings.Contains(w)) drill.Warnings.Add(w); }
}
