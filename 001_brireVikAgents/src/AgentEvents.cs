/*
 * Event records for an agent session, each passing its SessionId up to the AgentEvent base record.
 * They cover tool call progress, plan entries and proposed plan text, permission and question
 * requests keyed by RequestId, the closing of such a request, and context usage figures.
 */
using System.Text.Json;

namespace brireVik.Agents;

/// <summary>A tool call started or updated status.</summary>
public sealed record ToolCall(
    string SessionId, string CallId, string Title, string Kind, string Status, string? Detail = null,
    IReadOnlyList<string>? Files = null, string? Parent = null) : AgentEvent(SessionId);

/// <summary>The names a <see cref="ToolCall"/> carries as its Kind and Status.</summary>
public enum ToolKind { Read, Edit, Delete, Move, Search, Execute, Think, Fetch, Other }

public enum ToolStatus { Pending, InProgress, Completed, Failed }

/// <summary>
/// Each entry is a tuple pairing a status string with its content text.
/// </summary>
public sealed record PlanUpdate(string SessionId, IReadOnlyList<(string Status, string Content)> Entries)
    : AgentEvent(SessionId);

public sealed record PlanProposed(string SessionId, string Text) : AgentEvent(SessionId);

public sealed record PermissionAsked(string SessionId, string RequestId, string Title, string Kind, string? Detail)
    : AgentEvent(SessionId);

public sealed record QuestionAsked(
    string SessionId, string RequestId, string Title, IReadOnlyList<QuestionField> Fields)
    : AgentEvent(SessionId);

/// <summary>
/// Carries only a RequestId, the same identifier field that PermissionAsked and QuestionAsked hold.
/// </summary>
public sealed record RequestClosed(string SessionId, string RequestId) : AgentEvent(SessionId);

/// <summary>
/// Used, Size and Cost are nullable, so any of them may be absent; Cost defaults to null.
/// </summary>
public sealed record ContextUsage(string SessionId, double? Used, double? Size, double? Cost = null)
    : AgentEvent(SessionId);
