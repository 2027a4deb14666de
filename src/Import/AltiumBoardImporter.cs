namespace AntennaCore.Import;

/// <summary>Builds a project from an Altium .PcbDoc board.</summary>
public static class AltiumBoardImporter
{
    public static ImportResult ImportFile(string path) =>
        throw new NotImplementedException("issue 9: Altium");
}
