/*
 * Turns one run's results into a form the project document can hold, and back again. Capture takes
 * the live result objects, and each Stored type's From packs its arrays into Base64 strings
 * through Pack or Pack32. ToResults, ToResult and ToTrace unpack them and check that the array
 * lengths still agree, throwing the exception built by Damaged when they do not. Doubles keep all
 * 64 bits, while far-field and current values are narrowed to 32-bit floats. Both are stored as
 * raw memory in the machine's byte order.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using AntennaCore.OpenEms;

namespace AntennaCore.Model;

/// <summary>
/// The complete results of one simulation, as they live in the project document, so they
/// can be shown afterwards without running the solver again.
/// </summary>
public sealed class StoredResults
{
    /// <summary>When the simulation was finished.</summary>
    public DateTime SimulatedAt { get; set; }

    /// <summary>Hash of the simulated design, to tell whether it changed since.</summary>
    public string DesignHash { get; set; } = "";

    /// <summary>The port results over the sweep.</summary>
    public StoredPort? Port { get; set; }

    /// <summary>The far field; null when there was none.</summary>
    public StoredFarField? FarField { get; set; }

    /// <summary>The surface currents.</summary>
    public StoredCurrents? Currents { get; set; }

    /// <summary>The imported measurement the run was compared against at the time.</summary>
    public StoredReference? Reference { get; set; }

    /// <summary>The matching network the run had applied at the time.</summary>
    public string? Matching { get; set; }

    /// <summary>
    /// Any part may be null; the parts that are present are converted on their own.
    /// </summary>
    public static StoredResults? Capture(PortResults? port, FarFieldResult? farField,
        SurfaceCurrentResult? currents, ReferenceTrace? reference, string? matching, string designHash,
        DateTime simulatedAt)
    {
        // Null is returned only when there is nothing to keep: no port, far field, currents or
        // reference, and a matching string that is null or whitespace.
        if (port is null && farField is null && currents is null && reference is null &&
            string.IsNullOrWhiteSpace(matching))
            return null;
        return new StoredResults
        {
            SimulatedAt = simulatedAt,
            DesignHash = designHash,
            Port = port is null ? null : StoredPort.From(port),
            FarField = farField is null ? null : StoredFarField.From(farField),
            Currents = currents is null ? null : StoredCurrents.From(currents),
            Reference = reference is null ? null : StoredReference.From(reference),
            Matching = string.IsNullOrWhiteSpace(matching) ? null : matching.Trim()
        };
    }

    /// <summary>
    /// Reinterprets the array's memory as bytes, 8 per value, before encoding. For example, 3
    /// doubles give 24 bytes, which become 32 Base64 characters.
    /// </summary>
    internal static string Pack(double[] values) =>
        Convert.ToBase64String(MemoryMarshal.AsBytes(values.AsSpan()));

    internal static double[] Unpack(string text)
    {
        // An unset property reads as an empty array, so the callers' length checks reject it as
        // damaged rather than failing here.
        if (string.IsNullOrEmpty(text)) return [];
        var bytes = Convert.FromBase64String(text);
        // The cast is a view over the decoded bytes, and ToArray copies it into a new double
        // array.
        return MemoryMarshal.Cast<byte, double>(bytes).ToArray();
    }

    /// <summary>
    /// Each value is narrowed to float, which halves the size but keeps only about 7 significant
    /// digits.
    /// </summary>
    internal static string Pack32(IEnumerable<double> values) =>
        Convert.ToBase64String(MemoryMarshal.AsBytes(values.Select(v => (float)v).ToArray().AsSpan()));

    internal static float[] Unpack32(string text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        var bytes = Convert.FromBase64String(text);
        return MemoryMarshal.Cast<byte, float>(bytes).ToArray();
    }

    /// <summary>
    /// Shared by every unpacking method, so a mismatch in any part gives the same kind of
    /// exception, naming that part.
    /// </summary>
    internal static InvalidDataException Damaged(string what) =>
        new($"The stored {what} in the project file are damaged");
}

/// <summary>The port's input impedance over the sweep, each array packed as Base64.</summary>
public sealed class StoredPort
{
    /// <summary>
    /// 50 ohms is kept when the stored document does not set Z0.
    /// </summary>
    public double Z0 { get; set; } = 50.0;
    public string FrequencyHz { get; set; } = "";
    public string ZinReal { get; set; } = "";
    public string ZinImaginary { get; set; } = "";

    /// <summary>
    /// The complex impedances are split into two parallel double arrays, one of real parts and one
    /// of imaginary parts.
    /// </summary>
    public static StoredPort From(PortResults r) => new()
    {
        Z0 = r.Z0,
        FrequencyHz = StoredResults.Pack(r.FrequencyHz),
        ZinReal = StoredResults.Pack(r.Zin.Select(z => z.Real).ToArray()),
        ZinImaginary = StoredResults.Pack(r.Zin.Select(z => z.Imaginary).ToArray())
    };

    public PortResults ToResults()
    {
        var f = StoredResults.Unpack(FrequencyHz);
        var re = StoredResults.Unpack(ZinReal);
        var im = StoredResults.Unpack(ZinImaginary);
        // All three arrays must have the frequency count, and that count must be nonzero. For
        // example, 101 frequencies need 101 real and 101 imaginary values.
        if (f.Length == 0 || re.Length != f.Length || im.Length != f.Length)
            throw StoredResults.Damaged("S11 results");
        return new PortResults
        {
            FrequencyHz = f,
            Zin = f.Select((_, k) => new Complex(re[k], im[k])).ToArray(),
            Z0 = Z0
        };
    }
}

/// <summary>
/// The far field: the angle grid and the two field components packed as Base64, plus
/// radiated power, directivity, accepted power and radius.
/// </summary>
public sealed class StoredFarField
{
    public double FrequencyHz { get; set; }
    public string ThetaDeg { get; set; } = "";
    public string PhiDeg { get; set; } = "";
    /// <summary>
    /// The theta component over the angle grid as interleaved real/imaginary 32-bit floats.
    /// </summary>
    public string ETheta { get; set; } = "";
    /// <summary>
    /// Packed the same way as ETheta.
    /// </summary>
    public string EPhi { get; set; } = "";
    public double RadiatedPower { get; set; }
    public double Directivity { get; set; }
    public double AcceptedPower { get; set; }
    /// <summary>The far field's radius.</summary>
    public double Radius { get; set; } = 1.0;

    /// <summary>
    /// Theta and phi keep full precision, while the two field grids go through Interleave and
    /// Pack32.
    /// </summary>
    public static StoredFarField From(FarFieldResult r) => new()
    {
        FrequencyHz = r.FrequencyHz,
        ThetaDeg = StoredResults.Pack(r.ThetaDeg),
        PhiDeg = StoredResults.Pack(r.PhiDeg),
        ETheta = StoredResults.Pack32(Interleave(r.ETheta)),
        EPhi = StoredResults.Pack32(Interleave(r.EPhi)),
        RadiatedPower = r.RadiatedPower,
        Directivity = r.Directivity,
        AcceptedPower = r.AcceptedPower,
        Radius = r.Radius
    };

    /// <summary>
    /// The angle arrays are not checked here; Grid throws when either one is empty or the field
    /// data does not fit them.
    /// </summary>
    public FarFieldResult ToResult()
    {
        var t = StoredResults.Unpack(ThetaDeg);
        var p = StoredResults.Unpack(PhiDeg);
        return new FarFieldResult
        {
            FrequencyHz = FrequencyHz,
            ThetaDeg = t,
            PhiDeg = p,
            ETheta = Grid(StoredResults.Unpack32(ETheta), t.Length, p.Length),
            EPhi = Grid(StoredResults.Unpack32(EPhi), t.Length, p.Length),
            RadiatedPower = RadiatedPower,
            Directivity = Directivity,
            AcceptedPower = AcceptedPower,
            Radius = Radius
        };
    }

    /// <summary>
    /// Walks the grid row by row, theta outer and phi inner, giving the real part and then the
    /// imaginary part. A 2×3 grid therefore yields 12 values.
    /// </summary>
    private static IEnumerable<double> Interleave(Complex[,] e)
    {
        for (var t = 0; t < e.GetLength(0); t++)
            for (var p = 0; p < e.GetLength(1); p++)
            {
                yield return e[t, p].Real;
                yield return e[t, p].Imaginary;
            }
    }

    /// <summary>
    /// Undoes Interleave, so the float count must be exactly 2·nt·np. For example, nt=181 and
    /// np=361 need 130682 floats.
    /// </summary>
    private static Complex[,] Grid(float[] v, int nt, int np)
    {
        if (nt == 0 || np == 0 || v.Length != 2 * nt * np)
            throw StoredResults.Damaged("radiation pattern");
        var a = new Complex[nt, np];
        // k advances by two per cell because each cell uses one real and one imaginary float.
        for (int t = 0, k = 0; t < nt; t++)
            for (var p = 0; p < np; p++, k += 2)
                a[t, p] = new Complex(v[k], v[k + 1]);
        return a;
    }
}

/// <summary>
/// The surface currents: per layer the sampled grid and |J|, packed as Base64 with J as
/// 32-bit floats.
/// </summary>
public sealed class StoredCurrents
{
    public double FrequencyHz { get; set; }
    public List<StoredCurrentLayer> Layers { get; set; } = [];

    /// <summary>
    /// l.J.Cast&lt;double&gt;() enumerates the 2D array row by row, last index fastest, which
    /// matches the order the reading loop in ToResult expects.
    /// </summary>
    public static StoredCurrents From(SurfaceCurrentResult r) => new()
    {
        FrequencyHz = r.FrequencyHz,
        Layers = r.Layers.Select(l => new StoredCurrentLayer
        {
            Layer = l.Layer,
            MetalIndex = l.MetalIndex,
            Z = l.Z,
            X = StoredResults.Pack(l.X),
            Y = StoredResults.Pack(l.Y),
            J = StoredResults.Pack32(l.J.Cast<double>())
        }).ToList()
    };

    public SurfaceCurrentResult ToResult() => new()
    {
        FrequencyHz = FrequencyHz,
        Layers = Layers.Select(l =>
        {
            var x = StoredResults.Unpack(l.X);
            var y = StoredResults.Unpack(l.Y);
            var j = StoredResults.Unpack32(l.J);
            // A layer must have both axes, and exactly one J value per grid point. For example, 40
            // x and 30 y samples need 1200 values.
            if (x.Length == 0 || y.Length == 0 || j.Length != x.Length * y.Length)
                throw StoredResults.Damaged("currents");
            var grid = new double[x.Length, y.Length];
            // k is the position in the flat array, so the value for cell (i, m) sits at i·y.Length
            // + m.
            for (int i = 0, k = 0; i < x.Length; i++)
                for (var m = 0; m < y.Length; m++, k++)
                    grid[i, m] = j[k];
            return new CurrentLayer { Layer = l.Layer, MetalIndex = l.MetalIndex, Z = l.Z, X = x, Y = y, J = grid };
        }).ToList()
    };
}

/// <summary>One layer's currents: its position, the grid it was sampled on, and |J|.</summary>
public sealed class StoredCurrentLayer
{
    /// <summary>
    /// Layer, MetalIndex and Z are copied as they are, while X, Y and J hold the packed arrays.
    /// </summary>
    public string Layer { get; set; } = "";
    public int MetalIndex { get; set; }
    public double Z { get; set; }
    public string X { get; set; } = "";
    public string Y { get; set; } = "";
    public string J { get; set; } = "";
}

/// <summary>An imported measured S11 trace.</summary>
public sealed class StoredReference
{
    public string Name { get; set; } = "";
    public string FrequencyHz { get; set; } = "";
    public string S11dB { get; set; } = "";
    /// <summary>
    /// The two complex parts are either both set or both null when written by From.
    /// </summary>
    public string? S11Real { get; set; }
    public string? S11Imaginary { get; set; }

    /// <summary>
    /// The complex S11 is optional, and without it only frequencies and dB values are stored.
    /// </summary>
    public static StoredReference From(ReferenceTrace r) => new()
    {
        Name = r.Name,
        FrequencyHz = StoredResults.Pack(r.FrequencyHz),
        S11dB = StoredResults.Pack(r.S11dB),
        S11Real = r.S11 is null ? null : StoredResults.Pack(r.S11.Select(s => s.Real).ToArray()),
        S11Imaginary = r.S11 is null ? null : StoredResults.Pack(r.S11.Select(s => s.Imaginary).ToArray())
    };

    public ReferenceTrace ToTrace()
    {
        var f = StoredResults.Unpack(FrequencyHz);
        var s = StoredResults.Unpack(S11dB);
        // Frequencies and dB values must be present and of equal length, or the trace counts as
        // damaged.
        if (f.Length == 0 || s.Length != f.Length) throw StoredResults.Damaged("reference trace");
        Complex[]? c = null;
        // When one part is missing or its length differs from the frequency count, the complex
        // data is dropped and the dB trace is still returned.
        if (S11Real is not null && S11Imaginary is not null)
        {
            var re = StoredResults.Unpack(S11Real);
            var im = StoredResults.Unpack(S11Imaginary);
            if (re.Length == f.Length && im.Length == f.Length)
                c = f.Select((_, k) => new Complex(re[k], im[k])).ToArray();
        }
        return new ReferenceTrace { Name = Name, FrequencyHz = f, S11dB = s, S11 = c };
    }
}
