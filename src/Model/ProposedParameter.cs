/*
 * Holds one shape value offered as a new parameter, with a suggested name that stays editable.
 */
namespace AntennaCore.Model;

public sealed class ProposedParameter(ShapeDef shape, string field, string name, string value)
{
    public ShapeDef Shape { get; } = shape;
    /// <summary>Which value this is.</summary>
    public string Field { get; } = field;
    public string Name { get; set; } = name;
    public string Value { get; } = value;
    public string ShapeName => Shape.Name;
    /// <summary>
    /// For example, shape "Feed" with field "Length" gives "Feed length".
    /// </summary>
    public string Description => Shape.Name + " " + Field.ToLowerInvariant();
}
