namespace brireVik.Agents;

/// The harness has named — or renamed — the conversation.
public sealed record Renamed(string SessionId, string Title) : AgentEvent(SessionId);
