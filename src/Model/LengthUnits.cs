using System.Globalization;

namespace AntennaCore.Model;

/// <summary>
/// Length-unit definitions and the value↔mm conversions used by the geometry editors, so every
/// length-like input (dimensions, offsets, pads, pitches, cell sizes) can be displayed and
/// typed in inch or mil rather than only mm.
/// </summary>
public static class LengthUnits
{
    /// <summary>Millimetres in one <paramref name="unit"/> (a millimetre itself, inch, or mil = 1/1000 inch).</summary>
    public static double Factor(this LengthUnit unit) => unit switch
    {
        LengthUnit.Inch => 25.4,
        LengthUnit.Mil => 0.0254,
        _ => 1.0,
    };

    /// <summary>Short unit label appended after a value, e.g. "mm", "in", "mil".</summary>
    public static string Symbol(this LengthUnit unit) => unit switch
    {
        LengthUnit.Inch => "in",
        LengthUnit.Mil => "mil",
        _ => "mm",
    };

    /// <summary>Longer label for the unit picker, e.g. "mil (thou)".</summary>
    public static string Label(this LengthUnit unit) => unit switch
    {
        LengthUnit.Inch => "inch",
        LengthUnit.Mil => "mil (thou)",
        _ => "mm",
    };

    /// <summary>A length stored internally in mm, expressed in <paramref name="unit"/>.</summary>
    public static double FromMm(this LengthUnit unit, double mm) => mm / unit.Factor();

    /// <summary>A length entered in <paramref name="unit"/>, converted to the internal mm.</summary>
    public static double ToMm(this LengthUnit unit, double value) => value * unit.Factor();

    /// <summary>Render an internal-mm value in <paramref name="unit"/> for display.
    /// Appends the unit symbol unless <paramref name="withSymbol"/> is false
    /// (for a plain numeric entry box, where the unit lives in the picker instead).</summary>
    public static string Format(this LengthUnit unit, double mm, bool withSymbol = true)
    {
        // Rounding happens after conversion, so precision follows the shown unit. For example 1 mm
        // shows as 0.0394 in, or 39.4 mil.
        var value = unit.FromMm(mm);
        var text = unit switch
        {
            LengthUnit.Inch => value.ToString("0.####", CultureInfo.InvariantCulture),
            LengthUnit.Mil => value.ToString("0.#", CultureInfo.InvariantCulture),
            _ => value.ToString("0.###", CultureInfo.InvariantCulture),
        };
        return withSymbol ? text + " " + unit.Symbol() : text;
    }

    /// <summary>Map a user-typed suffix (case-insensitive) to mm-per-unit, or false if it isn't a
    /// recognised length suffix — so a unit typed into an expression ("10.5mm", "20mil", "1in")
    /// can be converted into the unitless number the design-parameter engine expects.</summary>
    public static bool TryFactorOfSuffix(string suffix, out double mmPerUnit)
    {
        // Unlike ParameterTable, this does not accept "m" or "µm".
        switch (suffix.ToLowerInvariant())
        {
            case "mm": mmPerUnit = 1.0; return true;
            case "cm": mmPerUnit = 10.0; return true;
            case "um": mmPerUnit = 0.001; return true;
            case "mil": case "mils": mmPerUnit = 0.0254; return true;
            case "in": case "inch": mmPerUnit = 25.4; return true;
            default: mmPerUnit = 0.0; return false;
        }
    }
}
