namespace AntennaCore.Import;

/// <summary>Builds a project from an KiCad .kicad_pcb board.</summary>
public static class KiCadBoardImporter
{
    public static ImportResult ImportFile(string path) =>
        throw new NotImplementedException("issue 8: KiCad import");
}
