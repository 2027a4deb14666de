using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// A single Gerber flash with its location and the net/pad it belongs to.
/// </summary>
/// <param name="At">The flash centre.</param>
/// <param name="Diameter">The copper diameter.</param>
/// <param name="Round">True for a round copper area, false for a square one.</param>
/// <param name="Net">The net emitted via <c>TO.N</c>, or null when the layer has none.</param>
/// <param name="RefDes">The owning component reference, often empty.</param>
/// <param name="Pin">The pin number, often empty.</param>
/// <param name="PinName">The pin name, often empty.</param>
/// <param name="Function">The pad function, such as SMDPad,SMDDef.</param>
internal sealed record GerberFlash(
    PointD At, double Diameter, bool Round, string? Net, string? RefDes, string? Pin, string? PinName, string? Function);

/// <summary>
/// A decoded Gerber (RS-274X) image: the dark regions, the strokes and the flashes.
/// </summary>
internal sealed class GerberImage
{
    /// <summary>
    ///     The dark (copper) regions as closed contours.</summary>
    public PathsD Dark { get; set; } = new();

    /// <summary>
    ///     The stroked drawn segments, each a contiguous point run.</summary>
    public List<List<PointD>> Lines { get; } = [];

    /// <summary>
    ///     The pen width of each drawn segment.</summary>
    public List<double> LineWidths { get; } = [];

    /// <summary>
    ///     The pad flashes, each carrying its location and net.</summary>
    public List<GerberFlash> Flashes { get; } = [];

    /// <summary>
    ///     The Gerber <c>TF.FileFunction</c> layer tag.</summary>
    public string? FileFunction { get; set; }

    /// <summary>
    ///     The non-fatal diagnostics gathered while decoding.</summary>
    public List<string> Warnings { get; } = [];
}
