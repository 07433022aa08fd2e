/*
 * Drives an external agent process that speaks ACP, JSON-RPC carried as lines over its standard
 * streams, and turns its traffic into AgentEvent values. StartAsync must run first: it launches
 * the process, performs the initialize handshake and records the capabilities, and every other
 * call goes through Rpc, which throws until then. Per-session state in sessions is filled from
 * request replies by Remember and from session/update notifications by Handle, and catalogue calls
 * read it back. The gate lock guards spare and the JSON fields of each Session, because
 * notifications and caller requests arrive on different threads. Permission requests reach Ask,
 * which parks until ReplyPermissionAsync or CancelAsync completes them.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace brireVik.Agents;

/// <summary>
/// A harness that speaks ACP over stdio.
/// </summary>
public sealed class AcpAgent(string name, string executable, IReadOnlyList<string> args, Action<string>? log) :
    IAgentHarness
{
    /// <summary>
    /// Lock for spare and the Models, Modes and Config fields of every Session, which the
    /// notification handler writes while catalogue calls read them.
    /// </summary>
    private readonly object gate = new();
    private readonly ConcurrentDictionary<string, Session> sessions = new();
    /// <summary>
    /// Keyed by the tool call id of a permission request, or a generated id; holds its session and
    /// the completion that Ask awaits.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Session, TaskCompletionSource<JsonNode?> Reply)> waiting = new();
    /// <summary>
    /// For each open permission request, the option kinds and ids the agent offered, so that a
    /// decision can be mapped back to one of its own ids.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Kind, string? Id)[]> options = new();
    /// <summary>
    /// Admits one StartAsync at a time, so concurrent callers cannot launch two processes.
    /// </summary>
    private readonly SemaphoreSlim starting = new(1, 1);
    private JsonLines? lines;
    private System.Diagnostics.Process? process;
    private JsonRpc? rpc;
    private AgentInfo? info;
    private string? repository;
    /// <summary>
    /// A session opened by CatalogAsync before any conversation exists; CreateAsync hands it out at
    /// most once.
    /// </summary>
    private string? spare;
    private bool canList;
    private bool canLoad;
    /// <summary>
    /// Assumed true until initialize reports the agent's prompt capabilities.
    /// </summary>
    private bool images = true;
    /// <summary>
    /// Last merged state of each tool call per session and id, so an update that carries only some
    /// fields keeps the earlier title, kind, status and detail.
    /// </summary>
    private readonly ConcurrentDictionary<(string Session, string Id), ToolCall> tools = new();

    public event Action<AgentEvent>? Event;

    public async Task<AgentInfo> StartAsync(string repository)
    {
        await starting.WaitAsync();
        try
        {
            // An unchanged repository with a live connection and known info reuses the running
            // agent; any other case disposes the old lines and launches again.
            if (lines is { Running: true } && this.repository == repository && info is not null) return info;
            lines?.Dispose();
            var process = AgentProcess.Launch(
                executable, args, AgentProcess.RealPath(repository), AgentProcess.ExtendedPath(), log, null);
            var started = new JsonLines(process, log);
            var connection = new JsonRpc(started, true)
            {
                OnNotification = Handle,
                OnRequest = Ask,
            };
            // Only the current connection reports its exit, so an old connection shutting down
            // after a restart raises nothing.
            started.Exited += () =>
            {
                if (lines == started) Event?.Invoke(new Exited($"{name} stopped."));
            };
            (lines, rpc, this.repository, spare, this.process) = (started, connection, repository, null, process);
            // Tool call ids belong to the previous process, so their merged state is dropped.
            tools.Clear();
            // The client declares no file system and no terminal support, matching Ask, which
            // answers nothing but permission requests.
            var result = await connection.Request("initialize", new JsonObject
            {
                ["protocolVersion"] = 1,
                ["clientCapabilities"] = new JsonObject
                {
                    ["fs"] = new JsonObject { ["readTextFile"] = false, ["writeTextFile"] = false },
                    ["terminal"] = false,
                },
                ["clientInfo"] = new JsonObject { ["name"] = "brirevik", ["version"] = "0.5" },
            }, TimeSpan.FromMinutes(2));
            var caps = Json.Obj(result, "agentCapabilities");
            canLoad = Json.Bool(caps, "loadSession");
            // Listing counts as supported only when sessionCapabilities.list is present as an
            // object.
            canList = Json.Obj(Json.Obj(caps, "sessionCapabilities"), "list").ValueKind == JsonValueKind.Object;
            images = Json.Bool(Json.Obj(caps, "promptCapabilities"), "image");
            var agent = Json.Obj(result, "agentInfo");
            // When agentInfo carries no version, Harnesses.Version on the executable supplies one.
            info = new AgentInfo(name, Json.Str(agent, "version") ?? Harnesses.Version(executable), executable);
            return info;
        }
        finally { starting.Release(); }
    }

    public async Task<IReadOnlyList<ConversationInfo>> ListAsync(string repository)
    {
        // Without the list capability no request is made and the result is empty.
        if (!canList) return [];
        var result = await Rpc.Request("session/list", new JsonObject
        { ["cwd"] = AgentProcess.RealPath(repository) });
        // A missing sessionId becomes an empty string, and an unparseable updatedAt becomes null.
        return [.. Json.Arr(result, "sessions").Select(s =>
            new ConversationInfo(
                Json.Str(s, "sessionId") ?? "",
                AgentPrompt.Title(Json.Str(s, "title")), // an agent may title a session with the prompt as sent
                DateTimeOffset.TryParse(Json.Str(s, "updatedAt"), out var at) ? at : null))];
    }

    public async Task<string> CreateAsync(string repository)
    {
        // The catalogue may already have opened an unused session; that one is handed out first.
        string? kept;
        // Taking and clearing spare under one lock means two concurrent creators cannot both
        // receive it.
        lock (gate) { kept = spare; spare = null; }
        return kept ?? await NewSession(repository);
    }

    public async Task LoadAsync(string repository, string sessionId)
    {
        if (!canLoad) throw new NotSupportedException($"{name} cannot reopen conversations.");
        // Replaying is set before the request so that the user_message_chunk notifications the
        // agent sends while loading are gathered; the finally closes the last gathered message and
        // ends replay even when the load fails.
        var session = sessions.GetOrAdd(sessionId, _ => new Session());
        session.Replaying = true;
        try
        {
            Remember(session, await Rpc.Request("session/load", new JsonObject
            {
                ["sessionId"] = sessionId,
                ["cwd"] = AgentProcess.RealPath(repository),
                ["mcpServers"] = new JsonArray(),
            }, TimeSpan.FromMinutes(2)));
        }
        finally { Flush(sessionId, session); session.Replaying = false; }
    }

    public async Task<TurnResult> PromptAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        var blocks = new JsonArray();
        // Harnesses share no wire protocol, so an action with no counterpart of its own becomes an ordinary
        // prompt. A slash invocation travels as its literal text.
        var text = prompt.Compact ? "/compact" : prompt.Command is { } command ? $"/{command} {prompt.Text}".Trim()
            : prompt.Skill is { } skill ? $"/{skill} {prompt.Tagged()}" : prompt.Tagged();
        blocks.Add(new JsonObject { ["type"] = "text", ["text"] = text });
        // Files go as resource links with a file URI; a relative path makes the Uri constructor
        // throw.
        foreach (var file in prompt.Files)
            blocks.Add(new JsonObject
            { ["type"] = "resource_link", ["uri"] = new Uri(file).AbsoluteUri, ["name"] = Path.GetFileName(file) });
        foreach (var image in prompt.Images)
            blocks.Add(new JsonObject
            { ["type"] = "image", ["mimeType"] = image.MimeType, ["data"] = image.Data });
        try
        {
            // No timeout, because a turn lasts as long as the agent works; CancelAsync is the way
            // to end it early.
            var result = await Rpc.Request("session/prompt", new JsonObject
            {
                ["sessionId"] = sessionId,
                ["prompt"] = blocks,
            }, Timeout.InfiniteTimeSpan);
            // Every stop reason other than "cancelled" is reported as end_turn.
            return new TurnResult(Json.Str(result, "stopReason") == "cancelled" ? "cancelled" : "end_turn");
        }
        catch (InvalidOperationException failure)
        {
            // An InvalidOperationException, including Rpc's not-running error, becomes an error
            // result; other exceptions propagate.
            return new TurnResult("error", failure.Message);
        }
    }

    public Task SteerAsync(string repository, string sessionId, AgentPrompt prompt) =>
        throw new NotSupportedException($"{name} cannot take a message during a turn.");

    public async Task CancelAsync(string sessionId)
    {
        // Pending permission requests of this session are first answered as cancelled, so each Ask
        // returns; they stay in waiting, and Ask's finally then raises RequestClosed for them.
        foreach (var (_, pending) in waiting)
            if (pending.Session == sessionId)
                pending.Reply.TrySetResult(new JsonObject { ["outcome"] = new JsonObject { ["outcome"] = "cancelled" } });
        await Rpc.Notify("session/cancel", new JsonObject { ["sessionId"] = sessionId });
    }

    public Task<bool> RewindAsync(string repository, string sessionId, string messageId) =>
        throw new NotSupportedException($"{name} cannot rewind.");

    /// <summary>
    /// Nothing to undo, since RewindAsync never rewinds.
    /// </summary>
    public Task UndoRewindAsync(string repository, string sessionId) => Task.CompletedTask;

    public Task ReplyPermissionAsync(string sessionId, string requestId, string decision)
    {
        options.TryRemove(requestId, out var offered);
        // Each decision prefers its own kind and falls back to its sibling: AllowAlways with only
        // allow_once offered selects that option's id. An unknown decision, or no matching option,
        // answers cancelled.
        var choice = decision switch
        {
            "AllowAlways" => Pick(["allow_always", "allow_once"]),
            "AllowOnce" => Pick(["allow_once", "allow_always"]),
            "RejectOnce" => Pick(["reject_once", "reject_always"]),
            _ => null,
        };
        // FirstOrDefault on the tuple array yields a default tuple with a null Id when no kind
        // matches, so the next kind is tried; with nothing offered the result is null.
        string? Pick(string[] kinds) =>
            kinds.Select(k => offered?.FirstOrDefault(o => o.Kind == k).Id).FirstOrDefault(i => i is not null);
        // Only a request still waiting is completed; a reply to one already answered or cancelled
        // is ignored.
        if (waiting.TryRemove(requestId, out var pending)) pending.Reply.TrySetResult(new JsonObject
        {
            ["outcome"] = choice is null
                ? new JsonObject { ["outcome"] = "cancelled" }
                : new JsonObject { ["outcome"] = "selected", ["optionId"] = choice },
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Answers are dropped; Ask never raises a question.
    /// </summary>
    public Task ReplyQuestionAsync(string sessionId, string requestId, IReadOnlyDictionary<string, JsonNode?> answer) =>
        Task.CompletedTask;

    public async Task<AgentCatalog> CatalogAsync(string repository, string? sessionId)
    {
        // Without a conversation the catalogue is read from the spare session, opening one and
        // keeping it as spare if needed, so the options shown are the agent's real ones.
        if (sessionId is null)
        {
            lock (gate) sessionId = spare;
            if (sessionId is null)
            {
                sessionId = await NewSession(repository);
                lock (gate) spare = sessionId;
            }
        }
        var session = sessions.GetOrAdd(sessionId, _ => new Session());
        var options = new List<ConfigOption>();
        lock (gate)
        {
            // Options the agent lists itself come first; a missing name falls back to the id and a
            // missing category to an empty string.
            options.AddRange(session.Config.Select(o => new ConfigOption(
                Json.Str(o, "id")!, Json.Str(o, "name") ?? Json.Str(o, "id")!, Json.Str(o, "category") ?? "",
                Json.Str(o, "currentValue"),
                Json.Arr(o, "options").Select(c =>
                    new OptionChoice(Json.Str(c, "value")!, Json.Str(c, "name")!, Group(Json.Str(c, "description"))))
                    .ToArray())));
            // A model selector is built from the models object only when no listed option already
            // has the model category.
            if (!options.Any(o => o.Category == "model") && session.Models.ValueKind == JsonValueKind.Object)
                options.Add(new ConfigOption(
                    "model", "Model", "model", Json.Str(session.Models, "currentModelId"),
                    Json.Arr(session.Models, "availableModels").Select(m =>
                        new OptionChoice(Json.Str(m, "modelId")!, Json.Str(m, "name")!,
                            Group(Json.Str(m, "description")))).ToArray()));
            // A mode selector needs more than one available mode, since a single mode offers no
            // choice.
            if (!options.Any(o => o.Category == "mode") && session.Modes.ValueKind == JsonValueKind.Object &&
                Json.Arr(session.Modes, "availableModes").Count() > 1)
                options.Add(new ConfigOption(
                    "mode", "Mode", "mode", Json.Str(session.Modes, "currentModeId"),
                    Json.Arr(session.Modes, "availableModes").Select(m =>
                        new OptionChoice(Json.Str(m, "id")!, Json.Str(m, "name")!)).ToArray()));
        }
        return new AgentCatalog(options, session.Commands, [], images, canList, canLoad);
    }

    public async Task SetOptionAsync(string repository, string? sessionId, string optionId, string value)
    {
        // A null sessionId falls back to the spare session; with neither, the setting is dropped.
        lock (gate) sessionId ??= spare;
        if (sessionId is null) return;
        var session = sessions.GetOrAdd(sessionId, _ => new Session());
        bool configured;
        // An option the agent listed goes through set_config_option and its reply is remembered.
        // Model and mode otherwise use their own methods, and the current id is patched locally
        // since those replies are not read. Any other id is ignored.
        lock (gate) { configured = session.Config.Any(o => Json.Str(o, "id") == optionId); }
        if (configured)
            Remember(session, await Rpc.Request("session/set_config_option", new JsonObject
            { ["sessionId"] = sessionId, ["configId"] = optionId, ["value"] = value }));
        else if (optionId == "model")
        {
            await Rpc.Request("session/set_model", new JsonObject
            { ["sessionId"] = sessionId, ["modelId"] = value });
            lock (gate) session.Models = Replace(session.Models, "currentModelId", value);
        }
        else if (optionId == "mode")
        {
            await Rpc.Request("session/set_mode", new JsonObject
            { ["sessionId"] = sessionId, ["modeId"] = value });
            lock (gate) session.Modes = Replace(session.Modes, "currentModeId", value);
        }
    }

    public void Dispose()
    {
        // lines and rpc are cleared so later calls fail through Rpc instead of writing to a closed
        // stream.
        lines?.Dispose();
        lines = null;
        rpc = null;
        // An ACP agent keeps running when its input ends (its sessions outlive the client), so it is ended here.
        if (process is not null) AgentProcess.Kill(process);
    }

    /// <summary>
    /// Throws before StartAsync and after Dispose; PromptAsync turns this into an error result.
    /// </summary>
    private JsonRpc Rpc => rpc ?? throw new InvalidOperationException($"{name} is not running.");

    /// <summary>
    /// Opens a session in the repository's real path with no MCP servers and stores the models,
    /// modes and options from the reply. The non-null assertion on sessionId means a reply without
    /// one is taken as a protocol break.
    /// </summary>
    private async Task<string> NewSession(string repository)
    {
        var result = await Rpc.Request("session/new", new JsonObject
        {
            ["cwd"] = AgentProcess.RealPath(repository),
            ["mcpServers"] = new JsonArray(),
        }, TimeSpan.FromMinutes(2));
        var id = Json.Str(result, "sessionId")!;
        var session = sessions.GetOrAdd(id, _ => new Session());
        Remember(session, result);
        return id;
    }

    /// <summary>
    /// Only parts present in the right shape replace stored ones; absent parts keep the earlier
    /// value. Clone detaches each element from the parsed reply so it stays valid after that
    /// document is released.
    /// </summary>
    private void Remember(Session session, JsonElement result)
    {
        lock (gate)
        {
            var models = Json.Obj(result, "models");
            if (models.ValueKind == JsonValueKind.Object) session.Models = models.Clone();
            var modes = Json.Obj(result, "modes");
            if (modes.ValueKind == JsonValueKind.Object) session.Modes = modes.Clone();
            if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("configOptions", out var config) &&
                config.ValueKind == JsonValueKind.Array)
                session.Config = [.. config.EnumerateArray().Select(c => c.Clone())];
        }
    }

    /// <summary>
    /// Changes one property of a JSON object held as an element, and hands back the edited copy.
    /// </summary>
    private static JsonElement Replace(JsonElement e, string property, string value)
    {
        // A non-object, such as the default element held before any models are known, is returned
        // unchanged, so the patch is lost.
        if (e.ValueKind != JsonValueKind.Object) return e;
        // JsonElement is read-only, so the object is edited as a JsonNode and serialised back.
        var node = JsonNode.Parse(e.GetRawText())!.AsObject();
        node[property] = value;
        return JsonSerializer.SerializeToElement(node);
    }

    /// <summary>
    /// A model an agent groups apart from the rest, handed over as one flat list with the group written into
    /// the description as "Provider: ...".
    /// </summary>
    private static string? Group(string? description) =>
        description?.StartsWith("Provider: ", StringComparison.Ordinal) == true ? description["Provider: ".Length..] : null;

    /// <summary>
    /// Only session/update notifications that carry a sessionId are handled; every other method is
    /// ignored.
    /// </summary>
    private void Handle(string method, JsonElement p)
    {
        if (method != "session/update" || Json.Str(p, "sessionId") is not { } sid) return;
        var session = sessions.GetOrAdd(sid, _ => new Session());
        var update = Json.Obj(p, "update");
        var kind = Json.Str(update, "sessionUpdate");
        // Output and the actions recorded around it are two kinds of entry in one log, and their order is
        // the order they arrived in, so the user echo this notification carries has to be closed whenever
        // anything else comes first, or the entry written about it would land above the message it answered.
        if (kind != "user_message_chunk") Flush(sid, session);
        switch (kind)
        {
            // A session loaded from disk announces what was said, chunk by chunk; what was sent is as much
            // part of the conversation as what came back, so gather it and keep it.
            case "user_message_chunk":
                // Outside a load the echo is dropped; only replay turns it into a user message.
                if (!session.Replaying) break;
                var part = Json.Obj(update, "content");
                session.User ??= (new StringBuilder(), []);
                // Text chunks are appended in order; an image chunk without a MIME type defaults
                // to image/png and without data to an empty string.
                if (Json.Str(part, "type") == "text") session.User.Value.Text.Append(Json.Str(part, "text"));
                else if (Json.Str(part, "type") == "image")
                    session.User.Value.Images.Add(new(Json.Str(part, "mimeType") ?? "image/png", Json.Str(part, "data")
                        ?? "", "image"));
                break;
            // A chunk without text fails the guard and matches no case, so nothing is emitted.
            case "agent_message_chunk" when Json.Str(Json.Obj(update, "content"), "text") is { } text:
                Emit(session, new TextDelta(sid, text));
                break;
            case "agent_thought_chunk" when Json.Str(Json.Obj(update, "content"), "text") is { } thought:
                Emit(session, new ReasoningDelta(sid, thought));
                break;
            case "tool_call" or "tool_call_update":
                // Leaving plan mode is a mode switch whose input is the plan it proposes.
                if (kind == "tool_call" && Json.Str(update, "kind") == "switch_mode" &&
                    Json.Str(Json.Obj(update, "rawInput"), "plan") is { Length: > 0 } plan)
                    Emit(session, new PlanProposed(sid, plan));
                Emit(session, Tool(sid, update));
                break;
            case "plan":
                // Statuses other than completed and in_progress, missing ones included, count as
                // Pending; missing content becomes an empty string.
                Emit(session, new PlanUpdate(sid, Json.Arr(update, "entries").Select(e => (
                    Json.Str(e, "status") switch
                    {
                        "completed" => "Completed", "in_progress" => "InProgress", _ => "Pending",
                    }, Json.Str(e, "content") ?? "")).ToArray()));
                break;
            // The harness's own list of commands.
            case "available_commands_update":
                // The command list is replaced whole, not merged with the previous one.
                session.Commands = [.. Json.Arr(update, "availableCommands")
                    .Select(c => new CommandInfo(Json.Str(c, "name"), Json.Str(c, "description")))];
                Event?.Invoke(new CatalogChanged());
                break;
            case "current_mode_update" when Json.Str(update, "currentModeId") is { } mode:
                lock (gate) session.Modes = Replace(session.Modes, "currentModeId", mode);
                Event?.Invoke(new CatalogChanged());
                break;
            case "config_option_update":
                // The update itself is read like a reply, so its configOptions array replaces the
                // stored options.
                Remember(session, update);
                Event?.Invoke(new CatalogChanged());
                break;
            case "usage_update":
                // Usage comes from used and size, with cost.amount as the cost.
                Emit(session, new ContextUsage(
                    sid, Json.Num(update, "used"), Json.Num(update, "size"), Json.Num(Json.Obj(update, "cost"),
                        "amount")));
                break;
            // A session renames itself once the first prompt is answered, which the session index would
            // otherwise never hear about.
            case "session_info_update" when Json.Str(update, "title") is { } title:
                Emit(session, new Renamed(sid, title));
                break;
        }
    }

    /// <summary>The agent asking its client something; only permission requests are answered.</summary>
    private async Task<JsonNode?> Ask(string method, JsonElement p)
    {
        // Anything but a permission request throws, so the agent receives a failure instead of a
        // reply.
        if (method != "session/request_permission") throw new NotSupportedException("brireVik does not offer " +
            method + ".");
        var sid = Json.Str(p, "sessionId") ?? "";
        var card = Json.Obj(p, "toolCall");
        // A request without a toolCallId gets a fresh id, so it still has a key for the reply.
        var id = Json.Str(card, "toolCallId") ?? Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so the caller that completes the request does not run
        // the rest of Ask on its own thread.
        var waiter = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered and its options stored before PermissionAsked is raised, so a
        // reply made from an event handler finds both.
        waiting[id] = (sid, waiter);
        var tool = Tool(sid, card);
        Event?.Invoke(tool);
        options[id] = [.. Json.Arr(p, "options").Select(o => (Json.Str(o, "kind") ?? "", Json.Str(o, "optionId")))];
        Event?.Invoke(new PermissionAsked(sid, id, tool.Title ?? "a tool", tool.Kind, tool.Detail));
        try { return await waiter.Task; }
        finally
        {
            options.TryRemove(id, out _);
            // ReplyPermissionAsync has already removed its entry, so RequestClosed is raised only
            // for requests ended another way, such as a cancel.
            if (waiting.TryRemove(id, out _)) Event?.Invoke(new RequestClosed(sid, id));
        }
    }

    private ToolCall Tool(string sid, JsonElement update)
    {
        // A missing kind stays null so the merge keeps the previous one; an unknown kind becomes
        // Other.
        var kind = Json.Str(update, "kind") switch
        {
            "read" => "Read", "edit" => "Edit", "delete" => "Delete", "move" => "Move", "search" => "Search",
            "execute" => "Execute", "think" => "Think", "fetch" => "Fetch", null => null, _ => "Other",
        };
        var status = Json.Str(update, "status") switch
        { "pending" => "Pending", "in_progress" => "InProgress", "completed" => "Completed",
          "failed" => "Failed", _ => null };
        var text = new StringBuilder();
        foreach (var block in Json.Arr(update, "content"))
        {
            // Example: oldText "a\nb\n" and newText "a\nc\n" append "-a", "-b", "+a" and "+c",
            // each on its own line.
            if (Json.Str(block, "type") == "diff")
            {
                // A block with no old text adds the file, so it gets no removed lines. A final line break ends the
                // last line; it adds no empty line.
                foreach (var line in (Json.Str(block, "oldText") ?? "").TrimEnd('\n').Split('\n').Where(_ =>
                    Json.Str(block, "oldText")?.Length > 0)) text.Append('-').Append(line).Append('\n');
                foreach (var line in (Json.Str(block, "newText") ?? "").TrimEnd('\n').Split('\n'))
                    text.Append('+').Append(line).Append('\n');
            }
            else if (Json.Str(Json.Obj(block, "content"), "text") is { } output) text.Append(output).Append('\n');
        }
        var files = Json.Arr(update, "locations").Select(l => Json.Str(l, "path")).OfType<string>().ToArray();
        // An execute call with no content shows its command, taken from rawInput's command or cmd,
        // after "$ ".
        if (text.Length == 0 && kind == "Execute" &&
            Json.First(Json.Obj(update, "rawInput"), "command", "cmd") is { } command) text.Append("$ ").Append(command);
        var tc = Json.Str(update, "toolCallId") ?? "";
        tools.TryGetValue((sid, tc), out var old);
        // Each field of this update overrides the stored one, and a missing field keeps the stored
        // value; the trailing line break is trimmed.
        var merged = new ToolCall(
            sid, tc, Json.Str(update, "title") ?? old?.Title, kind ?? old?.Kind, status ?? old?.Status,
            text.Length > 0 ? text.ToString().TrimEnd('\n') : old?.Detail, files.Length > 0 ? files : old?.Files,
            null);
        tools[(sid, tc)] = merged;
        return merged;
    }

    private void Emit(Session session, AgentEvent e) => Event?.Invoke(e);

    /// <summary>Closes a replayed user echo into the ordinary event it stands for, and resets for the next.</summary>
    private void Flush(string sid, Session session)
    {
        // Nothing gathered means nothing to emit; User is cleared before the event so a flush from
        // a handler cannot emit it twice.
        if (session.User is not var (text, img)) return;
        session.User = null;
        // Each replayed message gets a fresh "acp:" id of 32 hex digits, since the replay carries
        // no message id.
        Event?.Invoke(new UserMessage(
            sid, $"acp:{Guid.NewGuid():N}", text.ToString(), img, []));
    }

    private sealed class Session
    {
        /// <summary>
        /// Models and Modes hold a default element, of kind Undefined, until a reply or
        /// notification supplies an object.
        /// </summary>
        public JsonElement Models;
        public JsonElement Modes;
        public List<JsonElement> Config = [];
        public CommandInfo[] Commands = [];
        /// <summary>True while session/load is replaying; only then are user echoes gathered.</summary>
        public bool Replaying;
        /// <summary>The user message being replayed, accumulated until something else ends it, or null.</summary>
        public (StringBuilder Text, List<AgentImage> Images)? User;
    }
}
