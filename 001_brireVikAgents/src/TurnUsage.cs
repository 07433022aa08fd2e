namespace brireVik.Agents;

/// End-of-turn token usage.
public sealed record TurnUsage(string SessionId, TokenUsage Tokens) : AgentEvent(SessionId);
