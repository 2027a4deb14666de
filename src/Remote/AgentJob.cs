namespace AntennaCore.Remote;

/// <summary>
/// Work the local agent takes from a server's GPU queue.
/// </summary>
public sealed record AgentJob(RemoteAgentJob Job, RemoteJobSpec Spec);
