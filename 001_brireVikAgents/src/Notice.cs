namespace brireVik.Agents;

/// A status or error note from the harness, shown as it appears rather than modelled as a turn.
public sealed record Notice(string SessionId, string Text) : AgentEvent(SessionId);
