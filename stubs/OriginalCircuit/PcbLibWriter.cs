// Stand-in for OriginalCircuit's Altium library (not served by any registry here). It writes the
// library's content in a plain readable text form, one record a line, not Altium's binary format.
using System.Text;
using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Eda.Primitives;

namespace OriginalCircuit.Altium.Serialization.Writers;

/// <summary>
/// Writes a library as text: a "PcbLib" header line, then per component a COMPONENT line followed by
/// its TRACK, REGION and PAD lines. Values are key=value in internal units; names are quoted.
/// </summary>
public sealed class PcbLibWriter
{
    public void Write(PcbLibrary library, Stream stream)
    {
        using var w = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\n" };
        w.WriteLine("PcbLib 1");
        foreach (var c in library.Components)
        {
            w.WriteLine($"COMPONENT name={Quote(c.Name)} description={Quote(c.Description)}");
            foreach (var t in c.Tracks)
                w.WriteLine($"TRACK layer={t.Layer} start={P(t.Start)} end={P(t.End)} width={t.Width.Raw}");
            foreach (var r in c.Regions)
                w.WriteLine($"REGION layer={r.Layer} kind={r.RegionKind} points={string.Join(";", r.Points.Select(P))}");
            foreach (var p in c.Pads)
                w.WriteLine($"PAD designator={Quote(p.Designator)} layer={p.Layer} location={P(p.Location)} " +
                            $"size={P(p.SizeTop)},{P(p.SizeMiddle)},{P(p.SizeBottom)} " +
                            $"shape={p.ShapeTop},{p.ShapeMiddle},{p.ShapeBottom} hole={p.HoleSize.Raw} " +
                            $"plated={p.IsPlated} smd={p.IsSurfaceMount}");
            w.WriteLine("END");
        }
    }

    private static string P(CoordPoint p) => $"{p.X.Raw},{p.Y.Raw}";

    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
