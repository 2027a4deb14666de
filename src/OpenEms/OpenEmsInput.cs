using System.Globalization;
using System.Numerics;
using System.Xml.Linq;
using PureHDF;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.OpenEms;

/// <summary>
/// openEMS's input (antenna.xml) written from an evaluated model, and the port, far field and
/// currents read back from the files openEMS and nf2ff leave beside it. The local runner and the
/// remote runner share both.
/// </summary>
internal static class OpenEmsInput
{
    public const string InputFile = "antenna.xml";
    /// <summary>The near-field box's name: openEMS writes nf2ff_E_xn.h5 … nf2ff_H_zp.h5 from it.</summary>
    public const string NearField = "nf2ff";
    private const double C0 = 299_792_458.0;
    private const double Eps0 = 8.854187817e-12;
    // openEMS's PML_8 takes the outer 8 cells of the grid; 2 more keep the near-field box out of it.
    private const int BoundaryCells = 10;

    /// <summary>The voltage (kind "ut") or current ("it") probe file of port n, counted from 1.</summary>
    public static string PortFile(string kind, int port) => $"port_{kind}_{port}";

    /// <summary>The H-field dump just above ("hi") or below ("lo") a metal layer's sheet.</summary>
    public static string CurrentDump(int metalIndex, string side) => $"current_{metalIndex}_{side}";

    /// <summary>The far field nf2ff writes from the near-field box.</summary>
    public const string FarFieldFile = "nf2ff.h5";

    /// <summary>
    /// Writes antenna.xml into dir: the stack, shapes, vias, volumes, one lumped port per feed
    /// (the first one driven), the grid, and the dumps the settings ask for. Returns the grid's
    /// cell count.
    /// </summary>
    public static long Write(EvaluatedModel model, SimulationSettings s, string dir)
    {
        if (model.Feeds.Count == 0)
            throw new InvalidOperationException("The model has no feed: there is nothing to drive it.");
        double fStart = s.FStartGHz * 1e9, fStop = s.FStopGHz * 1e9, f0 = 0.5 * (fStart + fStop);
        var airCell = C0 / fStop / 20 * 1e3;
        var air = s.AirMargin > 0 ? s.AirMargin : s.AutoAirWavelengths * C0 / f0 * 1e3;
        // FineResolution is the largest cell over the structure, airCell (λ/20 at the top of the
        // sweep) the largest in the air around it.
        var fine = Math.Min(s.FineResolution, airCell);

        var board = model.On("Board").Select(b => b.Polygon).ToList();
        var metal = model.Shapes.Where(sh => sh.Layer != "Board").ToList();
        if (board.Count == 0 && metal.Count > 0)
        {
            // Without an outline the dielectric spans the copper's extent.
            var b = Bounds.Of(metal.SelectMany(sh => sh.Polygon));
            board.Add([new(b.MinX, b.MinY), new(b.MaxX, b.MinY), new(b.MaxX, b.MaxY), new(b.MinX, b.MaxY)]);
        }

        // Lines the grid must hold: every vertex, feed end, via and volume edge, and in z the stack
        // with each dielectric split into SubstrateCells.
        var xs = new List<double>();
        var ys = new List<double>();
        var zs = new List<double>();
        void Xy(Point2 p) { xs.Add(p.X); ys.Add(p.Y); }
        foreach (var p in board.SelectMany(b => b).Concat(metal.SelectMany(sh => sh.Polygon))) Xy(p);
        foreach (var f in model.Feeds) { Xy(f.Start); Xy(f.Stop); zs.Add(f.Z1); zs.Add(f.Z2); }
        foreach (var v in model.Vias) { Xy(v.Position); zs.Add(v.Z1); zs.Add(v.Z2); }
        foreach (var b in model.Volumes.SelectMany(v => v.Boxes))
        {
            xs.AddRange([b.MinX, b.MaxX]); ys.AddRange([b.MinY, b.MaxY]); zs.AddRange([b.MinZ, b.MaxZ]);
        }
        foreach (var l in model.Layers)
        {
            // Metal is a sheet at its layer's bottom, where the builder puts feed and via ends too.
            if (l.Kind == StackKind.Metal) { zs.Add(l.Z); continue; }
            var n = Math.Max(1, s.SubstrateCells);
            for (var i = 0; i <= n; i++) zs.Add(l.ZBottom + l.Thickness * i / n);
        }

        var box = new Box3(xs.Min() - air, ys.Min() - air, zs.Min() - air, xs.Max() + air, ys.Max() + air, zs.Max() + air);
        var gx = Axis(xs, box.MinX, box.MaxX, fine, airCell, s);
        var gy = Axis(ys, box.MinY, box.MaxY, fine, airCell, s);
        var gz = Axis(zs, box.MinZ, box.MaxZ, fine, airCell, s);

        var props = new List<XElement>();
        var kappa = (double eps, double tand) => 2 * Math.PI * f0 * Eps0 * eps * tand;
        foreach (var l in model.Layers.Where(l => l.Kind == StackKind.Dielectric && l.Thickness > 0))
            props.Add(Material(l.Name, l.EpsilonR, kappa(l.EpsilonR, l.LossTangent),
                board.Select(b => LinPoly(1, l.ZBottom, l.Thickness, b))));
        foreach (var v in model.Volumes)
        {
            var boxes = v.Boxes.Select(b => Box(v.Material == VolumeMaterial.Metal ? 10 : 2,
                b.MinX, b.MinY, b.MinZ, b.MaxX, b.MaxY, b.MaxZ));
            props.Add(v.Material == VolumeMaterial.Metal
                ? Prop("Metal", "volume_" + v.Name, boxes)
                : Material("volume_" + v.Name, v.EpsilonR, kappa(v.EpsilonR, v.LossTangent), boxes));
        }
        foreach (var l in model.MetalLayers)
            props.Add(Prop("Metal", "metal_" + l.MetalIndex, model.On(l.Name).Select(sh => sh.IsAxisRect
                ? Box(10, sh.Bounds.MinX, sh.Bounds.MinY, l.Z, sh.Bounds.MaxX, sh.Bounds.MaxY, l.Z)
                : new XElement("Polygon", A("Priority", 10), A("Elevation", l.Z), A("NormDir", 2), Vertices(sh.Polygon)))));
        if (model.Vias.Count > 0)
            // A square of the via's perimeter, centred on grid lines: a via thinner than a cell is
            // then still the wire along them.
            props.Add(Prop("Metal", "vias", model.Vias.Select(v => (X: Snap(gx, v.Position.X), Y: Snap(gy, v.Position.Y), v))
                .Select(c => Box(10, c.X - c.v.HalfSide, c.Y - c.v.HalfSide, Snap(gz, Math.Min(c.v.Z1, c.v.Z2)),
                    c.X + c.v.HalfSide, c.Y + c.v.HalfSide, Snap(gz, Math.Max(c.v.Z1, c.v.Z2))))));
        for (var i = 0; i < model.Feeds.Count; i++) props.AddRange(Port(model.Feeds[i], i + 1, gx, gy, gz));

        if (s.FarField)
        {
            var nf = new (string Dir, double[] Lo, double[] Hi)[]
            {
                ("xn", [box.MinX, box.MinY, box.MinZ], [box.MinX, box.MaxY, box.MaxZ]),
                ("xp", [box.MaxX, box.MinY, box.MinZ], [box.MaxX, box.MaxY, box.MaxZ]),
                ("yn", [box.MinX, box.MinY, box.MinZ], [box.MaxX, box.MinY, box.MaxZ]),
                ("yp", [box.MinX, box.MaxY, box.MinZ], [box.MaxX, box.MaxY, box.MaxZ]),
                ("zn", [box.MinX, box.MinY, box.MinZ], [box.MaxX, box.MaxY, box.MinZ]),
                ("zp", [box.MinX, box.MinY, box.MaxZ], [box.MaxX, box.MaxY, box.MaxZ]),
            };
            foreach (var (d, lo, hi) in nf)
                foreach (var (field, type) in new[] { ("E", 10), ("H", 11) })
                    props.Add(Dump($"{NearField}_{field}_{d}", type, s.FarFieldFrequencyHz,
                        Box(0, lo[0], lo[1], lo[2], hi[0], hi[1], hi[2])));
        }
        if (s.CurrentDistribution)
        {
            // The surface current is the jump of H across the sheet, so H is dumped on the grid
            // lines just above and below it.
            double x0 = xs.Min(), x1 = xs.Max(), y0 = ys.Min(), y1 = ys.Max();
            foreach (var l in model.MetalLayers)
            {
                var k = Array.IndexOf(gz, Snap(gz, l.Z));
                foreach (var (side, z) in new[] { ("hi", gz[Math.Min(k + 1, gz.Length - 1)]), ("lo", gz[Math.Max(k - 1, 0)]) })
                    props.Add(Dump(CurrentDump(l.MetalIndex, side), 11, s.FarFieldFrequencyHz, Box(0, x0, y0, z, x1, y1, z)));
            }
        }

        var fdtd = new XElement("FDTD", A("NumberOfTimesteps", s.MaxTimesteps),
            // Unrounded: Num's 9 places would write −95 dB and lower as 0, which openEMS replaces with its default.
            new XAttribute("endCriteria", Math.Pow(10, s.EndCriteriaDb / 10).ToString("R", CultureInfo.InvariantCulture)),
            A("f_max", fStop),
            new XElement("Excitation", A("Type", 0), A("f0", f0), A("fc", 0.5 * (fStop - fStart))),
            new XElement("BoundaryCond", new[] { "xmin", "xmax", "ymin", "ymax", "zmin", "zmax" }
                .Select(side => new XAttribute(side, s.Boundary.ToString()))));
        var grid = new XElement("RectilinearGrid", A("DeltaUnit", 0.001), A("CoordSystem", 0),
            new XElement("XLines", Join(gx)), new XElement("YLines", Join(gy)), new XElement("ZLines", Join(gz)));
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement("openEMS", fdtd,
            new XElement("ContinuousStructure", A("CoordSystem", 0), new XElement("Properties", props), grid)));
        Directory.CreateDirectory(dir);
        doc.Save(Path.Combine(dir, InputFile));
        return (gx.Length - 1L) * (gy.Length - 1) * (gz.Length - 1);
    }

    /// <summary>
    /// Port 1's input impedance over the sweep, from the discrete Fourier transforms of its voltage
    /// and current probes; Z0 is the first feed's impedance.
    /// </summary>
    public static PortResults ReadPort(string dir, EvaluatedModel model, SimulationSettings s)
    {
        var n = Math.Max(1, s.FrequencyPoints);
        var f = Enumerable.Range(0, n)
            .Select(i => 1e9 * (n == 1 ? s.FStartGHz : s.FStartGHz + (s.FStopGHz - s.FStartGHz) * i / (n - 1)))
            .ToArray();
        var u = Dft(Path.Combine(dir, PortFile("ut", 1)), f);
        var i = Dft(Path.Combine(dir, PortFile("it", 1)), f);
        return new PortResults
        {
            FrequencyHz = f,
            Zin = u.Zip(i, (a, b) => a / b).ToArray(),
            Z0 = model.Feeds[0].Impedance,
        };
    }

    /// <summary>
    /// What a run left in dir: the port, the far field when the settings asked for it and nf2ff
    /// wrote it, and the currents when the settings asked for them.
    /// </summary>
    public static OpenEmsRun ReadRun(string dir, EvaluatedModel model, SimulationSettings s, string engine) => new()
    {
        Results = ReadPort(dir, model, s),
        FarField = s.FarField && File.Exists(Path.Combine(dir, FarFieldFile)) ? ReadFarField(dir) : null,
        Currents = s.CurrentDistribution ? ReadCurrents(dir, model) : null,
        Directory = dir,
        Engine = engine,
    };

    /// <summary>
    /// The far field from nf2ff.h5 (angles in radians under /Mesh, each E component as a φ × θ
    /// grid, the frequency in single precision), with the power that port 1 accepts at its frequency.
    /// </summary>
    private static FarFieldResult ReadFarField(string dir)
    {
        using var file = H5File.OpenRead(Path.Combine(dir, FarFieldFile));
        var nf = file.Group("nf2ff");
        double Attr(string name) => nf.Attribute(name).Read<double[]>()[0];
        double[] Deg(string name) => file.Dataset("Mesh/" + name).Read<float[]>().Select(r => r * 180 / Math.PI).ToArray();
        double[] theta = Deg("theta"), phi = Deg("phi");
        Complex[,] Field(string name)
        {
            var re = file.Dataset($"nf2ff/{name}/FD/f0_real").Read<double[]>();
            var im = file.Dataset($"nf2ff/{name}/FD/f0_imag").Read<double[]>();
            var e = new Complex[theta.Length, phi.Length];
            for (var p = 0; p < phi.Length; p++)
                for (var t = 0; t < theta.Length; t++)
                    e[t, p] = new Complex(re[p * theta.Length + t], im[p * theta.Length + t]);
            return e;
        }
        double hz = nf.Attribute("Frequency").Read<float[]>()[0];
        var u = Dft(Path.Combine(dir, PortFile("ut", 1)), [hz])[0];
        var i = Dft(Path.Combine(dir, PortFile("it", 1)), [hz])[0];
        return new FarFieldResult
        {
            FrequencyHz = hz, ThetaDeg = theta, PhiDeg = phi, ETheta = Field("E_theta"), EPhi = Field("E_phi"),
            RadiatedPower = Attr("Prad"), Directivity = Attr("Dmax"),
            AcceptedPower = 0.5 * (u * Complex.Conjugate(i)).Real,
            Radius = file.Dataset("Mesh/r").Read<float[]>()[0],
        };
    }

    /// <summary>
    /// |J| on each metal layer from the H dumps just above and below it: J = ẑ × (H_hi − H_lo), so
    /// its magnitude is that of the jump in Hx and Hy. The dumps' mesh is in m, their fields a
    /// component × z × y × x array.
    /// </summary>
    private static SurfaceCurrentResult ReadCurrents(string dir, EvaluatedModel model)
    {
        double hz = 0;
        var layers = new List<CurrentLayer>();
        foreach (var l in model.MetalLayers)
        {
            using var hi = H5File.OpenRead(Path.Combine(dir, CurrentDump(l.MetalIndex, "hi") + ".h5"));
            using var lo = H5File.OpenRead(Path.Combine(dir, CurrentDump(l.MetalIndex, "lo") + ".h5"));
            hz = hi.Group("FieldData/FD").Attribute("frequency").Read<double[]>()[0];
            double[] Mm(string axis) => hi.Dataset("Mesh/" + axis).Read<float[]>().Select(v => v * 1e3).ToArray();
            double[] x = Mm("x"), y = Mm("y");
            float[] Part(IH5Group f, string part) => f.Dataset("FieldData/FD/f0_" + part).Read<float[]>();
            float[] hr = Part(hi, "real"), hm = Part(hi, "imag"), lr = Part(lo, "real"), lm = Part(lo, "imag");
            // |H_hi − H_lo|² of one component at index k; Hy follows Hx after one x × y plane.
            double Jump2(int k) => Math.Pow(hr[k] - lr[k], 2) + Math.Pow(hm[k] - lm[k], 2);
            var j = new double[x.Length, y.Length];
            for (var a = 0; a < x.Length; a++)
                for (var b = 0; b < y.Length; b++)
                    j[a, b] = Math.Sqrt(Jump2(b * x.Length + a) + Jump2((y.Length + b) * x.Length + a));
            layers.Add(new CurrentLayer { Layer = l.Name, MetalIndex = l.MetalIndex, Z = l.Z, X = x, Y = y, J = j });
        }
        return new SurfaceCurrentResult { FrequencyHz = hz, Layers = layers };
    }

    /// <summary>The spectrum of a probe's time signal at the given frequencies (each sample at its own time).</summary>
    private static Complex[] Dft(string file, double[] freq)
    {
        if (!File.Exists(file))
            throw new InvalidOperationException("openEMS left no port data: " + Path.GetFileName(file) + " is missing.");
        var samples = File.ReadLines(file).Where(l => l.Length > 0 && l[0] != '%')
            .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Select(p => (T: double.Parse(p[0], CultureInfo.InvariantCulture), V: double.Parse(p[1], CultureInfo.InvariantCulture)))
            .ToArray();
        // Weighed as openEMS weighs its frequency-domain dumps, a one-sided spectrum 2·Δt·Σ x(t)·e^(−jωt),
        // so that the port's power compares with nf2ff's radiated power.
        var dt = samples.Length > 1 ? samples[1].T - samples[0].T : 0;
        return freq.Select(hz =>
        {
            var sum = Complex.Zero;
            foreach (var (t, v) in samples) sum += v * Complex.FromPolarCoordinates(1, -2 * Math.PI * hz * t);
            return 2 * dt * sum;
        }).ToArray();
    }

    /// <summary>
    /// A lumped port as openEMS's own port scripts build it: a resistor of the feed's impedance, the
    /// excitation (first port only), a voltage probe along it and a current probe across its middle.
    /// </summary>
    private static IEnumerable<XElement> Port(EvaluatedFeed feed, int n, double[] gx, double[] gy, double[] gz)
    {
        double[] a, b;
        if (feed.Mode == FeedMode.Vertical)
        {
            double x = Snap(gx, feed.Start.X), y = Snap(gy, feed.Start.Y);
            a = [x, y, Snap(gz, Math.Min(feed.Z1, feed.Z2))];
            b = [x, y, Snap(gz, Math.Max(feed.Z1, feed.Z2))];
        }
        else
        {
            var z = Snap(gz, feed.Z1);
            a = [Snap(gx, feed.Start.X), Snap(gy, feed.Start.Y), z];
            b = [Snap(gx, feed.Stop.X), Snap(gy, feed.Stop.Y), z];
        }
        var dir = feed.Mode == FeedMode.Vertical ? 2 : Math.Abs(b[0] - a[0]) >= Math.Abs(b[1] - a[1]) ? 0 : 1;
        if (a[dir] == b[dir])
            throw new InvalidOperationException($"Feed {feed.Name} has no length on the grid: the mesh is too coarse for it.");
        // Ordered so that the port runs toward +dir, as the probe weights below assume.
        if (a[dir] > b[dir]) (a[dir], b[dir]) = (b[dir], a[dir]);
        var mid = a.Zip(b, (p, q) => (p + q) / 2).ToArray();
        double[] u0 = [.. mid], u1 = [.. mid], i0 = [.. a], i1 = [.. b];
        (u0[dir], u1[dir], i0[dir], i1[dir]) = (a[dir], b[dir], mid[dir], mid[dir]);
        var portBox = Box(5, a[0], a[1], a[2], b[0], b[1], b[2]);
        yield return Prop("LumpedElement", $"port_resist_{n}", [portBox],
            A("Direction", dir), A("Caps", 1), A("R", feed.Impedance));
        if (n == 1)
            yield return Prop("Excitation", $"port_excite_{n}", [portBox], A("Type", 0),
                A("Excite", string.Join(",", Enumerable.Range(0, 3).Select(k => k == dir ? "-1" : "0"))));
        yield return Prop("ProbeBox", PortFile("ut", n), [Box(5, u0[0], u0[1], u0[2], u1[0], u1[1], u1[2])],
            A("Type", 0), A("Weight", -1));
        yield return Prop("ProbeBox", PortFile("it", n), [Box(5, i0[0], i0[1], i0[2], i1[0], i1[1], i1[2])],
            A("Type", 1), A("Weight", 1), A("NormDir", dir));
    }

    /// <summary>
    /// One axis of the grid: the needed lines (those closer than MinResolution merged), cells no
    /// larger than the fine size over the structure and the air size outside it, neighbours growing
    /// by at most GradingRatio, and the boundary's cells beyond lo and hi.
    /// </summary>
    private static double[] Axis(List<double> keys, double lo, double hi, double fine, double airCell, SimulationSettings s)
    {
        double inLo = keys.Min(), inHi = keys.Max();
        var kept = new List<double>();
        foreach (var v in keys.Append(lo).Append(hi).Order())
            if (kept.Count == 0 || v - kept[^1] >= Math.Max(s.MinResolution, 1e-6)) kept.Add(v);
        kept[^1] = hi;
        double MaxCell(int k) => (kept[k] + kept[k + 1]) / 2 is var mid && mid >= inLo && mid <= inHi ? fine : airCell;
        var lines = new List<double> { kept[0] };
        for (var k = 0; k + 1 < kept.Count; k++)
        {
            double a = kept[k], b = kept[k + 1], h = MaxCell(k);
            if (b - a > h * 1.0001)
            {
                // Each end grows from the cell beside it: the one already laid on the left, the one
                // the next gap will get on the right.
                var left = lines.Count > 1 ? Math.Min(a - lines[^2], h) : h;
                var right = k + 2 < kept.Count ? Math.Min(kept[k + 2] - b, MaxCell(k + 1)) : h;
                foreach (var cell in Graded(b - a, left, right, h, s.GradingRatio)) lines.Add(lines[^1] + cell);
                lines[^1] = b;
            }
            else lines.Add(b);
        }
        double first = lines[1] - lines[0], last = lines[^1] - lines[^2], start = lines[0], end = lines[^1];
        for (var k = 1; k <= BoundaryCells; k++) { lines.Add(end + k * last); lines.Insert(0, start - k * first); }
        return lines.Select(v => Math.Round(v, 6)).ToArray();
    }

    /// <summary>Cells filling a gap: growing from each end's neighbour by the ratio up to h.</summary>
    private static List<double> Graded(double len, double left, double right, double h, double ratio)
    {
        var fromLeft = new List<double>();
        var fromRight = new List<double>();
        double l = left, r = right, rem = len;
        while (true)
        {
            double nl = Math.Min(l * ratio, h), nr = Math.Min(r * ratio, h);
            if (rem <= Math.Max(nl, nr)) break;
            if (nl <= nr) { fromLeft.Add(nl); l = nl; rem -= nl; }
            else { fromRight.Add(nr); r = nr; rem -= nr; }
        }
        fromRight.Reverse();
        var cells = fromLeft.Concat(fromRight).ToList();
        // A middle cell much smaller than its neighbours would break the grading: spread it instead.
        if (cells.Count > 0 && rem < Math.Min(l, r) / ratio)
            return cells.Select(c => c * len / (len - rem)).ToList();
        cells.Insert(fromLeft.Count, rem);
        return cells;
    }

    private static double Snap(double[] lines, double v) => lines.MinBy(l => Math.Abs(l - v));

    private static XAttribute A(string name, object value) =>
        new(name, value is double d ? Num(d) : Convert.ToString(value, CultureInfo.InvariantCulture)!);

    private static string Num(double v) => Math.Round(v, 9).ToString("R", CultureInfo.InvariantCulture);

    private static string Join(IEnumerable<double> v) => string.Join(",", v.Select(Num));

    private static XElement P(string tag, double x, double y, double z) => new(tag, A("X", x), A("Y", y), A("Z", z));

    private static XElement Box(int prio, double x1, double y1, double z1, double x2, double y2, double z2) =>
        new("Box", A("Priority", prio), P("P1", x1, y1, z1), P("P2", x2, y2, z2));

    private static IEnumerable<XElement> Vertices(IEnumerable<Point2> pts) =>
        pts.Select(p => new XElement("Vertex", A("X1", p.X), A("X2", p.Y)));

    private static XElement LinPoly(int prio, double z, double length, IEnumerable<Point2> pts) =>
        new("LinPoly", A("Priority", prio), A("Elevation", z), A("Length", length), A("NormDir", 2), Vertices(pts));

    private static XElement Prop(string tag, string name, IEnumerable<XElement> primitives, params XAttribute[] attrs) =>
        new(tag, A("Name", name), attrs, new XElement("Primitives", primitives));

    private static XElement Material(string name, double eps, double kappa, IEnumerable<XElement> primitives) =>
        new("Material", A("Name", name), new XElement("Property", A("Epsilon", eps), A("Kappa", kappa)),
            new XElement("Primitives", primitives));

    private static XElement Dump(string name, int type, double hz, XElement box) =>
        new("DumpBox", A("Name", name), A("DumpMode", 1), A("DumpType", type), A("FileType", 1),
            new XElement("FD_Samples", Num(hz)), new XElement("Primitives", box));
}
