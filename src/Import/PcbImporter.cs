namespace AntennaCore.Import;

/// <summary>
/// Dispatches a board file to the right importer by its extension and builds a
/// project from it: .brd (Eagle), .fbrd / .f3z (Fusion), .kicad_pcb, .PcbDoc
/// (Altium), or a zipped Gerber/Excellon set / a bare .gbrjob.
/// </summary>
public static class PcbImporter
{
    /// <summary>The open dialog's filter: the bundled formats first (also the "all files" default).</summary>
    public const string FileFilter =
        "PCB boards (*.brd;*.fbrd;*.kicad_pcb;*.PcbDoc;*.zip;*.gbrjob;*.f3z)" +
        "|*.brd;*.fbrd;*.kicad_pcb;*.PcbDoc;*.zip;*.gbrjob;*.f3z" +
        "|Eagle board (*.brd)|*.brd" +
        "|Fusion Electronics board (*.fbrd;*.f3z)|*.fbrd;*.f3z" +
        "|KiCad board (*.kicad_pcb)|*.kicad_pcb" +
        "|Altium board (*.PcbDoc)|*.PcbDoc" +
        "|Gerber set (zip, or the job file of a folder) (*.zip;*.gbrjob)|*.zip;*.gbrjob";

    /// <summary>
    /// The extension is lowercased first, so ".PcbDoc" and ".KICAD_PCB" both match; any other
    /// extension, including none, throws NotSupportedException naming it.
    /// </summary>
    public static ImportResult ImportFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".brd" => EagleBoardImporter.ImportFile(path),
            ".f3z" or ".fbrd" => FusionBoardImporter.ImportFile(path),
            ".kicad_pcb" => KiCadBoardImporter.ImportFile(path),
            ".pcbdoc" => AltiumBoardImporter.ImportFile(path),
            ".zip" or ".gbrjob" => GerberBoardImporter.ImportFile(path),
            var ext => throw new NotSupportedException(
                $"Unsupported PCB file type '{ext}' (use .brd, .fbrd, .kicad_pcb, .PcbDoc, or a Gerber .zip / .gbrjob)"),
        };
}
