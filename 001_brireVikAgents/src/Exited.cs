namespace brireVik.Agents;

/// The harness ended, cleanly or not.
public sealed record Exited(string Message) : AgentEvent("");
