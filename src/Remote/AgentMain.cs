namespace AntennaCore.Remote;

/// <summary>The agent program: takes simulations from a job server and runs them with openEMS.</summary>
public static class AgentMain
{
    public static Task<int> Main(string[] args) =>
        throw new NotImplementedException("issue 5: remote GPU");

    /// <summary>
    /// When the job recorded a near field, runs nf2ff on it and adds nf2ff.xml and nf2ff.h5 to the
    /// result bundle.
    /// </summary>
    public static Task ExportFarFieldAsync(string exe, string result) =>
        throw new NotImplementedException("issue 5: remote GPU");
}
