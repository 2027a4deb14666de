namespace AntennaCore.Import;

/// <summary>Builds a project from an Fusion .fbrd / .f3z board.</summary>
public static class FusionBoardImporter
{
    public static ImportResult ImportFile(string path) =>
        throw new NotImplementedException("issue 7: Eagle and Fusion import");
}
