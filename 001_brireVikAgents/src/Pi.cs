using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace brireVik.Agents;

/// <summary>
/// brireVik's own agent harness: a thin driver for pi's RPC protocol (also used,
/// unchanged, by Oh My Pi). The harness owns no history and no transport. The
/// agent's session file is the only history, and the desktop reads it back with
/// `get_messages` when it opens.
///
/// One process serves many conversations. `switch_session` moves it between
/// them.
/// </summary>
public sealed class Pi : IAgentHarness, IDisposable
{
    /// <summary>
    /// Label used in every error, notice and log line; "omp" also selects Oh My Pi's session
    /// folder.
    /// </summary>
    private readonly string name;
    private readonly string executable;
    private readonly Action<string> log;
    private readonly object gate = new();
    /// <summary>
    /// Commands waiting for their answer, keyed by the id sent with them. An entry lives only while
    /// Call is waiting for it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> calls = new();
    /// <summary>
    /// Dialogs the agent is blocked on, from request id to pi's method name, which decides the
    /// shape of the reply.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> dialogs = new();
    /// <summary>
    /// Serializes StartAsync, so concurrent callers never launch two processes.
    /// </summary>
    private readonly SemaphoreSlim starting = new(1, 1);
    private JsonLines? lines;
    private string? repository;
    /// <summary>
    /// The session id the process has open. Events are tagged with it, and Switch skips
    /// switch_session when it already matches.
    /// </summary>
    private string? current;
    private AgentInfo? info;
    /// <summary>
    /// Completed by Settle. Set only while PromptAsync is waiting for an answer.
    /// </summary>
    private TaskCompletionSource<TurnResult>? turn;
    /// <summary>
    /// Summed over every assistant message in the current turn and reset when a prompt starts.
    /// </summary>
    private TokenUsage spent = new(0, 0, 0, 0, 0);
    private long nextId;
    /// <summary>
    /// Tool name and arguments by tool call id, so the end event can rebuild the same preview as
    /// the start event.
    /// </summary>
    private readonly Dictionary<string, (string ToolName, JsonElement Arguments)> tools = new();
    /// <summary>
    /// Kind of the last streamed block, "text", "reasoning" or null, used to put a paragraph break
    /// between blocks of the same kind.
    /// </summary>
    private string? last;

    // The provider's verdict on the last assistant message, and the error it
    // reported, kept until the agent settles and the turn is closed.
    private string? stop;
    private string? failure;

    public Pi(string name, string executable, Action<string> log)
    {
        this.name = name;
        this.executable = executable;
        this.log = log;
    }

    public event Action<AgentEvent>? Event;

    public async Task<AgentInfo> StartAsync(string repository)
    {
        await starting.WaitAsync();
        try
        {
            // Reuse a live process for the same repository. Any other case replaces it.
            if (lines is { Running: true } && this.repository == repository && info is not null)
                return info;
            lines?.Dispose();
            var process = AgentProcess.Launch(executable, ["--mode", "rpc"], AgentProcess.RealPath(repository), AgentProcess.ExtendedPath(), log);
            var started = new JsonLines(process, log);
            // Attached before the first command is sent, so no response can arrive unhandled.
            started.Received += Handle;
            started.Exited += () =>
            {
                // A process that was already replaced must not fail the calls
                // and the turn of the one that replaced it.
                if (!ReferenceEquals(lines, started))
                    return;
                foreach (var waiting in calls.Values)
                    waiting.TrySetException(new InvalidOperationException(name + " stopped."));
                turn?.TrySetResult(new TurnResult("error", name + " stopped. Details are in the agent log."));
                Event?.Invoke(new Exited(name + " stopped."));
            };
            // Must be set before the Call below, which sends through this field and fails when it
            // is null.
            lines = started;
            this.repository = repository;
            // Cleared until the new process reports its session, so an id from the old process is
            // never taken as current.
            current = null;
            var state = await Call(new JsonObject { ["type"] = "get_state" });
            current = Json.Str(state, "sessionId");
            info = new AgentInfo(name, Harnesses.Version(executable), executable);
            return info;
        }
        finally
        {
            starting.Release();
        }
    }

    /// <summary>
    /// pi keeps sessions on disk, not behind the RPC. They live under one folder
    /// per working directory, which pi names by replacing the path's separators
    /// with dashes.
    /// </summary>
    public Task<IReadOnlyList<ConversationInfo>> ListAsync(string repository)
    {
        var folder = SessionFolder(repository);
        if (!Directory.Exists(folder))
            return Task.FromResult<IReadOnlyList<ConversationInfo>>(Array.Empty<ConversationInfo>());
        var found = new List<ConversationInfo>();
        // Newest first, at most 50 files.
        foreach (var entry in new DirectoryInfo(folder).GetFiles("*.jsonl").OrderByDescending(f => f.LastWriteTimeUtc).Take(50))
        {
            var (named, prompt) = Title(entry.FullName);
            // Only sessions with a title taken from a user prompt are listed.
            if (prompt is not null)
                found.Add(new ConversationInfo(Id(entry.Name), named, new DateTimeOffset(entry.LastWriteTimeUtc), prompt));
        }
        return Task.FromResult<IReadOnlyList<ConversationInfo>>(found.ToArray());
    }

    public async Task<string> CreateAsync(string repository)
    {
        // pi owns the transcript, and points new messages at whatever .jsonl it
        // has open. If a conversation is already open, putting the new id in the
        // old file would unplug that conversation from its own history.
        var state = await Call(new JsonObject { ["type"] = "get_state" });
        // An open session that has no messages yet is reused instead of leaving an empty file
        // behind.
        if (Json.Num(state, "messageCount") is > 0)
        {
            await Call(new JsonObject { ["type"] = "new_session" });
            state = await Call(new JsonObject { ["type"] = "get_state" });
        }
        lock (gate)
            current = Json.Str(state, "sessionId");
        return current!;
    }

    public async Task LoadAsync(string repository, string sessionId)
    {
        await Switch(repository, sessionId);
        var messages = await Call(new JsonObject { ["type"] = "get_messages" });
        Replay(sessionId, Json.Arr(messages, "messages"));
        // Show what the conversation costs without waiting for the next turn.
        await Stats(sessionId, false);
    }

    public async Task<TurnResult> PromptAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        await Switch(repository, sessionId);
        var done = new TaskCompletionSource<TurnResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the prompt is sent. pi finishes trivial prompts
        // instantly, and the answer must not arrive before anyone is listening.
        turn = done;
        spent = new TokenUsage(0, 0, 0, 0, 0);
        try
        {
            if (prompt.Compact)
            {
                try
                {
                    // Compaction can outlast the 60-second default, so it gets ten minutes.
                    await Call(new JsonObject { ["type"] = "compact" }, TimeSpan.FromMinutes(10));
                }
                catch (InvalidOperationException caught)
                {
                    // The command has completed either way, so report why
                    // instead of leaving the turn open.
                    return new TurnResult("error", caught.Message);
                }
                // Compaction is not a turn, so no agent_settled answer is waited for.
                return new TurnResult("end_turn");
            }
            // Trimmed so a command with no text is sent bare: Command "review" with empty Text
            // gives "/review", not "/review ".
            var line = prompt.Command is { } extension ? ("/" + extension + " " + prompt.Text).Trim()
                : prompt.Skill is { } skill ? ("/" + skill + " " + prompt.WithFiles()).Trim() : prompt.WithFiles();
            // A prompt that was handled without starting a turn is finished as
            // soon as it is acknowledged.
            if (Json.Str(await Call(Message("prompt", line, prompt.Images)), "disposition") == "handled")
                return new TurnResult("end_turn");
            return await done.Task;
        }
        finally
        {
            // Cleared so a later agent_settled cannot complete a turn that has already returned.
            turn = null;
        }
    }

    /// <summary>
    /// Queue a message for the running agent. No turn is registered: the
    /// original prompt's answer closes this message too.
    /// </summary>
    public Task SteerAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        return Call(Message("steer", prompt.WithFiles(), prompt.Images));
    }

    public async Task CancelAsync(string sessionId)
    {
        // Answer outstanding questions first, so no dialog is left waiting
        // when the turn aborts.
        foreach (var request in dialogs.Keys)
            if (dialogs.TryRemove(request, out _))
                await Reply(request, new JsonObject { ["cancelled"] = true });
        await Call(new JsonObject { ["type"] = "abort" });
    }

    public Task<bool> RewindAsync(string repository, string sessionId, string messageId)
    {
        throw new NotSupportedException(name + " cannot rewind in brireVik yet.");
    }

    public Task UndoRewindAsync(string repository, string sessionId) => Task.CompletedTask;

    public Task ReplyPermissionAsync(string sessionId, string requestId, string decision) => Task.CompletedTask;

    public Task ReplyQuestionAsync(string sessionId, string requestId, IReadOnlyDictionary<string, JsonNode?>? answer)
    {
        // Unknown or already answered requests are ignored.
        if (!dialogs.TryRemove(requestId, out var method))
            return Task.CompletedTask;
        // Only the first answer value is used. A null answer or a null value cancels the dialog,
        // and a confirm is true only for a JSON true.
        var value = answer is null ? null : answer.Values.FirstOrDefault();
        return Reply(requestId, answer is not null && value is not null
            ? method == "confirm" ? new JsonObject { ["confirmed"] = value.GetValueKind() == JsonValueKind.True } : new JsonObject { ["value"] = value.ToString() }
            : new JsonObject { ["cancelled"] = true });
    }

    /// <summary>
    /// Harness settings are deliberately kept out of the conversation stream.
    /// Everything here can be read before a prompt is sent.
    /// </summary>
    public async Task<AgentCatalog> CatalogAsync(string repository, string sessionId)
    {
        var state = await Call(new JsonObject { ["type"] = "get_state" });
        var models = Json.Arr(await Call(new JsonObject { ["type"] = "get_available_models" }), "models").ToArray();
        var levels = Json.Arr(await Call(new JsonObject { ["type"] = "get_available_thinking_levels" }), "levels")
            .Select(l => l.GetString()!).ToArray();
        var commands = Json.Arr(await Call(new JsonObject { ["type"] = "get_commands" }), "commands").ToArray();
        var model = Json.Obj(state, "model");
        var options = new List<ConfigOption>
        {
            new("model", "Model", "model", model.ValueKind == JsonValueKind.Object ? Json.Str(model, "provider") + "/" + Json.Str(model, "id") : null,
                models.Select(m => new OptionChoice(Json.Str(m, "provider") + "/" + Json.Str(m, "id"), Json.Str(m, "name") ?? Json.Str(m, "id")!, Json.Str(m, "provider"))).ToArray()),
        };
        // Effort is offered only when there is a real choice, more than one level.
        if (levels.Length > 1)
            options.Add(new ConfigOption("effort", "Effort", "thought_level", Json.Str(state, "thinkingLevel"), levels.Select(OptionChoice.Effort).ToArray()));
        return new AgentCatalog(options,
            commands.Where(c => Json.Str(c, "source") != "skill").Select(c => new CommandInfo(Json.Str(c, "name"), Json.Str(c, "description"))).ToArray(),
            commands.Where(c => Json.Str(c, "source") == "skill").Select(c => new SkillInfo(Json.Str(c, "name")!, Json.Str(c, "name")!.Replace("skill:", ""), Json.Str(c, "description"))).ToArray(),
            model.ValueKind != JsonValueKind.Object || Json.Arr(model, "input").Any(i => i.GetString() == "image"));
    }

    public async Task SetOptionAsync(string repository, string? sessionId, string optionId, string value)
    {
        if (sessionId is not null)
            await Switch(repository, sessionId);
        if (optionId == "model")
        {
            var slash = value.IndexOf('/');
            // Split at the first slash, so model ids may contain slashes: "a/b/c" gives provider
            // "a" and model "b/c". A value with no provider part is ignored.
            if (slash > 0)
                await Call(new JsonObject { ["type"] = "set_model", ["provider"] = value[..slash], ["modelId"] = value[(slash + 1)..] });
        }
        else if (optionId == "effort")
            await Call(new JsonObject { ["type"] = "set_thinking_level", ["level"] = value });
    }

    public void Dispose()
    {
        lines?.Dispose();
        lines = null;
    }

    /// <summary>Move the running agent onto another conversation.</summary>
    private async Task Switch(string repository, string sessionId)
    {
        // Restart when the repository changes or the process has died. A restart also resets
        // current.
        if (this.repository != repository || lines is not { Running: true })
            await StartAsync(repository);
        if (current == sessionId)
            return;
        // Session files are named {stamp}_{id}.jsonl, and the first match is used.
        var file = new DirectoryInfo(SessionFolder(repository)).GetFiles("*_" + sessionId + ".jsonl").FirstOrDefault()
            ?? throw new InvalidOperationException(name + " has no stored session " + sessionId + ".");
        await Call(new JsonObject { ["type"] = "switch_session", ["sessionPath"] = file.FullName });
        lock (gate)
            current = sessionId;
    }

    /// <summary>Run a command and wait for its answer, matching it by id.</summary>
    private async Task<JsonElement> Call(JsonObject command, TimeSpan? timeout = null)
    {
        var connection = lines ?? throw new InvalidOperationException(name + " is not running.");
        // Ids come from a per-instance counter, so two calls can never share one.
        var id = "brirevik_" + Interlocked.Increment(ref nextId);
        command["id"] = id;
        var waiting = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so an answer that comes back at once still finds its waiter.
        calls[id] = waiting;
        try
        {
            await connection.Send(command);
            // Throws TimeoutException when no answer comes in time. The finally then removes the
            // entry, and a late answer is dropped.
            return await waiting.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(60));
        }
        finally
        {
            calls.TryRemove(id, out _);
        }
    }

    /// <summary>Answer a dialog the agent is blocked on. Orphaned when the process is gone.</summary>
    private Task Reply(string id, JsonObject response)
    {
        response["type"] = "extension_ui_response";
        response["id"] = id;
        // With no process, the reply is dropped.
        return lines?.Send(response) ?? Task.CompletedTask;
    }

    /// <summary>Build a message with any attached images.</summary>
    private static JsonObject Message(string type, string text, IReadOnlyList<AgentImage> images)
    {
        var message = new JsonObject { ["type"] = type, ["message"] = text };
        if (images.Count > 0)
            message["images"] = new JsonArray(images.Select(i => new JsonObject { ["type"] = "image", ["data"] = i.Data, ["mimeType"] = i.MimeType }).ToArray());
        return message;
    }

    private string SessionFolder(string repository)
    {
        var dir = name == "omp" ? "OMP_CODING_AGENT_DIR" : "PI_CODING_AGENT_DIR";
        var home = name == "omp" ? ".omp" : ".pi";
        var configured = Environment.GetEnvironmentVariable(dir);
        var root = configured is { Length: > 0 } ? configured : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), home, "agent");
        // "/home/u/repo" becomes "home-u-repo", and "C:\src\app" becomes "C--src-app". Both are
        // then wrapped as "--…--".
        var encoded = AgentProcess.RealPath(repository).TrimStart('/', '\\').Replace('/', '-').Replace('\\', '-').Replace(':', '-');
        return Path.Combine(root, "sessions", "--" + encoded + "--");
    }

    /// <summary>Pi picks the session id and puts it in the file name: {stamp}_{id}.jsonl.</summary>
    private static string Id(string file)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        var at = name.IndexOf('_');
        // Splits at the first underscore, so "stamp_a_b" gives "a_b". A name with no underscore is
        // used whole.
        return at < 0 ? name : name[(at + 1)..];
    }

    private void Handle(JsonElement record)
    {
        // Records carry no session id. They are credited to the session open when they arrive.
        var sessionId = current ?? "";
        switch (Json.Str(record, "type"))
        {
            // The answer to a command, matched by its id.
            case "response" when Json.Str(record, "id") is { } id && calls.TryGetValue(id, out var pending):
            {
                if (Json.Bool(record, "success"))
                    pending.TrySetResult(record.TryGetProperty("data", out var result) ? result : default);
                else
                    pending.TrySetException(new InvalidOperationException(Json.Str(record, "error") ?? name + " refused " + Json.Str(record, "command") + "."));
                break;
            }
            case "message_update" when Json.Obj(record, "assistantMessageEvent") is var detail:
            {
                switch (Json.Str(detail, "type"))
                {
                    // A new block of the same kind as the last one starts a new paragraph.
                    case "text_start" when last == "text":
                        Emit(new TextDelta(sessionId, "\n\n"));
                        break;
                    case "thinking_start" when last == "reasoning":
                        Emit(new ReasoningDelta(sessionId, "\n\n"));
                        break;
                    case "text_delta":
                        Emit(new TextDelta(sessionId, Json.Str(detail, "delta") ?? ""));
                        break;
                    case "thinking_delta":
                        Emit(new ReasoningDelta(sessionId, Json.Str(detail, "delta") ?? ""));
                        break;
                }
                break;
            }
            case "message_end" when Json.Str(Json.Obj(record, "message"), "role") == "assistant":
            {
                var message = Json.Obj(record, "message");
                // Kept until the agent settles, when the turn is closed.
                stop = Json.Str(message, "stopReason");
                failure = Json.Str(message, "errorMessage");
                var usage = Json.Obj(message, "usage");
                // Missing usage fields count as zero.
                spent = spent.Add(new TokenUsage(Json.Num(usage, "input") ?? 0, Json.Num(usage, "output") ?? 0, Json.Num(usage, "reasoning") ?? 0, Json.Num(usage, "cacheRead") ?? 0, Json.Num(usage, "cacheWrite") ?? 0));
                break;
            }
            case "tool_execution_start" when Json.Str(record, "toolCallId") is { } id:
            {
                var toolName = Json.Str(record, "toolName") ?? "tool";
                var arguments = Json.Obj(record, "args");
                // Cloned so the arguments no longer depend on the document the record was parsed
                // from.
                tools[id] = (toolName, arguments.Clone());
                Emit(Tool(sessionId, id, "InProgress", default));
                break;
            }
            case "tool_execution_end" when Json.Str(record, "toolCallId") is { } id:
                Emit(Tool(sessionId, id, Json.Bool(record, "isError") ? "Failed" : "Completed", Json.Obj(record, "result")));
                break;
            // A retry the agent is about to make on its own, after a provider
            // error. Saying so is the difference between "stuck" and "waiting".
            case "auto_retry_start":
                Emit(new Notice(sessionId, $"Retrying after a provider error (attempt {Json.Num(record, "attempt")} of {Json.Num(record, "maxAttempts")}): {Json.Str(record, "errorMessage")}"));
                break;
            case "compaction_end":
                Emit(new Notice(sessionId, Json.Str(record, "errorMessage") ?? (Json.Bool(record, "aborted") ? "Compaction cancelled." : "Compacted the conversation.")));
                break;
            case "extension_error":
                Emit(new Notice(sessionId, "A " + name + " extension failed: " + Json.Str(record, "error")));
                break;
            case "extension_ui_request":
                Dialog(sessionId, record);
                break;
            // The agent has gone idle: this is where the turn is closed,
            // whether it ended normally or with an error.
            case "agent_settled":
                // Not awaited, so Handle returns while Settle waits for the stats answer.
                Settle(sessionId);
                break;
        }
    }

    private async Task Settle(string sid)
    {
        try { await Stats(sid, true); }
        // Statistics are only a report; failing to read them must not keep
        // the turn from being closed.
        catch (Exception caught) when (caught is InvalidOperationException or TimeoutException)
            { log("stats " + caught.Message); }
        // A stop reason is null when the turn produced no assistant message, and that counts as a
        // normal end.
        var result = stop switch
        {
            "aborted" => new TurnResult("cancelled"),
            // Precede the generic failure branch: a cancelled request is also
            // reported as an error.
            "error" when failure == "This operation was aborted" => new TurnResult("cancelled"),
            "error" => new TurnResult("error", failure ?? "The turn failed."),
            _ => new TurnResult("end_turn"),
        };
        // Cleared so the next turn does not inherit this turn's verdict.
        stop = null;
        failure = null;
        turn?.TrySetResult(result);
    }

    /// <summary>
    /// Report how full the context is and what the conversation costs, and at
    /// the end of a turn what that turn spent.
    /// </summary>
    private async Task Stats(string sid, bool turnEnded)
    {
        var stats = await Call(new JsonObject { ["type"] = "get_session_stats" });
        var window = Json.Obj(stats, "contextUsage");
        Emit(new ContextUsage(sid, Json.Num(window, "tokens"), Json.Num(window, "contextWindow"), Json.Num(stats, "cost")));
        // Turn usage is reported only when the turn spent tokens. A load only shows the totals.
        if (turnEnded && spent.Total > 0)
            Emit(new TurnUsage(sid, spent));
    }

    private void Dialog(string sid, JsonElement request)
    {
        var id = Json.Str(request, "id")!;
        var title = Json.Str(request, "title");
        QuestionField? field = Json.Str(request, "method") switch
        {
            "select" => new QuestionField("value", title, Json.Str(request, "message"), "choice", Json.Arr(request, "options").Select(o => new QuestionOption(o.GetString() ?? "", o.GetString() ?? "")).ToArray()),
            "confirm" => new QuestionField("value", title, Json.Str(request, "message"), "boolean", []),
            "input" or "editor" => new QuestionField("value", title, Json.Str(request, "placeholder") ?? Json.Str(request, "message"), "text", []),
            _ => null,
        };
        // A notification expects no answer, so it is shown but not registered as a dialog.
        if (Json.Str(request, "method") == "notify")
            Emit(new Notice(sid, Json.Str(request, "message") ?? title ?? ""));
        if (field is not null)
        {
            // Only dialogs shown as questions are registered, and only these can be answered or
            // cancelled.
            dialogs[id] = Json.Str(request, "method")!;
            Emit(new QuestionAsked(sid, id, title, [field]));
        }
    }

    /// <summary>Build a call with what the arguments say it is doing, for the few tools that show it in the header.</summary>
    private ToolCall Tool(string sid, string id, string status, JsonElement result)
    {
        // A call seen only at its end is shown as a plain "tool" with no arguments.
        var (toolName, arguments) = tools.TryGetValue(id, out var known) ? known : ("tool", default);
        var (kind, title, path) = ToolPreview.Describe(toolName, arguments);
        var output = string.Join("\n", Json.Arr(result, "content").Select(c => Json.Str(c, "text")).OfType<string>());
        // The agent's patch when it gives one; otherwise the command with its
        // output, the edits rebuilt from the request, or the plain output.
        var body = Json.Str(Json.Obj(result, "details"), "patch") ?? (kind == "Execute" ? "$ " + Json.Str(arguments, "command") + (output.Length > 0 ? "\n" + output : null) : toolName == "edit" ? string.Join("\n", Json.Arr(arguments, "edits").Select(e => "-" + Json.Str(e, "oldText")?.Replace("\n", "\n-") + "\n+" + Json.Str(e, "newText")?.Replace("\n", "\n+"))) : null) ?? (output.Length > 0 ? output : null);
        return new ToolCall(sid, id, title, kind, status, body, path is null ? null : new[] { path });
    }

    private void Emit(AgentEvent e)
    {
        // Remember what was shown last, so the next block of the same kind
        // starts on a new paragraph; a user message starts the next answer afresh.
        if (e is TextDelta or ReasoningDelta or ToolCall or UserMessage)
            last = e is TextDelta ? "text" : e is ReasoningDelta ? "reasoning" : null;
        Event?.Invoke(e);
    }

    /// <summary>
    /// Replay a stored transcript as the events a live turn would have
    /// produced.
    /// </summary>
    private void Replay(string sid, IEnumerable<JsonElement> messages)
    {
        // The transcript is replayed from scratch, so tool state and paragraph state from an
        // earlier conversation are dropped.
        tools.Clear();
        last = null;
        var index = 0;
        foreach (var message in messages)
        {
            // One-based position in the transcript. It makes the "pi:n" and "bash:n" ids, which
            // stay stable for the same transcript.
            index++;
            switch (Json.Str(message, "role"))
            {
                case "user":
                {
                    var content = message.TryGetProperty("content", out var value) ? value : default;
                    // User content is either a plain string or a list of blocks whose text parts
                    // are joined.
                    var text = content.ValueKind == JsonValueKind.String
                        ? content.GetString() : string.Join("\n", Json.Arr(message, "content").Select(b => Json.Str(b, "text")).OfType<string>());
                    var images = Json.Arr(message, "content").Where(b => Json.Str(b, "type") == "image")
                        .Select(b => new AgentImage(Json.Str(b, "mimeType") ?? "image/png", Json.Str(b, "data") ?? "", "image")).ToArray();
                    Emit(new UserMessage(sid, "pi:" + index, text, images, Array.Empty<string>()));
                    break;
                }
                case "assistant":
                    // Text, thinking and tool calls are separate blocks in one
                    // record.
                    foreach (var block in Json.Arr(message, "content"))
                    {
                        switch (Json.Str(block, "type"))
                        {
                            case "text":
                                Emit(new TextDelta(sid, (last == "text" ? "\n\n" : "") + Json.Str(block, "text")));
                                break;
                            case "thinking" when Json.Str(block, "thinking") is { Length: > 0 } body:
                                Emit(new ReasoningDelta(sid, body));
                                break;
                            case "toolCall" when Json.Str(block, "id") is { } id:
                                tools[id] = (Json.Str(block, "name") ?? "tool", Json.Obj(block, "arguments").Clone());
                                // Calls are shown as completed here. The matching toolResult
                                // message updates them with their output.
                                Emit(Tool(sid, id, "Completed", default));
                                break;
                        }
                    }
                    break;
                case "toolResult" when Json.Str(message, "toolCallId") is { } id:
                    Emit(Tool(sid, id, Json.Bool(message, "isError") ? "Failed" : "Completed", message));
                    break;
                // A shell command run outside the model's own tool calls.
                case "bashExecution":
                    Emit(new ToolCall(sid, "bash:" + index, Json.Str(message, "command"), "Execute", "Completed",
                        "$ " + Json.Str(message, "command") + "\n" + Json.Str(message, "output"), null));
                    break;
                // The transcript keeps a compaction's summary; show that it happened.
                case "compactionSummary":
                    Emit(new Notice(sid, "Compacted the conversation."));
                    break;
            }
        }
    }

    private static (string? Named, string? Prompt) Title(string file)
    {
        string? prompt = null, named = null;
        try
        {
            foreach (var line in File.ReadLines(file))
            {
                // Each line is its own JSON record. A bad line ends the scan, keeping what was
                // found before it.
                using var document = JsonDocument.Parse(line);
                var record = document.RootElement;
                if (Json.Str(record, "type") == "session_info")
                {
                    // A later rename overrides an earlier one.
                    if (Json.Str(record, "name") is { Length: > 0 } renamed)
                        named = renamed;
                }
                // Only the first user message gives the prompt.
                if (prompt is null && Json.Str(record, "type") == "message")
                {
                    var message = Json.Obj(record, "message");
                    if (Json.Str(message, "role") == "user")
                        prompt = message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String
                            ? content.GetString() : string.Join(" ", Json.Arr(message, "content").Select(b => Json.Str(b, "text")).OfType<string>());
                }
            }
        }
        catch (Exception caught) when (caught is IOException or JsonException or UnauthorizedAccessException)
            { }
        return (named, AgentPrompt.Title(prompt));
    }
}
