using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Remote;

public sealed class RemoteAgent
{
    public string Name { get; set; } = "";
    public string Info { get; set; } = "";
    /// <summary>
    /// Kept as the server's text; it is not parsed here.
    /// </summary>
    public string? LastSeen { get; set; }
    public bool Online { get; set; }
}

/// <summary>What an agent reports while a simulation runs: its position and its load.</summary>
public sealed class RemoteProgress
{
    public ProgressSnapshot? State { get; set; }
    public string? Load { get; set; }
}

public sealed class RemoteJobStatus
{
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string Log { get; set; } = "";
    public RemoteProgress? Progress { get; set; }
    /// <summary>
    /// The log offset to pass as logFrom on the next status call, so each line is fetched once.
    /// </summary>
    public long LogNext { get; set; }
    public long? ResultSize { get; set; }
    /// <summary>
    /// Ahead counts the jobs queued before this one.
    /// </summary>
    public int Ahead { get; set; }
    public string Agent { get; set; } = "";
    public List<RemoteAgent>? Agents { get; set; }
}

/// <summary>What a job is to simulate, as the server stores it.</summary>
public sealed class RemoteJobSpec
{
    /// <summary>
    /// Format version of the stored spec; a new spec starts at 1.
    /// </summary>
    public int Format { get; set; } = 1;
    public string Name { get; set; } = "";
    public long CellCount { get; set; }
    public AntennaProject? Project { get; set; }
    public SimulationSettings Simulation { get; set; } = new();
}

public sealed class RemoteJobResult
{
    public string Engine { get; set; } = "";
    public double Seconds { get; set; }
    /// <summary>
    /// Null when the far-field export succeeded.
    /// </summary>
    public string? FarFieldError { get; set; }
}

/// <summary>A job the server handed to this agent.</summary>
public sealed record RemoteAgentJob(string Token, string Name, long Size, int Chunk);
