using AntennaCore.Model;

namespace AntennaCore.Geometry;

/// <summary>2D point with the few operations the geometry layer needs.</summary>
public readonly record struct Point2(double X, double Y)
{
    /// <summary>Rotate about a pivot; near-axis coordinates snap to exact zero.</summary>
    public Point2 Rotate(Point2 about, double degrees)
    {
        // Zero degrees returns the point untouched, so no rounding is applied.
        if (degrees == 0) return this;
        var r = degrees * Math.PI / 180.0;
        var c = Math.Cos(r);
        var s = Math.Sin(r);
        var dx = X - about.X;
        var dy = Y - about.Y;
        var nx = Snap(dx * c - dy * s);
        var ny = Snap(dx * s + dy * c);
        return new Point2(about.X + nx, about.Y + ny);
    }

    /// <summary>
    /// Rounding to nine decimals removes trig noise, so a 90° turn of (1, 0) about the origin gives
    /// exactly (0, 1) instead of (6e-17, 1).
    /// </summary>
    private static double Snap(double v) => Math.Abs(v) < 1e-12 ? 0 : Math.Round(v, 9);
}

/// <summary>Axis-aligned bounding box in drawing coordinates (mm).</summary>
public record Bounds(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// With no points the result is inverted, MinX = double.MaxValue and MaxX = double.MinValue, so
    /// Width and Height come out hugely negative rather than throwing.
    /// </summary>
    public static Bounds Of(IEnumerable<Point2> pts)
    {
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var p in pts)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }
        return new Bounds(minX, minY, maxX, maxY);
    }

    public Bounds Union(Bounds o) => new(
        Math.Min(MinX, o.MinX), Math.Min(MinY, o.MinY),
        Math.Max(MaxX, o.MaxX), Math.Max(MaxY, o.MaxY));

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
}

/// <summary>One stackup layer with its computed z-extent, material and identity.</summary>
public class EvaluatedLayer
{
    public required string Name { get; init; }
    public required StackKind Kind { get; init; }
    public required double ZBottom { get; init; }
    public required double ZTop { get; init; }
    /// <summary>
    /// Assumes ZTop &gt;= ZBottom; the constructor does not check it.
    /// </summary>
    public double Thickness => ZTop - ZBottom;
    /// <summary>Bottom of the layer.</summary>
    public double Z => ZBottom;
    public double EpsilonR { get; init; } = 1;
    public double LossTangent { get; init; }
    /// <summary>
    /// -1 is the default when no metal index is given.
    /// </summary>
    public int MetalIndex { get; init; } = -1;
}

/// <summary>A planar shape with polygon data (mm, drawing coordinates).</summary>
public class EvaluatedShape
{
    public required string Name { get; init; }
    public required string Layer { get; init; }
    public required ShapeKind Kind { get; init; }
    public required IReadOnlyList<Point2> Polygon { get; init; }
    /// <summary>True when the polygon is an axis-aligned rectangle.</summary>
    public bool IsAxisRect { get; init; }
    /// <summary>Where the shape's origin places it, when set; null otherwise.</summary>
    public Point2? Origin { get; init; }

    /// <summary>
    /// Recomputed from every point on each access; an empty polygon gives the inverted box of
    /// Bounds.Of.
    /// </summary>
    public Bounds Bounds => Bounds.Of(Polygon);
}

/// <summary>A feed: two endpoints plus each end's height and the port impedance, and its mode.</summary>
public class EvaluatedFeed
{
    public required string Name { get; init; }
    public required FeedMode Mode { get; init; }
    public required Point2 Start { get; init; }
    public required Point2 Stop { get; init; }
    public required double Z1 { get; init; }
    public required double Z2 { get; init; }
    public required double Impedance { get; init; }
}

/// <summary>A via between two heights at one position.</summary>
public class EvaluatedVia
{
    public required string Name { get; init; }
    public required Point2 Position { get; init; }
    /// <summary>The via's two end heights.</summary>
    public required double Z1 { get; init; }
    public required double Z2 { get; init; }
    public double Diameter { get; init; }
    /// <summary>Diameter×π/8.</summary>
    public double HalfSide => Diameter * Math.PI / 8;
}

/// <summary>A plated hole at a fixed position.</summary>
public class EvaluatedHole
{
    public required string Name { get; init; }
    public required Point2 Position { get; init; }
    public required double Diameter { get; init; }
}

/// <summary>3D axis-aligned box, mm (z up).</summary>
public record Box3(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ);

/// <summary>A solid: a material over its boxes.</summary>
public class EvaluatedVolume
{
    public required string Name { get; init; }
    public required VolumeMaterial Material { get; init; }
    public double EpsilonR { get; init; } = 1;
    public double LossTangent { get; init; }
    public required IReadOnlyList<Box3> Boxes { get; init; }
    /// <summary>The shapes' extent in x,y. Null means Boxes stand in.</summary>
    public IReadOnlyList<Box3>? Footprints { get; init; }

    /// <summary>The footprint for drawing: the shapes' x,y extent, or Boxes themselves.</summary>
    public IReadOnlyList<Box3> OutlineBoxes => Footprints ?? Boxes;
}
