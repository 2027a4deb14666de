namespace AntennaCore.Model;

/// <summary>A named design parameter; its expression may use the other parameters.</summary>
public class Parameter
{
    public string Name { get; set; } = "";
    public string Expression { get; set; } = "0";
    public string Description { get; set; } = "";
    /// <summary>Tuning bounds; empty lets the tuner choose a range around the value.</summary>
    public string Min { get; set; } = "";
    public string Max { get; set; } = "";
}

/// <summary>
/// A planar copper shape. The fields are strings, so they can hold design-parameter expressions as
/// well as plain numbers (mm, degrees).
/// </summary>
public class ShapeDef
{
    public string Name { get; set; } = "Rectangle";
    public ShapeKind Kind { get; set; }
    /// <summary>The stack layer the shape lies on; "Board" makes it the board outline.</summary>
    public string Layer { get; set; } = "Top";
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string Length { get; set; } = "10";
    public string Width { get; set; } = "5";
    public string Radius { get; set; } = "5";
    public string Pitch { get; set; } = "2";
    public string Folds { get; set; } = "3";
    public string Rotation { get; set; } = "0";
    /// <summary>Polygon vertices relative to X, Y: "x, y; x, y; ...".</summary>
    public string Points { get; set; } = "";
}

/// <summary>One layer of the board's stack, listed top to bottom.</summary>
public class StackLayer
{
    public string Name { get; set; } = "Top";
    public StackKind Kind { get; set; }
    public string Thickness { get; set; } = "0";
    public string EpsilonR { get; set; } = "1";
    public string LossTangent { get; set; } = "0";
}

/// <summary>A plated via joining two metal layers.</summary>
public class ViaDef
{
    public string Name { get; set; } = "Via";
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string FromLayer { get; set; } = "Top";
    public string ToLayer { get; set; } = "Bottom";
    public string Diameter { get; set; } = "0.4";
}

/// <summary>
/// The port that drives the antenna. A vertical feed runs at X, Y from Layer down to ToLayer; a
/// planar feed runs on Layer from X, Y to X2, Y2.
/// </summary>
public class FeedDef
{
    public string Name { get; set; } = "Feed1";
    public FeedMode Mode { get; set; }
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string X2 { get; set; } = "0";
    public string Y2 { get; set; } = "0";
    public string Layer { get; set; } = "Top";
    public string ToLayer { get; set; } = "Bottom";
    /// <summary>The port impedance in Ω.</summary>
    public string Impedance { get; set; } = "50";
}

/// <summary>A non-plated hole through the board.</summary>
public class HoleDef
{
    public string Name { get; set; } = "Hole";
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string Diameter { get; set; } = "1";
}
