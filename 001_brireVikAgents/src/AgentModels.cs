/*
 * Immutable records for question prompts with selectable options, plus a family of session events
 * that all hand their session id to one abstract base record.
 */
using System.Collections.Generic;

namespace brireVik.Agents;

public sealed record QuestionOption(string Value, string Label, string? Description = null);

public sealed record QuestionField(
    string Key,
    string Title,
    string Description,
    string Type,
    IReadOnlyList<QuestionOption> Options,
    bool Custom = false,
    bool Required = false);

/// <summary>
/// Each event passes its SessionId up to this base, so consumers can branch on the concrete record
/// type and still read the session id the same way.
/// </summary>
public abstract record AgentEvent(string SessionId);

public sealed record UserMessage(
    string SessionId,
    string MessageId,
    string Text,
    IReadOnlyList<AgentImage> Images,
    IReadOnlyList<string> Files) : AgentEvent(SessionId);

public sealed record PromptAccepted(string SessionId, string MessageId) : AgentEvent(SessionId);

public sealed record Rewound(string SessionId, string MessageId, string Text) : AgentEvent(SessionId);

public sealed record TextDelta(string SessionId, string Text) : AgentEvent(SessionId);

public sealed record ReasoningDelta(string SessionId, string Text) : AgentEvent(SessionId);
