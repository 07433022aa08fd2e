/*
 * Runs a local OpenCode server as a child process and adapts its HTTP API and server-sent event
 * stream to the agent harness interface. StartAsync launches the server on a loopback port with a
 * random Basic-auth password, checks that the version 2 API answers, and opens the event stream;
 * Call throws until this has happened. The stream is read on a background task, and Handle turns
 * each event into AgentEvent values, through Child and Request for sub-agents and prompts. The
 * live, turns, tools, children and requestSessions dictionaries are shared between caller threads
 * and that task. PromptAsync parks a completion source in turns that End resolves, and choices
 * made before a session exists sit in pending until CreateAsync applies them.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace brireVik.Agents;

/// <summary>
/// Drives a dedicated OpenCode version 2 server. Its callbacks arrive on its
/// own threads.
/// </summary>
public sealed class OpenCode : IAgentHarness, IDisposable
{
    /// <summary>
    /// Raised from the stream task, from the process Exited handler and from caller threads during
    /// replay or cancel, so handlers can run on several threads.
    /// </summary>
    public event Action<AgentEvent>? Event;

    /// <summary>
    /// The running server. Stop swaps it to null under gate before killing it, and the Exited
    /// handler compares against it so that the exit of a replaced process is ignored.
    /// </summary>
    private Process? process;
    /// <summary>
    /// Created once the server reports its address. Call throws while it is null, which is the case
    /// before StartAsync and after Stop.
    /// </summary>
    private HttpClient? http;
    /// <summary>
    /// Result of the last successful StartAsync. It is non-null together with a live process and
    /// client, and that means the server can be reused.
    /// </summary>
    private AgentInfo? info;
    /// <summary>
    /// Repository whose location filters the current event stream. A StartAsync for another
    /// repository reopens the stream.
    /// </summary>
    private string? streamRepository;
    /// <summary>
    /// Cancels the running Listen loop. Listen replaces it and Stop clears it, both under gate.
    /// </summary>
    private CancellationTokenSource? stream;
    private string executable;
    private Action<string> log;
    private IReadOnlyDictionary<string, string>? environment;
    /// <summary>
    /// Enabled models from the last CatalogAsync, recent ones first. ContextSize reads it under
    /// gate.
    /// </summary>
    private Model[] models = [];
    /// <summary>
    /// The catalog entry matching standardModel. ContextSize uses it when a session has no model of
    /// its own.
    /// </summary>
    private Model? defaultModel;
    /// <summary>
    /// Either the model from the server config or the first recent available one. CreateAsync sends
    /// it when nothing is pending, and SetOptionAsync uses it as the base for an effort change.
    /// </summary>
    private ModelRef? standardModel;
    // Mode and model chosen before a conversation exists.
    private sealed record Pending(string? Agent, ModelRef? Model);
    /// <summary>
    /// Always replaced as a whole with a new record under gate, never changed in place, so readers
    /// see agent and model together. CreateAsync does not reset it, so later new sessions start
    /// with the same choices.
    /// </summary>
    private Pending pending = new(null, null);
    /// <summary>
    /// Set by Dispose so the Listen loop stops reconnecting.
    /// </summary>
    private bool disposed;
    // Per-call tool state as the JSON events produce it.
    private sealed class Tool { public JsonElement? Input; public string Name = ""; }
    /// <summary>
    /// LoadAsync stops paging once it has read this many messages. With pages of 200, that is at
    /// most five pages.
    /// </summary>
    private const int MaxReplayMessages = 1000;
    /// <summary>
    /// Last is the kind of the session's last emitted event ("text", "reasoning" or null), used for
    /// paragraph breaks. Before is the message a rewind is re-staged to on the next prompt. Turn
    /// sums token usage over the steps of the current turn.
    /// </summary>
    private sealed class Live { public string? Agent, Last, Before; public ModelRef? Model; public double? Cost; public TokenUsage Turn = new(0, 0, 0, 0, 0); }
    /// <summary>
    /// Context is the token window, 0 when the server gives no limit. Images is true when image
    /// input is listed. Variants holds the effort ids.
    /// </summary>
    private sealed record Model(string Id, string Provider, string Name, double Context,
        bool Images, string[] Variants);
    /// <summary>
    /// A null Variant means the server's own default effort.
    /// </summary>
    private sealed record ModelRef(string Id, string Provider, string? Variant);
    /// <summary>
    /// Taken around pending, the model fields and the swap of process, stream and info.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// At most one waiting turn per session. A new PromptAsync overwrites the entry, and each call
    /// removes only its own on exit.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<TurnResult>> turns = new();
    /// <summary>
    /// Created lazily through GetOrAdd wherever a session is first touched, including by events for
    /// sessions this instance never created.
    /// </summary>
    private readonly ConcurrentDictionary<string, Live> live = new();
    /// <summary>
    /// Keyed by call id across all sessions. Entries stay after a call completes, so later updates
    /// for the same id still find its name and input.
    /// </summary>
    private readonly ConcurrentDictionary<string, Tool> tools = new();
    // Child session → the parent session and the tool call that spawned it.
    private readonly ConcurrentDictionary<string, (string Parent, string Call)> children = new();
    // A request's answer goes to the session that raised it, which may be a
    // child session shown under its parent.
    private readonly ConcurrentDictionary<string, string> requestSessions = new();

    /// <summary>
    /// Only stores its arguments; nothing runs until StartAsync. The environment is copied into
    /// each launch, where the password is added.
    /// </summary>
    public OpenCode(string executable, Action<string> log,
        IReadOnlyDictionary<string, string>? environment = null)
    { this.executable = executable; this.log = log; this.environment = environment; }

    public async Task<AgentInfo> StartAsync(string repository)
    {
        // A live server is reused. Only the event stream moves when the repository changes,
        // because the stream is filtered by location.
        if (process is { HasExited: false } && http is not null && info is not null)
        {
            if (streamRepository != repository) await Listen(repository);
            return info;
        }
        // Tears down anything half-started or exited first. Stop also fails any turns still
        // waiting.
        Stop();
        string path = AgentProcess.ExtendedPath();
        log($"PATH={path}");
        // 24 random bytes give a 48-character hex password. It reaches the server only through its
        // environment and comes back as Basic auth with the user name opencode.
        string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // Copied so the caller's dictionary is left unchanged, and so the password overrides any
        // value passed in.
        var environment = new Dictionary<string, string>(this.environment ?? new Dictionary<string, string>())
        { ["OPENCODE_SERVER_PASSWORD"] = password };
        // OpenCode 1.18 runs sessions on its version 2 runtime, which reads settings only from config
        // files: the config content goes over a copy of the user's global config in a folder of its own.
        if (environment.TryGetValue("OPENCODE_CONFIG_CONTENT", out string? content))
            environment["OPENCODE_CONFIG_DIR"] = ConfigFolder(content);
        // Continuations run asynchronously so the code after the await does not run on the
        // process's output-reading thread.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The server binds to loopback only, on a port that FreePort found free a moment before.
        var started = AgentProcess.Launch(executable, ["serve", "--hostname", "127.0.0.1",
            "--port", FreePort().ToString()], repository, path, log, environment);
        started.OutputDataReceived += (_, e) =>
        {
            string? line = e.Data;
            if (line is null) return;
            // Any line mentioning a password is logged as "[password]" instead of its text.
            log("stdout " + (line.Contains("password", StringComparison.OrdinalIgnoreCase) ? "[password]" : line));
            int url = line.IndexOf("http://", StringComparison.Ordinal);
            if (line.Contains("listening", StringComparison.OrdinalIgnoreCase) && url >= 0)
                listening.TrySetResult(line[url..].Trim());
        };
        // Exited is raised only when this flag is set.
        started.EnableRaisingEvents = true;
        started.Exited += (_, _) =>
        {
            // An exit during startup fails the wait at once instead of letting it run to the
            // 60-second limit. After startup, TrySetException has no effect.
            listening.TrySetException(new InvalidOperationException("OpenCode stopped while starting."));
            // A process that Stop cleared or a later start replaced must not fail the turns or
            // raise events for the new server.
            if (!ReferenceEquals(process, started)) return;
            Fail("OpenCode stopped.");
            Event?.Invoke(new Exited("OpenCode stopped."));
        };
        // Reading starts only after the handlers are attached, so the listening line cannot be
        // missed.
        started.BeginOutputReadLine();
        process = started;

        string? version = null;
        // A server that never listens or whose events never connect is stopped, not left running.
        try
        {
            string address = (await listening.Task.WaitAsync(TimeSpan.FromSeconds(60)))
                .TrimEnd('/') + "/";
            // No client-wide timeout, because the event stream stays open indefinitely. Call sets
            // its own 60-second limit per request.
            http = new HttpClient { BaseAddress = new Uri(address), Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes("opencode:" + password)));
            // OpenCode 1.18 serves its version 2 API under api/ next to the version 1 API, which names the version.
            using (var probe = await http.GetAsync("api/health"))
            {
                // A JSON answer from api/health marks the version 2 API, and only then is the
                // version read from global/health. Any other answer leaves version null, and the
                // start fails below.
                if (probe.Content.Headers.ContentType?.MediaType == "application/json")
                using (var body = JsonDocument.Parse(await http.GetStringAsync("global/health")))
                    version = Json.Str(body.RootElement, "version");
            }
            if (version is null)
                throw new InvalidOperationException($"brireVik needs OpenCode 1.18 or later. The OpenCode at {executable} does not offer the version 2 server; update it and try again.");
            // Waits until the stream delivers server.connected, or times out after 30 seconds.
            // Either failure lands in the catch and stops the server.
            await Listen(repository);
        }
        catch { Stop(); throw; }
        // info is set only after every step succeeded, so a failed start is never reused.
        return info = new AgentInfo("OpenCode", version, executable);
    }

    /// <summary>
    /// Lists up to 50 top-level sessions for the repository, newest first. parentID=null asks the
    /// server for root sessions, and the Where also drops any entry that still names a parent.
    /// </summary>
    public async Task<IReadOnlyList<ConversationInfo>> ListAsync(string repository) =>
        Items(await Call(HttpMethod.Get, "api/session?limit=50&order=desc&parentID=null" +
            "&directory=" + Uri.EscapeDataString(Real(repository)) + "&" + Location(repository))).Where(s => Json.Str(s, "parentID") is null).Select(s =>
        {
            string id = Json.Str(s, "id")!;
            // OpenCode 1.18 never renames a session from its placeholder "New session - <time>".
            string? name = Json.Str(s, "title") is { } title && !title.StartsWith("New session - ", StringComparison.Ordinal) ? title : null;
            // time.updated is read as milliseconds since the Unix epoch.
            DateTimeOffset? date = s.TryGetProperty("time", out var time) && Json.Num(time, "updated") is { } updated
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)updated) : null;
            return new ConversationInfo(id, name, date, null);
        }).ToArray();

    public async Task<string> CreateAsync(string repository)
    {
        Pending next;
        // Takes one snapshot of pending under the lock, so agent and model come from the same
        // choice.
        lock (gate) next = pending;
        var body = new JsonObject { ["location"] = new JsonObject { ["directory"] = Real(repository) } };
        if (next.Agent is { } agent) body["agent"] = agent;
        // A pending model wins over the standard one. Only the pending model is stored in live
        // below, so a session created without a choice records no model until a
        // session.step.started event names one.
        if ((next.Model ?? standardModel) is { } choice) body["model"] = Ref(choice);
        string id = Json.Str((await Call(HttpMethod.Post, "api/session?" + Location(repository), body)).GetProperty("data"), "id")!;
        // The chosen mode and model go with the new session and are
        // remembered locally for it.
        live[id] = new Live { Agent = next.Agent, Model = next.Model };
        return id;
    }

    public async Task LoadAsync(string repository, string sessionId)
    {
        // Reuses any state already held for the session and overwrites its agent, model and cost
        // from the server's record.
        Live state = live.GetOrAdd(sessionId, _ => new());
        // The session's own record holds its current mode, model and cost.
        var session = (await Call(HttpMethod.Get, "api/session/" + sessionId + "?" + Location(repository))).GetProperty("data");
        state.Agent = Json.Str(session, "agent");
        state.Model = session.TryGetProperty("model", out var current) && current.ValueKind == JsonValueKind.Object
            ? ModelOf(current) : null;
        state.Cost = Json.Num(session, "cost");
        // A rewound session's record names its rewind point; messages from
        // it on are the discarded future and are not replayed.
        string? boundary = session.TryGetProperty("revert", out var revert) && revert.ValueKind == JsonValueKind.Object
            ? Json.Str(revert, "messageID") : null;

        // The first page asks for ascending order; later pages pass the server's cursor instead.
        // previous holds the id of the last message replayed before the current one.
        string? cursor = null, previous = null;
        // Cleared so that a rewind target from an earlier load does not carry over.
        state.Before = null;
        int read = 0;
        TokenUsage? last = null;
        do
        {
            var page = await Call(HttpMethod.Get, $"api/session/{sessionId}/message?limit=200" +
                (cursor is null ? "&order=asc" : "&cursor=" + Uri.EscapeDataString(cursor)) + "&" + Location(repository));
            var list = Items(page).ToArray();
            // Set at the rewind point so that paging stops there as well as the loop.
            bool cut = false;
            foreach (var message in list)
            {
                if (boundary is not null && Json.Str(message, "id") == boundary)
                {
                    // OpenCode 1.18 keeps the message a rewind is committed at, so the next prompt
                    // moves the rewind back to the message before it.
                    state.Before = previous;
                    Emit(new Rewound(sessionId, boundary, Json.Str(message, "text") ?? ""));
                    cut = true;
                    break;
                }
                previous = Json.Str(message, "id");
                // Only assistant messages yield token usage, so last ends up holding the usage of
                // the last assistant message before any rewind point.
                last = Replay(sessionId, message) ?? last;
            }
            read += list.Length;
            // Paging stops at a rewind point, at a short page or when no cursor comes back. For
            // example, 450 messages arrive as pages of 200, 200 and 50, and the short third page
            // ends the loop.
            cursor = cut || list.Length < 200 || !page.TryGetProperty("cursor", out var meta)
                ? null : Json.Str(meta, "next");
        } while (cursor is not null && read < MaxReplayMessages);
        // The last assistant message's token counts stand for the context in use.
        if (last is not null)
            Emit(new ContextUsage(sessionId, last.Total, ContextSize(state.Model), state.Cost));
    }

    public async Task<TurnResult> PromptAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        // Turn usage starts at zero for each prompt and is summed by session.step.ended events.
        live.GetOrAdd(sessionId, _ => new()).Turn = new(0, 0, 0, 0, 0);
        var done = new TaskCompletionSource<TurnResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so that an early step failure or cancel can already resolve
        // it.
        turns[sessionId] = done;
        try
        {
            // Send applies any pending rewind and command handling before posting the prompt.
            string? id = await Send(repository, sessionId, prompt, null);
            if (id is not null) Emit(new PromptAccepted(sessionId, id));
            // OpenCode 1.18 sends no event when a run ends: a session no longer running ends the turn.
            while (await Task.WhenAny(done.Task, Task.Delay(1000)) != done.Task)
                if (!(await Call(HttpMethod.Get, "api/session/active")).GetProperty("data").TryGetProperty(sessionId, out _))
                    End(sessionId, live[sessionId], "end_turn", null);
            return await done.Task;
        }
        finally { turns.TryRemove(new KeyValuePair<string, TaskCompletionSource<TurnResult>>(sessionId, done)); }
    }

    public async Task SteerAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        // Steering never compacts or runs a command, and its non-null delivery makes Send skip the
        // rewind handling. Its effects arrive through the turn already running, so nothing waits
        // here.
        string? id = await Send(repository, sessionId, prompt with { Compact = false, Command = null }, "steer");
        if (id is not null) Emit(new PromptAccepted(sessionId, id));
    }

    // Rewinds by staging a revert to the message, files included; true when
    // the server took a snapshot. An undo drops the staged revert.
    public async Task<bool> RewindAsync(string repository, string sessionId, string messageId)
    {
        // files set to true stages the revert of file changes along with the messages.
        var reply = await Call(HttpMethod.Post, $"api/session/{sessionId}/revert/stage?{Location(repository)}",
            new JsonObject { ["messageID"] = messageId, ["files"] = true });
        // Returns true only when the reply's data carries a snapshot value.
        return reply.TryGetProperty("data", out var snapshot) && Json.Str(snapshot, "snapshot") is not null;
    }

    /// <summary>
    /// Clears the staged revert on the server. The locally remembered rewind target is left as it
    /// is.
    /// </summary>
    public Task UndoRewindAsync(string repository, string sessionId) =>
        Call(HttpMethod.Post, $"api/session/{sessionId}/revert/clear?{Location(repository)}");

    /// <summary>Sends a prompt, command or compaction; names the message it sent.</summary>
    private async Task<string?> Send(string repository, string sessionId, AgentPrompt prompt, string? delivery)
    {
        // Images go inline as data URIs built from the MIME type and the base64 data, for example
        // "data:image/png;base64,...".
        var files = new JsonArray();
        foreach (AgentImage image in prompt.Images)
            files.Add(new JsonObject { ["uri"] = "data:" + image.MimeType + ";base64," + image.Data, ["name"] = image.Name });

        // OpenCode 1.18 hands every attachment to the model as media, which it sends only for images:
        // other files go by path in the text, for its read tool to read them as text.
        string text = prompt.WithFiles();
        JsonElement reply;
        // OpenCode 1.18 keeps a staged rewind through later prompts; a new prompt drops the rewound messages.
        if (delivery is null && live.TryGetValue(sessionId, out var rewound) && rewound.Before is { } before)
        {
            await Call(HttpMethod.Post, $"api/session/{sessionId}/revert/stage?{Location(repository)}",
                new JsonObject { ["messageID"] = before, ["files"] = true });
            rewound.Before = null;
        }
        // Only normal prompts commit the staged revert, and only after any re-staging. Without the
        // commit, the rewound messages would stay in the session.
        if (delivery is null) await Call(HttpMethod.Post, $"api/session/{sessionId}/revert/commit?{Location(repository)}");
        if (prompt.Compact)
            reply = await Call(HttpMethod.Post, $"api/session/{sessionId}/compact?{Location(repository)}");
        else
        {
            // OpenCode 1.18 takes no command or skill with a prompt: a command sends its template with
            // the arguments in place, a skill is named first as in OpenCode's own prompt box.
            if (prompt.Command is { } command)
                text = Json.Str(Items(await Call(HttpMethod.Get, "api/command?" + Location(repository)))
                    .FirstOrDefault(c => Json.Str(c, "name") == command), "template")?.Replace("$ARGUMENTS", text) ?? $"/{command} {text}";
            var body = new JsonObject { ["prompt"] = new JsonObject { ["text"] = text, ["files"] = files } };
            if (delivery is not null) body["delivery"] = delivery;
            // The skill prefix is applied after any command substitution, so the skill name comes
            // first in the final text.
            if (prompt.Skill is { } skill)
                body["prompt"]!["text"] = $"/{skill} {text}";
            reply = await Call(HttpMethod.Post, $"api/session/{sessionId}/prompt?{Location(repository)}", body);
        }
        // A compaction reply names no message, so null is returned for it, as well as for a reply
        // that is not an object.
        return !prompt.Compact && reply.ValueKind == JsonValueKind.Object &&
            reply.TryGetProperty("data", out var sent) ? Json.Str(sent, "id") : null;
    }

    public async Task CancelAsync(string sessionId)
    {
        // The interrupt has to succeed first. End then resolves a waiting PromptAsync with
        // "cancelled" at once, without waiting for the activity poll.
        await Call(HttpMethod.Post, "api/session/" + sessionId + "/interrupt");
        End(sessionId, live.GetOrAdd(sessionId, _ => new()), "cancelled", null);
    }

    /// <summary>
    /// Maps AllowOnce to "once" and AllowAlways to "always"; any other decision rejects. Owner
    /// sends the reply to the child session that raised the request, when there is one.
    /// </summary>
    public Task ReplyPermissionAsync(string sessionId, string requestId, string decision) =>
        Call(HttpMethod.Post, $"api/session/{Owner(sessionId, requestId)}/permission/{requestId}/reply", new JsonObject
        {
            ["reply"] = decision switch { "AllowOnce" => "once", "AllowAlways" => "always", _ => "reject" }
        });

    // Decline (null) cancels the request instead of answering it.
    public Task ReplyQuestionAsync(string sessionId, string requestId, IReadOnlyDictionary<string, JsonNode?>? answer)
    {
        // Owner removes the mapping, so a second reply to the same request goes to the session
        // given here.
        sessionId = Owner(sessionId, requestId);
        if (answer is null)
            return Call(HttpMethod.Post, $"api/session/{sessionId}/question/{requestId}/reject");
        // Answers go in the order of the questions, each as the labels chosen.
        var body = new JsonArray();
        // Keys are question indexes as strings, as Question assigns them; a key that is not a
        // number sorts as 0. For example, keys "1" and "0" give answers in the order 0, 1.
        foreach (var (key, value) in answer.OrderBy(a => int.TryParse(a.Key, out int index) ? index : 0))
            body.Add(value is JsonArray many ? new JsonArray([.. many.Select(v => JsonValue.Create(v?.ToString()))]) : new JsonArray(JsonValue.Create(value?.ToString())));
        return Call(HttpMethod.Post, $"api/session/{sessionId}/question/{requestId}/reply",
            new JsonObject { ["answers"] = body });
    }

    public async Task<AgentCatalog> CatalogAsync(string repository, string? sessionId)
    {
        // All five requests start before any is awaited, so they run at the same time.
        string location = Location(repository);
        // Independent lookups run together; they share this server, not state.
        var modelTask = Call(HttpMethod.Get, "api/model?" + location);
        // OpenCode 1.18 names the default model only in its version 1 config.
        var configTask = Call(HttpMethod.Get, "config?directory=" + Uri.EscapeDataString(Real(repository)));
        var agentsTask = Call(HttpMethod.Get, "api/agent?" + location);
        var commandsTask = Call(HttpMethod.Get, "api/command?" + location);
        var skillsTask = Call(HttpMethod.Get, "api/skill?" + location);

        // Only models marked enabled are kept. Context is 0 without a limit, images are supported
        // only when listed as an input, and variants are reduced to their ids.
        var all = Items(await modelTask).Where(m => m.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True)
            .Select(m => new Model(Json.Str(m, "id")!, Json.Str(m, "providerID")!,
                Json.Str(m, "name") ?? Json.Str(m, "id")!,
                m.TryGetProperty("limit", out var limits) ? (Json.Num(limits, "context") ?? 0) : 0,
                m.TryGetProperty("capabilities", out var caps) && caps.TryGetProperty("input", out var input) && input.EnumerateArray().Any(i => i.GetString() == "image"),
                m.TryGetProperty("variants", out var variants) ? [.. variants.EnumerateArray().Select(v => Json.Str(v, "id")!)] : Array.Empty<string>()))
            .ToArray();
        string? fallback = Json.Str(await configTask, "model");
        // Splits at the first slash. For example, "p/m" gives provider "p" and id "m", and "p/a/b"
        // gives provider "p" and id "a/b". A value without a slash, or one starting with a slash,
        // yields no model.
        var standard = fallback?.IndexOf('/') is int at and > 0 ? new ModelRef(fallback[(at + 1)..], fallback[..at], null) : null;
        // Without a configured model, the most recent available one stands as the default.
        bool configured = standard is not null;
        // Recent models come from OpenCode's own state file; an empty list when it is missing or
        // unreadable.
        var recent = Recent();
        if (!configured && recent.FirstOrDefault(r => all.Any(m => m.Id == r.Id && m.Provider == r.Provider)) is { } first)
            standard = first;
        // Recent models first.
        all = [.. all.OrderBy(m => { int i = recent.FindIndex(r => r.Id == m.Id && r.Provider == m.Provider); return i < 0 ? int.MaxValue : i; })];
        lock (gate)
        {
            models = all; standardModel = standard;
            // The Model record matching the standard reference, or null when the standard model is
            // not enabled.
            defaultModel = standard is null ? null : all.FirstOrDefault(m => m.Id == standard.Id && m.Provider == standard.Provider);
        }
        string? agent;
        ModelRef? current;
        // A known session reports its own agent and model, and anything else reports the pending
        // choices. The standard model fills in when no model is chosen.
        if (sessionId is not null && live.TryGetValue(sessionId, out var state))
        {
            lock (gate) (agent, current) = (state.Agent, state.Model);
        }
        else
            lock (gate) (agent, current) = pending;
        current ??= standard;
        var model = current is null ? null : all.FirstOrDefault(m => m.Id == current.Id && m.Provider == current.Provider);

        var options = new List<ConfigOption>
        {
            new("model", "Model", "model", current is null ? null : current.Provider + "/" + current.Id,
                all.Select(m => new OptionChoice(m.Provider + "/" + m.Id, m.Name, m.Provider,
                    recent.Any(r => r.Id == m.Id && r.Provider == m.Provider))).ToArray()),
        };
        // The effort option appears only for a model with variants. Its "default" entry stands for
        // a null variant, which SetOptionAsync maps back.
        if (model?.Variants is { Length: > 0 })
            options.Add(new("effort", "Effort", "thought_level", current?.Variant ?? "default",
                [new OptionChoice("default", "Default", null, false), ..model.Variants.Select(OptionChoice.Effort)]));
        // Primary agents that are not hidden become modes.
        var agents = Items(await agentsTask).Where(a => Json.Str(a, "mode") is "primary" or "all"
            && (!a.TryGetProperty("hidden", out var hidden) || hidden.ValueKind != JsonValueKind.True)).Select(a => new OptionChoice(Json.Str(a, "id")!, Json.Str(a, "name") ?? Json.Str(a, "id"), null, false)).ToArray();
        if (agents.Length > 1) options.Add(new("mode", "Mode", "mode", agent ?? agents[0].Value, agents));

        var commands = Items(await commandsTask).Select(c => new CommandInfo(Json.Str(c, "name"), Json.Str(c, "description")));
        var skills = Items(await skillsTask).Select(s => new SkillInfo((Json.Str(s, "id") ?? Json.Str(s, "name"))!, Json.Str(s, "name") ?? Json.Str(s, "id"), Json.Str(s, "description")));
        // Image support defaults to true when the current model is not in the catalog.
        return new AgentCatalog(options, commands.ToArray(), skills.ToArray(), model?.Images ?? true, true, true);
    }

    public async Task SetOptionAsync(string repository, string sessionId, string optionId, string value)
    {
        // A null session id means no conversation yet, and the choice goes to pending instead of
        // the server.
        var state = sessionId is null ? null : live.GetOrAdd(sessionId, _ => new());
        ModelRef? model;
        lock (gate) model = state is null ? pending.Model : state.Model;
        // An unchosen machine still runs one model, so its effort has a
        // choice to refine rather than nothing to set at all.
        lock (gate) model ??= standardModel;
        if (optionId == "mode")
        {
            // Before a session exists, the mode is only stored in pending, and CreateAsync sends
            // it later.
            if (state is null) { lock (gate) pending = pending with { Agent = value }; return; }
            await Call(HttpMethod.Post, $"api/session/{sessionId}/agent?{Location(repository)}",
                new JsonObject { ["agent"] = value });
            // Local state changes only after the server accepted the change, so a failed call
            // leaves it as it was.
            state.Agent = value;
            return;
        }
        ModelRef? next;
        if (optionId == "model")
        {
            int at = value.IndexOf('/');
            // A value without a provider part, or one starting with "/", is ignored.
            if (at <= 0) return;
            next = new ModelRef(value[(at + 1)..], value[..at], null);
        }
        else if (optionId == "effort" && model is not null)
            next = model with { Variant = value == "default" ? null : value };
        else return;
        if (state is null) { lock (gate) pending = pending with { Model = next }; return; }
        await Call(HttpMethod.Post, $"api/session/{sessionId}/model?{Location(repository)}",
            new JsonObject { ["model"] = Ref(next) });
        state.Model = next;
    }

    public void Dispose()
    {
        // Set before Stop so the Listen loop exits instead of reconnecting.
        disposed = true;
        Stop();
    }

    private void Stop()
    {
        Process? old;
        // The fields are swapped under gate, while the client is disposed and the process killed
        // outside it. Fail then resolves every waiting turn with an error.
        lock (gate)
        {
            old = process;
            process = null;
            stream?.Cancel();
            stream = null; streamRepository = null;
            info = null;
        }
        http?.Dispose(); http = null;
        if (old is not null) AgentProcess.Kill(old);
        Fail("OpenCode stopped.");
    }

    private void Fail(string message)
    {
        // TrySetResult leaves turns that have already finished untouched.
        foreach (var wait in turns.Values) wait.TrySetResult(new TurnResult("error", message));
    }

    // ---- event stream ----

    private async Task Listen(string repository)
    {
        // Each stream gets its own source. The previous one is cancelled under the lock, so only
        // the newest loop keeps running.
        var cancel = new CancellationTokenSource();
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            stream?.Cancel();
            stream = cancel;
            streamRepository = repository;
        }
        // The loop keeps using the client captured here.
        var client = http!;
        _ = Task.Run(async () =>
        {
            // Reconnects after any failure or end of the stream, until this stream is cancelled or
            // the instance is disposed.
            while (!cancel.IsCancellationRequested && !disposed)
            {
                try
                {
                    // Reads headers only, so the body can be consumed line by line as events
                    // arrive instead of being buffered.
                    using var response = await client.GetAsync(
                        "api/event?" + Location(repository),
                        HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                    response.EnsureSuccessStatusCode();
                    using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancel.Token));
                    var data = new StringBuilder();
                    // Server-sent event framing: "data:" lines build up the payload and a blank
                    // line ends the event. For example, "data: {...}" adds "{...}". Several data
                    // lines are joined without separators, and other lines are ignored.
                    while (await reader.ReadLineAsync(cancel.Token) is { } line)
                    {
                        if (line.StartsWith("data:", StringComparison.Ordinal)) data.Append(line.AsSpan(5).TrimStart());
                        else if (line.Length == 0 && data.Length > 0)
                        {
                            string payload = data.ToString();
                            data.Clear();
                            try
                            {
                                using var ev = JsonDocument.Parse(payload);
                                // The first server.connected completes the start-up wait. Later
                                // ones after a reconnect have no effect.
                                if (Json.Str(ev.RootElement, "type") == "server.connected")
                                    connected.TrySetResult();
                                // A payload that fails to parse, or an error raised while handling
                                // it, is logged with up to 400 characters of the payload and does
                                // not end the stream.
                                Handle(ev.RootElement);
                            }
                            catch (Exception parse) { log("event " + parse.Message + ": " + payload[..Math.Min(payload.Length, 400)]); }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
                catch (Exception fault) { log("event stream " + fault.Message); }
                // Waits one second between reconnect attempts.
                if (!cancel.IsCancellationRequested) await Task.Delay(1000);
            }
        });
        // After 30 seconds without server.connected, WaitAsync throws a TimeoutException, which
        // StartAsync answers with Stop.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    private async Task<JsonElement> Call(HttpMethod method, string path, JsonNode? body = null)
    {
        // Throws when the server is not started or has been stopped.
        var client = http ?? throw new InvalidOperationException("OpenCode is not running.");
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // The 60-second limit covers both the send and reading the body.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var response = await client.SendAsync(request, timeout.Token);
        string text = await response.Content.ReadAsStringAsync(timeout.Token);
        if (!response.IsSuccessStatusCode)
        {
            // The failing request is logged with up to 1000 characters of the body.
            log($"{method} {path} -> {(int)response.StatusCode} {text[..Math.Min(text.Length, 1000)]}");
            string? detail = null;
            // The error detail comes from a top-level message or from data.message. A body that is
            // not JSON leaves the detail out.
            try { using var error = JsonDocument.Parse(text); detail = Json.Str(error.RootElement, "message")
                ?? (error.RootElement.TryGetProperty("data", out var d) ? Json.Str(d, "message") : null); }
            catch (JsonException) {}
            throw new InvalidOperationException($"OpenCode answered {(int)response.StatusCode}{(detail is null ? "" : ": " + detail)}.");
        }
        // An empty body returns a default element of kind Undefined. Items treats it as no items,
        // and Send checks the kind before using it.
        if (text.Length == 0) return default;
        using var document = JsonDocument.Parse(text);
        // Cloned because the document is disposed when this method returns.
        return document.RootElement.Clone();
    }

    // The model's context window, or the default model's when none is set.
    private double? ContextSize(ModelRef? model)
    {
        Model? m;
        // A model not in the catalog gives no size. A size of 0 also counts as unknown.
        lock (gate) m = model is null ? defaultModel : models.FirstOrDefault(x => x.Id == model.Id && x.Provider == model.Provider);
        return m is { Context: > 0 } ? m.Context : null;
    }

    private static List<ModelRef> Recent()
    {
        // OpenCode's state folder: XDG_STATE_HOME when set, otherwise ~/.local/state.
        string data = Environment.GetEnvironmentVariable("XDG_STATE_HOME") is { Length: > 0 } x ? x
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "opencode", "model.json")));
            // The variant map is keyed "provider/id", and an entry of "default" becomes a null
            // variant.
            var variants = document.RootElement.TryGetProperty("variant", out var v) && v.ValueKind == JsonValueKind.Object ? v : default;
            return document.RootElement.TryGetProperty("recent", out var recent)
                ? [.. recent.EnumerateArray().Select(r =>
                {
                    string provider = Json.Str(r, "providerID") ?? ""; string id = Json.Str(r, "modelID") ?? "";
                    string? effort = variants.ValueKind == JsonValueKind.Object ? Json.Str(variants, provider + "/" + id) : null;
                    return new ModelRef(id, provider, effort == "default" ? null : effort);
                }).Where(r => r.Id.Length > 0 && r.Provider.Length > 0)]
                : [];
        }
        catch (Exception fault) when (fault is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    // The user's global config (OpenCode reads opencode.json, then opencode.jsonc) with the content
    // merged over it, in a folder named after the result so that different contents never share one.
    private static string ConfigFolder(string content)
    {
        // The global config folder: OPENCODE_CONFIG_DIR from this process's own environment, else
        // XDG_CONFIG_HOME/opencode, else ~/.config/opencode.
        string global = Environment.GetEnvironmentVariable("OPENCODE_CONFIG_DIR") is { Length: > 0 } set ? set
            : Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "opencode");
        var merged = new JsonObject();
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        // opencode.json is merged before opencode.jsonc, so the jsonc file wins on shared keys.
        // Comments and trailing commas are accepted.
        foreach (string file in new[] { "opencode.json", "opencode.jsonc" }.Select(f => Path.Combine(global, f)).Where(File.Exists))
            try { if (JsonNode.Parse(File.ReadAllText(file), null, options) is JsonObject layer) Merge(merged, layer); }
            catch (JsonException) { } // OpenCode passes over a config it cannot read, too
        // The given content is merged last, so it overrides both files.
        Merge(merged, JsonNode.Parse(content)!.AsObject());
        string json = merged.ToJsonString();
        // The folder name is "opencode-" plus the first 16 hex characters of the SHA-256 of the
        // merged JSON. The same content reuses the same folder, and its file is rewritten.
        string folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "brireVik", "opencode-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16])).FullName;
        File.WriteAllText(Path.Combine(folder, "opencode.json"), json);
        return folder;

        // Objects merge key by key, and any other value, arrays included, is replaced. For
        // example, merging {a:{y:3},b:[1]} into {a:{x:1,y:2}} gives {a:{x:1,y:3},b:[1]}.
        static void Merge(JsonObject into, JsonObject from)
        {
            foreach (var (key, value) in from)
                if (into[key] is JsonObject inner && value is JsonObject more) Merge(inner, more);
                else into[key] = value?.DeepClone();
        }
    }

    /// <summary>
    /// The query parameter location[directory], with the brackets percent-encoded, holding the
    /// resolved repository path.
    /// </summary>
    private static string Location(string repository) => "location%5Bdirectory%5D=" + Uri.EscapeDataString(Real(repository));

    private static string Real(string path) => AgentProcess.RealPath(path);

    /// <summary>
    /// Returns the elements of the data array, or nothing for any other shape, including a default
    /// element.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement result) =>
        result.ValueKind == JsonValueKind.Object && result.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? data.EnumerateArray() : [];

    private static ModelRef ModelOf(JsonElement m) => new(Json.Str(m, "id")!, Json.Str(m, "providerID")!, Json.Str(m, "variant"));
    private static JsonObject Ref(ModelRef m)
    {
        var body = new JsonObject { ["id"] = m.Id, ["providerID"] = m.Provider };
        // Omitted rather than named, so the server applies its own configured default effort.
        if (m.Variant is not null) body["variant"] = m.Variant;
        return body;
    }

    /// <summary>
    /// Missing counts are 0. The cache read and write counts come from the nested cache object.
    /// </summary>
    private static TokenUsage Tokens(JsonElement t) => new(Json.Num(t, "input") ?? 0, Json.Num(t, "output") ?? 0,
        Json.Num(t, "reasoning") ?? 0, t.TryGetProperty("cache", out var c) ? Json.Num(c, "read") ?? 0 : 0,
        t.TryGetProperty("cache", out var c2) ? Json.Num(c2, "write") ?? 0 : 0);

    private static int FreePort()
    {
        // Binding port 0 lets the operating system pick a free port, which is released again
        // before the server is launched on it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // ---- events ----

    private void Handle(JsonElement e)
    {
        // OpenCode 1.18 names its version 2 events session.next.*, permission.v2.* and question.v2.*.
        string type = Json.Str(e, "type")!.Replace(".next.", ".").Replace(".v2.", ".");
        // Catalog changes concern every session.
        if (type is "model.updated" or "agent.updated" or "command.updated"
            or "skill.updated" or "provider.updated" or "catalog.updated")
        { Event?.Invoke(new CatalogChanged()); return; }
        // Apart from catalog changes, only events with an object payload naming a session are
        // handled.
        if (!e.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return;
        // Form events carry their session inside the form.
        string? sid = Json.Str(data, "sessionID")
            ?? (data.TryGetProperty("form", out var form) ? Json.Str(form, "sessionID") : null);
        if (sid is null) return;
        // A task tool's progress names the child session it runs, which ties
        // that child to the tool call.
        if (type == "session.tool.progress" && Json.Str(Json.Obj(data, "metadata"), "sessionID") is { } nested
            && nested != sid) children[nested] = (sid, Json.Str(data, "callID")!);
        if (children.TryGetValue(sid, out var link)) { Child(sid, link, type, data); return; }
        // Parent sessions only; a child's events return above and never create live state here.
        Live? state = live.GetOrAdd(sid, _ => new());
        switch (type)
        {
            // A new text block gets a paragraph break only when the session's last emitted event
            // was text. After a tool call it starts without one.
            case "session.text.started": if (state.Last != "text") break; Emit(new TextDelta(sid, "\n\n")); break;
            case "session.text.delta": Emit(new TextDelta(sid, Json.Str(data, "delta") ?? "")); break;
            case "session.reasoning.started": if (state.Last != "reasoning") break; Emit(new ReasoningDelta(sid, "\n\n")); break;
            case "session.reasoning.delta": Emit(new ReasoningDelta(sid, Json.Str(data, "delta") ?? "")); break;
            case "session.tool.success": case "session.tool.input.started":
            case "session.tool.called": case "session.tool.failed": Emit(ToolUpdate(sid, type, data)); break;
            case "session.step.ended":
                // Adds the step's cost to the session's running cost. The step's tokens add to the
                // turn total, while the ContextUsage it reports uses only this step's total.
                state.Cost = (state.Cost ?? 0) + (Json.Num(data, "cost") ?? 0);
                if (!data.TryGetProperty("tokens", out var tokens)) break;
                TokenUsage step = Tokens(tokens); state.Turn = state.Turn.Add(step);
                Emit(new ContextUsage(sid, step.Total, ContextSize(state.Model), state.Cost)); break;
            // The server's usage figure replaces the running cost computed from the steps.
            case "session.usage.updated": state.Cost = Json.Num(data, "cost"); break;
            case "session.step.started":
                if (!data.TryGetProperty("model", out var selected) || selected.ValueKind != JsonValueKind.Object) break;
                // The step names the model in use, and the variant already recorded is kept with
                // it. The agent changes only when the step names one.
                state.Model = ModelOf(selected) with { Variant = state.Model?.Variant }; state.Agent = Json.Str(data, "agent") ?? state.Agent; break;
            case "session.renamed": if (Json.Str(data, "title") is not { } renamed) break; Emit(new Renamed(sid, renamed)); break;
            case "session.retried":
                string? reason = data.TryGetProperty("error", out var error) ? Json.Str(error, "message") : null;
                Emit(new Notice(sid, $"Retrying after a provider error{(reason is null ? "" : ": " + reason)} (attempt {Json.Num(data, "attempt")})."));
                break;
            // Compaction outcomes otherwise leave the user short of news.
            case "session.compaction.ended": Emit(new Notice(sid, "Compacted the conversation.")); break;
            case "session.compaction.failed":
                Emit(new Notice(sid, "Compaction failed" + (Json.Str(Json.Obj(data, "error"), "message") is { } why ? ": " + why : ".")));
                break;
            case "permission.replied" or "permission.rejected" or "permission.asked"
                or "question.asked" or "question.replied" or "question.rejected":
                Request(sid, sid, type, data);
                break;
            // A failed step ends the turn with the error message, the raw error text, or a fixed
            // message when no error is given.
            case "session.step.failed": End(sid, state, "error", data.TryGetProperty("error", out var err) ? (Json.Str(err, "message") ?? err.ToString()) : "The turn failed."); break;
        }
    }

    /// <summary>One sub-agent's activity, alive on its own card under the
    /// tool call that spawned it.</summary>
    private void Child(string sid, (string Parent, string Call) link, string type, JsonElement data)
    {
        // Tool events are re-addressed to the parent session, with Parent set to the spawning call
        // id. Request events go through Request; every other child event is dropped.
        if (type is "session.tool.input.started" or "session.tool.called"
            or "session.tool.success" or "session.tool.failed")
        {
            var call = ToolUpdate(sid, type, data);
            Event?.Invoke(call with { SessionId = link.Parent, Parent = link.Call });
            return;
        }
        if (type is "permission.asked" or "question.asked"
            or "permission.replied" or "permission.rejected" or "question.replied" or "question.rejected")
            Request(link.Parent, sid, type, data);
    }

    /// <summary>A permission or question event, alive wherever it belongs.</summary>
    private void Request(string shown, string owner, string type, JsonElement data)
    {
        switch (type)
        {
            case "permission.asked":
                var asked = Permission(shown, data);
                // The owning session is remembered so that the reply goes to it, even when the
                // request is shown under a parent.
                requestSessions[asked.RequestId] = owner;
                Emit(asked);
                break;
            case "question.asked":
                var question = Question(shown, data);
                requestSessions[question.RequestId] = owner;
                Emit(question);
                break;
            case "permission.replied" or "permission.rejected" or "question.replied" or "question.rejected":
                // The closed request's id is read from requestID, else id, else left empty.
                Emit(new RequestClosed(shown, Json.Str(data, "requestID") ?? Json.Str(data, "id") ?? ""));
                break;
        }
    }

    /// <summary>
    /// Removes the mapping as it reads it, and falls back to the given session when none is stored.
    /// </summary>
    private string Owner(string sessionId, string requestId) =>
        requestSessions.TryRemove(requestId, out string? owner) ? owner : sessionId;

    // OpenCode 2 reports a tool call through its lifecycle: input started,
    // called with its input, then success or failure.
    private ToolCall ToolUpdate(string sid, string type, JsonElement data)
    {
        string id = Json.Str(data, "callID")!;
        switch (type)
        {
            case "session.tool.input.started":
                // A new entry replaces any earlier one for the same call id, clearing its input.
                tools[id] = new Tool { Name = Json.Str(data, "name") ?? "tool" };
                return ToolEvent(sid, id, "Pending", null, null);
            case "session.tool.called":
            {
                var tool = tools.GetOrAdd(id, _ => new());
                // Cloned because the event's document is disposed after handling.
                if (data.TryGetProperty("input", out var input)) tool.Input = input.Clone();
                Plan(sid, tool);
                return ToolEvent(sid, id, nameof(ToolStatus.InProgress), null, null);
            }
            case "session.tool.success":
            {
                // Success without content still reports Completed, with any metadata for files and
                // patches.
                if (!data.TryGetProperty("content", out var content)) return ToolEvent(sid, id, "Completed", null,
                    data.TryGetProperty("metadata", out var meta) ? meta : null);
                return ToolEvent(sid, id, "Completed", content, data.TryGetProperty("metadata", out var met) ? met : null);
            }
        }
        // Every other type, in practice session.tool.failed, reports Failed. The detail comes from
        // the content text, else from error.message.
        var call = ToolEvent(sid, id, "Failed", data.TryGetProperty("content", out var failure) ? failure : null, null);
        return call with { Detail = call.Detail ?? Json.Str(Json.Obj(data, "error"), "message") };
    }

    // A todo list the model writes becomes the plan.
    private void Plan(string sid, Tool tool)
    {
        if (tool.Name != "todowrite" || tool.Input is not { } input || Json.Arr(input, "todos").ToArray() is not { Length: > 0 } todos) return;
        Emit(new PlanUpdate(sid,
            todos.Select(t => (Json.Str(t, "status") switch { "completed" or "cancelled" => nameof(ToolStatus.Completed), "in_progress" => nameof(ToolStatus.InProgress), _ => nameof(ToolStatus.Pending)}, Json.Str(t, "content") ?? "")).ToArray()));
    }

    private void End(string sid, Live state, string stop, string? error)
    {
        // Turn usage is reported only when some tokens were counted.
        if (state.Turn.Total > 0) Emit(new TurnUsage(sid, state.Turn));
        // Without a waiting turn nothing is resolved, and TrySetResult ignores a turn that is
        // already done.
        if (turns.TryGetValue(sid, out var wait)) wait.TrySetResult(new TurnResult(stop, error));
    }

    // Remembers what a session produced last, so a new text or reasoning
    // block starts a fresh paragraph; a child's tool calls leave it alone.
    private void Emit(AgentEvent e)
    {
        // Any event other than text or reasoning resets Last to null. A child's tool call, which
        // carries a Parent, leaves the parent's value unchanged.
        if (live.TryGetValue(e.SessionId, out var state) && e is not ToolCall { Parent: not null })
            state.Last = e switch { TextDelta => "text", ReasoningDelta => "reasoning", _ => null };
        Event?.Invoke(e);
    }

    // ---- replay ----

    private TokenUsage? Replay(string sid, JsonElement message)
    {
        switch (Json.Str(message, "type"))
        {
            case "user":
                var images = new List<AgentImage>();
                var files = new List<string>();
                // Image files with inline data come back as images, and any other file keeps only
                // its name.
                foreach (var file in Json.Arr(message, "files"))
                {
                    string? mime = Json.Str(file, "mime");
                    if (mime?.StartsWith("image/", StringComparison.Ordinal) == true
                        && Json.Str(file, "data") is { } data)
                        images.Add(new AgentImage(mime, data, Json.Str(file, "name") ?? "image"));
                    else if (Json.Str(file, "name") is { } name) files.Add(name);
                }
                Emit(new UserMessage(sid, Json.Str(message, "id"), Json.Str(message, "text") ?? "", images, files));
                return null;
            case "assistant":
                foreach (var part in Json.Arr(message, "content"))
                {
                    switch (Json.Str(part, "type"))
                    {
                        case "text":
                            // Consecutive text parts are separated by a blank line, as live text
                            // blocks are.
                            if (live.TryGetValue(sid, out var open) && open.Last == "text") Emit(new TextDelta(sid, "\n\n"));
                            Emit(new TextDelta(sid, Json.Str(part, "text") ?? "")); break;
                        case "reasoning": Emit(new ReasoningDelta(sid, Json.Str(part, "text") ?? "")); break;
                        case "tool":
                            // A tool part's state is its latest state, so a
                            // replay republishes those results.
                            string? tool = Json.Str(part, "id");
                            var state = part.GetProperty("state");
                            // The replayed call is stored under its id, so later live updates for
                            // the same call find its name and input.
                            var parked = tools[tool!] = new Tool
                            {
                                Name = Json.Str(part, "name") ?? "tool",
                                Input = Json.Obj(state, "input") is { ValueKind: JsonValueKind.Object } i ? i.Clone() : null,
                            };
                            Plan(sid, parked);
                            // A tool part whose status is error replays as Failed, and any other
                            // status as Completed.
                            Emit(ToolEvent(sid, tool!,
                                Json.Str(state, "status") == "error" ? nameof(ToolStatus.Failed) : nameof(ToolStatus.Completed),
                                state.TryGetProperty("content", out var content) ? content : null,
                                state.TryGetProperty("metadata", out var meta) ? meta : null));
                            break;
                    }
                }
                break;
            // A completed compaction shows as a notice.
            case "compaction":
                if (Json.Str(message, "status") == "completed") Emit(new Notice(sid, "Compacted the conversation."));
                return null;
            case "skill":
                Emit(new Notice(sid, "Loaded the " + Json.Str(message, "name") + " skill."));
                return null;
            // Shell commands the user ran show as tool calls with what they
            // printed; only an exited command counts as completed.
            case "shell":
                // A shell message becomes an Execute tool call whose detail is "$ command"
                // followed by its output when there is any.
                string? output = Json.Str(Json.Obj(message, "output"), "output");
                Emit(new ToolCall(sid, Json.Str(message, "id")!, Json.Str(message, "command"),
                    nameof(ToolKind.Execute), Json.Str(message, "status") == "exited" ? nameof(ToolStatus.Completed) : nameof(ToolStatus.Failed),
                    "$ " + Json.Str(message, "command") + (output is null ? "" : "\n" + output), [], null));
                return null;
            default:
                return null;
        }
        // Only assistant messages reach this point, so only they report token usage.
        if (!message.TryGetProperty("tokens", out var tokens)) return null;
        return Tokens(tokens);
    }

    private ToolCall ToolEvent(string sid, string callId, string status, JsonElement? content, JsonElement? metadata)
    {
        var tool = tools.GetOrAdd(callId, _ => new());
        // A call without input is described from an empty default element.
        var i = tool.Input ?? new JsonElement();
        var (kind, title, location) = ToolPreview.Describe(tool.Name, i);
        var files = new List<string>();
        if (location is not null) files.Add(location);
        var patches = new List<string>();
        // Files named in the metadata are added once each, and their patches are collected.
        if (metadata is { } meta) foreach (var file in Json.Arr(meta, "files"))
        {
            if (Json.Str(file, "file") is { } path && !files.Contains(path)) files.Add(path);
            if (Json.Str(file, "patch") is { } patch) patches.Add(patch);
        }
        // The first text part of an array content is used.
        string? text = content is { ValueKind: JsonValueKind.Array }
            ? content.Value.EnumerateArray().Select(p => Json.Str(p, "text")).FirstOrDefault(t => t is not null)
            : null;
        // Patches win over everything else. Otherwise an Execute call shows its command and
        // output, for example "$ ls\na" for command ls printing "a", and any other call shows the
        // text.
        string? detail = patches.Count > 0 ? string.Join("\n", patches)
            : kind == nameof(ToolKind.Execute) && Json.Str(i, "command") is { } cmd
                ? "$ " + cmd + (text is null ? "" : "\n" + text)
            : text;
        return new ToolCall(sid, callId, title, kind, status, detail, files.Count > 0 ? files : null, null);
    }

    // ---- request mapping ----

    private static PermissionAsked Permission(string sid, JsonElement data)
    {
        // A missing action reads as "use a tool".
        string action = Json.Str(data, "action") ?? "use a tool";
        string[] resources = [.. Json.Arr(data, "resources").Select(x => x.GetString() ?? "")];
        var meta = Json.Obj(data, "metadata");
        var patches = Json.Arr(meta, "files").Select(f => Json.Str(f, "patch")).OfType<string>().ToArray();
        string? kind = action switch
        {
            "edit" => nameof(ToolKind.Edit),
            "shell" => nameof(ToolKind.Execute),
            "read" => nameof(ToolKind.Read),
            "webfetch" or "websearch" => nameof(ToolKind.Fetch),
            _ => null,
        };
        // The title is the resources joined with ", ", or the action when there are none. For
        // shell requests without patches, each resource becomes a command line, so ["ls","pwd"]
        // gives "$ ls\n$ pwd".
        return new PermissionAsked(sid, Json.Str(data, "id"), resources.Length > 0 ? string.Join(", ", resources) : action,
            kind ?? action, patches.Length > 0 ? string.Join("\n", patches) : action == "shell" && resources.Length > 0
                ? "$ " + string.Join("\n$ ", resources) : null);
    }

    // OpenCode 1.18 asks questions in order, each answered by the labels of its options
    // or, unless it says otherwise, by the user's own words.
    private static QuestionAsked Question(string sid, JsonElement form)
    {
        // Each question's index becomes its field id, which ReplyQuestionAsync uses to put the
        // answers back in order.
        var fields = Json.Arr(form, "questions").Select((f, index) =>
        {
            var options = Json.Arr(f, "options").Select(o => new QuestionOption(Json.Str(o, "label") ?? "",
                Json.Str(o, "label") ?? "", Json.Str(o, "description"))).ToArray();
            // A question allowing several answers is multi, one with options is choice, and one
            // without options is free text.
            string kind = Json.Bool(f, "multiple") ? "multi" : options.Length > 0 ? "choice" : "text";
            return new QuestionField(index.ToString(), Json.Str(f, "header"), Json.Str(f, "question"),
                kind, options, !f.TryGetProperty("custom", out var custom) || custom.ValueKind != JsonValueKind.False, true);
        }).ToArray();
        return new QuestionAsked(sid, Json.Str(form, "id"), null, fields);
    }
}
