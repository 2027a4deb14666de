// Stand-in for OriginalCircuit's Altium library (not served by any registry here). It reads a board
// in the plain readable text form of PcbLibWriter, one record a line, not Altium's binary format.
using System.Globalization;
using System.Text.RegularExpressions;
using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Eda.Models.Pcb;
using OriginalCircuit.Eda.Primitives;

namespace OriginalCircuit.Altium.Serialization.Readers;

/// <summary>
/// Reads a board as text: a "PcbDoc" header line, then one record a line, values key=value in
/// internal units, names quoted, points "x,y" and point lists "x,y;x,y":
/// BOARD outline=; LAYER id= name= (copper) and DIELECTRIC name= thickness= er= tand=, top to bottom;
/// TRACK, REGION and PAD as PcbLibWriter writes them (a PAD may add component=, net=, rotation=);
/// ARC layer= center= radius= start= end= width=; VIA location= diameter= hole= from= to=.
/// Blank lines and lines starting with '#' are skipped.
/// </summary>
public sealed class PcbDocReader
{
    public PcbDocument Read(Stream stream)
    {
        using var r = new StreamReader(stream, leaveOpen: true);
        if (r.ReadLine()?.StartsWith("PcbDoc", StringComparison.Ordinal) != true)
            throw new InvalidDataException("Not a board in the stand-in's text form: the first line is not \"PcbDoc\"");
        var doc = new PcbDocument();
        int n = 1;
        for (string? line; (line = r.ReadLine()) != null;)
        {
            n++;
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            try { Add(doc, line); }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidDataException or IndexOutOfRangeException)
            {
                throw new InvalidDataException($"Line {n}: {e.Message}", e);
            }
        }
        return doc;
    }

    private static void Add(PcbDocument doc, string line)
    {
        var (kind, v) = Parse(line);
        switch (kind)
        {
            case "BOARD": doc.BoardOutline.AddRange(Points(v, "outline")); break;
            case "LAYER": doc.LayerStack.Add(new PcbStackLayer { Layer = Int(v, "id"), Name = v.GetValueOrDefault("name", "") }); break;
            case "DIELECTRIC":
                doc.LayerStack.Add(new PcbStackLayer { Name = v.GetValueOrDefault("name", ""), Thickness = C(v, "thickness"),
                    DielectricConstant = Dbl(v, "er"), LossTangent = Dbl(v, "tand") });
                break;
            case "TRACK": doc.Tracks.Add(new PcbTrack { Layer = Int(v, "layer"), Start = Points(v, "start")[0], End = Points(v, "end")[0], Width = C(v, "width") }); break;
            case "ARC":
                doc.Arcs.Add(new PcbArc { Layer = Int(v, "layer"), Center = Points(v, "center")[0], Radius = C(v, "radius"),
                    StartAngle = Dbl(v, "start"), EndAngle = Dbl(v, "end"), Width = C(v, "width") });
                break;
            case "REGION":
                var region = PcbRegion.Create().OnLayer(Int(v, "layer")).Kind(Enum.Parse<RegionKind>(Get(v, "kind"), true));
                foreach (var p in Points(v, "points")) region.AddPoint(p.X, p.Y);
                doc.Regions.Add(region);
                break;
            case "PAD":
                var size = Points(v, "size");
                var shape = Get(v, "shape").Split(',').Select(s => Enum.Parse<PadShape>(s, true)).ToArray();
                doc.Pads.Add(new PcbPad
                {
                    Designator = v.GetValueOrDefault("designator", ""), Component = v.GetValueOrDefault("component", ""),
                    Net = v.GetValueOrDefault("net", ""), Layer = Int(v, "layer"), Location = Points(v, "location")[0],
                    SizeTop = size[0], SizeMiddle = size[^2], SizeBottom = size[^1],
                    ShapeTop = shape[0], ShapeMiddle = shape[^2], ShapeBottom = shape[^1],
                    Rotation = v.ContainsKey("rotation") ? Dbl(v, "rotation") : 0,
                    HoleSize = v.ContainsKey("hole") ? C(v, "hole") : default,
                    IsPlated = v.GetValueOrDefault("plated") is { } pl && bool.Parse(pl),
                });
                break;
            case "VIA":
                doc.Vias.Add(new PcbVia { Location = Points(v, "location")[0], Diameter = C(v, "diameter"), HoleSize = C(v, "hole"),
                    StartLayer = Int(v, "from"), EndLayer = Int(v, "to") });
                break;
            default: throw new InvalidDataException($"unknown record \"{kind}\"");
        }
    }

    private static (string kind, Dictionary<string, string> values) Parse(string line)
    {
        // key=value or key="text", where the writer escapes '\' and '"' in text with a backslash.
        var m = Regex.Match(line, @"^(\S+)(?:\s+([^\s=]+)=(""(?:[^""\\]|\\.)*""|[^\s""]*))*$");
        if (!m.Success) throw new InvalidDataException("not a record of key=value fields");
        var values = new Dictionary<string, string>();
        for (int i = 0; i < m.Groups[2].Captures.Count; i++)
        {
            var v = m.Groups[3].Captures[i].Value;
            values[m.Groups[2].Captures[i].Value] = v.StartsWith('"') ? Regex.Replace(v[1..^1], @"\\(.)", "$1") : v;
        }
        return (m.Groups[1].Value, values);
    }

    private static string Get(Dictionary<string, string> v, string key) =>
        v.TryGetValue(key, out var s) ? s : throw new InvalidDataException($"A record lacks \"{key}\"");

    private static double Dbl(Dictionary<string, string> v, string key) =>
        double.TryParse(Get(v, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
            : throw new InvalidDataException($"\"{key}={v[key]}\" is not a number");

    private static int Int(Dictionary<string, string> v, string key) => Whole(Get(v, key), key);

    private static int Whole(string s, string key) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i
            : throw new InvalidDataException($"\"{key}\": \"{s}\" is not a whole number");

    private static Coord C(Dictionary<string, string> v, string key) => Coord.FromRaw(Int(v, key));

    private static List<CoordPoint> Points(Dictionary<string, string> v, string key)
    {
        // "x,y;x,y" and the pad's "x,y,x,y,x,y" both read as a flat list of pairs.
        var raw = Get(v, key).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (raw.Length == 0 || raw.Length % 2 != 0) throw new InvalidDataException($"\"{key}={v[key]}\" is not a list of x,y points");
        return Enumerable.Range(0, raw.Length / 2)
            .Select(k => new CoordPoint(Coord.FromRaw(Whole(raw[2 * k], key)), Coord.FromRaw(Whole(raw[2 * k + 1], key)))).ToList();
    }
}
