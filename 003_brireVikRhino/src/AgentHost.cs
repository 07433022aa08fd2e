/*
 * Runs one conversation with a coding agent per host object, and a static registry of hosts lets
 * several conversations run side by side while the Rhino panel shows the current one. Panel calls
 * change state under the per-host lock. Slow work goes to Run, which runs one operation at a time
 * and then sends the next queued prompt, or to Background, which runs calls alongside it. Harness
 * events arrive in OnEvent, which updates the transcript, permission and question cards, plan and
 * usage. Every change ends in Changed, which schedules a debounced panel refresh that later reads
 * Snapshot. Repository checkpoints taken before each prompt back the rewind, keep and revert
 * actions.
 */
using Eto.Drawing;
using global::Rhino;
using global::Rhino.UI;
using brireVik.Agents;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace brireVik.Rhino;

// Rhino holds the conversation: the agent process exits when its stream closes, so moving between
// Rhino windows must not end the work.
internal sealed class AgentHost
{
    /// <summary>
    /// Guards hosts and current together. Every use releases it before any host's own gate is
    /// taken, so the registry lock and a host lock are never nested.
    /// </summary>
    private static readonly object hostsGate = new();
    /// <summary>
    /// Hosts in activation order: Activate moves a host to the end, so the LastOrDefault lookups
    /// elsewhere pick the most recently used match.
    /// </summary>
    private static readonly List<AgentHost> hosts = [];
    public static AgentHost Current
    {
        get
        {
            // The first read creates and registers a host, so the panel always has one to draw.
            lock (hostsGate)
            {
                if (current is null)
                {
                    current = new AgentHost();
                    hosts.Add(current);
                }
                return current;
            }
        }
    }

    public static void Shutdown()
    {
        // The registry is copied and emptied under the lock, and each host is stopped outside it,
        // so harness disposal never runs while the registry lock is held.
        AgentHost[] open;
        lock (hostsGate)
        {
            open = [.. hosts];
            hosts.Clear();
            current = null;
        }
        foreach (var host in open) host.Stop();
    }

    /// <summary>
    /// Returns a copy, so callers can then take each host's own lock without holding the registry
    /// lock.
    /// </summary>
    private static AgentHost[] OpenHosts() { lock (hostsGate) return [.. hosts]; }
    private static AgentHost? current;

    /// <summary>
    /// Caps that bound memory and what Snapshot sends: transcript items, characters per text and
    /// per tool detail, remembered pictures, listed conversations, pending attachments, base64
    /// characters per image, listed project files and message-keyed checkpoints.
    /// </summary>
    private const int MaxItems = 200;
    private const int MaxText = 12000;
    private const int MaxDetail = 4000;
    private const int MaxPictures = 48;
    private const int MaxConversations = 50;
    private const int MaxAttachments = 8;
    /// <summary>
    /// 8388608 base64 characters decode to at most 6291456 bytes, which is the 6 MB the attach
    /// error names.
    /// </summary>
    private const int MaxImageBase64 = 8388608;
    private const int MaxFiles = 3000;
    private const int MaxCheckpoints = 10;

    /// <summary>
    /// Identifies this host in the registry and in log lines. Prefixed with "local:", it is also
    /// the conversation id of a tab that has no agent session yet.
    /// </summary>
    private readonly string viewId = Guid.NewGuid().ToString("N");
    private readonly object gate = new();
    /// <summary>
    /// Taken by Run, so only one start, prompt, load or rewind runs at a time for this host.
    /// </summary>
    private readonly SemaphoreSlim work = new(1, 1);
    private readonly List<Item> items = [];
    /// <summary>
    /// Maps an attachment or image id to a data URL, so Picture can return the image later;
    /// Remember keeps only the newest MaxPictures.
    /// </summary>
    private readonly Dictionary<int, string> pictures = [];
    private readonly List<Attachment> attachments = [];
    /// <summary>
    /// Prompts typed while a turn is starting or running. Run sends one when its operation ends,
    /// and SteerPending pushes steered ones into the running turn.
    /// </summary>
    private readonly List<Queued> queue = [];
    /// <summary>
    /// Keys are "item:" plus a local item id until the agent confirms the prompt, then the agent's
    /// message id.
    /// </summary>
    private readonly OrderedDictionary<string, RepositoryCheckpoint> checkpoints = []; // oldest first: pruning keeps the newest
    /// <summary>
    /// Holds no options, commands or skills until RefreshCatalog loads the harness's catalog.
    /// </summary>
    private AgentCatalog catalog = new([], [], [], true, true, true);
    /// <summary>
    /// The repository the tab is bound to, set by Connect before any session exists; sessionCwd is
    /// where the harness session actually runs.
    /// </summary>
    private string? repositoryKey;
    /// <summary>
    /// Option values copied from the tab that opened this one. EnsureStarted applies the ones the
    /// new catalog accepts once, then clears them.
    /// </summary>
    private (string Id, string Value)[] initialOptions = [];
    /// <summary>
    /// status moves through idle, starting, working, ready, error and missing. mode is one of ask,
    /// edits, plan or all, as SetMode checks.
    /// </summary>
    private string status = "idle", mode = "ask";
    /// <summary>
    /// Null until EnsureStarted creates it, and null again after Stop.
    /// </summary>
    private IAgentHarness? harness;
    private AgentInfo? info;
    private string? error;
    private string? sessionId, sessionCwd;
    private Conversation[] conversations = [];
    private (string Status, string Content)[] plan = [];
    /// <summary>
    /// Starts on the agent id that the last Activate saved to settings.
    /// </summary>
    private string agentId = Harnesses.Get(RhinoDockPlugin.Instance?.Settings.GetString("AgentId", Harnesses.DefaultId)).Id;
    /// <summary>
    /// Maps a harness id to the value found by Harnesses.Installed during Connect; Snapshot reports
    /// a harness as installed when its value is not null.
    /// </summary>
    private Dictionary<string, string> installed = [];
    // Running, unread, favourites and cache belong to brireVik and survive restarts.
    private bool unread;
    /// <summary>
    /// Each key is an agent id, a colon and a model value. The set is stored in Rhino settings, so
    /// all hosts share it.
    /// </summary>
    private readonly HashSet<string> favorites = ReadFavorites();
    private string? title;
    /// <summary>
    /// Permission requests and questions waiting behind the visible card, in arrival order.
    /// </summary>
    private readonly List<PermissionAsked> permissions = [];
    private readonly List<QuestionAsked> questions = [];
    private PermissionAsked? permission;
    private QuestionAsked? question;
    /// <summary>
    /// The agent's report of the last rewind. It stays until the next prompt clears it, and
    /// UndoRewind requires it.
    /// </summary>
    private Rewound? rewound;
    /// <summary>
    /// Repository state captured just before a rewind, which UndoRewind restores.
    /// </summary>
    private RepositoryCheckpoint? redo;
    private string[] files = [];          // current Git project files, captured on demand
    private bool filesWanted;
    private IReadOnlyList<FileChange> changes = [];
    // The baseline is the checkpoint the user wants to keep or undo toward: kept changes replace it; new turns are compared to it.
    private RepositoryCheckpoint? baseline;
    /// <summary>
    /// changesDirty asks the RefreshChanges worker for another compare; catalogQueued folds a burst
    /// of catalog events into one refresh.
    /// </summary>
    private bool changesDirty, catalogQueued;
    /// <summary>
    /// 1 while a RefreshChanges worker runs. Interlocked swaps on it ensure a single worker.
    /// </summary>
    private int changesRunning;
    /// <summary>
    /// Static, so item, attachment and picture ids are unique across all hosts, which lets Picture
    /// search any host.
    /// </summary>
    private static int nextId;
    private object? usage;                 // last context-window report, with any money value the agent sent
    private TokenUsage? turn;              // New tokens of the most recent completed turn
    private double? elapsedMs;             // Wall time of the most recent completed turn
    private string? turnStop;              // end_turn, cancelled, refusal or error
    private bool filesRestored;            // The last rewind reverted files, so files no longer mirror the transcript
    private bool refreshQueued;
    private bool disposed;
    private int stops;                     // Stop calls so far: an operation stopped under way leaves the status to the next start

    /// <summary>
    /// When a factory is given, EnsureStarted uses it instead of searching for an executable.
    /// </summary>
    internal AgentHost(Func<string, IAgentHarness>? factory = null) => this.factory = factory;
    private readonly Func<string, IAgentHarness>? factory;

    // Makes this host the current one and clears its unread mark.
    private void Activate()
    {
        // Removing and re-adding moves this host to the end of the list, whether or not it was
        // registered before.
        lock (hostsGate)
        {
            hosts.Remove(this);
            hosts.Add(this);
            current = this;
        }
        lock (gate)
        {
            // Favourites are re-read to pick up toggles saved by other hosts.
            unread = false;
            favorites.Clear();
            favorites.UnionWith(ReadFavorites());
        }
        // Saving the agent id makes hosts created later start on this agent.
        RhinoDockPlugin.Instance?.Settings.SetString("AgentId", agentId);
        Changed();
    }

    // Blank or old-tab click: start a new conversation while leaving every other running or unread agent untouched.
    private AgentHost OpenConversation(string repository, string? id = null)
    {
        // A different agent starts in ask mode with no carried options, because option ids and
        // values belong to one harness. The same agent keeps this tab's mode and every current
        // option except mode, which SetMode handles.
        AgentHost host;
        // The installed map is the same dictionary object until the new host's Connect assigns a
        // freshly detected one.
        lock (gate)
            host = new AgentHost(factory)
            {
                agentId = id ?? agentId,
                repositoryKey = repository,
                installed = installed,
                mode = id is null ? mode : "ask",
                initialOptions = id is null ? [.. catalog.Options.Where(o => o.Current is not null && o.Id != "mode").Select(o => (o.Id, o.Current!))] : []
            };
        host.Activate();
        return host;
    }

    // A path relative to the session folder, trying both the literal and the file-system path:
    // AgentProcess.RealPath resolves symlinks, so harnesses can report a path whose string form
    // differs from the one on the tab.
    private string? Relative(string path)
    {
        // Example: with sessionCwd C:\repo, the path C:\repo\src\a.cs gives src\a.cs.
        // C:\other\b.cs gives ..\other\b.cs, and a path on another drive comes back fully
        // qualified. Both are rejected, so the caller keeps the absolute title.
        var root = sessionCwd;
        // Relative input and a host without a session both give null.
        if (root is null || !Path.IsPathFullyQualified(path)) return null;

        foreach (var candidate in new[] { root, AgentProcess.RealPath(root) })
        {
            var r = Path.GetRelativePath(candidate, path);
            if (!r.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathFullyQualified(r)) return r;
        }
        return null;
    }

    /// <summary>
    /// A title from the agent or the stored list wins; otherwise one is derived from the first user
    /// item.
    /// </summary>
    private string? ShownTitle() => title ?? AgentPrompt.Title(items.FirstOrDefault(i => i.Kind == "user")?.Text);
    /// <summary>
    /// Checked in order: a pending card gives input, then starting or working gives running, then a
    /// failure gives error, then an unread finished turn gives done. A read, idle host gives null,
    /// so no badge is shown.
    /// </summary>
    private string? ActivityStatus() => permission is not null || question is not null ? "input" : status is "working" or "starting" ? "running" : status is "error" or "missing" || turnStop == "error" ? "error" : unread ? "done" : null;
    // Registry data other hosts may read while this one works.
    private OpenView View()
    {
        // Takes only this host's lock. Snapshot gathers views of all hosts before locking its own,
        // so two host locks are never held together.
        lock (gate) return new OpenView(viewId, agentId, repositoryKey ?? sessionCwd, sessionId, ShownTitle(), ActivityStatus());
    }

    private static HashSet<string> ReadFavorites()
    {
        // Missing or malformed settings give an empty set instead of failing the host's
        // construction.
        try { return JsonSerializer.Deserialize<HashSet<string>>(RhinoDockPlugin.Instance?.Settings.GetString("AgentFavorites", "[]") ?? "[]") ?? []; }
        catch (JsonException) { return []; }
    }

    public void Favorite(string value)
    {
        lock (gate)
        {
            // Only values offered by a model option can be favourited. The toggle is saved at
            // once, so other hosts see it on their next Activate.
            if (!catalog.Options.Any(o => o.Category == "model" && o.Choices.Any(c => c.Value == value))) return;
            var key = agentId + ":" + value;
            // Remove returns false when the key is absent, so one call either removes or adds.
            if (!favorites.Remove(key)) favorites.Add(key);
            RhinoDockPlugin.Instance?.Settings.SetString("AgentFavorites", JsonSerializer.Serialize(favorites));
        }
        Changed();
    }

    private static int NextId() => Interlocked.Increment(ref nextId);

    public string ViewId => viewId;

    private static string? PathFor(string id)
    {
        // Reads the setting "AgentPath." plus the id; for opencode, the default is the plain
        // AgentPath setting. An empty value becomes null, meaning no user path.
        var path = RhinoDockPlugin.Instance?.Settings.GetString("AgentPath." + id, id == "opencode" ? RhinoDockPlugin.Instance.Settings.GetString("AgentPath", "") : "");
        return path is { Length: > 0 } ? path : null;
    }

    private string? UserPath => PathFor(agentId);

    // The whole state the panel draws, read under one lock.
    public object Snapshot()
    {
        // Gathered before this host's lock is taken, for the reason given at View.
        OpenView[] views = [.. OpenHosts().Select(h => h.View())];
        lock (gate)
        {
            // Before a session exists, the bound repository groups this tab with the other open
            // tabs.
            var repository = repositoryKey ?? sessionCwd;
            var harnessInfo = Harnesses.Get(agentId);
            // Everything is copied into a new anonymous object while the lock is held, so the
            // panel never sees a half-applied event. Favourites drop their "agentId:" prefix: with
            // agentId a1, "a1:m1" becomes "m1". Conversations list the open tabs of this agent and
            // repository first, with "local:" ids for tabs without a session, then stored
            // conversations not already open. Harnesses without permission support report mode
            // all, and an item is restorable only once the agent has given it a message id.
            return new
            {
                id = viewId,
                status,
                error,
                agent = info is null ? null : (info.Name + " " + info.Version).Trim(),
                executable = info?.Executable,
                path = UserPath,
                repository,
                sessionId,
                title = ShownTitle(),
                usage,
                turn = new { input = turn?.Input, output = turn?.Output, cacheRead = turn?.CacheRead, cacheWrite = turn?.CacheWrite, reasoning = turn?.Reasoning, total = turn?.Total, elapsedMs },
                favorites = favorites.Where(f => f.StartsWith(agentId + ":", StringComparison.Ordinal)).Select(f => f[(agentId.Length + 1)..]).ToArray(),
                log = HostLog.Path,
                mode = harnessInfo.Features.Permissions ? mode : "all",
                images = catalog.Images,
                loadsConversations = catalog.LoadsConversations,
                agentId,
                agentName = harnessInfo.Name,
                features = harnessInfo.Features,
                harnesses = Harnesses.All.Select(h => new
                {
                    id = h.Id,
                    name = h.Name,
                    installed = installed.GetValueOrDefault(h.Id) is not null,
                    install = h.Install,
                    docs = h.Docs,
                    activity = views.Where(v => v.AgentId == h.Id && v.Repository == repository && v.Activity is not null).Select(v => v.Activity).ToArray()
                }).ToArray(),
                plan = plan.Select(entry => new { status = entry.Status, content = entry.Content }).ToArray(),
                items = items.Select(i => new
                {
                    id = i.Id,
                    kind = i.Kind,
                    text = i.Text,
                    title = i.Title,
                    toolKind = i.ToolKind,
                    status = i.Status,
                    detail = i.Detail,
                    files = i.Files,
                    chips = i.Chips,
                    images = i.Images,
                    toolCallId = i.ToolCallId,
                    parent = i.Parent,
                    elapsedMs = i.ElapsedMs,
                    restorable = i.MessageId is not null && harnessInfo.Features.Rewind
                }).ToArray(),
                conversations = views
                    .Where(v => v.AgentId == agentId && v.Repository == repository && (v.SessionId is not null || v.Activity is not null || v.Id == viewId))
                    .Select(v => new { id = v.SessionId ?? "local:" + v.Id, title = v.Title, updatedAt = (string?)null, activity = v.Activity, current = v.Id == viewId, open = true })
                    .Concat(conversations
                        .Where(c => !views.Any(v => v.AgentId == agentId && v.Repository == repository && v.SessionId == c.Id))
                        .Select(c => new { id = c.Id, title = c.Title ?? c.Preview, updatedAt = c.UpdatedAt, activity = (string?)null, current = c.Id == sessionId, open = false }))
                    .ToArray(),
                options = catalog.Options.Select(o => new
                {
                    id = o.Id,
                    name = o.Name,
                    category = o.Category,
                    current = o.Current,
                    choices = o.Choices.Select(c => new { value = c.Value, name = c.Name, group = c.Group, recent = c.Recent }).ToArray()
                }).ToArray(),
                commands = catalog.Commands.Select(c => new { name = c.Name, description = c.Description ?? "" }).ToArray(),
                skills = catalog.Skills.Select(s => new { id = s.Id, name = s.Name, description = s.Description ?? "" }).ToArray(),
                attachments = attachments.Select(a => new { id = a.Id, name = a.Name, kind = a.Kind, thumb = a.Thumb }).ToArray(),
                queue = queue.Select(waiting => new { id = waiting.Id, text = waiting.Text, steer = waiting.Steer }).ToArray(),
                rewound = rewound is { } rewind ? new { messageId = rewind.MessageId, text = rewind.Text, filesRestored } : null,
                files = filesWanted ? files : null,
                changes = changes.Select(c => new { path = c.Path, status = c.Status, added = c.Added, removed = c.Removed, diff = c.Diff }).ToArray(),
                permission = permission is { } ask ? new { title = ask.Title, kind = ask.Kind, detail = ask.Detail, decisions = Decisions } : null,
                question = question is { } asked ? new
                {
                    requestId = asked.RequestId,
                    title = asked.Title,
                    fields = asked.Fields.Select(f => new
                    {
                        key = f.Key,
                        title = f.Title,
                        description = f.Description,
                        type = f.Type,
                        options = f.Options.Select(o => new { value = o.Value, label = o.Label, description = o.Description }).ToArray(),
                        custom = f.Custom,
                        required = f.Required
                    }).ToArray()
                } : null
            };
        }
    }

    // A host already bound to another repository hands the request to a host on that repository.
    public void Connect(string repository)
    {
        // A host bound to a different repository does not switch. It reuses the latest open tab of
        // the same agent there, or opens a new one, and connects that tab instead.
        if (repositoryKey is { } bound && bound != repository)
        {
            var other = OpenHosts().LastOrDefault(h => h != this && h.View() is { } v && v.AgentId == agentId && v.Repository == repository);
            if (other is not null)
            {
                other.Activate();
                other.Connect(repository);
                return;
            }
            OpenConversation(repository).Connect(repository);
            return;
        }
        lock (gate)
        {
            repositoryKey = repository;
            // A host already starting or working, or ready on this repository, is left as it is. A
            // ready host on another folder goes on, and EnsureStarted moves its session.
            if (status is "starting" or "working" || status == "ready" && sessionCwd == repository) return;
            status = "starting";
        }
        Run(async () =>
        {
            // Detection runs on every connect, so the harness list reflects agents installed since
            // the last one.
            var found = Harnesses.Installed(PathFor);
            lock (gate) installed = found;
            await EnsureStarted(repository);
            await ListConversations();
        });
    }

    public void SelectAgent(string repository, string id)
    {
        // Unknown ids and the current agent are ignored. An open tab of that agent on the
        // repository is reused before a new one is opened.
        if (!Harnesses.All.Any(h => h.Id == id) || agentId == id) return;
        var open = OpenHosts().LastOrDefault(h => h.View() is { } v && v.AgentId == id && v.Repository == repository);
        if (open is not null)
        {
            open.Activate();
            open.Connect(repository);
            return;
        }
        OpenConversation(repository, id).Connect(repository);
    }

    // A leading slash names compaction, an agent command or a skill; anything else is sent literally.
    public void Prompt(string repository, string text, IReadOnlyList<(string, string)> context, IReadOnlyList<string> files, string[] chips, bool steer = false)
    {
        lock (gate)
        {
            var images = new List<AgentImage>();
            var paths = files.ToList();
            var imageIds = new List<int>();
            // Pending attachments are consumed by this prompt. Image data joins the prompt, with
            // its id kept for the transcript. File attachments join the paths and get a chip with
            // their name.
            foreach (var attachment in attachments)
            {
                if (attachment.Kind == "image" && attachment.Data is not null)
                {
                    images.Add(new AgentImage(attachment.MimeType ?? "image/png", attachment.Data, attachment.Name));
                    imageIds.Add(attachment.Id);
                }
                else if (attachment.Path is not null)
                {
                    paths.Add(attachment.Path);
                    chips = [.. chips, attachment.Name];
                }
            }
            attachments.Clear();

            // Starts as plain text with no command or skill, not compact, in the current mode.
            var prompt = new AgentPrompt(text, context, paths, images, null, null, false, mode);
            // Splits on whitespace into at most two parts: "/review src/a.cs" gives ["review",
            // "src/a.cs"], and the second part becomes the command's text. Text without a leading
            // slash gives an empty array, so no branch below matches.
            string[] slash = text.StartsWith('/') ? text[1..].Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries) : [];
            var rest = slash.Length > 1 ? slash[1] : "";
            // Compaction is checked before a command of the same name. A slash word that matches
            // no command, and no skill by id or name (ignoring case), is sent as typed.
            if (slash is ["compact", ..] && (Harnesses.Get(agentId).Features.Compact || catalog.Commands.Any(c => c.Name == "compact")))
                prompt = prompt with { Compact = true };
            else if (slash.Length != 0 && catalog.Commands.FirstOrDefault(c => c.Name == slash[0]) is { } command)
                prompt = prompt with { Command = command.Name, Text = rest };
            else if (slash.Length != 0 && catalog.Skills.FirstOrDefault(k => k.Id.Equals(slash[0], StringComparison.OrdinalIgnoreCase) || k.Name.Equals(slash[0], StringComparison.OrdinalIgnoreCase)) is { } skill)
                prompt = prompt with { Skill = skill.Id, Text = rest };

            // Steering is kept only when it can apply now: the harness supports it, a turn is
            // running in a session, and the prompt is neither a compaction nor a command.
            var queued = new Queued(NextId(), repository, text, prompt, chips, [.. imageIds],
                steer && Harnesses.Get(agentId).Features.Steer && status == "working" && sessionId is not null && !prompt.Compact && prompt.Command is null);
            // While busy, the prompt waits; Run or SteerPending picks it up later.
            if (status is "starting" or "working")
            {
                queue.Add(queued);
                Changed();
                return;
            }
            // Send runs with the gate still held, as it requires.
            Send(queued);
        }
    }

    public void SteerQueued(int id)
    {
        lock (gate)
        {
            var index = queue.FindIndex(q => q.Id == id);
            // The same conditions as in Prompt. A prompt already queued can be marked so it goes
            // into the running turn at the next finished tool call.
            if (!Harnesses.Get(agentId).Features.Steer || status != "working" || sessionId is null || index < 0
                || queue[index].Prompt is not { Compact: false, Command: null }) return;
            // Records are immutable, so the entry is replaced with a copy.
            queue[index] = queue[index] with { Steer = true };
        }
        Changed();
    }

    private void SteerPending()
    {
        // Called from OnEvent under the lock when a tool call completes or fails, a point where
        // the running turn can take more input.
        if (status != "working" || sessionId is null) return;

        // ToArray takes a copy, because the loop removes entries from the queue.
        foreach (var prompt in queue.Where(q => q.Steer).ToArray())
        {
            queue.Remove(prompt);
            SteerNow(prompt);
        }
    }

    private void SteerNow(Queued prompt)
    {
        // Echoed at once as a user item, like a normal send.
        var item = new Item { Id = NextId(), Kind = "user", Text = Trim(prompt.Text, MaxText), Chips = prompt.Chips, Images = prompt.Images };
        Add(item);
        var session = sessionId;
        if (harness is { } agent)
            Background(async () =>
            {
                // The checkpoint is stored under the local item key. PromptAccepted later renames
                // it to the message id, so Restore can find it.
                var snapshot = RepositoryCheckpoint.Capture(prompt.Repository);
                lock (gate) checkpoints["item:" + item.Id] = snapshot;
                // Uses the mode current at the moment of sending, not the one at queueing.
                await agent.SteerAsync(prompt.Repository, session, prompt.Prompt with { Mode = mode });
            });
        Changed();
    }

    private void Send(Queued prompt)
    {
        // Echo locally at once: the confirmation over ACP comes back behind whatever the agent is
        // still finishing. A compaction is no message of the conversation: no agent id confirms it.
        var item = new Item { Id = NextId(), Kind = prompt.Prompt.Compact ? "notice" : "user", Text = Trim(prompt.Text, MaxText), Chips = prompt.Chips, Images = prompt.Images };
        Add(item);
        // The caller holds the gate. Setting working here, before Run starts, makes prompts typed
        // meanwhile queue behind this one.
        status = "working";
        error = null;
        Changed();
        Run(async () =>
        {
            var agent = await EnsureStarted(prompt.Repository);
            // Starting may have reset the conversation; bring the visible prompt back.
            lock (gate) { if (!items.Contains(item)) Add(item); for (var index = 0; index < item.Images.Length; index++) Remember(item.Images[index], prompt.Prompt.Images[index].MimeType, prompt.Prompt.Images[index].Data); }
            string? session;
            // A session for another folder is not reused; null here makes the next line create
            // one.
            lock (gate) session = sessionCwd == prompt.Repository ? sessionId : null;
            var created = session is null;             // Only the first exchange is worth naming
            if (session is null) { session = await agent.CreateAsync(prompt.Repository); lock (gate) { sessionId = session; sessionCwd = prompt.Repository; } }
            // Captured before the prompt is sent, so Restore can return files to this point.
            var checkpoint = RepositoryCheckpoint.Capture(prompt.Repository);
            lock (gate)
            {
                checkpoints["item:" + item.Id] = checkpoint;
                // baseline is set only when empty, so the changes list covers everything since the
                // first prompt until Keep moves it.
                baseline ??= checkpoint;                  // Changes since the first prompt; Keep moves it forward
                rewound = null;
                redo = null;
                plan = [];
                // Per-turn figures are cleared so the panel does not show the previous turn's
                // numbers.
                turn = null; elapsedMs = null; turnStop = null;
                status = "working";
            }
            Changed();
            var timer = Stopwatch.StartNew();
            TurnResult result;
            try
            {
                string sendingMode;
                string? native;
                // The mode is read under the lock and translated through NativeMode. A harness
                // whose mode option lacks a plan choice gets no option call.
                lock (gate)
                {
                    sendingMode = mode;
                    native = NativeMode(catalog.Options.FirstOrDefault(o => o.Id == "mode"), sendingMode);
                }
                if (native is not null) await agent.SetOptionAsync(prompt.Repository, session, "mode", native);
                result = await agent.PromptAsync(prompt.Repository, session, prompt.Prompt with { Mode = sendingMode });
            }
            finally
            {
                // Runs on success and on failure alike. A finished turn leaves no request to
                // answer, so all cards are cleared.
                lock (gate) { elapsedMs = timer.Elapsed.TotalMilliseconds; item.ElapsedMs = elapsedMs; permission = null; question = null; permissions.Clear(); questions.Clear(); }
            }
            bool foreground;
            // Unread is set only when a turn ends normally while another tab is current.
            lock (hostsGate) foreground = current == this;
            lock (gate) { turnStop = result.Stop; unread = !foreground && result.Stop == "end_turn"; }
            if (result.Stop == "cancelled") AddNotice("Cancelled.");
            else if (result.Stop == "error") AddNotice("Stopped: " + (result.Message ?? "the turn failed"));
            // The turn may have edited files, so the diff against the baseline is recomputed.
            RefreshChanges();

            await ListConversations();
            // Only a new session's first plain prompt that ended normally is named.
            if (created && result.Stop == "end_turn" && prompt.Prompt is { Compact: false, Command: null }) NameNew(agent, prompt.Repository, session, prompt.Prompt.Text);
        });
    }

    // Naming runs only after the first answer is drawn, on a separate request. Harnesses that do
    // not expose a title channel answer null and keep the prompt snippet used before.
    private void NameNew(IAgentHarness agent, string repository, string session, string message)
    {
        // Skips when a title is already known or the message is blank.
        lock (gate) if (title is not null || message.Trim().Length == 0) return;
        // Task.Run instead of Run, so the title request does not hold up queued prompts.
        _ = Task.Run(async () =>
        {
            try
            {
                var named = await agent.TitleAsync(repository, session, message);
                if (named is null) return;
                lock (gate)
                {
                    // Applied only if the user has not switched sessions and no title arrived
                    // meanwhile.
                    if (sessionId == session && title is null) title = named;
                }
                Changed();
                await ListConversations();
            }
            catch (Exception ex) { Log("title " + ex.Message); }
        });
    }

    /// <summary>
    /// Removes a waiting prompt; an unknown id changes nothing.
    /// </summary>
    public void Unqueue(int id) { lock (gate) queue.RemoveAll(q => q.Id == id); Changed(); }
    // The running turn reports its own cancellation notice.
    public void Cancel()
    {
        string? session;
        // Clearing the queue keeps Run from sending the next prompt after the cancelled turn.
        // Pending cards are dropped locally, and the agent is asked to cancel.
        lock (gate) { session = sessionId; queue.Clear(); permission = null; question = null; permissions.Clear(); questions.Clear(); }
        Changed();
        if (harness is { } agent && session is not null)
            Background(() => agent.CancelAsync(session));
    }

    public void NewConversation(string repository)
    {
        // A blank tab with no session and no items is reused, not duplicated.
        lock (gate) if (sessionId is null && items.Count == 0) return;
        OpenConversation(repository).Connect(repository);
    }

    // The same session may be open in another host already; activate it rather than opening a
    // second window competing for one conversation.
    public void Load(string repository, string id)
    {
        // Matches by stored session id, or by "local:" plus the view id for a tab without a
        // session.
        if (OpenHosts().LastOrDefault(h => h.View() is { } v && v.AgentId == agentId && v.Repository == repository && (v.SessionId == id || "local:" + v.Id == id)) is { } open)
        { open.Activate(); return; }
        // A harness that cannot load stored conversations ignores the click.
        lock (gate) if (!catalog.LoadsConversations) return;
        var host = OpenConversation(repository);
        // The new host gets the stored list so LoadStored can take its title. Status starting
        // shows progress before Run begins.
        lock (host.gate) { host.conversations = conversations; host.status = "starting"; }
        host.LoadStored(repository, id);
    }

    private void LoadStored(string repository, string session) => Run(async () =>
        {
            var agent = await EnsureStarted(repository);
            // The transcript is emptied before loading, so the load fills a clean list.
            lock (gate) { ResetConversation(); sessionId = session; sessionCwd = repository; title = conversations.FirstOrDefault(c => c.Id == session)?.Title; }
            Changed();
            await agent.LoadAsync(repository, session);
            // Reloaded for the loaded session, whose options can differ.
            await RefreshCatalog(repository);
        });

    // Answers the visible permission card and shows the next one waiting.
    public void Answer(string choiceId)
    {
        PermissionAsked? open;
        lock (gate)
        {
            // The next waiting permission becomes visible before the reply is sent. The reply uses
            // the answered card's own session and request ids.
            open = permission;
            permission = permissions.FirstOrDefault();
            if (permission is not null) permissions.RemoveAt(0);
        }
        Changed();
        if (open is not null && harness is { } agent)
            Background(() => agent.ReplyPermissionAsync(open.SessionId, open.RequestId, choiceId));
    }

    public void AnswerQuestion(JsonElement answers)
    {
        QuestionAsked? open;
        lock (gate)
        {
            open = question;
            question = questions.FirstOrDefault();
            if (question is not null) questions.RemoveAt(0);
        }
        Changed();
        // Nothing is sent without a visible question and a running harness.
        if (open is not { } asked || harness is not { } agent) return;
        // Each property of an object is parsed again from its raw text into a JsonNode, giving
        // values that Background uses after this method returns. Any other JSON kind sends null.
        var values = answers.ValueKind == JsonValueKind.Object
            ? answers.EnumerateObject().ToDictionary(p => p.Name, p => JsonNode.Parse(p.Value.GetRawText())!) : null;
        Background(() => agent.ReplyQuestionAsync(asked.SessionId, asked.RequestId, values));
    }

    // Changing the model or reasoning level applies to the running process.
    public void SetOption(string configId, string value)
    {
        string? cwd, id;
        lock (gate) { cwd = sessionCwd; id = sessionId; }
        // Needs a running harness with a folder; the session id may still be null.
        if (harness is not { } agent || cwd is null) return;

        Background(async () =>
        {
            await agent.SetOptionAsync(cwd, id, configId, value);
            // Reloaded afterwards, so the panel shows the values the harness now reports.
            await RefreshCatalog(cwd);
        });
    }

    public void SetMode(string value)
    {
        // Any other value is ignored.
        if (value is not ("ask" or "edits" or "plan" or "all")) return;
        string? native;
        lock (gate)
        {
            mode = value;
            // Harnesses keep native modes for permission and execution policy.
            var option = catalog.Options.FirstOrDefault(o => o.Id == "mode");
            native = NativeMode(option, value);
            // No request is sent when the harness is already in that native mode.
            if (native == option?.Current) native = null;
        }
        if (native is not null) SetOption("mode", native);
        Changed();
    }

    /// <summary>
    /// Applies only when the harness's mode option has a plan choice. Then plan maps to plan, and
    /// every other mode maps to build, or else to the first non-plan choice. With choices plan,
    /// build and auto, edits gives build. Otherwise it returns null, and the mode stays local to
    /// this host.
    /// </summary>
    private static string? NativeMode(ConfigOption? option, string value)
        => option?.Choices.Any(c => c.Value == "plan") != true ? null
            : value == "plan" ? "plan"
            : option.Choices.FirstOrDefault(c => c.Value == "build")?.Value ?? option.Choices.FirstOrDefault(c => c.Value != "plan")?.Value;

    public void SetPath(string path)
    {
        // Surrounding whitespace and quotes are removed, as from a pasted path; null stores an
        // empty string.
        RhinoDockPlugin.Instance?.Settings.SetString("AgentPath." + agentId, path?.Trim().Trim('"') ?? "");
        // Stop disposes the running harness, so the next start searches with the new path.
        Stop();
        // Stop marks the host disposed. Clearing that flag lets later operations run again, and
        // idle replaces any missing or error state that Stop kept.
        lock (gate) { disposed = false; status = "idle"; error = null; }
        Changed();
    }

    public void WantFiles(string repository, bool wanted)
    {
        lock (gate) filesWanted = wanted;
        if (wanted)
        {
            // Listing runs on a worker and is capped at MaxFiles. Snapshot sends files only while
            // they are wanted.
            Task.Run(() =>
            {
                var listed = RepositoryCheckpoint.List(repository).Take(MaxFiles).ToArray();
                lock (gate) files = listed;
                Changed();
            });
            return;
        }
        Changed();
    }

    // Pasted images arrive as base64 over the session bridge.
    public void Attach(string name, string? mimeType, string? data, string? path, string? thumb)
    {
        lock (gate)
        {
            // A rejected attachment is reported through error and not added.
            if (attachments.Count >= MaxAttachments)
            {
                error = $"At most {MaxAttachments} attachments per message.";
                Changed();
                return;
            }
            if (data is not null && data.Length > MaxImageBase64)
            {
                error = "Images over 6 MB cannot be attached.";
                Changed();
                return;
            }
            var id = NextId();
            // Kind is image exactly when base64 data is given.
            attachments.Add(new Attachment(id, name, data is not null ? "image" : "file", mimeType, data, path, thumb));
            // Remembered under the attachment id, so the panel can fetch the picture by id later.
            if (data is not null) Remember(id, mimeType ?? "image/png", data);
        }
        Changed();
    }

    public void AttachFile(string path)
    {
        // Only these four extensions are read as images; anything else is attached by path.
        var mimeType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => null
        };
        // Base64 is a third larger: a 3000000-byte file estimates 4000000 characters, which is
        // under 8388608, so it is read. A 6400000-byte file estimates 8533333 and is attached as a
        // plain file.
        if (mimeType is not null && new FileInfo(path).Length * 4 / 3 < MaxImageBase64)
        {
            var data = Convert.ToBase64String(File.ReadAllBytes(path));
            // A thumbnail data URL is sent only when the base64 text is under 60000 characters,
            // about 45000 bytes.
            Attach(Path.GetFileName(path), mimeType, data, path, data.Length < 60000 ? "data:" + mimeType + ";base64," + data : null);
            return;
        }
        Attach(Path.GetFileName(path), null, null, path, null);
    }

    public void Detach(int id) { lock (gate) attachments.RemoveAll(a => a.Id == id); Changed(); }

    // Accepts the current files: they become the new baseline.
    public void Keep(string repository) => Task.Run(() =>
    {
        // Captured on a worker. The changes list empties because the files now equal the new
        // baseline.
        var checkpoint = RepositoryCheckpoint.Capture(repository);
        lock (gate) { baseline = checkpoint; changes = []; }
        Changed();
    });

    public void Revert(string path)
    {
        RepositoryCheckpoint? from;
        lock (gate) from = baseline;
        // Without a baseline there is nothing to revert to.
        if (from is null) return;
        Task.Run(() =>
        {
            // Restores one path from the baseline. A failure is shown as error, and the changes
            // list is recomputed either way.
            try { from.Restore(path); }
            catch (Exception ex) { lock (gate) error = ex.Message; }
            RefreshChanges();
        });
    }

    // Rewinds the conversation to a user turn; when the agent keeps no file snapshot, the
    // checkpoint taken before that prompt restores the files instead.
    public void Restore(int itemId)
    {
        string? repo, id, message;
        lock (gate)
        {
            // Allowed only when the harness supports rewind and no operation is running. Status
            // starting then blocks new prompts until Run finishes.
            if (!Harnesses.Get(agentId).Features.Rewind || status is "starting" or "working") return;
            repo = sessionCwd;
            id = sessionId;
            // The item needs a confirmed message id; local echoes that the agent never accepted
            // cannot be rewound.
            message = items.FirstOrDefault(i => i.Id == itemId)?.MessageId;
            if (repo is null || id is null || message is null) return;
            status = "starting";
        }
        Run(async () =>
        {
            // Captured before the rewind and kept as redo, so UndoRewind can bring these files
            // back.
            var latest = RepositoryCheckpoint.Capture(repo);
            var restored = await harness!.RewindAsync(repo, id, message);
            RepositoryCheckpoint? checkpoint;
            lock (gate) { redo = latest; filesRestored = restored; }
            // Found under the message id that PromptAccepted moved it to, when the checkpoint was
            // not pruned.
            lock (gate) checkpoints.TryGetValue(message, out checkpoint);
            if (!restored)
            {
                if (checkpoint is not null)
                {
                    // Restores with no path, returning the whole repository to its state before
                    // that prompt.
                    checkpoint.Restore(null);
                    lock (gate) filesRestored = true;
                }
                else AddNotice("The conversation is rewound, but files were not restored: the agent has no file snapshot and brireVik kept no copy from before this prompt.");
            }
            await Reload(repo, id);
        });
    }

    public void UndoRewind()
    {
        string? repo, id;
        lock (gate)
        {
            // Allowed only after the agent has reported a rewind, and only while idle.
            if (status is "starting" or "working" || rewound is null) return;
            repo = sessionCwd;
            id = sessionId;
            if (repo is null || id is null) return;
            status = "starting";
        }
        Run(async () =>
        {
            await harness!.UndoRewindAsync(repo, id);
            RepositoryCheckpoint? after;
            lock (gate) { after = redo; redo = null; }
            // Puts back the files captured just before the rewind, if any were captured.
            after?.Restore(null);
            await Reload(repo, id);
        });
    }

    // Reloads the transcript while keeping the title, usage, checkpoints and the baseline the changes are compared to.
    private async Task Reload(string repository, string id)
    {
        lock (gate)
        {
            // ResetConversation clears these, so they are saved first and put back, with
            // checkpoints kept in their original order.
            var (keptTitle, keptUsage, kept, keptBaseline) = (title, usage, checkpoints.ToArray(), baseline);
            ResetConversation();
            title = keptTitle;
            usage = keptUsage;
            baseline = keptBaseline;
            foreach (var (key, checkpoint) in kept) checkpoints[key] = checkpoint;
        }
        Changed();
        await harness!.LoadAsync(repository, id);
        RefreshChanges();
    }

    public void Stop()
    {
        IAgentHarness? agent;
        lock (gate)
        {
            // disposed makes pending Run operations return and EnsureStarted throw. Raising stops
            // makes an operation already under way leave status alone if it then fails.
            disposed = true;
            stops++;
            agent = harness;
            harness = null;
            info = null;
            sessionId = null;
            queue.Clear(); permissions.Clear(); questions.Clear(); permission = null; question = null;
            // missing and error are kept, so the panel still shows the cause.
            if (status is not ("missing" or "error")) status = "idle";
        }
        if (agent is not null)
        {
            // Unsubscribed before disposal, so no late event reaches this host.
            agent.Event -= OnEvent;
            agent.Dispose();
        }
    }

    // One operation at a time; when it ends, the next queued prompt (steered ones first) is sent.
    private void Run(Func<Task> operation) => Task.Run(async () =>
    {
        await work.WaitAsync();
        var stopped = 0;
        try
        {
            // A stopped host skips the operation; stops is recorded to compare if it fails.
            lock (gate) { if (disposed) return; stopped = stops; }
            await operation();
            // Only starting or working become ready, so an error set meanwhile by an Exited event
            // stays.
            lock (gate) if (!disposed && status is "starting" or "working") status = "ready";
        }
        catch (FileNotFoundException ex)
        {
            // EnsureStarted throws FileNotFoundException when no executable is found, which marks
            // the host missing. The queue is cleared so waiting prompts are not sent later.
            lock (gate) if (stops == stopped) { status = "missing"; error = ex.Message; queue.Clear(); }
        }
        catch (Exception ex)
        {
            Log("error " + ex);
            // If Stop ran during the operation, stops no longer matches and status is left to the
            // next start.
            lock (gate) if (stops == stopped) { status = "error"; error = ex.Message; queue.Clear(); }
        }
        finally
        {
            work.Release();
            Changed();
        }
        lock (gate)
        {
            // Runs after the semaphore is released, because Send starts a new Run. A steered entry
            // goes first; otherwise the oldest prompt is sent.
            if (status == "ready" && queue.Count > 0)
            {
                var next = queue.Find(q => q.Steer) ?? queue[0];
                queue.Remove(next);
                Send(next);
            }
        }
    });

    /// <summary>
    /// Not serialized with Run. Failures are logged and shown as error but leave status unchanged.
    /// </summary>
    private void Background(Func<Task> call) => Task.Run(async () =>
    {
        try { await call(); }
        catch (Exception ex)
        {
            Log("error " + ex);
            lock (gate) error = ex.Message;
            Changed();
        }
    });

    private async Task<IAgentHarness> EnsureStarted(string repository)
    {
        IAgentHarness agent;
        bool fresh;
        lock (gate)
        {
            // Run's general handler catches this and leaves status alone, because Stop has raised
            // stops.
            if (disposed) throw new OperationCanceledException("The conversation was closed.");
            // Fresh means a new harness or a different folder; either way the catalog is reloaded
            // below.
            fresh = harness is null || sessionCwd != repository;
            if (harness is null)
            {
                var harnessInfo = Harnesses.Get(agentId);
                if (factory is not null) harness = factory(agentId);
                else
                {
                    // Searches with the user's path and the extended PATH. When nothing is found,
                    // the FileNotFoundException makes Run mark the host missing.
                    var path = Harnesses.Find(harnessInfo, UserPath, AgentProcess.ExtendedPath())
                        ?? throw new FileNotFoundException(harnessInfo.Name + " was not found. " + harnessInfo.Install);
                    harness = harnessInfo.Create(path, text => Log($"[{agentId}/{viewId}] {text}"));
                }
                harness.Event += OnEvent;
            }
            agent = harness;
            error = null;
        }
        // Called on every operation; the returned info updates the agent name and version shown.
        var started = await agent.StartAsync(repository);
        lock (gate)
        {
            info = started;
            // Moving to another folder ends the old session, so its transcript is cleared.
            if (sessionCwd != repository)
            {
                sessionId = null;
                ResetConversation();
            }
            sessionCwd = repository;
        }
        if (fresh || catalog.Options.Count == 0) await RefreshCatalog(repository);
        // Applied with no session id, before any session is created; values the catalog does not
        // offer are skipped.
        foreach (var (id, value) in initialOptions)
            if (catalog.Options.Any(o => o.Id == id && o.Choices.Any(c => c.Value == value)))
                await agent.SetOptionAsync(repository, null, id, value);
        if (initialOptions.Length != 0)
        {
            initialOptions = [];
            await RefreshCatalog(repository);
        }
        return agent;
    }

    private async Task RefreshCatalog(string repository)
    {
        // Does nothing once Stop has removed the harness.
        if (harness is not { } agent) return;
        string? id;
        lock (gate) id = sessionId;
        var loaded = await agent.CatalogAsync(repository, id);
        lock (gate) catalog = loaded;
        Changed();
    }

    private void Remember(int id, string mimeType, string data)
    {
        pictures[id] = "data:" + mimeType + ";base64," + data;
        // Ids only grow, so ordering the keys puts the oldest first. With 49 pictures, the one
        // with the lowest id is removed. The caller holds the gate.
        foreach (var old in pictures.Keys.Order().Take(Math.Max(0, pictures.Count - MaxPictures)).ToArray()) pictures.Remove(old);
    }

    // Restores bytes without resending a large image through JavaScript in either direction.
    public string? Picture(int id)
    {
        var value = OwnPicture(id);
        // Ids are unique across hosts, so a picture kept by another tab can be returned too.
        return value ?? OpenHosts().Select(h => h.OwnPicture(id)).FirstOrDefault(p => p is not null);
    }
    private string? OwnPicture(int id) { lock (gate) return pictures.GetValueOrDefault(id); }

    private void ResetConversation()
    {
        // Pictures of pending attachments are kept so those attachments still show. The caller
        // holds the gate.
        foreach (var id in pictures.Keys.Where(id => attachments.All(a => a.Id != id)).ToArray()) pictures.Remove(id);
        items.Clear(); checkpoints.Clear(); rewound = null; baseline = null; changes = []; title = null; usage = null; turn = null; elapsedMs = null; turnStop = null; plan = [];
        permissions.Clear(); questions.Clear(); permission = null; question = null;
    }

    private async Task ListConversations()
    {
        string? cwd;
        lock (gate) cwd = sessionCwd;
        if (cwd is null || harness is not { } agent) return;
        var loaded = await agent.ListAsync(cwd);
        lock (gate)
        {
            // Capped at MaxConversations, with update times in round-trip "o" format.
            conversations = [.. loaded.Take(MaxConversations).Select(c => new Conversation(c.Id, c.Title, c.Updated?.ToString("o"), c.Preview))];
            var known = conversations.FirstOrDefault(c => c.Id == sessionId)?.Title;
            // A non-empty stored title for the current session replaces the local one.
            if (known is { Length: > 0 }) title = known;
        }
    }

    private void RefreshChanges()
    {
        // Marks work to do. A worker already running sees the flag on its next pass, so calls made
        // during a compare cost one more pass, not one each.
        lock (gate) changesDirty = true;
        if (Interlocked.Exchange(ref changesRunning, 1) == 1) return;

        Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    RepositoryCheckpoint? baseline;
                    // The flag is cleared before comparing, so a request arriving during the
                    // compare starts another pass.
                    lock (gate) { if (!changesDirty) return; changesDirty = false; baseline = this.baseline; }
                    var changed = baseline?.Compare() ?? [];
                    // Discarded if the baseline was replaced meanwhile, for example by Keep, which
                    // also cleared the list.
                    lock (gate) if (ReferenceEquals(this.baseline, baseline)) changes = changed;
                    Changed();
                }
            }
            finally
            {
                // The flag is released before the dirty check, so a request arriving in between is
                // not lost.
                Interlocked.Exchange(ref changesRunning, 0);
                // A request that came as this worker was ending found it still running.
                if (changesDirty) RefreshChanges();
            }
        });
    }

    // Rendering switches on a discriminated union; each arm changes only its own part of state.
    private void OnEvent(AgentEvent e)
    {
        // The permission reply and the change refresh are decided under the lock and carried out
        // after it is released.
        string? allow = null;
        var refresh = false;
        lock (gate)
        {
            switch (e)
            {
                case Exited exited:
                    status = "error";
                    error = exited.Message + " Details are in " + HostLog.Path + ".";
                    queue.Clear(); permissions.Clear(); questions.Clear(); permission = null; question = null;
                    break;
                case CatalogChanged:
                    // Debounced: the first event starts a 300 ms wait, and later ones until then
                    // are absorbed by catalogQueued.
                    if (sessionCwd is not { } cwd || catalogQueued) break;
                    catalogQueued = true;
                    Background(async () =>
                    {
                        await Task.Delay(300);
                        lock (gate) catalogQueued = false;
                        await RefreshCatalog(cwd);
                    });
                    break;
                // Order matters: Exited and CatalogChanged apply whatever the session, and events
                // for any other session are dropped before the arms below.
                case { } other when other.SessionId != sessionId:
                    return;
                case UserMessage user:
                    Replay(user);
                    break;
                case PromptAccepted accepted:
                {
                    // The oldest unconfirmed prompt gets the agent's message id, and its checkpoint moves there.
                    var pending = items.FirstOrDefault(i => i.Kind == "user" && i.MessageId is null);
                    // A confirmation with no unconfirmed user item changes nothing.
                    if (pending is null) break;
                    pending.MessageId = accepted.MessageId;
                    if (checkpoints.Remove("item:" + pending.Id, out var checkpoint)) checkpoints[accepted.MessageId] = checkpoint;
                    // Local "item:" keys are not counted. With 12 message-keyed checkpoints, the
                    // two oldest are removed, because later confirmations are appended at the end.
                    foreach (var key in checkpoints.Keys.Where(k => !k.StartsWith("item:", StringComparison.Ordinal)).SkipLast(MaxCheckpoints).ToArray())
                        checkpoints.Remove(key);
                    break;
                }
                case Rewound rewind:
                    // Keeps only the text the user wrote, without the prompt's packaging.
                    rewound = rewind with { Text = AgentPrompt.Parse(rewind.Text).Display.Trim() };
                    break;
                case TextDelta delta:
                    // Consecutive deltas of one kind grow the last item; see Append.
                    Append("assistant", delta.Text);
                    break;
                case ReasoningDelta delta:
                    Append("thought", delta.Text);
                    break;
                case ToolCall call:
                {
                    // FindLast, so repeated updates of one call id edit the newest matching item.
                    var item = items.FindLast(i => i.ToolCallId == call.CallId);
                    if (item is null)
                    {
                        item = new Item { Id = NextId(), Kind = "tool", ToolCallId = call.CallId };
                        Add(item);
                    }
                    if (call.Title is { Length: > 0 }) item.Title = call.Title;
                    if (call.Kind is not null) item.ToolKind = call.Kind;
                    if (call.Status is not null) item.Status = call.Status;
                    if (call.Detail is not null) item.Detail = Trim(call.Detail, MaxDetail);
                    if (call.Parent is not null) item.Parent = call.Parent;
                    // Duplicate file paths reported by the tool are merged.
                    if (call.Files is { Count: > 0 }) item.Files = [.. call.Files.Distinct()];
                    // A finished tool may have changed files: compare against the baseline once the lock is released.
                    refresh = call.Status is "Completed" or "Failed" && baseline is not null;
                    // A finished tool call is where steered prompts can join the running turn.
                    if (call.Status is "Completed" or "Failed") SteerPending();
                    break;
                }
                case PlanProposed proposed:
                    // Full text, no chips: the card renders a short label of its own.
                    Add(new Item { Id = NextId(), Kind = "proposal", Text = Trim(proposed.Text, MaxText) });
                    break;
                case PlanUpdate update:
                    // At most 100 plan entries, each trimmed to MaxDetail.
                    plan = [.. update.Entries.Take(100).Select(p => (p.Status, Trim(p.Content, MaxDetail)))];
                    break;
                case PermissionAsked ask:
                {
                    var shown = Relative(ask.Title) is { } r ? ask with { Title = r } : ask;
                    // Reads are always allowed; edits follow the chosen mode; everything else waits for the user.
                    var autonomous = shown.Kind is "Read" or "Search" or "Think" || mode == "all";
                    if (!autonomous) autonomous = mode == "edits" && shown.Kind is "Edit" or "Delete" or "Move";
                    // Auto-allowed requests never become cards; the reply is sent once the lock is
                    // released.
                    if (autonomous) allow = "AllowOnce";
                    else if (permission is null) permission = shown;
                    else permissions.Add(shown);
                    break;
                }
                case QuestionAsked ask:
                    // Only one question is visible; the rest wait in order.
                    if (question is null) question = ask;
                    else questions.Add(ask);
                    break;
                case RequestClosed closed:
                    // A request closed by the agent leaves the waiting lists, and a visible card
                    // is replaced by the next waiting one.
                    permissions.RemoveAll(p => p.RequestId == closed.RequestId);
                    questions.RemoveAll(q => q.RequestId == closed.RequestId);
                    if (permission?.RequestId == closed.RequestId) { permission = permissions.FirstOrDefault(); if (permission is not null) permissions.RemoveAt(0); }
                    if (question?.RequestId == closed.RequestId) { question = questions.FirstOrDefault(); if (question is not null) questions.RemoveAt(0); }
                    break;
                case ContextUsage report:
                    // The panel reads used, size and cost from this object.
                    usage = new { used = report.Used, size = report.Size, cost = report.Cost };
                    break;
                case TurnUsage report:
                    turn = report.Tokens;
                    break;
                case Renamed renamed:
                    title = renamed.Title;
                    break;
                case Notice notice:
                {
                    // Retries rewording themselves become one visible line while work continues.
                    if (items.Count > 0 && items[^1] is { Kind: "notice", Text: { } previous } last
                        && previous.StartsWith("Retrying", StringComparison.Ordinal) && notice.Text.StartsWith("Retrying", StringComparison.Ordinal))
                    { last.Text = notice.Text; break; }
                    Add(new Item { Id = NextId(), Kind = "notice", Text = notice.Text });
                    break;
                }
            }
        }

        if (allow is { } answer && harness is { } agent)
            Background(() => agent.ReplyPermissionAsync(e.SessionId, ((PermissionAsked)e).RequestId, answer));

        if (refresh) RefreshChanges();
        Changed();
    }

    private void Add(Item item)
    {
        items.Add(item);
        // Beyond MaxItems, the oldest items are dropped from the front.
        if (items.Count > MaxItems) items.RemoveRange(0, items.Count - MaxItems);
    }

    private void Append(string kind, string text)
    {
        // Same kind as the last item: the delta is appended and the total trimmed. A new item is
        // started only for text that is not just whitespace.
        if (items.Count > 0 && items[^1].Kind == kind) { items[^1].Text = Trim(items[^1].Text + text, MaxText); return; }
        if (text.Trim().Length > 0) Add(new Item { Id = NextId(), Kind = kind, Text = Trim(text, MaxText) });
    }

    // A stored conversation shows only the prompt the user wrote, not the wrapper packaging.
    private void Replay(UserMessage user)
    {
        var (text, context, pasted) = AgentPrompt.Parse(user.Text);
        var item = new Item { Id = NextId(), Kind = "user", MessageId = user.MessageId, Text = Trim(text, MaxText) };
        // Context tags become chips: selection gives Rhino selection, and any other gives Script
        // context. File names from attached and pasted paths follow, without duplicates.
        item.Chips = [.. context.Select(c => c == "selection" ? "Rhino selection" : "Script context"), .. user.Files.Concat(pasted).Select(Path.GetFileName).OfType<string>().Distinct()];
        foreach (var image in user.Images)
        {
            var id = NextId();
            // Each replayed image gets a fresh id, so Picture can serve it.
            Remember(id, image.MimeType, image.Data);
            item.Images = [.. item.Images, id];
        }
        Add(item);
    }

    // Never raise a foreign UI event while holding this host's lock: another visible panel may
    // refresh immediately and call back into that host, reversing the lock order and hanging Rhino.
    private void Changed()
    {
        // Coalesces calls, so a burst of changes gives one panel refresh about 50 ms later.
        lock (gate) { if (refreshQueued) return; refreshQueued = true; }
        Task.Run(async () =>
        {
            await Task.Delay(50);
            RhinoApp.InvokeOnUiThread(() =>
            {
                // The flag is cleared before refreshing, so changes made during the refresh
                // schedule another one.
                lock (gate) refreshQueued = false;
                SingleScriptHost.Current.RefreshPanel();
            });
        });
    }

    private void AddNotice(string text) { lock (gate) Add(new Item { Id = NextId(), Kind = "notice", Text = text }); Changed(); }
    /// <summary>
    /// A trimmed text ends in an ellipsis, so its length is max plus one.
    /// </summary>
    private static string Trim(string text, int max) => text.Length <= max ? text : text[..max] + "…";
    private static void Log(string text) => HostLog.Write(text);

    /// <summary>
    /// A transcript entry, kept mutable so streaming deltas and tool-call updates edit it in place.
    /// </summary>
    private sealed class Item
    {
        public required int Id;              // Stable client key
        public required string Kind;
        public string Text = "";              // user, assistant, thought and notice
        public string? ToolCallId;        // tool
        public string? Title;
        public string? ToolKind;
        public string? Status;
        public string? Detail;
        public string[] Files = [];
        public string[] Chips = [];           // User turns: the Rhino context chips, unwrapped
        public int[] Images = [];             // attachment ids, restorable later
        public string? MessageId;         // Durable checkpoint boundary; null while the agent has not confirmed the prompt
        public string? Parent;            // sub-agent work
        public double? ElapsedMs;
    }

    /// <summary>
    /// A snapshot of registry data, so other hosts can read it without this host's lock.
    /// </summary>
    private sealed record OpenView(string Id, string AgentId, string? Repository, string? SessionId, string? Title, string? Activity);
    private sealed record Conversation(string Id, string? Title, string? UpdatedAt, string? Preview);

    // A prompt waits whole in the owning host until its agent is ready.
    private sealed record Attachment(int Id, string Name, string Kind, string? MimeType, string? Data, string? Path, string? Thumb);
    /// <summary>
    /// Steer marks a prompt to be pushed into the running turn, not sent after it.
    /// </summary>
    private sealed record Queued(int Id, string Repository, string Text, AgentPrompt Prompt, string[] Chips, int[] Images, bool Steer = false);

    /// <summary>
    /// The three choices each permission card offers. AllowOnce is also the answer used for
    /// automatic approvals.
    /// </summary>
    private static readonly object[] Decisions = [new { decision = "AllowOnce", text = "Allow once", value = "AllowOnce" }, new { decision = "AllowAlways", text = "Always allow", value = "AllowAlways" }, new { decision = "RejectOnce", text = "Reject", value = "RejectOnce" }];
}
