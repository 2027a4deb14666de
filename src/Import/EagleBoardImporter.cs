namespace AntennaCore.Import;

/// <summary>Builds a project from an Eagle .brd board.</summary>
public static class EagleBoardImporter
{
    public static ImportResult ImportFile(string path) =>
        throw new NotImplementedException("issue 7: Eagle and Fusion import");
}
