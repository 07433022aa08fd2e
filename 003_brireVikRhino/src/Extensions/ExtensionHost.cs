using System.Diagnostics;
using System.Text.Json;
using global::Rhino;
using brireVik.Core;
using brireVik.Rhino;

namespace brireVik.Extensions;

/// <summary>Loads the Extensions of one Extension Repo and hot-reloads their projects. One
/// <see cref="ScriptCompilerService"/> and one watcher serve every loaded Extension; each reload creates a new
/// generation of that Extension.</summary>
internal sealed class ExtensionHost : IDisposable
{
    const string RepositoryKey = "ExtensionRepository"; // last opened repo, reopened at plugin load
    const string StartupKey = "Extensions";             // folders loaded when their repo opens, as JSON

    /// <summary>
    /// Lazy and unsynchronized; it relies on callers being on the Rhino UI thread, like
    /// scriptsPending.
    /// </summary>
    static ExtensionHost? current;

    /// <summary>The active host, created on first use.</summary>
    public static ExtensionHost Current => current ??= new ExtensionHost();

    /// <summary>Closes every Extension and stops watching. Called when brireVik closes its panels; the host is
    /// recreated on demand, so the panel still loads after an orderly close.</summary>
    public static void Shutdown()
    {
        current?.Dispose();
        // The next Current creates a fresh host, which subscribes to StateChanged again.
        current = null;
    }

    readonly ScriptCompilerService compiler = new(
        new[] { typeof(IPortBag).Assembly.Location,            // brireVik.Core
                typeof(RhinoDoc).Assembly.Location });         // RhinoCommon

    readonly ProjectWatchService watcher;
    readonly List<Entry> entries = [];
    /// <summary>
    /// Both sets hold full folder paths, compared case-insensitively. Enabled lasts for the
    /// session, startup is persisted, and entries from another repo remain but are never loaded
    /// here.
    /// </summary>
    readonly HashSet<string> enabled = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> startup = new(StringComparer.OrdinalIgnoreCase);
    string? error;

    ExtensionHost()
    {
        watcher = new ProjectWatchService(compiler);
        SingleScriptHost.Current.StateChanged += OnScriptsChanged;
    }

    // bool, not atomic: every caller is on the Rhino UI thread, so a plain flag always transfers the update.
    bool scriptsPending;

    /// <summary>Passes a change of the shared script state on to every loaded Extension whose Scripts want it,
    /// batched into one later call on the UI thread.</summary>
    void OnScriptsChanged()
    {
        // A change is dropped when no loaded Extension wants scripts. It is coalesced when a flush
        // is already queued.
        if (scriptsPending || !entries.Any(e => e.Context?.Scripts.Wanted == true))
        {
            return;
        }
        scriptsPending = true;
        Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            // The flag is cleared before raising, so a change made during Raise queues one more
            // flush.
            scriptsPending = false;
            // This is a snapshot, because a handler may load or unload Extensions while the loop
            // runs.
            foreach (Entry entry in entries.ToArray())
            {
                entry.Context?.Scripts.Raise();
            }
        });
    }

    /// <summary>The name of the Extension whose Scripts edit this element type, or null.</summary>
    public static string? EditorFor(string typeName)
    {
        ExtensionHost? host = current;
        // When several Extensions edit the same type, the first in load order wins, as in Edit.
        return host?.entries.FirstOrDefault(e => e.Context?.Scripts.Edits(typeName) == true)?.Name;
    }

    /// <summary>Routes an edit of one input port of the selected operation to the Extension whose Scripts edit
    /// that port's element type.</summary>
    public void Edit(string input)
    {
        Try(() =>
        {
            if (SingleScriptHost.Current.Session.Selected is not OperationInfo op)
            {
                return;
            }
            // Only input ports count. An unknown port or a type with no element name exits
            // silently.
            PortDescriptor? port = op.Ports.FirstOrDefault(p => p.Name == input && !p.IsOutput);
            string? type = port is null ? null : PortTypeName.Element(port.TypeName);
            if (type is null)
            {
                return;
            }
            ExtensionContext? context = entries.FirstOrDefault(e => e.Context?.Scripts.Edits(type) == true)?.Context;
            context?.Scripts.Edit(type, input);
        });
    }

    /// <summary>The Extension Repo currently open, or null.</summary>
    public string? Repository { get; private set; }

    /// <summary>Reopens the last repo and loads the Extensions the user marked to load at startup.</summary>
    public void LoadAtStartup()
    {
        try
        {
            // A stored "null" deserializes to null and becomes an empty list.
            startup.UnionWith(JsonSerializer.Deserialize<string[]>(Setting(StartupKey, "[]")) ?? []);
        }
        catch (JsonException) { } // A hand-edited bad value is not fatal.
        // Startup Extensions are enabled before the repo opens so that Open loads them.
        enabled.UnionWith(startup);
        string repository = Setting(RepositoryKey, "");
        if (repository.Length > 0 && Directory.Exists(repository))
        {
            Try(() => Open(repository));
        }
    }

    /// <summary>Opens an existing repo, replacing the current one.</summary>
    public void OpenRepository(string folder) => Try(() => Open(folder));

    /// <summary>Creates a repo skeleton, opens it, and enables its first Extension.</summary>
    public void NewRepository(string folder) => Try(() =>
    {
        ExtensionRepositoryTemplate.CreateRepository(folder);
        Open(folder);
        Enable("MyExtension", true);
    });

    /// <summary>Creates and loads another Extension in the open repo.</summary>
    public void NewExtension(string name) => Try(() =>
    {
        ExtensionRepositoryTemplate.CreateExtension(Repository ?? throw new InvalidOperationException("Open an Extension Repo first."), name);
        Enable(name, true);
    });

    /// <summary>Checks one Extension in or out. Unchecking keeps the project on disk: re-checking recompiles.</summary>
    public void SetEnabled(string name, bool on) => Try(() => Enable(name, on));

    /// <summary>Marks one Extension to load when brireVik opens, independently of whether it is enabled now.</summary>
    public void SetStartup(string name, bool on) => Try(() =>
    {
        string folder = Path.Combine(Repository ?? throw new InvalidOperationException("Open an Extension Repo first."), name);
        // Add and Remove return false when nothing changes, so a repeated toggle writes no setting
        // and does not refresh. Full paths are stored, so the marks belong to this repo location.
        if (!(on ? startup.Add(folder) : startup.Remove(folder)))
        {
            return;
        }
        RhinoDockPlugin.Instance?.Settings.SetString(StartupKey, JsonSerializer.Serialize(startup.Order().ToArray()));
        HostLog.Write($"extension {name} load at startup {(on ? "on" : "off")}");
        RefreshPanel();
    });

    /// <summary>Recompiles one Extension by hand and reloads the pages of its windows.</summary>
    public void Reload(string name) => Try(() =>
    {
        if (Find(name) is { } entry)
        {
            Reload(entry, true);
        }
    });

    /// <summary>Shows the repo, or one Extension, in the system file manager.</summary>
    public void Reveal(string? name) => Try(() =>
    {
        if (Repository is { } repository)
        {
            // UseShellExecute makes the shell open the folder path instead of trying to run it as
            // a program.
            Process.Start(new ProcessStartInfo(name is null ? repository : Path.Combine(repository, name)) { UseShellExecute = true });
        }
    });

    /// <summary>What the chat panel shows.</summary>
    public object Snapshot() => new
    {
        repository = Repository,
        error,
        extensions = Folders().Select(folder =>
        {
            Entry? entry = entries.FirstOrDefault(e => e.Slot.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase));
            return new
            {
                name = Path.GetFileName(folder),
                enabled = entry is not null,
                startup = startup.Contains(folder),
                generation = entry?.Slot.Generation ?? 0,
                state = entry?.Slot.Error,
                leaked = entry?.Leaked ?? 0,
            };
        }).ToArray(),
    };

    void Open(string folder)
    {
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException("Extension Repo not found: " + folder);
        }
        // This is a snapshot, because Unload removes each entry from the list.
        foreach (Entry entry in entries.ToArray())
        {
            Unload(entry);
        }
        Repository = folder;
        // The repo is saved before any Extension loads, so a failing Extension does not stop it
        // from reopening next time.
        RhinoDockPlugin.Instance?.Settings.SetString(RepositoryKey, folder);
        HostLog.Write("extension repo " + folder);
        WriteBuildProps(folder);
        foreach (string extension in Folders().Where(enabled.Contains))
        {
            Load(extension);
        }
    }

    /// <summary>
    /// Dot-folders and folders without a .csproj are not Extensions. Sorting fixes both load order
    /// and panel order, and a missing repo yields none.
    /// </summary>
    IEnumerable<string> Folders() => Repository is { } repository && Directory.Exists(repository)
        ? Directory.GetDirectories(repository)
            .Where(d => !Path.GetFileName(d).StartsWith('.') && Directory.EnumerateFiles(d, "*.csproj").Any())
            .Order(StringComparer.OrdinalIgnoreCase)
        : [];

    void Enable(string name, bool on)
    {
        string folder = Path.Combine(Repository ?? throw new InvalidOperationException("Open an Extension Repo first."), name);
        // Enabling an already enabled Extension does nothing, so no second entry or watcher is
        // created.
        if (!(on ? enabled.Add(folder) : enabled.Remove(folder)))
        {
            return;
        }
        HostLog.Write($"extension {name} {(on ? "enabled" : "disabled")}");
        if (on)
        {
            Load(folder);
        }
        else if (Find(name) is { } entry)
        {
            Unload(entry);
        }
    }

    internal bool IsActive(ExtensionContext context) => entries.Any(e => e.Context == context);

    Entry? Find(string name) => entries.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    void Load(string folder)
    {
        Entry entry = new(this, new ExtensionSlot(folder, compiler));
        // The entry is added and watched before the first compile. A failed first build still
        // appears with its Error and recompiles on the next source change.
        entries.Add(entry);
        watcher.Register(folder, entry);
        Reload(entry);
    }

    void Unload(Entry entry)
    {
        // The steps run in this order on purpose. Unregistering first stops new change
        // notifications, and removing the entry makes already queued OnSourceChanged calls skip
        // it. Only then is the generation retired and its windows closed.
        watcher.Unregister(entry.Slot.Folder);
        entries.Remove(entry);
        entry.Slot.Unload();
        entry.Context = null;
        CloseWindows(entry, _ => true);
        CheckReleased(entry);
    }

    void Reload(Entry entry, bool reloadPages = false)
    {
        ExtensionContext? next = null;
        // Activation runs inside Slot.Reload, so next is assigned only when the new generation
        // activates, and the old one is retired only afterwards.
        bool loaded = entry.Slot.Reload(assembly => Activate(entry, assembly, out next));
        RefreshPanel();
        if (!loaded)
        {
            // A window without a view has nothing to show.
            CloseWindows(entry, w => w.View is null);
            RhinoApp.WriteLine($"brireVik extension {entry.Name}: reload failed; generation {entry.Slot.Generation} keeps running.{Environment.NewLine}{entry.Slot.Error}");
            return;
        }
        entry.Context = next;
        foreach (ExtensionWindow window in entry.Windows.Values)
        {
            // If the new build declares several views for one window, the last one wins.
            window.View = next!.Views.LastOrDefault(v => v.Window == window); // A Window the new build omits has no View.
        }
        CloseWindows(entry, w => w.View is null);
        if (reloadPages)
        {
            // Only when the user asked: navigating would wipe the page's own state, which an automatic reload keeps.
            foreach (ExtensionWindow window in entry.Windows.Values)
            {
                window.ReloadPage();
            }
        }
        RhinoApp.WriteLine($"brireVik extension {entry.Name}: generation {entry.Slot.Generation} loaded.");
        // The leak check runs only after success, because a failed reload retires nothing.
        CheckReleased(entry);
    }

    /// <summary>Creates and activates the one Extension class of a freshly compiled assembly, and returns what
    /// retires it.</summary>
    Action Activate(Entry entry, System.Reflection.Assembly assembly, out ExtensionContext context)
    {
        // A type-load error thrown here propagates into Slot.Reload, which disposes the new build.
        Type[] types = assembly.GetTypes().Where(t => typeof(IBrireVikExtension).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false }).ToArray();
        if (types.Length != 1)
        {
            throw new InvalidOperationException($"An Extension needs exactly one class implementing {nameof(IBrireVikExtension)}; found {types.Length}.");
        }
        ExtensionContext created = new(this, entry.Slot.Folder, entry.Name);
        IBrireVikExtension? instance = null;
        try
        {
            // This needs a public parameterless constructor.
            instance = (IBrireVikExtension)Activator.CreateInstance(types[0])!;
            instance.Activate(created);
        }
        catch
        {
            // The context is retired even when the constructor failed and instance is still null,
            // so whatever Activate registered is undone before the exception propagates.
            Retire(created, instance);
            throw;
        }
        context = created;
        // This closure keeps the instance and context reachable until Slot.Unload drops its
        // retirement action.
        return () => Retire(created, instance);
    }

    /// <summary>Disposes the Extension, if it is disposable, under the context's guard, then retires the context.</summary>
    static void Retire(ExtensionContext context, IBrireVikExtension? instance)
    {
        if (instance is IDisposable disposable)
        {
            context.Guard("Dispose", disposable.Dispose);
        }
        context.Retire();
    }

    /// <summary>Opens the Extension's window with this title, or reuses the open one and navigates it to the page.</summary>
    internal ExtensionWindow Window(ExtensionContext context, string title, string page)
    {
        // First throws unless the context belongs to a loaded entry. Both folder strings come from
        // Slot.Folder, so the exact comparison matches.
        Entry entry = entries.First(e => e.Slot.Folder == context.Folder);
        // A window that is already closed but still listed is replaced by a new one.
        if (entry.Windows.TryGetValue(title, out ExtensionWindow? existing) && !existing.IsClosed)
        {
            HostLog.Write($"extension {entry.Name} window '{title}' reused");
            // Navigating only when the page differs keeps the page's own state when the window is
            // reused.
            if (existing.Page != page)
            {
                existing.Navigate(page);
            }
            return existing;
        }
        ExtensionWindow window = new(context.Folder, title, page);
        // By identity: a later open with the same title replaces this one while it is closing, and the old
        // Closed event must not drop the new entry.
        window.Closed += (_, _) =>
        {
            if (entry.Windows.TryGetValue(title, out ExtensionWindow? current) && current == window)
            {
                entry.Windows.Remove(title);
            }
        };
        entry.Windows[title] = window;
        window.Show();
        return window;
    }

    static void CloseWindows(Entry entry, Func<ExtensionWindow, bool> predicate)
    {
        foreach ((string title, ExtensionWindow window) in entry.Windows.ToArray().Where(x => predicate(x.Value)))
        {
            // The window is removed before Close, so its Closed handler finds no identical window
            // and leaves the dictionary alone.
            entry.Windows.Remove(title);
            if (!window.IsClosed)
            {
                window.Close();
            }
        }
    }

    /// <summary>Two seconds after a reload or unload, counts the retired generations that are still loaded and
    /// reports them.</summary>
    static void CheckReleased(Entry entry) => Task.Delay(2000).ContinueWith(_ => RhinoApp.InvokeOnUiThread(() =>
    {
        entry.Leaked = entry.Slot.Leaked();
        RefreshPanel();
        if (entry.Leaked > 0)
        {
            RhinoApp.WriteLine($"brireVik extension {entry.Name}: {entry.Leaked} retired generation(s) are still loaded. "
                + "Look for static events, conduits, timers, threads, or caches that Dispose did not undo.");
        }
    }));

    /// <summary>Writes the plugin folder into Directory.Build.props in the repo root, for IDE completion.
    /// Compared first, so an unchanged file is not rewritten.</summary>
    static void WriteBuildProps(string repository)
    {
        string file = Path.Combine(repository, "Directory.Build.props");
        // The text embeds the plugin folder, so moving the plugin changes the text and causes a
        // rewrite.
        string text = "<!-- Written by brireVik when it opens this Extension Repo, for IDE completion. Not version-controlled. -->\n"
            + "<Project>\n  <PropertyGroup>\n    <BrireVikPluginDir>" + Path.GetDirectoryName(typeof(ExtensionHost).Assembly.Location) + "</BrireVikPluginDir>\n  </PropertyGroup>\n</Project>\n";
        try
        {
            if (!File.Exists(file) || File.ReadAllText(file) != text)
            {
                File.WriteAllText(file, text);
            }
        }
        catch (IOException ex)
        {
            HostLog.Write("extension repo props not written: " + ex.Message); // Not fatal.
        }
    }

    void Try(Action action)
    {
        // Each action clears the previous message, so the panel shows only the latest failure. The
        // panel refreshes whether the action succeeded or failed.
        error = null;
        try
        {
            action();
        }
        catch (Exception ex)
        {
            error = ex.Message; // The panel shows this; a throw here would take the UI thread down with it.
            HostLog.Write("extension action failed: " + ex.Message);
        }
        RefreshPanel();
    }

    static void RefreshPanel()
    {
        // After Shutdown, late callbacks such as the leak check skip the panel refresh.
        if (current is not null)
        {
            SingleScriptHost.Current.RefreshPanel();
        }
    }

    static string Setting(string key, string fallback) => RhinoDockPlugin.Instance?.Settings.GetString(key, fallback) ?? fallback;

    public void Dispose()
    {
        // Unsubscribing first keeps a script flush from being queued during teardown.
        SingleScriptHost.Current.StateChanged -= OnScriptsChanged;
        foreach (Entry entry in entries)
        {
            watcher.Unregister(entry.Slot.Folder);
            // Slot.Unload runs each Extension's retirement before the shared compiler is disposed
            // at the end.
            entry.Slot.Unload();
            CloseWindows(entry, _ => true);
        }
        entries.Clear();
        watcher.Dispose();
        compiler.Dispose();
    }

    /// <summary>One loaded Extension: its slot, its current context, and its windows by exact title.</summary>
    internal sealed class Entry(ExtensionHost host, ExtensionSlot slot) : IReloadable
    {
        public ExtensionSlot Slot { get; } = slot;
        public string Name => Slot.Name;
        public ExtensionContext? Context { get; set; } // Null while the current generation is broken.
        public int Leaked { get; set; }                // Previous generations still referenced, as of the last check.
        public Dictionary<string, ExtensionWindow> Windows { get; } = new(StringComparer.Ordinal); // Exact title: "A" and "a " are different windows.
        public void OnSourceChanged() => RhinoApp.InvokeOnUiThread(() =>
        {
            // The entry may have been unloaded between the change notification and this UI-thread
            // call; in that case nothing reloads.
            if (host.entries.Contains(this))
            {
                host.Reload(this);
            }
        });
        public void OnEntryRenamed(string oldRel, string newRel) { }
    }
}
