namespace AntennaCore.Remote;

/// <summary>
/// Work the local agent takes from a server's GPU queue.
/// </summary>
public sealed record AgentJob
{
    public required string Name { get; init; }
    public required DateTime Started { get; init; }
}
