using System.Globalization;
using AntennaCore.Expressions;
using AntennaCore.Model;

namespace AntennaCore.Geometry;

/// <summary>
/// Rotates and mirrors a shape by rewriting its position, rotation and polygon vertices as plain numbers.
/// Every movable input must be a plain number; an expression (say "3.5 + delta_y") contains reference
/// variables, and rewriting it would only stay consistent with the current value, so the shape is
/// refused instead.
/// </summary>
public static class Transform
{
    /// <summary>Rotate the shape about (<paramref name="cx"/>, <paramref name="cy"/>) by <paramref name="degrees"/>.</summary>
    public static bool Rotate(ShapeDef s, double degrees, double cx, double cy)
    {
        // Refuses before touching anything, so a shape with any expression input is left exactly
        // as it was.
        if (!Read(s, out var v)) return false;
        double radians = degrees * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
        (double X, double Y) Turn(double x, double y) => (x * cos - y * sin, x * sin + y * cos);
        var (rx, ry) = Turn(v.X - cx, v.Y - cy);
        (s.X, s.Y) = (Num(cx + rx), Num(cy + ry));
        // Polygon vertices are relative to the shape origin, so they rotate about (0, 0), not
        // about (cx, cy); the stored rotation is then left as is.
        if (s.Kind == ShapeKind.Polygon)
            s.Points = string.Join("; ", v.Points.Select(p => Turn(p.X, p.Y)).Select(p => Num(p.X) + ", " + Num(p.Y)));
        else if (s.Kind != ShapeKind.Circle)
            s.Rotation = Angle(v.Rotation + degrees);
        return true;
    }

    /// <summary>Mirror about the vertical line x = <paramref name="at"/> (left-right) or horizontal y = <paramref name="at"/>.</summary>
    public static bool Mirror(ShapeDef s, bool leftRight, double at)
    {
        if (!Read(s, out var v)) return false;
        // the rotation only spins the outline about its origin, so it has to be reflected back
        // to keep the shape; a circle has none
        if (leftRight) s.X = Num(2 * at - v.X); else s.Y = Num(2 * at - v.Y);
        switch (s.Kind)
        {
            case ShapeKind.Polygon:
                // Vertices are relative to the origin, so they flip about the local axis; the
                // origin itself was moved above.
                s.Points = string.Join("; ", v.Points.Select(p => leftRight ? Num(-p.X) + ", " + Num(p.Y) : Num(p.X) + ", " + Num(-p.Y)));
                // A zero rotation is left untouched, so an empty rotation field stays empty.
                if (v.Rotation != 0) s.Rotation = Angle(-v.Rotation);
                break;
            case ShapeKind.Meander:
                // a meander keeps its origin on the base, so it flips in place: the opening points the other way
                s.Rotation = Angle(leftRight ? 180 - v.Rotation : -v.Rotation);
                s.Length = Num(-v.Length);                        // mirror the shape
                break;
            case ShapeKind.Rectangle:
                if (v.Rotation != 0) s.Rotation = Angle(-v.Rotation);
                break;
        }
        return true;
    }

    /// <summary>
    /// Numeric snapshot of the movable inputs; Length is used only for meanders and Points only for
    /// polygons.
    /// </summary>
    private record Values(double X, double Y, double Rotation, double Length, List<Point2> Points);

    /// <summary>The shape in numbers; fails if any movable input is an expression or won't evaluate.</summary>
    private static bool Read(ShapeDef s, out Values v)
    {
        v = null!;
        // An empty position counts as 0, so an unset X or Y does not block a transform.
        if (!Const(s.X, 0, out double x) || !Const(s.Y, 0, out double y)) return false;
        double rot = 0, len = 0;
        if (s.Kind != ShapeKind.Circle && !Const(s.Rotation, 0, out rot)) return false;
        // A meander length must be present; a null default makes an empty length fail.
        if (s.Kind == ShapeKind.Meander && !Const(s.Length, null, out len)) return false;
        var pts = new List<Point2>();
        if (s.Kind == ShapeKind.Polygon)
            foreach (string c in s.Points.Split(';').Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                var pair = c.Split(',');
                // Each vertex is exactly "x, y"; three parts, one part or an empty coordinate
                // refuse the whole shape.
                if (pair.Length != 2 || !Const(pair[0], null, out double px) || !Const(pair[1], null, out double py)) return false;
                pts.Add(new Point2(px, py));
            }
        v = new Values(x, y, rot, len, pts);
        return true;
    }

    /// <summary>A plain number and nothing else — not an expression, NaN or infinity. Empty: 0, or null to refuse empty.</summary>
    private static bool Const(string text, double? empty, out double value)
    {
        value = empty ?? 0;
        if (string.IsNullOrWhiteSpace(text)) return empty is not null;
        // Any name other than a constant or a function call counts as a reference, so "width"
        // refuses even if it would evaluate.
        if (ExpressionEvaluator.GetVariables(text).Count > 0) return false;
        // The resolver returns NaN, so a name that slipped past GetVariables surfaces as NaN and
        // is refused below, as is an infinity such as 1/0.
        try { value = ExpressionEvaluator.Evaluate(text, _ => double.NaN); } catch (Exception) { return false; }
        return double.IsFinite(value);
    }

    /// <summary>
    /// Rounds to 6 decimals; adding 0 turns -0 into 0, so -1e-9 prints as "0" rather than "-0".
    /// </summary>
    private static string Num(double v) => (Math.Round(v, 6) + 0).ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Normalises into [0, 360): -90 gives 270, 450 gives 90.
    /// </summary>
    private static string Angle(double degrees) => Num((degrees % 360 + 360) % 360);
}
