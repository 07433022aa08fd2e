using System.Text.Json.Nodes;

namespace brireVik.Agents;

/// <summary>
/// Session orchestration backed by an agent harness (OpenCode, Claude Code, or
/// Codex).
/// </summary>
public interface IAgentHarness : IDisposable
{
    /// <summary>
    /// The returned AgentInfo is what the harness reports about itself: its name, version and
    /// executable.
    /// </summary>
    Task<AgentInfo> StartAsync(string repository);
    Task<IReadOnlyList<ConversationInfo>> ListAsync(string repository);
    Task LoadAsync(string repository, string sessionId);
    Task<string> CreateAsync(string repository);

    /// <summary>
    /// Starts a new turn, unlike SteerAsync, which feeds the prompt into the turn already running.
    /// </summary>
    Task<TurnResult> PromptAsync(string repository, string sessionId, AgentPrompt prompt);

    /// <summary>
    /// Inject <paramref name="prompt"/> into the session's <b>running</b> turn rather
    /// than enqueueing a new turn.
    /// </summary>
    Task SteerAsync(string repository, string sessionId, AgentPrompt prompt);
    /// <summary>
    /// Keyed by session alone, with no repository, unlike the members that read or change a
    /// session's history.
    /// </summary>
    Task CancelAsync(string sessionId);
    Task<bool> RewindAsync(string repository, string sessionId, string messageId);
    /// <summary>
    /// No messageId here: this undoes the session's rewind as a whole rather than one message.
    /// </summary>
    Task UndoRewindAsync(string repository, string sessionId);

    /// <summary>
    /// Like CancelAsync, this is addressed by session and request id only; the decision is passed
    /// on as a plain string.
    /// </summary>
    Task ReplyPermissionAsync(string sessionId, string requestId, string decision);

    /// <summary>
    /// Each answer key maps to arbitrary JSON, so a reply's shape is not fixed here.
    /// </summary>
    Task ReplyQuestionAsync(string sessionId, string requestId, IReadOnlyDictionary<string, JsonNode> answer);

    /// <summary>What the session's composer chrome offers: the models and the live-tunable options.</summary>
    Task<AgentCatalog> CatalogAsync(string repository, string sessionId);

    /// <summary>
    /// Take effect from the next turn — a turn already in flight keeps the value it started with.
    /// Settings apply per session, so one configures its own agent pane; <paramref name="repository"/>
    /// is the workspace <paramref name="sessionId"/> belongs to (for its default agent).
    /// </summary>
    Task SetOptionAsync(string repository, string sessionId, string optionId, string value);

    event Action<AgentEvent> Event;

    /// <summary>Generate a short title for a conversation, or null when unsupported. Best-effort: must never throw.</summary>
    Task<string?> TitleAsync(string repository, string sessionId, string message) => Task.FromResult<string?>(null);
}

/// <summary>What a harness reports about itself.</summary>
public sealed record AgentInfo(string Name, string Version, string Executable);

/// <summary>A session as the start screen lists it.</summary>
public sealed record ConversationInfo(
    string Id,
    string Title,
    DateTimeOffset? Updated,
    string? Preview = null
);

/// <summary>
/// One selectable value of a model or a config option. <paramref name="Recent"/> marks a
/// model that came from the recent list.
/// </summary>
public sealed record OptionChoice(string Value, string Name, string? Group = null, bool Recent = false)
{
    /// <summary>
    /// An effort level shown by name, for a harness whose config option names them ("xhigh")
    /// without a friendlier label of its own.
    /// </summary>
    public static OptionChoice Effort(string level) => new(level, level switch
    {
        "" => level,
        "xhigh" => "Extra High",
        _ => char.ToUpperInvariant(level[0]) + level[1..]
    });
}

/// <summary>A machine-readable config option with its current value and its choices.</summary>
public sealed record ConfigOption(string Id, string Name, string Category, string Current, IReadOnlyList<OptionChoice> Choices);
