/*
 * Drives one app-server process over JSON-RPC and turns its traffic into AgentEvent values raised
 * through Event. StartAsync launches the process and completes the initialize handshake; later
 * requests go through Rpc, which throws until then. Notifications enter Handle, which sends items
 * to Item and turn ends to End. Server requests enter Ask, which parks a completion in waiting
 * until a Reply method or CancelAsync answers it. Per-thread state sits in Conversation objects
 * created on demand in threads, and gate guards choices, rewind staging and cached items. Subagent
 * threads are linked to their parents so that Emit can move their tool and request events onto the
 * root conversation.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace brireVik.Agents;

/// <summary>
/// Codex app-server. Everything happens inside one app-server process, spawned
/// with its working directory set to the repository. One thread is one
/// conversation.
///
/// Project-wide discovered skills are available after:
///   thread/start -> cwd=repository, threadId
///   skills/list  -> cwds=[repository]
/// </summary>
public sealed class Codex : IAgentHarness, IDisposable
{
    /// <summary>
    /// Launched with app-server arguments by StartAsync, with exec arguments by TitleAsync, and
    /// passed to Harnesses.Version for the reported version.
    /// </summary>
    private string executable;
    /// <summary>
    /// Sink for process output and for failures of background subagent loads in SubscribeChild.
    /// </summary>
    private Action<string> log;
    /// <summary>
    /// Guards next, every Conversation.Choice, RevertTurn and RevertMessage, TurnOf, Items and
    /// earlyChildEvents; the other Conversation fields are written without it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by thread id. Prompts, notifications and server requests all use GetOrAdd, so any id
    /// seen anywhere gets a Conversation; the shown code never removes one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Conversation> threads = new();
    /// <summary>
    /// Pending approval and question requests, keyed by request id, holding the owning thread id
    /// and the completion that Ask awaits. Ask adds an entry, the Reply methods remove it, and
    /// Ask's finally removes whatever is left.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Thread, TaskCompletionSource<JsonNode> Done)> waiting = new();
    /// <summary>
    /// Admits one StartAsync at a time, so concurrent callers cannot launch two app-servers.
    /// </summary>
    private readonly SemaphoreSlim starting = new(1, 1);
    /// <summary>
    /// The current process wrapper; the Exited handler compares against it to ignore processes that
    /// have already been replaced.
    /// </summary>
    private JsonLines? lines;
    /// <summary>
    /// Null before StartAsync and after Dispose; the Rpc property throws while it is null.
    /// </summary>
    private JsonRpc? rpc;
    /// <summary>
    /// Returned as is by StartAsync while the process is still running.
    /// </summary>
    private AgentInfo? info;
    /// <summary>
    /// Model and effort for the next CreateAsync, written by SetOptionAsync when no session is
    /// given and reset to empty once a thread consumes it.
    /// </summary>
    private Choice next = new(null, null);
    /// <summary>
    /// Cached after the first model/list that yields any visible model; while it stays empty, every
    /// CatalogAsync asks again.
    /// </summary>
    private Model[] models = Array.Empty<Model>();
    /// <summary>
    /// Skill name to path, filled as a side effect of CatalogAsync and read by Input when a prompt
    /// invokes a skill.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> skillPaths = new();
    /// <summary>
    /// Child thread id to its parent thread id and the parent's tool call id. TryAdd keeps the
    /// first link, so a child's card stays under the call that first named it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Parent, string Id)> children = new();
    /// <summary>
    /// Child to parent, overwritten on each sighting. CancelAsync walks it to find a request's
    /// root, and Emit uses it to recognise a child that is not yet linked in children.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> childRoots = new();
    /// <summary>
    /// Makes SubscribeChild load each child thread at most once.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> childSubscriptions = new();
    /// <summary>
    /// Tool and request events of children known only through childRoots, held until a collab or
    /// subagent item links the child. The dictionary is not concurrent, so every access takes gate.
    /// </summary>
    private readonly Dictionary<string, List<AgentEvent>> earlyChildEvents = new();
    /// <summary>
    /// Approval ids whose offered decisions lack acceptForSession; ReplyPermissionAsync uses the
    /// flag to downgrade AllowAlways to a one-time accept.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> onceOnly = new();

    /// <summary>
    /// Raised from Emit and, once, from the Exited handler; nothing else invokes it.
    /// </summary>
    public event Action<AgentEvent>? Event;

    public Codex(string executable, Action<string> log)
        => (this.executable, this.log) = (executable, log);

    /// <summary>
    /// Idempotent while the process runs; otherwise it disposes the old wrapper and launches and
    /// handshakes a new process under the starting semaphore.
    /// </summary>
    public async Task<AgentInfo> StartAsync(string repository)
    {
        await starting.WaitAsync();
        try
        {
            // A process that has exited fails the Running check, so control falls through to a
            // relaunch.
            if (lines is { Running: true } && rpc is not null && info is not null)
                return info;

            lines?.Dispose(); // an app-server that stopped or never finished starting
            // Codex declares its update_plan tool (the plan) only when it is enabled.
            var started = new JsonLines(AgentProcess.Launch(
                executable, ["app-server", "-c", "tools.update_plan.enabled=true"], AgentProcess.RealPath(repository),
                AgentProcess.ExtendedPath(), log), log);
            // Notifications are routed to Handle and server-initiated requests to Ask; both are
            // wired before initialize is sent.
            var client = new JsonRpc(started, false)
            {
                OnNotification = Handle,
                OnRequest = Ask
            };
            // The handler captures started, so a late exit from a replaced process changes
            // nothing.
            started.Exited += () =>
            {
                if (lines is { } current && current != started) return; // replaced by a newer app-server
                // Every waiting prompt ends with an error result instead of hanging; TrySetResult
                // leaves already-finished prompts as they are.
                foreach (var thread in threads.Values)
                    thread.Done?.TrySetResult(new TurnResult("error",
                        "Codex stopped. Details are in the agent log."));
                Event?.Invoke(new Exited("Codex stopped."));
            };
            lines = started;
            rpc = client;
            // Cleared so that the next PromptAsync on each known thread resumes it on the new
            // process before starting a turn.
            foreach (var known in threads.Values) known.Open = false; // a new app-server has none of them

            // initialize must succeed before the initialized notification is sent. If either call
            // throws, the exception propagates and the finally still releases the semaphore.
            await client.Request("initialize", new JsonObject
            {
                ["clientInfo"] = new JsonObject { ["name"] = "brirevik", ["title"] = "brireVik", ["version"] = "0.5" },
                ["capabilities"] = new JsonObject { ["experimentalApi"] = true }
            });
            await client.Notify("initialized");
            info = new AgentInfo("Codex", Harnesses.Version(executable), executable);
            return info;
        }
        finally { starting.Release(); }
    }

    /// <summary>
    /// Returns one page of at most 50 threads for the resolved repository path, with no paging.
    /// </summary>
    public async Task<IReadOnlyList<ConversationInfo>> ListAsync(string repository)
    {
        var result = await Rpc.Request("thread/list", new JsonObject
        {
            ["cwd"] = AgentProcess.RealPath(repository),
            ["limit"] = 50
        });
        return Json.Arr(result, "data").Select(t =>
        {
            var id = Json.Str(t, "id");
            var title = Json.Str(t, "name");
            // updatedAt is read as Unix seconds and truncated to a whole second before conversion;
            // a missing value gives a null time.
            var updated = Json.Num(t, "updatedAt");
            return new ConversationInfo(id, title,
                updated is { } seconds ? DateTimeOffset.FromUnixTimeSeconds((long)seconds) : null,
                AgentPrompt.Title(Json.Str(t, "preview")));
        }).ToArray();
    }

    /// <summary>
    /// Consumes the pending choice atomically, so it applies to exactly one new thread and later
    /// threads start from the defaults.
    /// </summary>
    public async Task<string> CreateAsync(string repository)
    {
        Choice choice;
        lock (gate)
        {
            choice = next;
            next = new(null, null);
        }
        // ask falls into Policy's default arm (untrusted approvals, read-only sandbox), and
        // forThread selects the plain sandbox string that thread/start takes.
        var request = Policy("ask", true);
        request["cwd"] = AgentProcess.RealPath(repository);
        if (choice.Model is not null)
            request["model"] = choice.Model;
        var result = await Rpc.Request("thread/start", request);
        var id = Json.Str(Json.Obj(result, "thread"), "id");
        // Missing model or effort is filled from what the server reports, so later turns always
        // send an explicit model and effort.
        threads[id] = new Conversation
        {
            Open = true,
            Choice = choice with
            {
                Model = choice.Model ?? Json.Str(result, "model"),
                Effort = choice.Effort ?? Json.Str(result, "reasoningEffort")
            }
        };
        return id;
    }

    /// <summary>
    /// Resumes the thread, then pages its turns oldest first in pages of 100 and replays them. The
    /// 500 check runs after each page, so full pages stop after five (500 turns), while uneven
    /// pages can overshoot, for example 499 plus 100 gives 599.
    /// </summary>
    public async Task LoadAsync(string repository, string sessionId)
    {
        var thread = threads.GetOrAdd(sessionId, _ => new Conversation());
        // excludeTurns in Resume keeps the resume response small, because the turns are fetched
        // separately below.
        await Resume(sessionId, thread);

        string? cursor = null;
        var turns = new List<JsonElement>();
        do
        {
            var page = await Rpc.Request("thread/turns/list", new JsonObject
            {
                ["threadId"] = sessionId,
                ["sortDirection"] = "asc",
                ["itemsView"] = "full",
                ["limit"] = 100,
                ["cursor"] = cursor
            });
            turns.AddRange(Json.Arr(page, "data"));
            cursor = Json.Str(page, "nextCursor");
        } while (cursor is not null && turns.Count < 500);

        Replay(sessionId, thread, turns);
    }

    /// <summary>
    /// Marks the thread open on the running process and adopts the server's model and effort only
    /// when no local model choice exists.
    /// </summary>
    private async Task Resume(string sessionId, Conversation thread)
    {
        var response = await Rpc.Request("thread/resume", new JsonObject
        {
            ["threadId"] = sessionId,
            ["excludeTurns"] = true,
            ["approvalsReviewer"] = "user"
        });
        lock (gate)
        {
            thread.Open = true;
            // An adopted thread has no local brireVik choice; its overrides are
            // the settings the server reports for it.
            if (thread.Choice.Model is null)
                thread.Choice = new Choice(Json.Str(response, "model"),
                    Json.Str(response, "reasoningEffort"));
        }
    }

    /// <summary>
    /// Finishes only when the done task completes: End on turn/completed, thread/compacted when no
    /// turn is recorded, or the Exited handler.
    /// </summary>
    public async Task<TurnResult> PromptAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        var thread = threads.GetOrAdd(sessionId, _ => new Conversation());
        var done = new TaskCompletionSource<TurnResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stored before any request is sent, so a turn that completes quickly still finds its
        // completion.
        thread.Done = done;
        // Snapshot of cumulative usage; End subtracts it from Total to get this prompt's share.
        thread.AtStart = thread.Total;
        // The app-server takes turns only on a thread it started or resumed, and
        // collaborationMode needs the model that resuming reports.
        if (!thread.Open) await Resume(sessionId, thread);
        // The staged revert is sent, and the staging cleared, only when a prompt follows;
        // UndoRewindAsync can cancel it until then.
        if (thread.RevertTurn is { } target)
        {
            // Apply the staged rewind before the next turn starts.
            await Rpc.Request("thread/revert", new JsonObject
            {
                ["threadId"] = sessionId,
                ["beforeTurnId"] = target
            });
            lock (gate)
            {
                thread.RevertTurn = null;
                thread.RevertMessage = null;
            }
        }
        // The compact request records no turn id here, which lets thread/compacted complete done
        // when no turn/started arrives.
        if (prompt.Compact)
        {
            await Rpc.Request("thread/compact/start", new JsonObject { ["threadId"] = sessionId });
        }
        else
        {
            // The policy is rebuilt for each turn from prompt.Mode, so a conversation can switch
            // between read-only, edit and full-access sandboxes turn by turn.
            var request = Policy(prompt.Mode, false);
            request["threadId"] = sessionId;
            request["input"] = Input(prompt, repository);
            Choice choice;
            // A snapshot taken under the gate, so a concurrent SetOptionAsync yields either the
            // whole old choice or the whole new one.
            lock (gate) choice = thread.Choice;
            if (choice.Model is not null)
                request["model"] = choice.Model;
            if (choice.Effort is not null)
                request["effort"] = choice.Effort;

            // Plan mode is a collaboration mode; null developer instructions
            // preserve Codex's default prompt.
            request["collaborationMode"] = new JsonObject
            {
                ["mode"] = prompt.Mode == "plan" ? "plan" : "default",
                ["settings"] = new JsonObject
                {
                    ["model"] = choice.Model,
                    ["reasoning_effort"] = choice.Effort,
                    ["developer_instructions"] = null
                }
            };

            var response = await Rpc.Request("turn/start", request);
            // Also set by turn/started in Handle; End clears it when the turn finishes.
            thread.Turn = Json.Str(Json.Obj(response, "turn"), "id");
        }
        return await done.Task;
    }

    /// <summary>
    /// Steering needs the turn id recorded by PromptAsync or turn/started and sends it as
    /// expectedTurnId; with no running turn it throws.
    /// </summary>
    public async Task SteerAsync(string repository, string sessionId, AgentPrompt prompt)
    {
        if (!threads.TryGetValue(sessionId, out var thread) || thread.Turn is not { } turn)
            throw new InvalidOperationException("No turn is running.");
        await Rpc.Request("turn/steer", new JsonObject
        {
            ["threadId"] = sessionId,
            ["expectedTurnId"] = turn,
            ["input"] = Input(prompt, repository)
        });
    }

    /// <summary>
    /// Silently does nothing when the thread has no running turn.
    /// </summary>
    public async Task CancelAsync(string sessionId)
    {
        if (!threads.TryGetValue(sessionId, out var thread) || thread.Turn is not { } turn) return;

        // Answer this conversation's pending approval/question requests, its
        // subagents' among them, with a cancel decision before interrupting.
        foreach (var (requestId, (owner, done)) in waiting)
        {
            var root = owner;
            // Walks up childRoots at most 10 hops to find a request's root thread. For example,
            // with G under C and C under S, a request owned by G reaches S on the second hop and
            // is cancelled.
            for (var hop = 0; hop < 10 && root != sessionId && childRoots.TryGetValue(root, out var parent); hop++)
                root = parent;
            // Completing the task releases Ask, whose finally removes the entry and emits
            // RequestClosed.
            if (root == sessionId) done.TrySetResult(new JsonObject { ["decision"] = "cancel" });
        }
        await Rpc.Request("turn/interrupt", new JsonObject { ["threadId"] = sessionId, ["turnId"] = turn });
    }

    /// <summary>
    /// Only stages the rewind and always reports false. The turn that owns messageId comes from
    /// TurnOf, which Item fills from userMessage items; an unmapped message throws.
    /// </summary>
    public Task<bool> RewindAsync(string repository, string sessionId, string messageId)
    {
        var thread = threads.GetOrAdd(sessionId, _ => new Conversation());
        lock (gate)
        {
            // Do not replace or forget the persisted turn mapping. The actual
            // thread/revert is staged as part of the next prompt. The mapping
            // stays available for redo.
            if (!thread.TurnOf.TryGetValue(messageId, out var target))
                throw new InvalidOperationException("Codex has no turn for this message.");
            thread.RevertTurn = target;
            thread.RevertMessage = messageId;
        }
        return Task.FromResult(false);
    }

    /// <summary>
    /// Clears any staged rewind; an unknown session is ignored.
    /// </summary>
    public Task UndoRewindAsync(string repository, string sessionId)
    {
        if (threads.TryGetValue(sessionId, out var thread))
        {
            lock (gate)
            {
                thread.RevertTurn = null;
                thread.RevertMessage = null;
            }
        }
        return Task.CompletedTask;
    }

    public Task ReplyPermissionAsync(string sessionId, string requestId, string decision)
    {
        // Removed before the waiting lookup, so the flag is dropped even when the request was
        // already answered.
        onceOnly.TryRemove(requestId, out var exactOnly);
        // An unknown or already answered request id is ignored.
        if (!waiting.TryRemove(requestId, out var pending)) return Task.CompletedTask;
        // For example, AllowAlways on a request whose decisions omitted acceptForSession maps to
        // accept. A null decision maps to cancel, and any other value maps to decline.
        pending.Done.TrySetResult(new JsonObject
        {
            ["decision"] = decision switch
            {
                "AllowAlways" when !exactOnly => "acceptForSession",
                "AllowAlways" or "AllowOnce" => "accept",
                null => "cancel",
                _ => "decline"
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each answer becomes an object with an answers string array; a null answer map sends an empty
    /// answers object.
    /// </summary>
    public Task ReplyQuestionAsync(string sessionId, string requestId, IReadOnlyDictionary<string, JsonNode?>? answer)
    {
        if (!waiting.TryRemove(requestId, out var pending)) return Task.CompletedTask;
        var answers = new JsonObject();
        // For example, q1 set to the string Yes becomes q1 with answers ["Yes"], and an array
        // value is converted element by element through ToString.
        foreach (var (id, value) in answer ?? new Dictionary<string, JsonNode?>())
            answers[id] = new JsonObject
            {
                ["answers"] = value is JsonArray array
                    ? new JsonArray(array.Select(v => JsonValue.Create(v?.ToString())).ToArray())
                    : new JsonArray { JsonValue.Create(value?.ToString()) }
            };
        pending.Done.TrySetResult(new JsonObject { ["answers"] = answers });
        return Task.CompletedTask;
    }

    /// <summary>
    /// A throwaway ephemeral session writes a title from the message, and the
    /// title is stored with thread/name/set. The real conversation's history is
    /// never touched.
    /// </summary>
    public async Task<string?> TitleAsync(string repository, string sessionId, string message)
    {
        // A unique temporary file that receives the exec run's last message through -o; the
        // finally deletes it whether or not the capture succeeded.
        var answer = Path.Combine(Path.GetTempPath(), $"brirevik-title-{Guid.NewGuid():N}.txt");
        string? title;
        try
        {
            // Each value is a separate argv element, quotes and all.
            await Task.Run(() => AgentProcess.Capture(executable, new[]
            {
                // Ephemeral and read-only, outside a git repository is allowed so
                // a folder that is not one cannot break naming.
                "exec", "--ephemeral", "--skip-git-repo-check", "-s", "read-only",
                "-c", "model_reasoning_effort=\"low\"",
                "-o", answer, ConversationTitle.Prompt(message)
            }, AgentProcess.RealPath(repository), TimeSpan.FromSeconds(90)));
            // A missing file passes null to ConversationTitle.Clean; a null title leaves the
            // thread unnamed.
            title = ConversationTitle.Clean(File.Exists(answer)
                ? await File.ReadAllTextAsync(answer) : null);
        }
        finally { File.Delete(answer); }
        if (title is null) return null;

        await Rpc.Request("thread/name/set", new JsonObject { ["threadId"] = sessionId, ["name"] = title });
        return title;
    }

    /// <summary>
    /// Builds the model and effort options and the enabled skills for the session, or for the next
    /// new thread when sessionId is null or unknown.
    /// </summary>
    public async Task<AgentCatalog> CatalogAsync(string repository, string? sessionId)
    {
        // Models are account-scoped, so they are listed without a workspace.
        if (models.Length == 0)
        {
            var list = await Rpc.Request("model/list", new JsonObject());
            // Hidden models are dropped, the display name falls back to the id, and Images is true
            // when inputModalities includes image.
            models = Json.Arr(list, "data").Where(m => !Json.Bool(m, "hidden")).Select(m =>
                new Model(Json.Str(m, "id"), Json.Str(m, "displayName") ?? Json.Str(m, "id"),
                    Json.Arr(m, "supportedReasoningEfforts").Select(e => Json.Str(e, "reasoningEffort")).ToArray(),
                    Json.Str(m, "defaultReasoningEffort"), Json.Bool(m, "isDefault"),
                    Json.Arr(m, "inputModalities").Any(i => i.GetString() == "image"))).ToArray();
        }
        var skills = await Rpc.Request("skills/list", new JsonObject
        {
            ["cwds"] = new JsonArray(AgentProcess.RealPath(repository))
        });
        var notes = Json.Arr(skills, "data")
            .SelectMany(entry => Json.Arr(entry, "skills"))
            .Where(skill => Json.Bool(skill, "enabled"))
            .Select(skill =>
            {
                // Recorded here so that Input can send the path of a skill the user picks; a
                // missing path is stored as an empty string.
                skillPaths[Json.Str(skill, "name")] = Json.Str(skill, "path") ?? "";
                return new SkillInfo(Json.Str(skill, "name"),
                    Json.Str(skill, "name"),
                    Json.Str(skill, "shortDescription") ?? Json.Str(skill, "description"));
            }).ToArray();

        Choice choice;
        lock (gate)
        {
            choice = sessionId is not null && threads.TryGetValue(sessionId, out var thread)
                ? thread.Choice : next;
        }
        // The config's effort is used only when no effort was chosen. For example, the choice
        // (null, high) with config model m1 becomes (m1, high).
        if (choice.Model is null)
        {
            // Without a choice a new thread gets the model of the user's config.toml, not the catalog default.
            var config = Json.Obj(await Rpc.Request("config/read", new JsonObject
            {
                ["cwd"] = AgentProcess.RealPath(repository)
            }), "config");
            choice = new Choice(Json.Str(config, "model"), choice.Effort ?? Json.Str(config, "model_reasoning_effort"));
        }
        // Falls back to the model flagged default and then to the first model. With an empty list
        // the model is null, so there is no effort option and images are assumed supported.
        var model = models.FirstOrDefault(m => m.Id == choice.Model)
            ?? models.FirstOrDefault(m => m.Default) ?? models.FirstOrDefault();
        var options = new List<ConfigOption>
        {
            new("model", "Model", "model", model?.Id, models.Select(m => new OptionChoice(m.Id, m.Name)).ToArray())
        };
        // The shown effort falls back to the model's default when none was chosen.
        if (model is { Efforts.Length: > 0 })
            options.Add(new ConfigOption("effort", "Effort", "thought_level",
                choice.Effort ?? model.DefaultEffort,
                model.Efforts.Select(OptionChoice.Effort).ToArray()));
        return new AgentCatalog(options, Array.Empty<CommandInfo>(), notes, model?.Images ?? true);
    }

    /// <summary>
    /// Updates the session's choice or, with a null sessionId, the choice for the next new thread;
    /// unknown option ids leave the choice unchanged.
    /// </summary>
    public Task SetOptionAsync(string repository, string sessionId, string optionId, string? value)
    {
        // Update the choice under the gate so a concurrent prompt sees either
        // the old or the new one.
        lock (gate)
        {
            var thread = sessionId is null ? null : threads.GetOrAdd(sessionId, _ => new Conversation());
            var current = thread?.Choice ?? next;
            var updated = optionId switch
            {
                "model" => current with { Model = value, Effort = null },
                "effort" => current with { Effort = value },
                _ => current
            };
            if (thread is null) next = updated;
            else thread.Choice = updated;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws before StartAsync and after Dispose.
    /// </summary>
    private JsonRpc Rpc => rpc ?? throw new InvalidOperationException("Codex is not running.");

    /// <summary>
    /// For example, edits as a turn policy gives approvalPolicy on-request and sandboxPolicy type
    /// workspaceWrite. Any unlisted mode, ask among them, gets untrusted approvals and a read-only
    /// sandbox, and plan never asks for approval.
    /// </summary>
    private static JsonObject Policy(string mode, bool forThread)
    {
        var (approval, sandbox, type) = mode switch
        {
            "edits" => ("on-request", "workspace-write", "workspaceWrite"),
            "all" => ("on-request", "danger-full-access", "dangerFullAccess"),
            "plan" => ("never", "read-only", "readOnly"),
            _ => ("untrusted", "read-only", "readOnly")
        };
        var result = new JsonObject
        {
            ["approvalPolicy"] = approval,
            ["approvalsReviewer"] = "user"
        };
        // thread/start takes the kebab-case sandbox string, while turns take a sandboxPolicy
        // object with a camelCase type.
        if (forThread) result["sandbox"] = sandbox;
        else result["sandboxPolicy"] = new JsonObject { ["type"] = type };
        return result;
    }

    /// <summary>
    /// The tagged text always comes first, followed by file mentions, images and an optional skill
    /// item.
    /// </summary>
    private JsonArray Input(AgentPrompt prompt, string repository)
    {
        var input = new JsonArray
        {
            new JsonObject { ["type"] = "text", ["text"] = prompt.Tagged(), ["text_elements"] = new JsonArray() }
        };
        foreach (var file in prompt.Files)
            input.Add(new JsonObject { ["type"] = "mention", ["name"] = Path.GetFileName(file), ["path"] = file });
        // MimeType image/png with data AAA becomes data:image/png;base64,AAA, the form Item parses
        // back from replayed user messages.
        foreach (var image in prompt.Images)
            input.Add(new JsonObject { ["type"] = "image", ["url"] = "data:" + image.MimeType + ";base64," + image.Data });
        // A skill is invoked with a native skill item.
        if (prompt.Skill is { } skill)
            input.Add(new JsonObject
            {
                ["type"] = "skill",
                ["name"] = skill,
                ["path"] = skillPaths.GetValueOrDefault(skill, "")
            });
        return input;
    }

    private void Handle(string method, JsonElement p)
    {
        // Checked first because its parameters carry a thread object rather than a threadId.
        if (method == "thread/started")
        {
            // A spawned subagent names its parent thread in its source.
            var startedThread = Json.Obj(p, "thread");
            if (Json.Str(startedThread, "id") is { } childId &&
                Json.Str(Json.Obj(Json.Obj(Json.Obj(startedThread, "source"), "subagent"),
                    "thread_spawn"), "parent_thread_id") is { } parentId)
            {
                // The parent is recorded before subscribing, so events the child's load produces
                // are buffered until an item links the child to a tool call.
                childRoots[childId] = parentId;
                SubscribeChild(childId);
            }
            return;
        }

        var sid = Json.Str(p, "threadId");
        // Other notifications without a threadId are dropped.
        if (sid is null) return;
        var thread = threads.GetOrAdd(sid, _ => new Conversation());
        switch (method)
        {
            case "turn/started":
                thread.Turn = Json.Str(Json.Obj(p, "turn"), "id");
                break;
            case "turn/completed":
                End(sid, thread, Json.Obj(p, "turn"));
                break;
            case "item/agentMessage/delta":
                Emit(thread, new TextDelta(sid, Json.Str(p, "delta") ?? ""));
                break;
            case "item/reasoning/summaryTextDelta":
            case "item/reasoning/textDelta":
                Emit(thread, new ReasoningDelta(sid, Json.Str(p, "delta") ?? ""));
                break;
            case "item/started":
            case "item/completed":
                // live is true because these come from the running stream; Replay passes false for
                // stored history.
                Item(sid, thread, Json.Obj(p, "item"), Json.Str(p, "turnId"),
                    true, method == "item/completed");
                break;
            // Server statuses are mapped to Completed, InProgress or Pending, with any other
            // status treated as Pending.
            case "turn/plan/updated":
                Emit(thread, new PlanUpdate(sid, Json.Arr(p, "plan").Select(s =>
                    (Json.Str(s, "status") switch { "completed" => "Completed", "inProgress" => "InProgress", _ => "Pending" },
                     Json.Str(s, "step") ?? "")).ToArray()));
                break;
            case "thread/tokenUsage/updated":
                var usage = Json.Obj(p, "tokenUsage");
                // Total is cumulative for the thread; a report without modelContextWindow keeps
                // the last known window.
                thread.Total = Tokens(Json.Obj(usage, "total"));
                thread.Window = Json.Num(usage, "modelContextWindow") ?? thread.Window;
                var lastTurn = Json.Obj(usage, "last");
                // Context usage is the last request's input plus output, for example 12000 plus
                // 800 gives 12800 against the window.
                Emit(thread, new ContextUsage(sid,
                    Json.Num(lastTurn, "inputTokens").GetValueOrDefault() + Json.Num(lastTurn, "outputTokens").GetValueOrDefault(),
                    thread.Window));
                break;
            case "thread/name/updated":
                // The name can change after creation; this keeps the card current.
                if (Json.Str(p, "threadName") is { } newName)
                    Emit(thread, new Renamed(sid, newName));
                break;
            // Only retried errors become notices here; a turn that ends with status failed is
            // reported by End.
            case "error":
                if (Json.Bool(p, "willRetry"))
                    Emit(thread, new Notice(sid, "Retrying after a provider error: " +
                        Json.Str(Json.Obj(p, "error"), "message")));
                break;
            case "thread/compacted":
                Emit(thread, new Notice(sid, "Compacted the conversation."));
                // Completes a compact-only prompt, which never recorded a turn; while a turn is
                // running the notice alone is emitted.
                if (thread.Turn is null) thread.Done?.TrySetResult(new TurnResult("end_turn"));
                break;
        }
    }

    /// <summary>
    /// Returns the JSON result for a server request, usually after waiting for the user's reply.
    /// </summary>
    private async Task<JsonNode> Ask(string method, JsonElement p)
    {
        // Answered at once with Unix seconds, without creating a waiting entry.
        if (method == "currentTime/read")
            return new JsonObject { ["currentTimeAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };

        var tid = Json.Str(p, "threadId") ?? "";
        var thread = threads.GetOrAdd(tid, _ => new Conversation());
        // The approval id, else the item id, else a fresh Guid, so a request that carries neither
        // still gets a unique key.
        var id = Json.Str(p, "approvalId") ?? Json.Str(p, "itemId") ?? Guid.NewGuid().ToString();
        var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the card is emitted, so a reply that arrives right away finds the
        // entry.
        waiting[id] = (tid, tcs);
        switch (method)
        {
            case "item/commandExecution/requestApproval":
                var actions = Json.Arr(p, "commandActions").ToArray();
                // Read, list and search actions all count as exploration and get the Read kind
                // here, whereas Item separates Read from Search.
                bool exploration = actions.Length > 0 && actions.All(a =>
                    Json.Str(a, "type") is "read" or "listFiles" or "search");
                // When availableDecisions is absent, a session-wide accept stays allowed.
                if (p.TryGetProperty("availableDecisions", out _) &&
                    !Json.Arr(p, "availableDecisions").Any(d =>
                        d.ValueKind == JsonValueKind.String && d.GetString() == "acceptForSession"))
                    onceOnly[id] = true;
                var commandText = Command(p, actions);
                Emit(thread, new PermissionAsked(tid, id, commandText,
                    exploration ? "Read" : "Execute",
                    (Json.Str(p, "reason") is { } reason ? reason + "\n" : "") + "$ " + commandText));
                break;
            case "item/fileChange/requestApproval":
                JsonElement change;
                // Relies on Item having cached the fileChange item under the same id from its
                // earlier item notification.
                lock (gate) thread.Items.TryGetValue(Json.Str(p, "itemId") ?? "", out change);
                var (title, files, changeText) = Change(change);
                // A single changed file uses its path as the card title; several files use
                // Change's Edit N files title.
                Emit(thread, new PermissionAsked(tid, id, files.Length == 1 ? files[0] : title,
                    "Edit", changeText));
                break;
            case "item/tool/requestUserInput":
                // Questions with options become choice fields and the rest text fields; each
                // option's label serves as both its value and its label.
                Emit(thread, new QuestionAsked(tid, id, null,
                    Json.Arr(p, "questions").Select(q => new QuestionField(Json.Str(q, "id"), Json.Str(q, "header"),
                        Json.Str(q, "question"), Json.Arr(q, "options").Any() ? "choice" : "text",
                        Json.Arr(q, "options").Select(o => new QuestionOption(Json.Str(o, "label") ?? "",
                            Json.Str(o, "label") ?? "",
                            Json.Str(o, "description"))).ToArray(),
                        Json.Bool(q, "isOther"), true)).ToArray()));
                break;
            default:
                // Unsupported methods remove their entry before throwing, so no card or reply is
                // left pending.
                waiting.TryRemove(id, out _);
                throw new NotSupportedException("brireVik does not answer " + method + ".");
        }
        try
        {
            return await tcs.Task;
        }
        finally
        {
            // Only the path that removes the entry emits RequestClosed. A Reply method removes it
            // first, so a reply does not produce RequestClosed here, while a cancel does.
            if (waiting.TryRemove(id, out _))
                Emit(thread, new RequestClosed(tid, id));
        }
    }

    /// <summary>
    /// Reports the turn's usage, maps its status to a TurnResult, closes dangling tool calls and
    /// the parent's subagent card, and completes the prompt last.
    /// </summary>
    private void End(string tid, Conversation thread, JsonElement turn)
    {
        // The turn's delta is exactly this prompt's usage: Codex already sums
        // the whole turn in one place.
        var delta = new TokenUsage(thread.Total.Input - thread.AtStart.Input,
            thread.Total.Output - thread.AtStart.Output,
            thread.Total.Reasoning - thread.AtStart.Reasoning,
            thread.Total.CacheRead - thread.AtStart.CacheRead, 0);
        // For example, input going from 1000 to 1500 and output from 200 to 350 gives a delta of
        // 500 input and 150 output; a delta with no positive total is not reported.
        if (delta.Total > 0) Emit(thread, new TurnUsage(tid, delta));

        // Cleared before the result is published, so CancelAsync and SteerAsync see no running
        // turn once the prompt returns.
        thread.Turn = null;
        var result = Json.Str(turn, "status") switch
        {
            "interrupted" => new TurnResult("cancelled"),
            "failed" => new TurnResult("error", Json.Str(Json.Obj(turn, "error"), "message")
                ?? "The turn failed."),
            _ => new TurnResult("end_turn")
        };
        // Codex does not complete the tool calls an interrupted turn leaves open.
        foreach (var open in thread.Running.ToArray())
            Emit(thread, new ToolCall(tid, open, null, null, "Failed"));
        // For a subagent thread, the parent's call is closed as Completed on end_turn and as
        // Failed otherwise.
        if (children.TryGetValue(tid, out var link))
            Emit(threads.GetOrAdd(link.Parent, _ => new Conversation()),
                new ToolCall(link.Parent, link.Id, null, "Think",
                    result.Stop == "end_turn" ? "Completed" : "Failed"));
        thread.Done?.TrySetResult(result);
    }

    /// <summary>
    /// Translates one thread item into events. live is true for streamed items and false for
    /// replayed ones, and done is true for completed items.
    /// </summary>
    private void Item(string tid, Conversation thread, JsonElement item,
        string? turn, bool live, bool done)
    {
        var id = Json.Str(item, "id");
        if (id is null) return;
        // Completed items with status failed or declined become Failed, other completed items
        // Completed, and started items InProgress.
        var state = done ? Json.Str(item, "status") is "failed" or "declined" ? "Failed" : "Completed"
            : "InProgress";
        switch (Json.Str(item, "type"))
        {
            case "userMessage":
                // This mapping lets RewindAsync find a message's turn and is never removed, so a
                // redo can still use it.
                if (turn is not null) lock (gate) thread.TurnOf[id] = turn;
                var content = Json.Arr(item, "content").ToArray();
                var text = string.Join("\n", content.Where(c => Json.Str(c, "type") == "text")
                    .Select(c => Json.Str(c, "text")));
                // Live user messages are already shown by the client, so they only confirm
                // acceptance; their completion emits nothing.
                if (live && !done) { Emit(thread, new PromptAccepted(tid, id)); break; }
                if (live) break;
                if (id == thread.RevertMessage)
                {
                    // This turn never happened; the rewind edited its prompt.
                    Emit(thread, new Rewound(tid, id, text));
                    // Thrown only during replay, where live is false; Replay catches it, so
                    // history stops just before the rewound message.
                    throw new OperationCanceledException();
                }
                var images = content.Where(c => Json.Str(c, "type") == "image" &&
                        (Json.Str(c, "url") ?? "").StartsWith("data:", StringComparison.Ordinal))
                    .Select(c =>
                    {
                        var url = Json.Str(c, "url") ?? "";
                        var comma = url.IndexOf(',');
                        // For example, data:image/png;base64,AAA gives mime type image/png and
                        // data AAA.
                        return new AgentImage(url[5..url.IndexOf(';')], url[(comma + 1)..], "image");
                    }).ToArray();
                Emit(thread, new UserMessage(tid, id, text, images,
                    content.Where(c => Json.Str(c, "type") == "mention")
                           .Select(c => Json.Str(c, "path") ?? "").ToArray()));
                break;
            case "agentMessage":
                // Without a separator the next stream would append directly to
                // the previous word.
                if (!done && thread.Last == "text") Emit(thread, new TextDelta(tid, "\n\n"));
                // Live text arrives through deltas, so only the separator is emitted here.
                if (live) break;
                // A replayed item delivers the whole block; the deltas only
                // exist for live turns.
                Emit(thread, new TextDelta(tid, (thread.Last == "text" ? "\n\n" : "") +
                    Json.Str(item, "text")));
                break;
            case "plan":
                // Only a completed plan item with non-empty text proposes a plan.
                if (!done || Json.Str(item, "text") is not { Length: > 0 } plan) break;
                Emit(thread, new PlanProposed(tid, plan));
                break;
            case "reasoning":
                if (live) break;
                // A replayed thread has no deltas; the item carries the reasoning.
                var reasoning = string.Join("\n\n", Json.Arr(item, "summary")
                    .Concat(Json.Arr(item, "content")).Select(t => t.GetString()));
                if (reasoning.Length > 0) Emit(thread, new ReasoningDelta(tid, reasoning));
                break;
            case "commandExecution":
                // Command actions are Codex's own classification: pure file
                // listing and searching is exploration, not a generic shell run.
                var actions = Json.Arr(item, "commandActions").ToArray();
                // All actions of type read give Read, all list or search actions give Search, and
                // anything else, an empty action list included, gives Execute.
                var kind = actions.Length > 0 && actions.All(a => Json.Str(a, "type") == "read")
                    ? "Read"
                    : actions.Length > 0 && actions.All(a =>
                        Json.Str(a, "type") is "listFiles" or "search") ? "Search" : "Execute";
                var title = kind == "Read"
                    ? "Read " + string.Join(", ", actions.Select(a => Json.Str(a, "name")))
                    : Command(item, actions);
                // The body shows the unwrapped command and the output with trailing whitespace
                // trimmed; action paths become the card's files.
                Emit(thread, new ToolCall(tid, id, title, kind, state, "$ " + Command(item, actions) +
                    (Json.Str(item, "aggregatedOutput") is { Length: > 0 } output ? "\n" + output.TrimEnd() : ""),
                    actions.Select(a => Json.Str(a, "path")).OfType<string>().ToArray()));
                break;
            case "fileChange":
                // Keep the item so its approval card can name the changed files.
                lock (gate) thread.Items[id] = item.Clone();
                var (changeTitle, files, changeText) = Change(item);
                Emit(thread, new ToolCall(tid, id, changeTitle, "Edit", state, changeText, files));
                break;
            case "mcpToolCall":
                // The server and tool name are the context; an error message
                // belongs behind the expander, like every other tool output.
                Emit(thread, new ToolCall(tid, id, ToolPreview.Mcp(Json.Str(item, "server") ?? "mcp",
                    Json.Str(item, "tool") ?? "tool"), "Other", state,
                    Json.Str(Json.Obj(item, "error"), "message")));
                break;
            case "webSearch":
                Emit(thread, new ToolCall(tid, id, "Search the web for " + Json.Str(item, "query"),
                    "Fetch", state));
                break;
            case "collabAgentToolCall":
                // Receivers other than the calling thread itself are linked before the card is
                // emitted.
                foreach (var child in Json.Arr(item, "receiverThreadIds")
                         .Select(r => r.GetString()).OfType<string>().Where(r => r != tid))
                {
                    childRoots[child] = tid;
                    children.TryAdd(child, (tid, id));
                }
                Emit(thread, new ToolCall(tid, id, Json.Str(item, "prompt") is { } p
                    ? p.Split('\n')[0]
                    : Json.Str(item, "tool") switch
                    {
                        "wait" => "Wait for subagents",
                        "sendInput" => "Send to subagent",
                        "closeAgent" => "Close subagent",
                        _ => "Subagent"
                    }, "Think", state, Json.Str(item, "prompt")));
                // Early events are flushed after the link exists, so Emit moves them onto the root
                // conversation under this call.
                foreach (var child in Json.Arr(item, "receiverThreadIds")
                         .Select(r => r.GetString()).OfType<string>().Where(r => r != tid))
                {
                    AgentEvent[] early;
                    lock (gate)
                        early = earlyChildEvents.Remove(child, out var pending) ? pending.ToArray() : [];
                    var childThread = threads.GetOrAdd(child, _ => new Conversation());
                    foreach (var e in early) Emit(childThread, e);
                    SubscribeChild(child);
                }
                break;
            // Repeated activity items for one child all reuse the call id from the first link. For
            // example, with child T first linked from item a1, a later item a2 still updates card
            // a1.
            case "subAgentActivity":
                var childId = id;
                var spawnedId = Json.Str(item, "agentThreadId");
                if (spawnedId is not null && spawnedId != tid)
                {
                    childRoots[spawnedId] = tid;
                    children.TryAdd(spawnedId, (tid, id));
                    childId = children[spawnedId].Id;
                }
                Emit(thread, new ToolCall(tid, childId,
                    "Subagent " + Json.Str(item, "agentPath"),
                    "Think", Json.Str(item, "kind") switch
                    {
                        "completed" => "Completed",
                        "interrupted" => "Failed",
                        _ => "InProgress"
                    }, Json.Str(item, "agentPath")));
                // Activity that names no other thread only updates the card.
                if (spawnedId is null || spawnedId == tid) break;
                AgentEvent[] spawnedEarly;
                lock (gate)
                    spawnedEarly = earlyChildEvents.Remove(spawnedId, out var spawnedPending)
                        ? spawnedPending.ToArray() : [];
                var spawnedThread = threads.GetOrAdd(spawnedId, _ => new Conversation());
                foreach (var e in spawnedEarly) Emit(spawnedThread, e);
                SubscribeChild(spawnedId);
                break;
            case "contextCompaction":
                // Codex reports a live compaction with this item alone (thread/compacted is deprecated).
                if (done) Emit(thread, new Notice(tid, "Compacted the conversation."));
                break;
        }
    }

    /// <summary>
    /// Resetting Last keeps the first replayed answer from getting a leading separator. Every item
    /// is treated as completed and not live.
    /// </summary>
    private void Replay(string sid, Conversation thread, List<JsonElement> turns)
    {
        thread.Last = null;
        try
        {
            foreach (var turn in turns)
                foreach (var item in Json.Arr(turn, "items"))
                    Item(sid, thread, item, Json.Str(turn, "id"), false, true);
        }
        catch (OperationCanceledException) { } // rewound; history is already presented
    }

    /// <summary>
    /// Child events go to the root conversation, or into a buffer while the child is unlinked; the
    /// root's own events also update Running and Last.
    /// </summary>
    private void Emit(Conversation thread, AgentEvent e)
    {
        if (children.TryGetValue(e.SessionId, out var link))
        {
            var root = link.Parent;
            // Follows parent links up to 10 hops. For example, G under C under S yields root S,
            // with Parent set to G's call id in C.
            for (var hop = 0; hop < 10 && children.TryGetValue(root, out var parentLink); hop++)
                root = parentLink.Parent;
            e = e switch
            {
                ToolCall call => call with { SessionId = root, Parent = link.Id },
                PermissionAsked asked => asked with { SessionId = root },
                QuestionAsked asked => asked with { SessionId = root },
                RequestClosed closed => closed with { SessionId = root },
                _ => null
            };
            if (e is not null) Event?.Invoke(e);
            return;
        }
        if (childRoots.ContainsKey(e.SessionId))
        {
            if (e is ToolCall or PermissionAsked or QuestionAsked or RequestClosed)
            {
                lock (gate)
                {
                    if (!earlyChildEvents.TryGetValue(e.SessionId, out var pending))
                        earlyChildEvents[e.SessionId] = pending = new List<AgentEvent>();
                    // Each child buffers at most 200 events; later ones are lost.
                    if (pending.Count < 200) pending.Add(e);
                }
            }
            return;
        }
        // Only InProgress calls are added; a call in any other status is removed, whether or not
        // it was added.
        if (e is ToolCall { Status: "InProgress" } started) thread.Running.Add(started.CallId);
        else if (e is ToolCall ended) thread.Running.Remove(ended.CallId);
        // A user message starts a new block: no separator before the answer.
        if (e is TextDelta or ReasoningDelta or ToolCall or UserMessage or PromptAccepted)
            thread.Last = e switch { TextDelta => "text", ReasoningDelta => "reasoning", _ => null };
        Event?.Invoke(e);
    }

    /// <summary>
    /// Loads each child thread once in the background, which resumes it and replays its turns
    /// through Item so its tool calls reach the root conversation.
    /// </summary>
    private void SubscribeChild(string id)
    {
        // Before StartAsync this returns without marking the id, so a later call can still
        // subscribe; a failed load, by contrast, stays marked and is not retried.
        if (rpc is null || !childSubscriptions.TryAdd(id, true)) return;
        _ = Task.Run(async () =>
        {
            try { await LoadAsync("", id); }
            catch (Exception ex) { log($"subagent {id}: {ex.Message}"); }
        });
    }

    private static string Command(JsonElement source, JsonElement[] actions)
    {
        // When every action carries its own command, they are joined with && and the wrapped
        // command is ignored.
        if (actions.Length > 0 && actions.All(a => Json.Str(a, "command") is not null))
            return string.Join(" && ", actions.Select(a => Json.Str(a, "command")));

        // ThreadItem.command is the wrapped shell command (/bin/zsh -lc …), so unwrap it
        // for display.
        var wrapped = Json.Str(source, "command") ?? "";
        // The shell wrapper is recognised by one token followed by -lc or -c and a single-quoted
        // script; anything else is shown as is.
        var match = Regex.Match(wrapped, @"^\S+ -l?c '(.*)'$",
            RegexOptions.Singleline);
        // For example, /bin/zsh -lc 'echo '\''hi'\''' becomes echo 'hi'.
        return match.Success ? match.Groups[1].Value.Replace(@"'\''", "'") : wrapped;
    }

    /// <summary>
    /// One change gives a title such as Write a.txt; several give Edit N files with a --- name
    /// header before each diff, and an empty diff text gives null output.
    /// </summary>
    private static (string Title, string[] Files, string? Output) Change(JsonElement item)
    {
        var changes = Json.Arr(item, "changes").ToArray();
        var files = changes.Select(c => Json.Str(c, "path") ?? "").ToArray();
        var title = files.Length == 1 ? Verb(changes[0]) + " " + Path.GetFileName(files[0])
            : $"Edit {files.Length} files";
        var output = string.Join("\n", changes.Select(c =>
            (changes.Length > 1 ? "--- " + Path.GetFileName(Json.Str(c, "path")) + "\n" : "") +
            Json.Str(c, "diff")?.TrimEnd()));
        return (title, files, output.Length > 0 ? output : null);
    }

    /// <summary>
    /// The change kind's type maps add to Write, delete to Delete and anything else to Edit.
    /// </summary>
    private static string Verb(JsonElement change) => Json.Str(Json.Obj(change, "kind"), "type") switch
    {
        "add" => "Write",
        "delete" => "Delete",
        _ => "Edit"
    };

    /// <summary>
    /// Cached tokens are taken out of input, for example 1000 input with 600 cached gives Input 400
    /// and CacheRead 600; missing counts read as zero.
    /// </summary>
    private static TokenUsage Tokens(JsonElement t) => new(
        Json.Num(t, "inputTokens").GetValueOrDefault() - Json.Num(t, "cachedInputTokens").GetValueOrDefault(),
        Json.Num(t, "outputTokens").GetValueOrDefault(), Json.Num(t, "reasoningOutputTokens").GetValueOrDefault(),
        Json.Num(t, "cachedInputTokens").GetValueOrDefault(), 0);

    /// <summary>
    /// A null member means the server's default is used.
    /// </summary>
    private sealed record Choice(string? Model, string? Effort);
    private sealed record Model(string Id, string Name, string[] Efforts,
        string? DefaultEffort, bool Default, bool Images);
    /// <summary>
    /// Per-thread state shared by the request methods, Handle, Ask and Emit.
    /// </summary>
    private sealed class Conversation
    {
        public Choice Choice = new(null, null);
        public bool Open; // started or resumed by the running app-server
        /// <summary>
        /// The running turn's id, null between turns; SteerAsync and CancelAsync require it.
        /// </summary>
        public string? Turn;
        public string? RevertTurn; // staged rewind, applied with the next prompt
        /// <summary>
        /// The message whose replay raises the rewind cancellation in Item.
        /// </summary>
        public string? RevertMessage;
        /// <summary>
        /// User message id to the turn that carried it.
        /// </summary>
        public readonly Dictionary<string, string> TurnOf = new();
        /// <summary>
        /// fileChange items by id, read by Ask to describe file edit approvals.
        /// </summary>
        public readonly Dictionary<string, JsonElement> Items = new();
        /// <summary>
        /// text, reasoning or null, used to decide whether a new answer block needs a blank-line
        /// separator.
        /// </summary>
        public string? Last;
        public readonly HashSet<string> Running = new(); // tool calls started and not ended
        /// <summary>
        /// Cumulative usage from the latest tokenUsage notification.
        /// </summary>
        public TokenUsage Total = new(0, 0, 0, 0, 0);
        public TokenUsage AtStart = new(0, 0, 0, 0, 0);
        /// <summary>
        /// Completion for the prompt awaiting this thread's current turn.
        /// </summary>
        public TaskCompletionSource<TurnResult>? Done;
        public double? Window;
    }

    /// <summary>
    /// Rpc throws afterwards until StartAsync launches a new process.
    /// </summary>
    public void Dispose()
    {
        lines?.Dispose();
        lines = null;
        rpc = null;
    }
}
