/*
 * Drives an external agent command-line process over newline-delimited JSON on its standard input
 * and output, and turns what it prints into AgentEvent notifications for the client. The `live`
 * field holds at most one process at a time. Ensure reuses that process when repository, session
 * and resume point all match; otherwise it disposes it and launches a new one, and the `spawning`
 * semaphore keeps two launches from overlapping. Outgoing control requests are matched to incoming
 * control_response lines through per-process completion sources keyed by generated ids, while
 * tool-permission requests from the agent wait in `requests` until a Reply method answers them.
 * Stored conversations are read back from JSONL files by following parentUuid links, which feeds
 * listing, replay and rewind.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace brireVik.Agents;

/// Claude Code over its structured stdio protocol. Conversations share one long-lived process
/// for the repository; switching conversations reconnects with `--resume`.
public sealed class ClaudeCode: IAgentHarness, IDisposable
{
    /// <summary>
    /// Raised from Emit, on whichever thread runs Handle for a received line or runs Replay for a
    /// load.
    /// </summary>
    public event Action<AgentEvent>? Event;

    /// <summary>
    /// Only stores its arguments; no process starts until a call reaches Ensure.
    /// </summary>
    public ClaudeCode(string executable, Action<string> log)
    {
        this.executable = executable;
        this.log = log;
    }

    public async Task<AgentInfo> StartAsync(string repository)
    {
        // The agent info is computed on the first call and then reused, so the version lookup runs
        // once per instance.
        info ??= new AgentInfo("Claude Code", Harnesses.Version(executable), executable);
        // A process already serving this repository is kept whatever session it runs, so repeated
        // starts cost nothing.
        lock (gate)
            if (live?.Repository == repository) return info;
        // Otherwise a process is launched under a fresh, unstored session id, so catalog and
        // create calls have something to talk to.
        await Ensure(repository, Guid.NewGuid().ToString(), stored: false);
        return info;
    }

    // Claude Code's conversations live as JSONL files, one per conversation, within a folder
    // derived from the repository path.
    public Task<IReadOnlyList<ConversationInfo>> ListAsync(string repository)
    {
        var folder   = ProjectFolder(repository);
        if (!Directory.Exists(folder)) return Task.FromResult<IReadOnlyList<ConversationInfo>>([]);

        // Only the 50 most recently written files are read, and files in which Title finds no user
        // prompt are dropped, so fewer than 50 may be returned. Each file name without its
        // extension is the session id.
        var conversations = new DirectoryInfo(folder).GetFiles("*.jsonl")
                                                     .OrderByDescending(f => f.LastWriteTimeUtc)
                                                     .Take(50)
                                                     .Select(f => (File: f, Title: Title(f.FullName)))
                                                     .Where(c => c.Title.Prompt is not null)
                                                     .Select(c => new ConversationInfo(Path.GetFileNameWithoutExtension(c.File.Name),
                                                                  c.Title.Title, new DateTimeOffset(c.File.LastWriteTimeUtc), c.Title.Prompt))
                                                     .ToArray();
        return Task.FromResult<IReadOnlyList<ConversationInfo>>(conversations);
    }

    // A running process that hasn't been prompted yet is reused for the new conversation.
    public async Task<string> CreateAsync(string repository)
    {
        Choice chosen;
        // The pending choice is taken and reset in one step, so a model or effort picked before
        // the conversation existed moves into it and does not carry over to the next new
        // conversation.
        lock (gate) { chosen = next; next = new(); }

        string id;
        // An unprompted process for the same repository whose session is not yet a known
        // conversation is adopted. For example, after StartAsync launched session X and nothing
        // was sent, this returns X, and Ensure then finds the same key and keeps that process.
        lock (gate)
            id = live is { Prompted: false } reusable && reusable.Repository == repository && !conversations.ContainsKey(reusable.SessionId)
                     ? reusable.SessionId : Guid.NewGuid().ToString();
        // Registered before Ensure, because Ensure reads this conversation's Choice to build the
        // --model and --effort flags.
        conversations[id] = new Conversation { Choice = chosen };
        // tools and tasks describe a single conversation, so they are emptied when a new one
        // starts.
        lock (gate) { tools.Clear(); tasks.Clear(); }
        await Ensure(repository, id, stored: false);
        return id;
    }

    public Task LoadAsync(string repository, string sessionId)
    {
        // Marking the conversation as stored makes the next Ensure pass --resume. Replay runs
        // synchronously, so every history event is raised before this returns, and no process is
        // launched.
        var conversation = conversations.GetOrAdd(sessionId, _ => new Conversation());
        conversation.Stored = true;
        Replay(repository, sessionId, conversation);
        return Task.CompletedTask;
    }

    // Commands, skills and compaction are sent as slash commands, which Claude resolves itself.
    public async Task<TurnResult> PromptAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        // A session this instance has not seen is assumed to exist on disk.
        var conversation = conversations.GetOrAdd(sessionId, _ => new Conversation { Stored = true });
        conversation.Mode = prompt.Mode;
        // After a rewind, ResumeAt differs from the live process key, so this call relaunches at
        // the rewound point.
        var current = await Ensure(repository, sessionId, conversation.Stored);

        // Continuations run asynchronously, so End, which runs on the reader's thread, does not
        // resume this method inline.
        var done = new TaskCompletionSource<TurnResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Turn is set before anything is sent so that End can resolve it; Cancelled is reset
        // because it belongs to the previous turn.
        current.Turn = done; current.Cancelled = false;
        // The permission mode is pushed on every prompt. A refusal or an exited process surfaces
        // as InvalidOperationException, which is logged, and the prompt is still sent.
        try { await Mode(current, prompt.Mode); }
        catch (InvalidOperationException e) { log("set_permission_mode " + e.Message); }
        // Prompted stops CreateAsync from adopting this process; Stored makes any later relaunch
        // resume rather than create.
        current.Prompted = true; conversation.Stored = true;

        // Checked in order: compaction, then command, then skill, then plain text. For example,
        // Command "review" with empty Text trims to "/review". Commands use the bare Text, while
        // skills use WithFiles.
        var text = prompt.Compact        ? "/compact"
                 : prompt.Command is { } c ? ("/" + c + " " + prompt.Text).Trim()
                 : prompt.Skill    is { } s ? ("/" + s + " " + prompt.WithFiles()).Trim()
                 : prompt.WithFiles();
        await current.Lines.Send(UserMessage(text, prompt.Images));
        // Resolved by End on the result line, or with an error by the Exited handler or by
        // Dispose.
        var result = await done.Task;
        // After this, the next Ensure computes an empty resume key, which differs from this
        // process's key, so that relaunch resumes plainly without --resume-session-at.
        lock (gate) { conversation.ResumeAt = null; conversation.RewoundTo = null; }
        return result;
    }

    // A steering message is sent straight into the running process while its turn is in flight.
    public async Task SteerAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        Live? current;
        lock (gate) current = live?.SessionId == sessionId ? live : null;
        // Turn is non-null only between PromptAsync setting it and End clearing it.
        if (current?.Turn is null) throw new InvalidOperationException("No turn is running.");
        await current.Lines.Send(UserMessage(prompt.WithFiles(), prompt.Images));
    }

    public async Task CancelAsync(string sessionId)
    {
        Live? current;
        lock (gate) current = live?.SessionId == sessionId ? live : null;
        if (current is null) return;
        // Makes End report "cancelled" whatever subtype the result line carries.
        current.Cancelled = true;
        // Every parked request in the dictionary is denied and then the dictionary is cleared, so
        // a late reply finds nothing and returns early.
        foreach (var (id, _) in requests)
            await Respond(current, id, new JsonObject { ["behavior"] = "deny", ["message"] = "The user stopped the turn." });
        requests.Clear();
        // The turn itself ends later, when the agent sends its result line in answer to the
        // interrupt.
        await Control(current, new JsonObject { ["subtype"] = "interrupt" });
    }

    // Files are restored now when the agent can; the history is cut on the next resume, which
    // continues from the message before the rewound one.
    public async Task<bool> RewindAsync(string repository, string sessionId, string messageId)
    {
        var conversation = conversations.GetOrAdd(sessionId, _ => new Conversation { Stored = true });
        // Before throws when a compaction lies at or after the message, and returns null when the
        // message is first or not found.
        var before = Before(repository, sessionId, messageId)
                   ?? throw new InvalidOperationException("Claude Code cannot rewind to before its first message; start a new conversation instead.");

        var restored = false;
        try
        {
            var current = await Ensure(repository, sessionId, stored: true);
            // canRewind in the agent's answer reports whether files were restored.
            var result = await Control(current, new JsonObject { ["subtype"] = "rewind_files", ["user_message_id"] = messageId });
            restored = Json.Bool(result, "canRewind");
        }
        catch (InvalidOperationException e) { log("rewind_files " + e.Message); }

        // ResumeAt takes effect at the next Ensure because it changes the resume key; RewoundTo
        // makes Replay stop at that message.
        lock (gate) { conversation.ResumeAt = before; conversation.RewoundTo = messageId; }
        return restored;
    }

    public Task UndoRewindAsync(string repository, string sessionId)
    {
        // Sessions this instance has never seen are ignored.
        if (conversations.TryGetValue(sessionId, out var conversation))
            lock (gate) { conversation.ResumeAt = null; conversation.RewoundTo = null; }

        return Task.CompletedTask;
    }

    // A stale prompt — its turn cancelled or its process replaced — has no live process to
    // answer, so it's already settled and resolves locally. Otherwise the prompt stays open
    // until the client answers it.
    public async Task ReplyPermissionAsync(string sessionId, string requestId, string decision)
    {
        // Removing the request first means a second reply to the same id does nothing. When no
        // process serves the session, the request is dropped without an answer.
        if (!requests.TryRemove(requestId, out var pending) || CurrentFor(sessionId) is not { } current) return;

        // Any decision other than these two is treated as a denial.
        var allow = decision is "AllowOnce" or "AllowAlways";
        var response = new JsonObject { ["behavior"] = allow ? "allow" : "deny" };
        // The agent expects the input back when allowing, so the original input is echoed
        // unchanged.
        if (allow) response["updatedInput"] = JsonNode.Parse(pending.Input.GetRawText());
        else       response["message"] = "The user declined this tool call.";
        // The agent's own permission suggestions are forwarded only when they arrived as an array;
        // an absent property leaves a default element of kind Undefined, which is skipped.
        if (decision == "AllowAlways" && pending.Suggestions.ValueKind == JsonValueKind.Array)
            response["updatedPermissions"] = JsonNode.Parse(pending.Suggestions.GetRawText());

        await Respond(current, requestId, response);
    }

    public async Task ReplyQuestionAsync(string sessionId, string requestId, IReadOnlyDictionary<string, JsonNode?>? answer)
    {
        if (!requests.TryRemove(requestId, out var pending) || CurrentFor(sessionId) is not { } current) return;
        // A null answer means the question was skipped, which is reported as a denial.
        if (answer is null)
        {
            await Respond(current, requestId, new JsonObject { ["behavior"] = "deny", ["message"] = "The user skipped the question." });
            return;
        }

        var answers = new JsonObject();
        // Multi-select answers arrive as arrays and are flattened; for example ["A","B"] becomes
        // "A, B". Other values use their string form.
        foreach (var (question, value) in answer)
            answers[question] = value switch {
                JsonArray a => string.Join(", ", a.Select(v => v?.ToString())),
                var v       => v?.ToString()
            };
        // The answers are added to a copy of the original question input and returned to the agent
        // as the allowed input.
        var input = JsonNode.Parse(pending.Input.GetRawText())!.AsObject();
        input["answers"] = answers;
        await Respond(current, requestId, new JsonObject { ["behavior"] = "allow", ["updatedInput"] = input });
    }

    public async Task<AgentCatalog> CatalogAsync(string repository, string? sessionId)
    {
        Live? current;
        lock (gate) current = live;
        // The catalog needs a process for this repository, so a live process for another
        // repository is replaced by one under a throwaway session id.
        if (current is null || current.Repository != repository)
            current = await Ensure(repository, Guid.NewGuid().ToString(), stored: false);

        (string Repository, AgentCatalog Catalog)? cached;
        lock (gate) cached = catalog;
        // The cache is keyed by repository, and a catalog with no commands counts as missing, so
        // it is fetched again on the next call.
        var commands = cached?.Repository == repository ? cached.Value.Catalog : new AgentCatalog([], [], [], true, true, true);
        if (commands.Commands.Count == 0)
        {
            // initialize also reports the current command list; list_models reports the models
            // and their effort levels.
            var started   = await Control(current, new JsonObject { ["subtype"] = "initialize" });
            var models    = await Control(current, new JsonObject { ["subtype"] = "list_models" });
            // Disabled models are dropped. The list is stored on the process, and Ensure copies it
            // to the next process, so options keep working after a relaunch.
            current.Models = Json.Arr(models, "models").Where(m => !Json.Bool(m, "disabled"))
                                         .Select(m => new ModelInfo(Json.Str(m, "value")!, ModelName(m),
                                                  Json.Arr(m, "supportedEffortLevels").Select(e => e.GetString()!).ToArray())).ToArray();
            commands = new AgentCatalog([], Json.Arr(started, "commands")
                .Select(c => new CommandInfo(Json.Str(c, "name")!, Json.Str(c, "description"))).ToArray(), [], true, true, true);
            // Options are left empty in the cache because they depend on the session and are
            // rebuilt on every call.
            lock (gate) catalog = (repository, commands);
        }

        Choice chosen;
        // A known session's own choice is shown; otherwise the pending choice for the next
        // conversation is shown.
        lock (gate) chosen = sessionId is not null && conversations.TryGetValue(sessionId, out var c) ? c.Choice : next;
        var model = chosen.Model ?? "default";
        var options = new List<ConfigOption> {
            new("model", "Model", "model", model, current.Models.Select(m => new OptionChoice(m.Value, m.Name)).ToArray())
        };

        // The effort option appears only when the selected model lists effort levels; for example,
        // efforts ["low","high"] give the choices default, low and high.
        if (current.Models.FirstOrDefault(m => m.Value == model) is { Efforts.Length: > 0 } selected)
        {
            options.Add(new("effort", "Effort", "thought_level", chosen.Effort ?? "default",
                        [new("default", "Default"), .. selected.Efforts.Select(OptionChoice.Effort)]));
        }

        // The with-expression copies the catalog, so the cached instance keeps no options.
        return commands with { Options = options };
    }

    public async Task SetOptionAsync(string repository, string? sessionId, string optionId, string value)
    {
        // A null session id targets the pending choice used by the next CreateAsync.
        var conversation = sessionId is null ? null : conversations.GetOrAdd(sessionId, _ => new Conversation { Stored = true });
        lock (gate)
        {
            var choice = conversation?.Choice ?? next;
            // Effort "default" is stored as null so Ensure adds no --effort flag. Model "default"
            // is kept as the string itself, which Ensure also skips.
            choice = optionId switch {
                "model"  => choice with { Model = value },
                "effort" => choice with { Effort = value == "default" ? null : value },
                _        => choice
            };
            if (conversation is null) next = choice;
            else conversation.Choice = choice;
        }

        // The change is pushed to the agent only when a process serves this session, or any
        // process when the session id is null; otherwise the flags apply at the next launch.
        if (CurrentFor(sessionId) is not { } current) return;
        // "default" is sent as JSON null.
        var id = value == "default" ? null : value;

        if (optionId == "model")
            await Control(current, new JsonObject { ["subtype"] = "set_model", ["model"] = id });

        // Effort is a flag setting rather than its own protocol request.
        else if (optionId == "effort")
            await Control(current, new JsonObject { ["subtype"] = "apply_flag_settings", ["settings"] = new JsonObject { ["effortLevel"] = id } });
    }

    /// <summary>
    /// The process is detached under the lock and disposed outside it. Any waiting PromptAsync is
    /// released with an error; a later Exited callback is harmless because TrySetResult ignores a
    /// second result.
    /// </summary>
    public void Dispose()
    {
        Live? process;
        lock (gate) { process = live; live = null; }
        process?.Lines.Dispose();
        process?.Turn?.TrySetResult(new TurnResult("error", "Claude Code stopped."));
    }

    /// <summary>
    /// Null fields mean nothing was chosen, and the agent's own defaults apply.
    /// </summary>
    sealed record Choice(string? Model = null, string? Effort = null);

    /// <summary>
    /// Per-session state that outlives process relaunches. Cost accumulates across turns, and Last
    /// records the kind of the last top-level event so separators can be inserted between blocks.
    /// </summary>
    sealed class Conversation
    {
        /// <summary>
        /// Mode is the last prompt's mode, used for --permission-mode at launch; ResumeAt and
        /// RewoundTo hold a pending rewind until the next turn completes.
        /// </summary>
        public string? Mode, ResumeAt, RewoundTo;
        public bool Stored;
        public Choice Choice = new();
        public double Cost;
        public string? Last;
    }

    /// <summary>
    /// Describes one launched process; handlers capture their own instance, so lines from a
    /// replaced process cannot touch the new one.
    /// </summary>
    sealed class Live
    {
        public required JsonLines Lines;
        public required string Repository;
        public required string SessionId;
        /// <summary>
        /// The ResumeAt value at launch, or "" when there was none; Ensure compares it to decide
        /// whether to relaunch.
        /// </summary>
        public required string Key;
        public bool Prompted, Cancelled;
        public TaskCompletionSource<TurnResult>? Turn;
        public string? Model;
        /// <summary>
        /// Learned from a result line's modelUsage; until then, 200,000 is assumed.
        /// </summary>
        public double? Window;
        public ModelInfo[] Models = [];
        /// <summary>
        /// Control requests awaiting a response, keyed by request id.
        /// </summary>
        public readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> Controls = new();
    }

    /// <summary>
    /// A permission or question request held until the client replies.
    /// </summary>
    sealed record Request(string ToolName, JsonElement Input, JsonElement Suggestions);

    sealed record ModelInfo(string Value, string Name, string[] Efforts);

    /// <summary>
    /// A null session id matches whichever process is live.
    /// </summary>
    Live? CurrentFor(string? sessionId)
    {
        lock (gate)
        {
            return live is { } current && (sessionId is null || current.SessionId == sessionId) ? current : null;
        }
    }

    async Task<Live> Ensure(string repository, string sessionId, bool stored)
    {
        // Launches are serialized here because the gate lock cannot be held across awaits; the
        // gate only guards the brief field reads and writes.
        await spawning.WaitAsync();
        try
        {
            var conversation = conversations.TryGetValue(sessionId, out var mine) ? mine : null;
            Choice chosen;
            lock (gate) chosen = conversation?.Choice ?? next;
            var resume = conversation?.ResumeAt ?? "";

            lock (gate)
            {
                // Reuse requires all four conditions. For example, after RewindAsync sets ResumeAt
                // "m5" for the same session, the key "" differs from "m5", so a new process is
                // launched.
                if (live is { } existing && existing.Repository == repository
                    && existing.SessionId == sessionId && existing.Key == resume && existing.Lines.Running)
                    return existing;
            }

            Live? previous;
            lock (gate) previous = live;
            // The old process is disposed before the new launch; its own Exited handler resolves
            // its pending turn and controls.
            if (previous is not null) previous.Lines.Dispose();

            var launch = new List<string>
            {
                "--output-format", "stream-json", "--verbose", "--input-format", "stream-json",
                "--include-partial-messages", "--replay-user-messages", "--permission-prompt-tool", "stdio",
                "--setting-sources=user,project,local",
                "--permission-mode", PermissionMode(conversation?.Mode)
            };
            if (chosen.Model is { } model && model != "default") launch.AddRange(["--model", model]);
            if (chosen.Effort is { } effort) launch.AddRange(["--effort", effort]);
            // A stored session resumes, optionally cut at the rewound message; a new one is
            // created under the given id.
            if (stored)
            {
                launch.AddRange(["--resume", sessionId]);
                if (conversation?.ResumeAt is { } rewound) launch.AddRange(["--resume-session-at", rewound]);
            }
            else launch.AddRange(["--session-id", sessionId]);

            // Claude Code declares its TaskCreate/TaskUpdate tools (the plan, see TrackTask) only when they are enabled.
            var process = AgentProcess.Launch(executable, launch, AgentProcess.RealPath(repository),
                                              AgentProcess.ExtendedPath(), log,
                                              new Dictionary<string, string> { ["CLAUDE_CODE_ENABLE_TODO_TOOLS"] = "1" });
            // Wraps the process so lines are sent and received as parsed JSON values.
            var lines = new JsonLines(process, log);
            var started = new Live { Lines = lines, Repository = repository, SessionId = sessionId, Key = resume,
                                     Prompted = stored, Models = previous?.Models ?? [] };
            lines.Received += line => Handle(started, line);
            // Pending controls are failed at once on exit, so callers of Control do not wait out
            // the 60-second timeout.
            lines.Exited += () =>
            {
                started.Turn?.TrySetResult(new TurnResult("error", "Claude Code stopped. Details are in the agent log."));
                foreach (var pending in started.Controls.Values) pending.TrySetException(new InvalidOperationException("Claude Code stopped."));
            };
            // Published only after both handlers are attached.
            lock (gate) live = started;
            return started;
        }
        finally { spawning.Release(); }
    }

    Task Mode(Live current, string? mode) => Control(current, new JsonObject
    {
        ["subtype"] = "set_permission_mode", ["mode"] = PermissionMode(mode)
    });

    /// <summary>
    /// Any mode other than "edits" or "plan", including null, maps to "default".
    /// </summary>
    static string PermissionMode(string? mode) => mode switch {
        "edits" => "acceptEdits",
        "plan"  => "plan",
        _       => "default"
    };

    async Task<JsonElement> Control(Live current, JsonObject request)
    {
        // Ids come from one counter shared by all processes, so the first is "brirevik_1", then
        // "brirevik_2", and so on.
        var id   = "brirevik_" + Interlocked.Increment(ref nextControl);
        var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before it is sent, so a fast reply is not missed; the finally
        // block removes it on success, error and timeout alike.
        current.Controls[id] = done;
        try
        {
            await current.Lines.Send(new JsonObject
            {
                ["type"] = "control_request", ["request_id"] = id, ["request"] = request
            });
            // After 60 seconds WaitAsync throws TimeoutException, which callers that catch
            // InvalidOperationException do not handle.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally { current.Controls.TryRemove(id, out _); }
    }

    /// <summary>
    /// Answers a request that the agent initiated, always using the success envelope; denial is
    /// expressed inside the response body.
    /// </summary>
    static Task Respond(Live current, string requestId, JsonObject response) => current.Lines.Send(new JsonObject
    {
        ["type"] = "control_response",
        ["response"] = new JsonObject { ["subtype"] = "success", ["request_id"] = requestId, ["response"] = response }
    });

    static JsonObject UserMessage(string text, IReadOnlyList<AgentImage> images)
    {
        var content = new JsonArray();
        // Empty text adds no text block, so an image-only message carries only images.
        if (text.Length > 0) content.Add(new JsonObject { ["type"] = "text", ["text"] = text });
        foreach (var image in images)
            content.Add(new JsonObject { ["type"] = "image", ["source"] = new JsonObject {
                ["type"] = "base64", ["media_type"] = image.MimeType == "image/jpg" ? "image/jpeg" : image.MimeType, ["data"] = image.Data
            } });
        return new JsonObject { ["type"] = "user", ["session_id"] = "", ["parent_tool_use_id"] = null,
            ["message"] = new JsonObject { ["role"] = "user", ["content"] = content } };
    }

    // Claude Code keeps each repository's conversations in a project folder named after its real
    // path, with every non-alphanumeric character as a dash.
    static string ProjectFolder(string repository)
    {
        var home = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        // A non-empty CLAUDE_CONFIG_DIR replaces the default ".claude" folder under the user
        // profile.
        var configuration = home is { Length: > 0 } ? home
                          : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
        // For example, real path "/home/u/my.repo" becomes the folder "-home-u-my-repo".
        return Path.Combine(configuration, "projects",
                            new string(AgentProcess.RealPath(repository).Select(ch => char.IsAsciiLetterOrDigit(ch) ? ch : '-').ToArray()));
    }

    // The default entry is named after what its description says it currently stands for.
    static string ModelName(JsonElement model)
    {
        var name        = Json.Str(model, "displayName") ?? Json.Str(model, "value")!;
        // Only the text before the first '·' in the description is used.
        var description = (Json.Str(model, "description") ?? "").Split('·')[0].Trim();
        // For example, value "default" with description "Model A · fast" is named "Default (Model
        // A)".
        if (Json.Str(model, "value") == "default" && description.Length > 0) return "Default (" + description + ")";
        // A longer description that starts with the name wins; for example, name "Big" with
        // description "Big 2" gives "Big 2".
        return description.Length > name.Length && description.StartsWith(name, StringComparison.OrdinalIgnoreCase) ? description : name;
    }

    void Handle(Live current, JsonElement line)
    {
        var sid = current.SessionId;
        // A non-null parent marks output produced inside a subagent's tool call.
        var parent = Json.Str(line, "parent_tool_use_id");

        switch (Json.Str(line, "type"))
        {
            case "control_response":
                // Responses whose id is not pending, such as those arriving after a timeout, are
                // ignored.
                if (Json.Obj(line, "response") is { } response
                    && Json.Str(response, "request_id") is { } responseId
                    && current.Controls.TryGetValue(responseId, out var pending))
                {
                    if (Json.Str(response, "subtype") == "error")
                        pending.TrySetException(new InvalidOperationException(Json.Str(response, "error") ?? "Claude Code refused the request."));
                    else pending.TrySetResult(Json.Obj(response, "response"));
                }
                break;

            // Run without awaiting, so answering a request never blocks the reader.
            case "control_request": _ = Ask(current, line); break;
            case "control_cancel_request":
                // The agent withdrew a request, so it is unparked and the client is told to close
                // it.
                if (Json.Str(line, "request_id") is { } id && requests.TryRemove(id, out _))
                    Emit(new RequestClosed(sid, id));
                break;

            case "system":
                switch (Json.Str(line, "subtype"))
                {
                    case "init": current.Model = Json.Str(line, "model"); break;
                    case "compact_boundary": Emit(new Notice(sid, "Compacted the conversation.")); break;
                    case "api_retry": Emit(new Notice(sid, $"Retrying after a provider error (attempt {Json.Num(line, "attempt")}).")); break;
                }
                break;

            case "stream_event":
                // Subagent streams are not shown as text or reasoning.
                if (parent is not null) break;
                // At a block start, a blank line separates consecutive text blocks or consecutive
                // thinking blocks, using the Last kind recorded by Emit.
                if (Json.Obj(line, "event") is { } piece && Json.Str(piece, "type") == "content_block_start")
                {
                    var blockType = Json.Str(Json.Obj(piece, "content_block"), "type");
                    var last = conversations.TryGetValue(sid, out var c) ? c.Last : null;
                    if (blockType == "text" && last == "text")
                        Emit(new TextDelta(sid, "\n\n"));
                    if (blockType == "thinking" && last == "reasoning")
                        Emit(new ReasoningDelta(sid, "\n\n"));
                    break;
                }
                if (Json.Obj(line, "event") is not { ValueKind: JsonValueKind.Object } streamed || Json.Str(streamed, "type") != "content_block_delta") break;
                if (Json.Obj(streamed, "delta") is not { ValueKind: JsonValueKind.Object } delta) break;
                if (Json.Str(delta, "type") == "text_delta") Emit(new TextDelta(sid, Json.Str(delta, "text") ?? ""));
                else if (Json.Str(delta, "type") == "thinking_delta") Emit(new ReasoningDelta(sid, Json.Str(delta, "thinking") ?? ""));
                break;

            case "assistant":
                // With streamed set, Assistant skips text and thinking already delivered as deltas
                // and handles tool uses and synthetic text.
                Assistant(sid, line, streamed: true);
                if (parent is not null) break;
                // Context usage is reported per top-level assistant message, together with the
                // conversation's accumulated cost.
                if (Json.Obj(Json.Obj(line, "message"), "usage") is { ValueKind: JsonValueKind.Object } u)
                    Emit(new ContextUsage(sid, Context(u), current.Window ?? 200_000,
                                          conversations.TryGetValue(sid, out var c) ? c.Cost : null));
                break;

            // A replayed prompt confirms that the message was accepted, under its stored UUID.
            case "user" when parent is null && Json.Bool(line, "isReplay") &&
                             Json.Str(line, "uuid") is { } replayedId:
                Emit(new PromptAccepted(sid, replayedId));
                break;

            // Every other user line is scanned for tool results.
            case "user": Results(sid, line); break;

            case "result": End(current, line); break;

            case "rate_limit_event":
                // Only a rejected status produces a notice; the reset time is shown in local
                // short-time format.
                if (Json.Str(Json.Obj(line, "rate_limit_info"), "status") == "rejected")
                {
                    var resets = Json.Num(Json.Obj(line, "rate_limit_info"), "resetsAt");
                    var when = resets is { } seconds
                        ? $"; it resets at {DateTimeOffset.FromUnixTimeSeconds((long)seconds).ToLocalTime():t}" : "";
                    Emit(new Notice(sid, $"Claude's usage limit is reached{when}."));
                }
                break;
        }
    }

    /// <summary>
    /// Shared by live handling and replay; streamed distinguishes the two and sets the tool status
    /// to InProgress or Completed.
    /// </summary>
    void Assistant(string sid, JsonElement line, bool streamed)
    {
        var parent = Json.Str(line, "parent_tool_use_id");
        foreach (var block in Json.Arr(Json.Obj(line, "message"), "content"))
        {
            switch (Json.Str(block, "type"))
            {
                case "text":
                    // A local command's output (model "<synthetic>") comes whole, with no stream before it.
                    if (streamed && Json.Str(Json.Obj(line, "message"), "model") != "<synthetic>" || parent is not null) break;
                    if (conversations.TryGetValue(sid, out var c) && c.Last == "text")
                        Emit(new TextDelta(sid, "\n\n"));
                    Emit(new TextDelta(sid, Json.Str(block, "text") ?? ""));
                    break;
                case "thinking":
                    // Thinking is emitted only during replay, because live thinking arrives as
                    // deltas.
                    if (!streamed && parent is null && Json.Str(block, "thinking") is { Length: > 0 } thought)
                        Emit(new ReasoningDelta(sid, thought));
                    break;
                case "tool_use" or "server_tool_use" or "mcp_tool_use":
                    if (Json.Str(block, "id") is not { } id) break;
                    var name   = Json.Str(block, "name") ?? "tool";
                    // Cloned so the input outlives the parsed line's document.
                    var input  = Json.Obj(block, "input").Clone();
                    // Recorded so Results can describe the call when its result arrives.
                    tools[id]  = (name, input);
                    // A plan proposal is shown as a plan, not as a tool call.
                    if (name == "ExitPlanMode")
                    {
                        if (Json.Str(input, "plan") is { Length: > 0 } proposal)
                            Emit(new PlanProposed(sid, proposal));
                    }
                    else
                    {
                        var (kind, title, location) = ToolPreview.Describe(name, input);
                        Emit(new ToolCall(sid, id, title, kind, streamed ? "InProgress" : "Completed", Preview(name, input),
                                          location is null ? null : [location], parent));
                        if (name == "TodoWrite" && Json.Arr(input, "todos").ToArray() is { Length: > 0 } todos)
                            Emit(new PlanUpdate(sid, todos.Select(t => (Status(Json.Str(t, "status")), Json.Str(t, "content") ?? Json.Str(t, "activeForm") ?? "")).ToArray()));
                    }
                    break;
            }
        }
    }

    void Results(string sid, JsonElement line)
    {
        var parent        = Json.Str(line, "parent_tool_use_id");
        // When the property is absent, structured is a default element with kind Undefined, which
        // Detail treats as missing.
        var structuredTop = line.TryGetProperty("tool_use_result", out var s) ? s : default;
        foreach (var block in Json.Arr(Json.Obj(line, "message"), "content"))
        {
            if (Json.Str(block, "type") != "tool_result") continue;
            // Results for tool ids not recorded in tools are skipped.
            if (Json.Str(block, "tool_use_id") is not { } id || !tools.TryGetValue(id, out var used)) continue;
            if (used.Name == "ExitPlanMode") continue; // shown as the proposed plan instead

            // The content is either a string or an array whose text parts are joined with
            // newlines.
            var text = Json.Str(block, "content") ?? string.Join("\n", Json.Arr(block, "content").Select(part => Json.Str(part, "text")).OfType<string>());
            var failed = Json.Bool(block, "is_error");
            var (kind, title, _) = ToolPreview.Describe(used.Name, used.Input);
            Emit(new ToolCall(sid, id, title, kind, failed ? "Failed" : "Completed",
                              Detail(used.Name, used.Input, structuredTop, text), null, parent));

            // Only successful top-level task calls change the plan, and the whole task list is
            // re-sent each time.
            if (!failed && parent is null && TrackTask(used.Name, used.Input, text))
                Emit(new PlanUpdate(sid, tasks.Select(t => (t.Status, t.Title)).ToArray()));
        }
    }

    void End(Live current, JsonElement result)
    {
        var sid = current.SessionId;
        // When several models report a context window, the last one wins.
        if (Json.Obj(result, "modelUsage") is { ValueKind: JsonValueKind.Object } models)
            foreach (var entry in models.EnumerateObject())
                if (Json.Num(entry.Value, "contextWindow") is { } window) current.Window = window;
        if (conversations.TryGetValue(sid, out var tracked))
            tracked.Cost = tracked.Cost + (Json.Num(result, "total_cost_usd") ?? 0);

        // This result line reports no separate reasoning count, so Reasoning is 0.
        if (Json.Obj(result, "usage") is { ValueKind: JsonValueKind.Object } usage)
            Emit(new TurnUsage(sid, new(Json.Num(usage, "input_tokens") ?? 0, Json.Num(usage, "output_tokens") ?? 0,
                                        Reasoning: 0, Json.Num(usage, "cache_read_input_tokens") ?? 0,
                                        Json.Num(usage, "cache_creation_input_tokens") ?? 0)));

        // Cancellation takes precedence; otherwise only a success subtype without is_error counts
        // as a normal end.
        var stop = current.Cancelled ? "cancelled"
                 : Json.Str(result, "subtype") == "success" && !Json.Bool(result, "is_error") ? "end_turn" : "error";
        // The joined errors array is used first, then the result text, then a fixed fallback
        // message.
        var failure = stop == "error"
            ? string.Join(" ", Json.Arr(result, "errors").Select(e => e.GetString())) is { Length: > 0 } e ? e
              : Json.Str(result, "result") ?? "The turn failed."
            : null;

        current.Turn?.TrySetResult(new TurnResult(stop, failure));
        // Clearing Turn makes SteerAsync refuse until the next prompt.
        current.Turn = null;
    }

    async Task Ask(Live current, JsonElement line)
    {
        var request = Json.Obj(line, "request");
        var id      = Json.Str(line, "request_id")!;
        // Only tool-permission subtypes are shown to the user.
        if (Json.Str(request, "subtype") != "can_use_tool" && Json.Str(request, "subtype") != "permission")
        {
            // Hooks and other callbacks get an empty allowance.
            await Respond(current, id, new JsonObject());
            return;
        }

        var name  = Json.Str(request, "tool_name") ?? "tool";
        var input = Json.Obj(request, "input");
        // Parked until ReplyPermissionAsync, ReplyQuestionAsync, CancelAsync or a cancel request
        // removes it.
        requests[id] = new Request(name, input.Clone(),
                                   request.TryGetProperty("permission_suggestions", out var s) ? s.Clone() : default);
        var sid = current.SessionId;

        if (name == "AskUserQuestion")
        {
            // Each option's label serves as both its id and its display text.
            Emit(new QuestionAsked(sid, id, null, Json.Arr(input, "questions").Select(q => new QuestionField(
                Json.Str(q, "question") ?? "", Json.Str(q, "header"), Json.Str(q, "question"),
                Json.Bool(q, "multiSelect") ? "multi" : "choice",
                Json.Arr(q, "options").Select(o => new QuestionOption(Json.Str(o, "label") ?? "", Json.Str(o, "label") ?? "", Json.Str(o, "description")))
                            .ToArray(), true, true)).ToArray()));
            return;
        }

        // The plan was already captured from the tool_use block in Assistant, so the call is
        // refused at once and never parked for the user.
        if (name == "ExitPlanMode")
        {
            requests.TryRemove(id, out _);
            await Respond(current, id, new JsonObject { ["behavior"] = "deny",
                ["message"] = "The client captured your proposed plan. Stop here and wait for the user's feedback or implementation request in a later turn." });
            return;
        }

        var (kind, title, location) = ToolPreview.Describe(name, input);
        // The subject shown is the location, else the command, else the title.
        Emit(new PermissionAsked(sid, id, location ?? Json.Str(input, "command") ?? title, kind, Preview(name, input)));
    }

    void Emit(AgentEvent e)
    {
        // Subagent tool calls leave Last alone; any other event sets it. For example, text
        // followed by a top-level tool call sets Last to null, so the next text block gets no
        // separator.
        if (conversations.TryGetValue(e.SessionId, out var conversation) && e is not ToolCall { Parent: not null })
            conversation.Last = e switch { TextDelta => "text", ReasoningDelta => "reasoning", _ => null };
        Event?.Invoke(e);
    }

    // Edit shows its replaced strings, Write its new content and Bash its command; other tools
    // have no preview.
    static string? Preview(string name, JsonElement input) => name switch {
        "Edit"      => Lines(Json.Str(input, "old_string"), Json.Str(input, "new_string")),
        "MultiEdit" => string.Join("\n", Json.Arr(input, "edits").Select(e => Lines(Json.Str(e, "old_string"), Json.Str(e, "new_string")))),
        "Write"     => Lines(null, Json.Str(input, "content")),
        "Bash"      => Json.Str(input, "command") is { } command ? "$ " + command : null,
        _ => null
    };

    // The file's hunks when the result carries them, since those are the lines that changed
    // rather than the whole resulting file.
    static string? Detail(string name, JsonElement input, JsonElement structured, string text)
    {
        // Each hunk gets a header such as "@@ -3,2 +3,4 @@" followed by its lines.
        if (structured.ValueKind == JsonValueKind.Object
            && Json.Arr(structured, "structuredPatch").ToArray() is { Length: > 0 } hunks)
        {
            return string.Join("\n", hunks.Select(h => $"@@ -{Json.Num(h, "oldStart")},{Json.Num(h, "oldLines")} +{Json.Num(h, "newStart")},{Json.Num(h, "newLines")} @@\n"
                + string.Join("\n", Json.Arr(h, "lines").Select(l => l.GetString()))));
        }
        if (name == "Write") return Lines(null, Json.Str(input, "content"));
        // Structured stdout and stderr are preferred over the plain result text, joined and
        // trimmed.
        if (name == "Bash") return "$ " + Json.Str(input, "command") + "\n" + (structured.ValueKind == JsonValueKind.Object
            ? (Json.Str(structured, "stdout") + "\n" + Json.Str(structured, "stderr")).Trim() : text);
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// Example: before "a\nb\n" and after "c" give "-a\n-b\n+c". An empty string adds no line,
    /// because the Where filter drops it.
    /// </summary>
    static string? Lines(string? before, string? after)
    {
        if (before is null && after is null) return null;
        var result = new StringBuilder();
        // A final line break ends the last line; it adds no empty line.
        foreach (var line in (before ?? "").TrimEnd('\n').Split('\n').Where(_ => before is {Length: > 0})) result.Append('-').Append(line).Append('\n');
        foreach (var line in (after  ?? "").TrimEnd('\n').Split('\n').Where(_ => after  is {Length: > 0})) result.Append('+').Append(line).Append('\n');
        return result.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Unknown or missing statuses become Pending.
    /// </summary>
    static string Status(string? status) => status switch {
        "completed"   => "Completed",
        "in_progress" => "InProgress",
        _             => "Pending"
    };

    // The plan pane is maintained in the client from the TaskCreate/TaskUpdate calls the agent
    // makes, since the protocol only carries whole-list updates for TodoWrite.
    bool TrackTask(string name, JsonElement input, string result)
    {
        if (name == "TaskCreate")
        {
            if (Json.First(input, ["subject", "activeForm", "description"]) is not { } title) return false;
            // The task id is read from the tool's result text; for example, "Task #12: created"
            // yields "12". Without a match, nothing is tracked.
            if (Regex.Match(result, @"Task #([^\s:]+)") is not { } match || !match.Success) return false;
            tasks.Add((match.Groups[1].Value, title.Trim(), "Pending"));
            return true;
        }

        if (name != "TaskUpdate") return false;
        // taskId may be a number or a string; both "#12" and 12 become "12".
        var id    = (input.TryGetProperty("taskId", out var raw) ? raw.ValueKind != JsonValueKind.Number ? raw.GetString() ?? "" : raw.GetRawText() : "").Trim().TrimStart('#');
        var index = tasks.FindIndex(t => t.Id == id);
        if (index < 0) return false;
        if (Json.Str(input, "status") == "deleted") { tasks.RemoveAt(index); return true; }
        // A missing subject or status keeps the previous value.
        tasks[index] = (id, Json.Str(input, "subject")?.Trim() ?? tasks[index].Title, Json.Str(input, "status") is { } status ? Status(status) : tasks[index].Status);
        return true;
    }

    /// <summary>
    /// Example: 100 input + 5000 cache read + 200 cache creation + 50 output = 5350.
    /// </summary>
    static double Context(JsonElement usage) =>
        (Json.Num(usage, "input_tokens") ?? 0) + (Json.Num(usage, "cache_read_input_tokens") ?? 0)
      + (Json.Num(usage, "cache_creation_input_tokens") ?? 0) + (Json.Num(usage, "output_tokens") ?? 0);

    /// <summary>
    /// A missing file gives an empty list, and lines that are not valid JSON are skipped.
    /// </summary>
    static List<JsonElement> Read(string file)
    {
        var lines = new List<JsonElement>();
        if (!File.Exists(file)) return lines;
        foreach (var entry in File.ReadLines(file))
        {
            try { using var doc = JsonDocument.Parse(entry); lines.Add(doc.RootElement.Clone()); }
            catch (JsonException) { }
        }
        return lines;
    }

    // A rewind truncates by branching: the new message's parentUuid names the last message of
    // the kept history. logicalParentUuid covers the same relation after a compaction.
    static List<JsonElement> Branch(List<JsonElement> entries)
    {
        var byId = new Dictionary<string, JsonElement>();
        // When a uuid repeats, the later entry overwrites the earlier one.
        foreach (var entry in entries) if (Json.Str(entry, "uuid") is { } id) byId[id] = entry;
        // The walk starts at the last non-sidechain user or assistant entry, so entries on
        // abandoned branches are never reached.
        var current = entries.LastOrDefault(e => Json.Str(e, "type") is "user" or "assistant" && !Json.Bool(e, "isSidechain"));

        var branch = new List<JsonElement>();
        var seen = new HashSet<string>();
        while (current.ValueKind == JsonValueKind.Object)
        {
            // The seen set stops the walk on a repeated id, so a cycle cannot loop forever.
            if (Json.Str(current, "uuid") is not { } id || !seen.Add(id)) break;
            branch.Add(current);
            var parent = Json.Str(current, "parentUuid") ?? Json.Str(current, "logicalParentUuid");
            current = parent is not null && byId.TryGetValue(parent, out var p) ? p : default;
        }
        // Collected newest first, so it is reversed to run from the oldest entry.
        branch.Reverse();
        return branch;
    }

    static string StoredFile(string repository, string sessionId)
        => Path.Combine(ProjectFolder(repository), sessionId + ".jsonl");

    // Only a directly asked prompt is a user message: meta and sidechain entries, and the
    // XML-tagged commands and reports Claude injects alongside them, are not.
    static string? PromptText(JsonElement entry)
    {
        if (Json.Str(entry, "type") != "user" || Json.Bool(entry, "isMeta") || Json.Bool(entry, "isSidechain") || Json.Bool(entry, "isCompactSummary")) return null;
        var content = Json.Obj(entry, "message").TryGetProperty("content", out var c) ? c : default;
        // An array content counts only when every block is text or image; one tool_result block
        // makes it null.
        var text = content.ValueKind switch {
            JsonValueKind.String => content.GetString(),
            JsonValueKind.Array  => content.EnumerateArray().All(b => Json.Str(b, "type") is "text" or "image")
                ? string.Join("\n", content.EnumerateArray().Select(b => Json.Str(b, "text")).OfType<string>()) : null,
            _ => null
        };
        // Text starting with '<' is treated as injected content, not as a prompt.
        return text is not null && !text.StartsWith('<') ? text : null;
    }

    void Replay(string repository, string sessionId, Conversation conversation)
    {
        // The trackers are rebuilt from the replayed history, so leftovers from another
        // conversation are cleared first.
        tools.Clear(); tasks.Clear();
        JsonElement latestUsage = default;
        foreach (var entry in Branch(Read(StoredFile(repository, sessionId))))
        {
            if (Json.Str(entry, "type") == "system" && Json.Str(entry, "subtype") == "compact_boundary")
            {
                Emit(new Notice(sessionId, "Compacted the conversation.")); continue;
            }
            if (PromptText(entry) is { } text && Json.Str(entry, "uuid") is { } id)
            {
                // A pending rewind replays the history truncated at the rewound message, with
                // that message carried back as the composer's draft.
                if (id == conversation.RewoundTo) { Emit(new Rewound(sessionId, id, text)); break; }

                // Images without a media type default to "image/png".
                var images = Json.Arr(Json.Obj(entry, "message"), "content").Where(b => Json.Str(b, "type") == "image")
                    .Select(b => new AgentImage(Json.Str(Json.Obj(b, "source"), "media_type") ?? "image/png", Json.Str(Json.Obj(b, "source"), "data") ?? "", "image")).ToArray();
                Emit(new UserMessage(sessionId, id, text, images, []));
            }
            else if (Json.Str(entry, "type") == "assistant" && !Json.Bool(entry, "isSidechain"))
            {
                Assistant(sessionId, entry, streamed: false);
                if (Json.Obj(Json.Obj(entry, "message"), "usage") is { ValueKind: JsonValueKind.Object } u) latestUsage = u;
            }
            else if (Json.Str(entry, "type") == "user") Results(sessionId, entry);
        }
        // Only the last usage is reported, assuming a 200,000 window and giving no cost.
        if (latestUsage.ValueKind == JsonValueKind.Object)
            Emit(new ContextUsage(sessionId, Context(latestUsage), 200_000));
    }

    // The last message kept when rewinding to the given one; a resumed process continues from it.
    string? Before(string repository, string sessionId, string messageId)
    {
        // Example: for branch [u1, a1, u2, a2] and messageId u2, the index is 2 and the result is
        // a1.
        var branch = Branch(Read(StoredFile(repository, sessionId)));
        var index  = branch.FindIndex(e => Json.Str(e, "uuid") == messageId);
        // A compaction at or after the target cannot be undone by branching, so that case is
        // refused.
        if (index >= 0 && branch.Skip(index).Any(e => Json.Str(e, "subtype") == "compact_boundary"))
            throw new InvalidOperationException("Claude Code cannot rewind to before a compaction; rewind to a later message or start a new conversation.");
        // Index 0 has nothing before it, and -1 means the message is not on the branch; both
        // return null.
        if (index <= 0) return null;

        var parent = branch.Take(index).LastOrDefault(e => Json.Str(e, "type") is "user" or "assistant");
        return parent.ValueKind == JsonValueKind.Object ? Json.Str(parent, "uuid") : null;
    }

    static (string? Title, string? Prompt) Title(string file)
    {
        string? prompt = null, title = null;
        try
        {
            foreach (var line in File.ReadLines(file))
            {
                // Once a prompt is found, only lines mentioning custom-title are parsed, which
                // keeps long files cheap; a later custom title overwrites an earlier one.
                if (prompt is not null && !line.Contains("\"custom-title\"", StringComparison.Ordinal)) continue;
                using var doc = JsonDocument.Parse(line);
                if (Json.Str(doc.RootElement, "type") == "custom-title" && Json.Str(doc.RootElement, "customTitle") is { Length: > 0 } named)
                    title = named;
                else if (prompt is null && PromptText(doc.RootElement) is { } text)
                    prompt = AgentPrompt.Title(text);
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return (title, prompt);
    }

    readonly string executable;
    readonly Action<string> log;
    /// <summary>
    /// Guards live, next, catalog, tasks and the per-conversation rewind and choice fields for
    /// short critical sections.
    /// </summary>
    readonly object gate = new();
    readonly ConcurrentDictionary<string, Conversation> conversations = new();
    /// <summary>
    /// Permission and question requests keyed by the agent's request id, shared across processes.
    /// </summary>
    readonly ConcurrentDictionary<string, Request> requests = new();
    /// <summary>
    /// Holds one slot, so only one Ensure can launch at a time.
    /// </summary>
    readonly SemaphoreSlim spawning = new(1, 1);
    Live? live;
    AgentInfo? info;
    Choice next = new();
    (string Repository, AgentCatalog Catalog)? catalog;
    /// <summary>
    /// Incremented atomically to make control request ids unique.
    /// </summary>
    long nextControl;

    // Tool inputs for this conversation, kept so a later result can show what was asked of the tool.
    readonly Dictionary<string, (string Name, JsonElement Input)> tools = [];
    /// <summary>
    /// The plan built from TaskCreate and TaskUpdate results, in creation order.
    /// </summary>
    readonly List<(string Id, string Title, string Status)> tasks = [];
}
