using System.Diagnostics.CodeAnalysis;
using AntennaCore.Expressions;
using Clipper2Lib;
using AntennaCore.Model;

namespace AntennaCore.Geometry;

/// <summary>How an item lines up with the reference in Arrange.Align.</summary>
public enum AlignKind { Left, Right, CenterX, Top, Bottom, CenterY }

/// <summary>A project in numbers: the stack with its heights, and every item in mm.</summary>
public sealed class EvaluatedModel
{
    /// <summary>The stack, top to bottom, with z-extents.</summary>
    public List<EvaluatedLayer> Layers { get; } = [];
    public List<EvaluatedShape> Shapes { get; } = [];
    public List<EvaluatedFeed> Feeds { get; } = [];
    public List<EvaluatedVia> Vias { get; } = [];
    public List<EvaluatedHole> Holes { get; } = [];
    public List<EvaluatedVolume> Volumes { get; } = [];

    /// <summary>The metal layers, top first, numbered by MetalIndex.</summary>
    public IEnumerable<EvaluatedLayer> MetalLayers => Layers.Where(l => l.Kind == StackKind.Metal);

    /// <summary>The shapes on one layer; "Board" gives the board outline.</summary>
    public IEnumerable<EvaluatedShape> On(string layer) => Shapes.Where(s => s.Layer == layer);
}

/// <summary>What building a project gave: the model, and one line per item that failed.</summary>
public sealed class BuildResult
{
    /// <summary>Null only when nothing could be built.</summary>
    public EvaluatedModel? Model { get; init; }
    public List<string> Errors { get; init; } = [];

    [MemberNotNullWhen(true, nameof(Model))]
    public bool Success => Model is not null && Errors.Count == 0;
}

/// <summary>Turns a project into numbers: evaluates the parameters and every field with them.</summary>
public static class GeometryBuilder
{
    /// <summary>Sides of the polygon that stands in for a circle.</summary>
    private const int CircleSides = 64;

    /// <summary>
    /// Builds the model. An item with a field that fails is left out and each failing field is one
    /// line in Errors; the rest is still built, so callers that only read some shapes can go on.
    /// </summary>
    public static BuildResult Build(AntennaProject project)
    {
        var errors = new List<string>();
        var scope = new ParameterScope(project.Parameters.Select(p => KeyValuePair.Create(p.Name, p.Expression)));
        // Not EvaluateAll: a function given too few arguments throws more than ExpressionException.
        foreach (var name in project.Parameters.Select(p => p.Name).Distinct())
            try { scope.Get(name); }
            catch (Exception ex)
            {
                errors.Add($"Parameter \"{name}\": " + (ex.Message.StartsWith(name + ": ", StringComparison.Ordinal) ? ex.Message[(name.Length + 2)..] : ex.Message));
            }

        var m = new EvaluatedModel();
        string item = "";
        bool ok = true;
        void Start(string kind, string name) => (item, ok) = ($"{kind} \"{name}\"", true);
        void Fail(string field, string message) { errors.Add($"{item}, {field}: {message}"); ok = false; }
        // An empty field is an error unless the field has a meaning for empty (X, Y, Rotation: 0).
        double F(string field, string text, double? empty = null)
        {
            if (empty is { } e && string.IsNullOrWhiteSpace(text)) return e;
            try
            {
                var v = scope.Eval(text);
                if (double.IsFinite(v)) return v;
                Fail(field, $"\"{text}\" is not a finite number");
            }
            catch (Exception ex) { Fail(field, ex.Message); }
            return 0;
        }

        var rows = new List<(StackLayer L, double T, double Er, double Tand)>();
        foreach (var l in project.Stackup)
        {
            Start("Stack layer", l.Name);
            double t = F("Thickness", l.Thickness), er = F("EpsilonR", l.EpsilonR), tand = F("LossTangent", l.LossTangent);
            if (ok) rows.Add((l, t, er, tand));
        }
        // z = 0 is the bottom of the stack and z grows upward, so the stack is stacked from its
        // last (bottom) layer and the first layer listed is the highest; metals count from the top.
        double z = 0;
        int metal = rows.Count(r => r.L.Kind == StackKind.Metal);
        foreach (var (l, t, er, tand) in Enumerable.Reverse(rows))
        {
            m.Layers.Insert(0, new EvaluatedLayer
            {
                Name = l.Name, Kind = l.Kind, ZBottom = z, ZTop = z + t, EpsilonR = er, LossTangent = tand,
                MetalIndex = l.Kind == StackKind.Metal ? --metal : -1,
            });
            z += t;
        }

        // Feeds and vias end at a layer's bottom: metal is a sheet of no thickness in the solver.
        // A layer whose own fields failed is already reported, so an item on it is only left out.
        double Height(string field, string layer)
        {
            if (m.Layers.FirstOrDefault(l => l.Name == layer) is { } found) return found.Z;
            if (project.Stackup.All(l => l.Name != layer)) Fail(field, $"no stack layer is named \"{layer}\"");
            else ok = false;
            return 0;
        }

        foreach (var s in project.Shapes)
        {
            Start("Shape", s.Name);
            if (s.Layer != "Board") Height("Layer", s.Layer);
            var o = new Point2(F("X", s.X, 0), F("Y", s.Y, 0));
            var rot = s.Kind == ShapeKind.Circle ? 0 : F("Rotation", s.Rotation, 0);
            var local = new List<Point2>();
            switch (s.Kind)
            {
                case ShapeKind.Rectangle:
                    double hl = F("Length", s.Length) / 2, hw = F("Width", s.Width) / 2;
                    local.AddRange([new(-hl, -hw), new(hl, -hw), new(hl, hw), new(-hl, hw)]);
                    break;
                case ShapeKind.Circle:
                    var r = F("Radius", s.Radius);
                    for (int i = 0; i < CircleSides; i++)
                        local.Add(new Point2(r * Math.Cos(2 * Math.PI * i / CircleSides), r * Math.Sin(2 * Math.PI * i / CircleSides)));
                    break;
                case ShapeKind.Meander:
                    local.AddRange(Meander(F("Length", s.Length), F("Width", s.Width), F("Pitch", s.Pitch), F("Folds", s.Folds)));
                    break;
                case ShapeKind.Polygon:
                    foreach (var c in s.Points.Split(';').Where(p => !string.IsNullOrWhiteSpace(p)))
                    {
                        var pair = c.Split(',');
                        if (pair.Length != 2) { Fail("Points", $"\"{c.Trim()}\" is not \"x, y\""); continue; }
                        local.Add(new Point2(F("Points", pair[0]), F("Points", pair[1])));
                    }
                    if (ok && local.Count < 3) Fail("Points", "a polygon needs at least 3 points");
                    break;
            }
            if (!ok) continue;
            m.Shapes.Add(new EvaluatedShape
            {
                Name = s.Name, Layer = s.Layer, Kind = s.Kind, Origin = o,
                Polygon = local.Select(p => new Point2(o.X + p.X, o.Y + p.Y).Rotate(o, rot)).ToList(),
                IsAxisRect = s.Kind == ShapeKind.Rectangle && Math.Abs(rot / 90 - Math.Round(rot / 90)) < 1e-9,
            });
        }

        foreach (var f in project.Feeds)
        {
            Start("Feed", f.Name);
            var a = new Point2(F("X", f.X), F("Y", f.Y));
            // A planar feed lies on its one layer; a vertical one stands at its start point.
            var planar = f.Mode == FeedMode.Planar;
            var b = planar ? new Point2(F("X2", f.X2), F("Y2", f.Y2)) : a;
            double z1 = Height("Layer", f.Layer), z2 = planar ? z1 : Height("ToLayer", f.ToLayer), ohm = F("Impedance", f.Impedance);
            if (ok) m.Feeds.Add(new EvaluatedFeed { Name = f.Name, Mode = f.Mode, Start = a, Stop = b, Z1 = z1, Z2 = z2, Impedance = ohm });
        }

        foreach (var v in project.Vias)
        {
            Start("Via", v.Name);
            var p = new Point2(F("X", v.X), F("Y", v.Y));
            double z1 = Height("FromLayer", v.FromLayer), z2 = Height("ToLayer", v.ToLayer), d = F("Diameter", v.Diameter);
            if (ok) m.Vias.Add(new EvaluatedVia { Name = v.Name, Position = p, Z1 = z1, Z2 = z2, Diameter = d });
        }

        foreach (var h in project.Holes)
        {
            Start("Hole", h.Name);
            var p = new Point2(F("X", h.X), F("Y", h.Y));
            var d = F("Diameter", h.Diameter);
            if (ok) m.Holes.Add(new EvaluatedHole { Name = h.Name, Position = p, Diameter = d });
        }

        foreach (var v in project.Volumes.Where(v => v.Enabled))
        {
            Start("Volume", v.Name);
            // Centred on X, Y like a rectangle; Z is its bottom in the stack's heights.
            double x = F("X", v.X), y = F("Y", v.Y), l = F("Length", v.Length), w = F("Width", v.Width);
            double z0 = F("Z", v.Z), h = F("Height", v.Height), er = F("EpsilonR", v.EpsilonR), tand = F("LossTangent", v.LossTangent);
            var wall = string.IsNullOrWhiteSpace(v.Wall) ? 0 : F("Wall", v.Wall);
            if (!ok) continue;
            var outer = new Box3(x - l / 2, y - w / 2, z0, x + l / 2, y + w / 2, z0 + h);
            // A wall too thick to leave a cavity makes the box solid.
            var hollow = wall > 0 && 2 * wall < Math.Min(Math.Min(Math.Abs(l), Math.Abs(w)), Math.Abs(h));
            m.Volumes.Add(new EvaluatedVolume
            {
                Name = v.Name, Material = v.Material, EpsilonR = er, LossTangent = tand,
                Boxes = hollow ? Shell(outer, wall) : [outer],
                Footprints = hollow ? [outer] : null,
            });
        }

        bool any = m.Layers.Count + m.Shapes.Count + m.Feeds.Count + m.Vias.Count + m.Holes.Count + m.Volumes.Count > 0;
        return new BuildResult { Model = any || errors.Count == 0 ? m : null, Errors = errors };
    }

    /// <summary>
    /// The outline of a meander about its origin: Folds + 1 legs Pitch apart along +x, each
    /// |Length| long toward the side the sign of Length gives, joined at alternate ends, drawn as a
    /// line of the given width with square corners. The origin is the start of the first leg on
    /// the base (y = 0), so a negative Length gives the same outline reflected in the base, as
    /// Transform.Mirror expects.
    /// </summary>
    private static IEnumerable<Point2> Meander(double length, double width, double pitch, double folds)
    {
        var line = new PathD();
        for (int i = 0, n = (int)Math.Round(Math.Max(folds, 0)); i <= n; i++)
            line.AddRange(i % 2 == 0 ? [new(i * pitch, 0), new(i * pitch, length)] : [new PointD(i * pitch, length), new(i * pitch, 0)]);
        var outline = Clipper.InflatePaths([line], width / 2, JoinType.Miter, EndType.Butt, 2, 6);
        return outline.Count == 0 ? [] : outline.MaxBy(p => Math.Abs(Clipper.Area(p)))!.Select(p => new Point2(p.x, p.y));
    }

    /// <summary>A hollow box as six slabs: floor and roof over the whole box, four walls between them.</summary>
    private static List<Box3> Shell(Box3 b, double t) =>
    [
        b with { MaxZ = b.MinZ + t },
        b with { MinZ = b.MaxZ - t },
        b with { MinZ = b.MinZ + t, MaxZ = b.MaxZ - t, MaxY = b.MinY + t },
        b with { MinZ = b.MinZ + t, MaxZ = b.MaxZ - t, MinY = b.MaxY - t },
        new(b.MinX, b.MinY + t, b.MinZ + t, b.MinX + t, b.MaxY - t, b.MaxZ - t),
        new(b.MaxX - t, b.MinY + t, b.MinZ + t, b.MaxX, b.MaxY - t, b.MaxZ - t),
    ];
}
