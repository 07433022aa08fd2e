/*
 * Hosts one C# script session inside Rhino. It compiles and runs a selected entry script from a
 * repository folder, and feeds it scalar inputs and geometry picked from the bound document. It
 * draws the script's picked inputs and outputs through a display conduit, bakes outputs into the
 * document, and keeps per-script workspace state on disk. A lazily created singleton subscribes to
 * Rhino idle and object events. Idle processing fires the debounced auto-run (300 ms) and save
 * (500 ms) deadlines, and re-extracts picked geometry whose source objects changed. Solver scripts
 * advance frame by frame from a UI timer until they finish, fail or stall. After each state change
 * the preview is rebuilt from copies, and the previous preview is disposed.
 */
using System.Collections.Concurrent;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using brireVik.Core;

namespace brireVik.Rhino;

/// <summary>
/// Central state holder shared by the panel and the Rhino commands. Every public entry point ends
/// by calling Changed or RebuildPreview, so the panel and the viewports follow each mutation.
/// </summary>
sealed class SingleScriptHost : IReloadable, IDisposable
{
    /// <summary>
    /// Backing field for the lazy singleton. Shutdown disposes it and resets it, so a later Current
    /// builds a fresh host that subscribes to events again.
    /// </summary>
    static SingleScriptHost? current;
    public static SingleScriptHost Current => current ??= new();
    public static void Shutdown() { current?.Dispose(); current = null; }
    readonly ScriptCompilerService compiler;
    readonly ProjectWatchService watcher;
    readonly SingleScriptSession session;
    SingleScriptPanel? panel;
    RhinoDoc? document;
    /// <summary>
    /// Enabled from construction. Its DocumentSerial is set whenever a document is bound, and its
    /// Preview is swapped by RebuildPreview and ClearPreview.
    /// </summary>
    readonly DockConduit conduit = new() { Enabled = true };
    /// <summary>
    /// Deadlines polled by OnIdle, where null means nothing is pending. A failed save sets saveDue
    /// to DateTime.MaxValue, which idle never reaches, but it stays non-null so an explicit SaveNow
    /// still retries.
    /// </summary>
    DateTime? autoDue, saveDue;
    SingleScriptRunRecord? lastRun;
    /// <summary>
    /// historicalRun marks a lastRun restored from disk rather than produced in this session.
    /// restoring blocks ScheduleSave while saved state is being applied.
    /// </summary>
    bool historicalRun, restoring;
    string? restoreNotice;
    /// <summary>
    /// running is the re-entrance guard shared by RunCore and SolveTick, so a run started from
    /// idle, a pulse and a timer tick never overlap.
    /// </summary>
    bool running, disposed;
    /// <summary>
    /// Incremented whenever the session is reopened, reselected or refreshed from changed source.
    /// </summary>
    int revision;
    /// <summary>
    /// Non-null only between Pick queuing a request and RunPendingPick consuming it. While it is
    /// set, further picks are refused and solver ticks pause.
    /// </summary>
    PickRequest? activePick;

    /// <summary>
    /// Event handlers are attached here and detached one for one in Dispose. The order of the first
    /// three lines matters because the watcher and the session both take the compiler.
    /// </summary>
    SingleScriptHost()
    {
        compiler = new(HostScriptReferences());
        watcher = new(compiler);
        session = new(compiler);
        RhinoApp.Idle += OnIdle;
        RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
        RhinoDoc.DeleteRhinoObject += OnObjectChanged;
        RhinoDoc.UndeleteRhinoObject += OnObjectChanged;
        RhinoDoc.AddRhinoObject += OnObjectChanged;
        RhinoDoc.CloseDocument += OnCloseDocument;
    }

    /// <summary>
    /// Reference paths for compiling scripts: the core assembly, RhinoCommon, and Grasshopper.dll
    /// and GH_IO.dll when they exist in Plug-ins/Grasshopper, resolved one directory above the
    /// Rhino executable's folder.
    /// </summary>
    static string[] HostScriptReferences()
    {
        var references = new List<string> { typeof(Core.IPortBag).Assembly.Location, typeof(RhinoDoc).Assembly.Location };
        var plugins = Path.GetFullPath(Path.Combine(RhinoApp.GetExecutableDirectory().FullName, "..", "Plug-ins", "Grasshopper"));
        foreach (var name in new[] { "Grasshopper.dll", "GH_IO.dll" })
            if (File.Exists(Path.Combine(plugins, name))) references.Add(Path.Combine(plugins, name));
        return references.ToArray();
    }

    public SingleScriptSession Session => session;
    public bool MirrorActive => panel?.MirrorActive == true;
    /// <summary>
    /// The mirror belongs to the panel, so with no attached panel this only prints a hint and
    /// reports false.
    /// </summary>
    public bool StartMirror(int port)
    {
        if (panel is null) { RhinoApp.WriteLine("Open the brireVik panel before starting the development mirror."); return false; }
        panel.StartMirror(port);
        RhinoApp.WriteLine($"brireVik development mirror connecting to http://127.0.0.1:{port}/?mirror=1");
        return true;
    }
    public void StopMirror() { panel?.StopMirror(); RhinoApp.WriteLine("brireVik development mirror stopped."); }
    public bool Auto { get; private set; }
    /// <summary>
    /// Exposes lastRun only while it is a restored record, never for a run made in this session.
    /// </summary>
    public SingleScriptRunRecord? HistoricalRecord => historicalRun ? lastRun : null;
    public bool Running => running;
    public int Revision => revision;
    public IReadOnlyDictionary<string, NumericRange> NumericRanges => numericRanges;
    public IReadOnlyDictionary<string, string> BooleanStyles => booleanStyles;
    internal PickRequest? ActivePick => activePick;
    /// <summary>
    /// Null for non-solver scripts. Frames per second are reported only while playing, and the last
    /// flag is true when playing but the tick loop is held back by SolveEligible.
    /// </summary>
    internal SolveState? Solve => session.IsSolver
        ? new(playing, session.Frame, session.Done, stalled, frameRate, playing ? FramesPerSecond() : null, playing && !SolveEligible)
        : null;
    bool playing, stalled;
    /// <summary>
    /// Count of consecutive frames whose outputs matched the previous frame. Three in a row mark
    /// the solve as stalled.
    /// </summary>
    int unchangedFrames;
    /// <summary>
    /// Frames per second for the solver timer. Zero means run as many frames as fit into roughly 16
    /// ms per tick.
    /// </summary>
    double frameRate;
    Eto.Forms.UITimer? solveTimer;
    DateTime lastSolvePublish;
    /// <summary>
    /// Picked inputs by name. Each binding keeps the object ids, optional component indices, the
    /// port type and the access kind, so geometry can be re-extracted when objects change.
    /// </summary>
    readonly Dictionary<string, PickBinding> picks = new(StringComparer.Ordinal);
    /// <summary>
    /// Names of picked inputs whose source objects were replaced, deleted, undeleted or added. They
    /// are re-extracted lazily by RefreshPickedGeometry.
    /// </summary>
    readonly HashSet<string> changedPicks = new(StringComparer.Ordinal);
    readonly HashSet<string> hiddenPreview = new(StringComparer.Ordinal);
    readonly Dictionary<string, NumericRange> numericRanges = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> booleanStyles = new(StringComparer.Ordinal);
    readonly Dictionary<string, PreviewStyle> previewStyles = new(StringComparer.Ordinal);
    /// <summary>
    /// Per picked input, the entries hidden from preview. They are keyed by entry value, not
    /// position, so hiding survives reordering.
    /// </summary>
    readonly Dictionary<string, HashSet<PickEntry>> hiddenElements = new(StringComparer.Ordinal);
    /// <summary>
    /// Saved state per entry file, so that switching scripts and switching back restores inputs,
    /// picks and styles.
    /// </summary>
    readonly Dictionary<string, SavedScriptState> scriptStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Timestamps of recent solver frames. FramesPerSecond trims it to the last second.
    /// </summary>
    readonly Queue<DateTime> frameTimes = new();

    /// <summary>
    /// Pairs each pick entry with the input's flattened leaves by position. Entries past the end of
    /// the leaves show as "Unavailable", and each element's visibility flag is the inverse of
    /// membership in hiddenElements.
    /// </summary>
    internal PickedList? Picked(string name)
    {
        if (!picks.TryGetValue(name, out var pick) || !session.Inputs.TryGetValue(name, out var value)) return null;
        hiddenElements.TryGetValue(name, out var hidden);
        var leaves = Leaves(value).ToArray();
        var elements = pick.Entries.Select((entry, i) => new PickedElement(
            i < leaves.Length ? GeometryVocabulary.Describe(leaves[i]) : "Unavailable", hidden?.Contains(entry) != true)).ToArray();
        return new(GeometryVocabulary.CountLabel(PortTypeName.Element(pick.TypeName), pick.Entries.Length), elements);
    }

    /// <summary>
    /// A dedicated style overrides each field on its own. The defaults are: inputs take
    /// InputPreviewColor, point outputs take PointPreviewColor and other outputs take
    /// OutputPreviewColor; weight is 2 for curves and 1 otherwise; size is 5 and shading is 30. For
    /// example, an unstyled point output resolves to ("#DAA520", false, 1, 5, 30). Explicit is true
    /// only when a dedicated color exists.
    /// </summary>
    internal (string Color, bool Explicit, int Weight, int Size, int Shading) ResolvedStyle(string name, string? family, bool input)
    {
        var dedicated = previewStyles.GetValueOrDefault(name);
        return (dedicated?.Color ?? (input ? InputPreviewColor : family == "point" ? PointPreviewColor : OutputPreviewColor),
            dedicated?.Color is not null, dedicated?.Weight ?? (family == "curve" ? 2 : 1),
            dedicated?.Size ?? 5, dedicated?.Shading ?? 30);
    }

    /// <summary>
    /// Classifies an output from at most its first 1000 leaves, ignoring leaves with no family. No
    /// family gives null, one family returns it, and several give "mixed".
    /// </summary>
    internal string? OutputFamily(string name)
    {
        if (!session.Outputs.TryGetValue(name, out var value)) return null;
        var families = Leaves(value).Take(1000).Select(GeometryVocabulary.Family)
            .Where(family => family != null).Distinct().ToArray();
        return families.Length switch { 0 => null, 1 => families[0], _ => "mixed" };
    }

    public string? HistoricalRun => historicalRun && lastRun is { } run ? FormatHistoricalRun(run) : null;
    public string? RestoreNotice => restoreNotice;

    /// <summary>
    /// Builds a multi-line text summary of a run. List inputs join their items, object picks list
    /// their ids, and other picks list their points as comma-joined coordinates separated by
    /// semicolons.
    /// </summary>
    static string FormatHistoricalRun(SingleScriptRunRecord run)
    {
        var lines = new List<string>
        {
            $"Last Run (historical, not valid for Preview/Bake): {run.Status} · {run.Utc:u}",
            "Script: " + run.Script,
            "Inputs:"
        };
        foreach (var (name, value) in run.Inputs)
            lines.Add(name + ": " + (value.Items is null ? value.Value ?? "null" : string.Join(", ", value.Items)));
        foreach (var (name, value) in run.Picks)
            lines.Add($"{name}: {(value.Kind == "objects" ? string.Join(", ", value.Ids ?? [])
                : string.Join("; ", (value.Points ?? []).Select(point => string.Join(", ", point))))}");
        if (run.Error is not null) lines.Add(run.Error);
        lines.AddRange(run.Diagnostics);
        lines.Add("Outputs:");
        foreach (var (name, value) in run.Outputs) lines.Add($"{name}: {value.Type} ×{value.Count}" + (value.Value is null ? "" : " = " + value.Value));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Any pending auto deadline is dropped, and a new one is scheduled only if enabling and the
    /// session has unrun changes.
    /// </summary>
    public void SetAuto(bool enabled) { Auto = enabled; autoDue = null; if (enabled && session.Dirty) ScheduleAuto(); ScheduleSave(); Changed(); }
    /// <summary>
    /// A second call while the panel is shown saves and closes it. Opening against a different
    /// document flushes the save and drops the preview and picks, because pick bindings refer to
    /// object ids in the old document.
    /// </summary>
    public void Toggle(RhinoDoc doc)
    {
        if (Panels.IsPanelVisible(typeof(SingleScriptPanel))) { SaveNow(); Panels.ClosePanel(typeof(SingleScriptPanel)); return; }
        if (document is not null && document.RuntimeSerialNumber != doc.RuntimeSerialNumber) { SaveNow(); Halt(); ClearPreview(); ClearPickedInputs(); }
        document = doc; conduit.DocumentSerial = doc.RuntimeSerialNumber;
        Panels.OpenPanel(typeof(SingleScriptPanel));
        RebuildPreview();
        if (Auto && session.Dirty) ScheduleAuto();
    }

    /// <summary>
    /// When no document is bound yet, the active one is adopted so that previews and picks have a
    /// target.
    /// </summary>
    public void Attach(SingleScriptPanel view)
    {
        panel = view;
        if (document is null && RhinoDoc.ActiveDoc is { } active) { document = active; conduit.DocumentSerial = active.RuntimeSerialNumber; RebuildPreview(); }
        panel.RefreshSession();
        if (Auto && session.Dirty) ScheduleAuto();
    }
    public bool IsAttached(SingleScriptPanel view) => panel == view;
    /// <summary>
    /// A panel instance that is no longer the attached one is ignored, so a late detach cannot
    /// unbind a newer panel.
    /// </summary>
    public void Detach(SingleScriptPanel view)
    {
        if (panel != view) return;
        SaveNow();
        autoDue = null;
        panel = null;
    }

    /// <summary>
    /// Switches to another repository. All state that belongs to the old repository is flushed and
    /// reset before session.Open, and then the latest saved workspace revision is restored. Any
    /// failure here is shown in the panel instead of propagating.
    /// </summary>
    public void Open(string folder)
    {
        try
        {
            SaveNow();
            // saveDue can still be set after the flush when saving failed or was skipped; the
            // pending changes are then abandoned with a console warning.
            if (saveDue is not null) RhinoApp.WriteLine("Opening another repository with unsaved Workspace changes: " + session.Repository);
            autoDue = null;
            saveDue = null;
            var old = session.Repository;
            // Stops watching the old repository before the session moves away from it.
            if (old is not null) watcher.Unregister(old);
            Halt();
            stalled = false;
            frameRate = 0;
            ClearPreview();
            ClearPickedInputs();
            hiddenPreview.Clear();
            numericRanges.Clear();
            booleanStyles.Clear();
            previewStyles.Clear();
            hiddenElements.Clear();
            scriptStates.Clear();
            lastRun = null;
            historicalRun = false;
            restoreNotice = null;
            Auto = false;
            session.Open(folder);
            revision++;
            // Registers this host so the watcher can call OnSourceChanged for the new repository.
            watcher.Register(session.Repository!, this);
            try
            {
                var history = SingleScriptWorkspaceStore.LoadHistory(session.Repository!);
                // Only the newest revision, the last in the array, is applied.
                if (history?.Revisions is { Length: > 0 } revisions) RestoreWorkspace(revisions[^1]);
            }
            catch (Exception e) { restoreNotice = "Workspace not restored: " + e.Message; }
            Changed(session: true);
        }
        catch (Exception e) { panel?.ShowError(e.Message); }
    }
    public void New(string folder)
    {
        // Creates the template folder and then opens it like any other repository; errors from
        // either step go to the panel.
        try { WorkingRepositoryTemplate.Create(folder); Open(folder); } catch (Exception e) { panel?.ShowError(e.Message); }
    }
    /// <summary>
    /// Switches the entry script. The current script's state is stored in scriptStates before
    /// everything is cleared, and the new script's saved state, if any, is applied after
    /// session.Select.
    /// </summary>
    public void Select(string entry)
    {
        try
        {
            // Selecting the already selected entry is a no-op and keeps all current state.
            if (session.Selected?.EntryFile == entry) return;
            RememberActive();
            Auto = false; autoDue = null; Halt(); stalled = false; frameRate = 0; ClearPreview(); ClearPickedInputs();
            hiddenPreview.Clear(); numericRanges.Clear(); booleanStyles.Clear(); previewStyles.Clear(); hiddenElements.Clear();
            lastRun = null; historicalRun = false; restoreNotice = null;
            session.Select(entry); revision++;
            if (scriptStates.TryGetValue(entry, out var saved)) RestoreScriptState(saved);
            RebuildPreview();
            Changed(session: true);
            ScheduleSave();
        }
        catch (Exception e) { panel?.ShowError(e.Message); }
    }
    internal void RefreshPanel() => panel?.RefreshResult();
    internal event Action? StateChanged;

    void Changed(bool session = false)
    {
        // A session refresh rebuilds the whole panel for structural changes; otherwise only the
        // result area is refreshed. StateChanged fires in both cases.
        if (session) panel?.RefreshSession(); else panel?.RefreshResult();
        StateChanged?.Invoke();
    }
    /// <summary>The editor kind of a port, or "unsupported" for a type with no editor.</summary>
    internal static string PortKind(PortDescriptor p)
    {
        // The order of checks matters: scalar lists come first, then single scalars, then colors
        // (item or list, not tree), then pickable geometry, then item-only extension editors. For
        // example, a List of System.Double gives "list", and an Item of System.Drawing.Color gives
        // "color".
        var element = PortTypeName.Element(p.TypeName);
        if (p.Access == PortAccess.List && element is "System.Double" or "System.Int32" or "System.String" or "System.Boolean") return "list";
        if (p.Access == PortAccess.Item && element == "System.Double") return "number";
        if (p.Access == PortAccess.Item && element == "System.Int32") return "int";
        if (p.Access == PortAccess.Item && element == "System.String") return "text";
        if (p.Access == PortAccess.Item && element == "System.Boolean") return "boolean";
        if (p.Access != PortAccess.Tree && IsColor(element)) return "color";
        if (GeometryVocabulary.CanPick(element)) return "pick";
        if (p.Access == PortAccess.Item && brireVik.Extensions.ExtensionHost.EditorFor(element) is not null) return "extension";
        return "unsupported";
    }

    internal void Refresh() { document?.Views.Redraw(); Changed(); }

    /// <summary>
    /// Typed values from the panel always clear any pick binding for that name, because ApplyInput
    /// is called without a binding.
    /// </summary>
    public void SetInput(string name, object? value) => ApplyInput(name, value, null);

    /// <summary>
    /// Common path for every input change. It replaces the value and the pick binding, resets stall
    /// tracking, halts a playing solver unless Auto is on, refreshes the preview, disposes the
    /// replaced picked geometry, and schedules the auto-run and the save.
    /// </summary>
    void ApplyInput(string name, object? value, PickBinding? pick)
    {
        try
        {
            // The old value is captured only for picked inputs, so only geometry extracted by this
            // host is disposed afterwards.
            var old = picks.ContainsKey(name) ? session.Inputs.GetValueOrDefault(name) : null;
            session.SetInput(name, value);
            stalled = false; unchangedFrames = 0;
            if (!Auto) Halt();
            if (value is not null) ClearAttention(name);
            picks.Remove(name);
            changedPicks.Remove(name);
            if (pick is not null) picks[name] = pick;
            // Removing the binding forgets hidden elements. Keeping it trims the hidden set to
            // entries that still exist.
            if (pick is null) hiddenElements.Remove(name);
            else if (hiddenElements.TryGetValue(name, out var hidden)) hidden.IntersectWith(pick.Entries);
            RebuildPreview();
            // Re-applying the same instance must not dispose the value that was just set.
            if (!ReferenceEquals(old, value)) DisposePickedValue(old);
            Changed();
            ScheduleAuto();
            ScheduleSave();
        }
        catch (Exception e) { panel?.ShowError(e.Message); }
    }
    public void Run()
    {
        // For solver scripts, Run means start playing instead of running once.
        if (session.IsSolver) { Play(); return; }
        RunCore();
    }
    public void Play()
    {
        if (!session.IsSolver || session.Selected is null) return;
        autoDue = null;
        // A finished or stalled solve is reset, so Play starts a fresh solve rather than stopping
        // again at once.
        if (session.Done || stalled) { session.ResetSolve(); RebuildPreview(); }
        stalled = false; unchangedFrames = 0; frameTimes.Clear();
        playing = true;
        StartSolveTimer();
        Changed();
    }
    /// <summary>
    /// Stopping by hand records the solve as the last run, as reaching the end would.
    /// </summary>
    public void Pause()
    {
        if (!playing) return;
        Halt();
        RecordSolve();
        Changed();
    }
    /// <summary>
    /// Advances exactly one frame through RunCore. It is ignored while playing, and a finished or
    /// stalled solve restarts first.
    /// </summary>
    public void Step()
    {
        if (!session.IsSolver || playing) return;
        if (session.Done || stalled) { session.ResetSolve(); stalled = false; unchangedFrames = 0; }
        RunCore();
    }
    public void ResetSolve()
    {
        if (!session.IsSolver) return;
        Halt(); session.ResetSolve(); stalled = false; unchangedFrames = 0;
        RebuildPreview();
        if (Auto) Play();
        Changed();
    }
    public void SetFrameRate(double rate)
    {
        // Only 0, 1, 10 and 30 frames per second are accepted; any other value is ignored.
        if (rate != 0 && rate != 1 && rate != 10 && rate != 30) return;
        frameRate = rate;
        // Restarts the timer so that a new interval takes effect during playback.
        if (playing) StartSolveTimer();
        ScheduleSave();
        Changed();
    }

    /// <summary>
    /// Ticks are skipped while a pick is pending, a Rhino command is running, the panel is hidden,
    /// or a different document is active.
    /// </summary>
    bool SolveEligible => !disposed && activePick is null && !Command.InCommand()
        && document is not null && Panels.IsPanelVisible(typeof(SingleScriptPanel))
        && RhinoDoc.ActiveDoc?.RuntimeSerialNumber == document.RuntimeSerialNumber;

    /// <summary>
    /// The timer and its handler are created once. The interval is in seconds, so 10 fps gives 0.1
    /// and a rate of 0 gives 0.01.
    /// </summary>
    void StartSolveTimer()
    {
        if (solveTimer is null)
        {
            solveTimer = new();
            solveTimer.Elapsed += (_, _) => SolveTick();
        }
        solveTimer.Stop();
        solveTimer.Interval = frameRate > 0 ? 1.0 / frameRate : 0.01;
        solveTimer.Start();
    }
    void Halt() { playing = false; solveTimer?.Stop(); }
    void RecordSolve()
    {
        // Nothing is recorded while the result is still pending.
        if (session.Selected is null || session.Result.Status == "pending") return;
        var captured = CaptureInputs();
        lastRun = SingleScriptWorkspaceStore.CaptureRun(session, captured.Inputs, captured.Picks);
        historicalRun = false;
        ScheduleSave();
    }

    /// <summary>
    /// One timer tick. At a positive frame rate it runs one frame. At rate 0 it runs frames until
    /// about 16 ms have passed, counting frames and watching for three unchanged frames in a row.
    /// </summary>
    void SolveTick()
    {
        // A tick that arrives after playback stopped stops the timer; a tick during a run is
        // dropped.
        if (!playing || running) { if (!playing) solveTimer?.Stop(); return; }
        if (!SolveEligible) { PublishSolve(force: false); return; }
        running = true;
        try
        {
            RefreshPickedGeometry();
            // Refreshing picks goes through ApplyInput, which halts playback when Auto is off, so
            // playing is checked again.
            if (!playing) return;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            do
            {
                // Outputs are snapshotted before each frame only when current outputs exist to
                // compare against.
                var before = session.HasCurrentOutputs
                    ? session.Outputs.ToArray()
                    : null;
                var result = session.Run();
                frameTimes.Enqueue(DateTime.UtcNow);
                if (result.Status != "ok" || session.Done) { Halt(); break; }
                if (before is not null && SameOutputs(before, session.Outputs))
                {
                    // For example, outputs that match after frames 5, 6 and 7 reach a count of 3
                    // and the solve stops as stalled.
                    if (++unchangedFrames >= 3) { stalled = true; Halt(); break; }
                }
                else unchangedFrames = 0;
            } while (frameRate == 0 && clock.ElapsedMilliseconds < 16);
            // Playback that ended inside this tick (done, error or stall) is recorded as the last
            // run.
            if (!playing) RecordSolve();
        }
        catch (Exception e) { Halt(); panel?.ShowError(e.Message); }
        finally
        {
            running = false;
            RebuildPreview();
            // Forced publishing makes sure that the final state after stopping reaches the panel
            // despite the throttle.
            PublishSolve(force: !playing);
        }
    }

    /// <summary>
    /// Throttles panel updates during playback to at most one per 100 ms unless forced.
    /// </summary>
    void PublishSolve(bool force)
    {
        if (!force && DateTime.UtcNow - lastSolvePublish < TimeSpan.FromMilliseconds(100)) return;
        lastSolvePublish = DateTime.UtcNow;
        Changed();
    }

    /// <summary>
    /// Drops timestamps older than one second, so the remaining count is the number of frames in
    /// the last second.
    /// </summary>
    int FramesPerSecond()
    {
        while (frameTimes.Count > 0 && DateTime.UtcNow - frameTimes.Peek() > TimeSpan.FromSeconds(1)) frameTimes.Dequeue();
        return frameTimes.Count;
    }

    /// <summary>
    /// Compares frame outputs name by name. An output named "Info", in any casing, is ignored. All
    /// outputs share one budget of 20000 comparisons, and using it up yields false, so very large
    /// outputs always count as changed.
    /// </summary>
    static bool SameOutputs(KeyValuePair<string, object?>[] previous, IReadOnlyDictionary<string, object?> current)
    {
        if (previous.Length != current.Count) return false;
        var budget = 20000;
        foreach (var (name, value) in previous)
            if (!name.Equals("Info", StringComparison.OrdinalIgnoreCase) && (!current.TryGetValue(name, out var other) || !Same(value, other, ref budget))) return false;
        return true;
    }

    /// <summary>
    /// Recursive comparison. Strings and value types use Equals, geometry uses GeometryEquals, and
    /// enumerables are compared element by element with a length mismatch returning false. A
    /// reference-equal object, and any other reference type, counts as different.
    /// </summary>
    static bool Same(object? a, object? b, ref int budget)
    {
        if (--budget < 0) return false;
        if (a is null || b is null) return a is null && b is null;
        if (a is string || a.GetType().IsValueType) return a.Equals(b);
        if (ReferenceEquals(a, b)) return false;
        if (a is GeometryBase ageom && b is GeometryBase bgeom) return GeometryBase.GeometryEquals(ageom, bgeom);
        if (a is System.Collections.IEnumerable aa && b is System.Collections.IEnumerable bb)
        {
            var ia = aa.GetEnumerator(); var ib = bb.GetEnumerator();
            for (;;)
            {
                var ma = ia.MoveNext(); var mb = ib.MoveNext();
                if (ma != mb) return false;
                if (!ma) return true;
                if (!Same(ia.Current, ib.Current, ref budget)) return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs once with the named input treated as a momentary true pulse.
    /// </summary>
    public void Pulse(string name) => RunCore(name);

    /// <summary>
    /// Single run used by Run, Step and pulses. It refreshes stale picks, runs the session, and
    /// records the run unless picked objects changed during it.
    /// </summary>
    void RunCore(string? pulse = null)
    {
        autoDue = null;
        if (running) return;
        running = true;
        Changed();
        try
        {
            RefreshPickedGeometry();
            // Refreshing picks can call ScheduleAuto through ApplyInput, so the deadline is
            // cleared again to avoid an immediate second run.
            autoDue = null;
            if (pulse is null) session.Run();
            else session.RunPulse(pulse);
            // Objects changed while the script ran, so its result used stale geometry. Those
            // inputs are re-set to mark them again and the run is not recorded.
            if (changedPicks.Count > 0)
            {
                foreach (var name in changedPicks) session.SetInput(name, session.Inputs.GetValueOrDefault(name));
                Changed();
                return;
            }
            var captured = CaptureInputs();
            // The pulse input is recorded as true, matching the value it had during this run.
            if (pulse is not null) captured.Inputs[pulse] = SavedScalar.Capture(true)!;
            lastRun = SingleScriptWorkspaceStore.CaptureRun(session, captured.Inputs, captured.Picks);
            historicalRun = false;
            ScheduleSave();
        }
        catch (Exception e) { panel?.ShowError(e.Message); }
        finally { running = false; RebuildPreview(); Changed(); }
    }

    /// <summary>
    /// Debounces auto-runs by 300 ms. Nothing is scheduled when Auto is off, the panel is hidden,
    /// no script is selected or the last result was a compile error.
    /// </summary>
    void ScheduleAuto()
    {
        if (Auto && Panels.IsPanelVisible(typeof(SingleScriptPanel)) && session.Selected is not null && session.Result.Status != "compile_error")
            autoDue = DateTime.UtcNow.AddMilliseconds(300);
    }

    /// <summary>
    /// Idle loop. It re-extracts changed picks, fires a due auto-run only while the bound document
    /// is active and the panel is shown, and writes a due save.
    /// </summary>
    void OnIdle(object? sender, EventArgs e)
    {
        if (disposed || running) return;
        RefreshPickedGeometry();
        if (Auto && autoDue is { } due && DateTime.UtcNow >= due && Panels.IsPanelVisible(typeof(SingleScriptPanel)) &&
            document is not null && RhinoDoc.ActiveDoc?.RuntimeSerialNumber == document.RuntimeSerialNumber) Run();
        if (saveDue is { } save && DateTime.UtcNow >= save) SaveNow();
    }

    void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (document?.RuntimeSerialNumber == e.Document.RuntimeSerialNumber) MarkPickedChanged(e.ObjectId);
    }

    /// <summary>
    /// Objects with no owning document are still matched by id; objects from other documents are
    /// ignored.
    /// </summary>
    void OnObjectChanged(object? sender, RhinoObjectEventArgs e)
    {
        if (document is null) return;
        if (e.TheObject.Document is { } owner && owner.RuntimeSerialNumber != document.RuntimeSerialNumber) return;
        MarkPickedChanged(e.ObjectId);
    }

    /// <summary>
    /// Marks every pick binding that references the id. Each matching input is re-set to its
    /// current value and the preview is cleared without a redraw. Fresh geometry is extracted later
    /// by RefreshPickedGeometry.
    /// </summary>
    void MarkPickedChanged(Guid id)
    {
        var matched = false;
        foreach (var (name, pick) in picks)
            if (pick.Entries.Any(entry => entry.Id == id))
            {
                matched = true;
                changedPicks.Add(name);
                session.SetInput(name, session.Inputs.GetValueOrDefault(name));
            }
        if (!matched) return;
        ClearPreview(redraw: false);
        Changed();
    }

    /// <summary>
    /// Re-extracts geometry for each changed pick. A missing object sets the input to null but
    /// keeps the binding, so a later change can restore it.
    /// </summary>
    void RefreshPickedGeometry()
    {
        if (document is null || changedPicks.Count == 0) return;
        // Iterates over a copy because ApplyInput removes names from changedPicks.
        foreach (var name in changedPicks.ToArray())
        {
            if (!picks.TryGetValue(name, out var pick)) continue;
            var element = PortTypeName.Element(pick.TypeName);
            if (!GeometryVocabulary.CanPick(element)) continue;
            var hits = ExtractPicks(pick.Entries, element);
            ApplyInput(name, hits is null ? null : GeometryVocabulary.PickValue(hits, element, pick.Access == PortAccess.List), pick);
            if (hits is null) panel?.ShowError("Picked geometry is unavailable for " + name + "; pick again.");
        }
        changedPicks.Clear();
        document.Views.Redraw();
    }

    void OnCloseDocument(object? sender, DocumentEventArgs e)
    {
        if (document?.RuntimeSerialNumber != e.Document.RuntimeSerialNumber) return;
        SaveNow();
        autoDue = null;
        Halt(); document = null; ClearPreview(); ClearPickedInputs();
        Panels.ClosePanel(typeof(SingleScriptPanel));
    }

    /// <summary>
    /// Both checks require outputs from the current state of the session and at least one leaf of a
    /// supported kind.
    /// </summary>
    public bool CanBake(string name) => session.HasCurrentOutputs &&
        session.Outputs.TryGetValue(name, out var value) && Leaves(value).Any(IsBakeable);
    public bool CanPreview(string name) =>
        session.HasCurrentOutputs && session.Outputs.TryGetValue(name, out var value) && Leaves(value).Any(IsPreviewable);
    public bool PreviewVisible(string name) => !hiddenPreview.Contains(name);
    /// <summary>
    /// Only previewable outputs and pickable inputs accept a visibility toggle.
    /// </summary>
    public void SetPreviewVisible(string name, bool visible)
    {
        if (!CanPreview(name) && PickPort(name) is null) return;
        if (visible) hiddenPreview.Remove(name); else hiddenPreview.Add(name);
        RebuildPreview();
        ScheduleSave();
    }

    /// <summary>
    /// A null range removes the entry. Otherwise the name must be an item input of exact type
    /// System.Double or System.Int32, with finite values, Min below Max and Step above zero. For
    /// example, 0 to 10 by 0.5 is kept, while 5 to 5 is ignored.
    /// </summary>
    public void SetRange(string name, NumericRange? range)
    {
        if (range is null) { if (numericRanges.Remove(name)) ScheduleSave(); return; }
        var port = session.Selected?.Ports.FirstOrDefault(port => port.Name == name && !port.IsOutput);
        if (port?.TypeName is not ("System.Double" or "System.Int32") || port.Access != PortAccess.Item ||
            !double.IsFinite(range.Min) || !double.IsFinite(range.Max) || !double.IsFinite(range.Step) ||
            range.Min >= range.Max || range.Step <= 0) return;
        numericRanges[name] = range;
        ScheduleSave();
    }

    public void SetBooleanStyle(string name, string style)
    {
        // Only "press" and "switch" are accepted, and only for item inputs of exact type
        // System.Boolean.
        if (style is not ("press" or "switch")) return;
        var port = session.Selected?.Ports.FirstOrDefault(port => port.Name == name && !port.IsOutput);
        if (port?.TypeName != "System.Boolean" || port.Access != PortAccess.Item) return;
        booleanStyles[name] = style;
        ScheduleSave();
    }

    public void SetPreviewStyle(string name, PreviewStyle style)
    {
        if (!style.IsValid || (!CanPreview(name) && PickPort(name) is null)) return;
        // A style equal to the default is stored as no entry, so saved state lists only real
        // overrides.
        if (style == new PreviewStyle()) previewStyles.Remove(name);
        else previewStyles[name] = style;
        RebuildPreview();
        ScheduleSave();
    }

    public static bool IsColor(string elementTypeName) => elementTypeName is "System.Drawing.Color" or "Rhino.Display.Color4f";
    PortDescriptor? ColorPort(string name) => session.Selected?.Ports.FirstOrDefault(port =>
        port.Name == name && !port.IsOutput && port.Access != PortAccess.Tree && IsColor(PortTypeName.Element(port.TypeName)));

    PortDescriptor? PickPort(string name) => session.Selected?.Ports.FirstOrDefault(port =>
        port.Name == name && !port.IsOutput && GeometryVocabulary.CanPick(PortTypeName.Element(port.TypeName)));

    /// <summary>
    /// Debounces saves by 500 ms. Nothing is scheduled during a restore or without both a
    /// repository and a selected script.
    /// </summary>
    void ScheduleSave()
    {
        if (!restoring && session.Repository is not null && session.Selected is not null) saveDue = DateTime.UtcNow.AddMilliseconds(500);
    }

    /// <summary>
    /// Appends the current revision to the repository's workspace history. On success it clears
    /// only an earlier auto-save failure notice. On failure the deadline is parked at
    /// DateTime.MaxValue, so idle stops retrying while explicit flushes still try again.
    /// </summary>
    void SaveNow()
    {
        if (saveDue is null || session.Repository is null || session.Selected is null) return;
        saveDue = null;
        try
        {
            SingleScriptWorkspaceStore.Append(session.Repository, CurrentRevision());
            if (restoreNotice?.StartsWith("Workspace auto-save failed:", StringComparison.Ordinal) == true) restoreNotice = null;
        }
        catch (Exception e)
        {
            saveDue = DateTime.MaxValue;
            var message = "Workspace auto-save failed: " + e.Message;
            restoreNotice = message;
            RhinoApp.WriteLine(message);
            panel?.ShowError(message);
        }
    }

    /// <summary>
    /// Writes the same revision that SaveNow would append, to a path of the caller's choice.
    /// </summary>
    public void ExportWorkspace(string path)
    {
        if (session.Repository is null || session.Selected is null) { panel?.ShowError("Open a repository and select a Script before Export."); return; }
        try { SingleScriptWorkspaceStore.Export(session.Repository, CurrentRevision(), path); panel?.ShowMessage("Exported current Workspace: " + path); }
        catch (Exception e) { panel?.ShowError("Workspace export failed: " + e.Message); }
    }

    /// <summary>
    /// Stores the active script's state in scriptStates first, so the copied dictionary holds every
    /// script, the current one up to date.
    /// </summary>
    WorkspaceRevision CurrentRevision()
    {
        if (session.Selected?.EntryFile is not { } entry) throw new InvalidOperationException("Select a Script first.");
        scriptStates[entry] = CaptureScriptState();
        return new(DateTime.UtcNow, entry, Auto ? "auto" : "manual",
            new Dictionary<string, SavedScriptState>(scriptStates, StringComparer.Ordinal))
        { Pid = Environment.ProcessId };
    }

    void RememberActive()
    {
        // Lets Select keep the outgoing script's state before it clears everything.
        if (session.Selected is { } selected) scriptStates[selected.EntryFile] = CaptureScriptState();
    }

    /// <summary>
    /// A frame rate of 0 is stored as null.
    /// </summary>
    SavedScriptState CaptureScriptState()
    {
        var captured = CaptureInputs();
        return new(captured.Inputs, captured.Picks, [.. hiddenPreview], captured.Omitted, lastRun)
        {
            NumericRanges = new(numericRanges, StringComparer.Ordinal),
            BooleanStyles = new(booleanStyles, StringComparer.Ordinal),
            PreviewStyles = new(previewStyles, StringComparer.Ordinal),
            FrameRate = frameRate > 0 ? frameRate : null
        };
    }

    (Dictionary<string, SavedScalar> Inputs, Dictionary<string, SavedPick> Picks, string[] Omitted) CaptureInputs()
    {
        // Picked inputs are saved as object ids. Bindings that have a component index on every
        // entry are saved as "components" with a parallel index list; bindings where any entry
        // lacks one are saved as "objects". Values that SavedScalar cannot capture are listed as
        // omitted.
        var inputs = new Dictionary<string, SavedScalar>(StringComparer.Ordinal);
        var picked = new Dictionary<string, SavedPick>(StringComparer.Ordinal);
        var omitted = new List<string>();
        foreach (var (name, value) in session.Inputs)
        {
            if (picks.TryGetValue(name, out var binding))
            {
                var ids = binding.Entries.Select(entry => entry.Id.ToString()).ToArray();
                picked[name] = binding.Entries.Any(entry => entry.Component is null)
                    ? new("objects", null, null, binding.Access == PortAccess.List) { Ids = ids }
                    : new("components", null, null, binding.Access == PortAccess.List)
                    {
                        Ids = ids,
                        Components = binding.Entries.Select(entry => new SavedComponent(entry.Component!.Value.ComponentIndexType.ToString(), entry.Component.Value.Index)).ToArray()
                    };
            }
            else if (SavedScalar.Capture(value) is { } scalar) inputs[name] = scalar;
            else omitted.Add(name);
        }
        return (inputs, picked, omitted.ToArray());
    }

    /// <summary>
    /// Replaces scriptStates with the revision's scripts and applies the selected one. Auto always
    /// ends off, and restoring stays set until the finally block, so nothing here schedules a save.
    /// </summary>
    void RestoreWorkspace(WorkspaceRevision revision)
    {
        restoring = true;
        try
        {
            Auto = false; autoDue = null;
            scriptStates.Clear();
            foreach (var (entry, saved) in revision.Scripts) scriptStates[entry] = saved;
            session.Select(revision.Script);
            // Throws when the revision has no state for its own selected script; Open turns this
            // into a restore notice.
            RestoreScriptState(revision.Scripts[revision.Script]);
        }
        finally { restoring = false; }
    }

    /// <summary>
    /// Applies saved state to the currently selected script. Ranges and styles are kept only for
    /// matching ports, inputs only when their kind fits the port, and picks only when a document is
    /// bound and the access kind matches. Every skipped name is reported in the attention notice.
    /// </summary>
    void RestoreScriptState(SavedScriptState saved)
    {
        numericRanges.Clear();
        booleanStyles.Clear();
        previewStyles.Clear();
        hiddenElements.Clear();
        foreach (var (name, value) in saved.NumericRanges ?? [])
            if (session.Selected?.Ports.Any(port => port.Name == name && !port.IsOutput && port.Access == PortAccess.Item &&
                port.TypeName is "System.Double" or "System.Int32") == true)
                numericRanges[name] = value;
        foreach (var (name, value) in saved.BooleanStyles ?? [])
            if (session.Selected?.Ports.Any(port => port.Name == name && !port.IsOutput && port.Access == PortAccess.Item &&
                port.TypeName == "System.Boolean") == true)
                booleanStyles[name] = value;
        // Stored preview colors become color-only styles; any full style saved for the same name
        // then overrides them.
        foreach (var (name, color) in saved.PreviewColors ?? [])
            previewStyles[name] = new(color);
        foreach (var (name, value) in saved.PreviewStyles ?? []) previewStyles[name] = value;
        frameRate = saved.FrameRate ?? 0;
        lastRun = saved.LastRun;
        historicalRun = lastRun is not null;
        var omitted = new List<string>(saved.OmittedInputs);
        foreach (var (name, value) in saved.Inputs)
        {
            var port = session.Selected?.Ports.FirstOrDefault(port => port.Name == name && !port.IsOutput);
            if (port is null || !Compatible(port, value)) omitted.Add(name);
            else session.SetInput(name, value.Restore());
        }
        foreach (var (name, savedPick) in saved.Picks)
        {
            var port = session.Selected?.Ports.FirstOrDefault(port => port.Name == name && !port.IsOutput);
            if (port is null || (port.Access == PortAccess.List) != savedPick.IsList)
            { omitted.Add(name); continue; }
            var element = PortTypeName.Element(port.TypeName);
            var component = GeometryVocabulary.IsComponentIndex(element);
            if (savedPick.Kind == "objects" && document is not null && !component && GeometryVocabulary.CanPick(element))
            {
                // Only ids are restored here; the geometry is extracted by RefreshPickedGeometry
                // below through changedPicks.
                picks[name] = new((savedPick.Ids ?? []).Select(id => new PickEntry(Guid.Parse(id), null)).ToArray(), port.TypeName, port.Access);
                changedPicks.Add(name);
            }
            else if (savedPick.Kind == "components" && document is not null && component &&
                     ParseComponents(savedPick) is { } parts)
            {
                // ParseComponents already checked that the component list is as long as the id
                // list, so parts[i] pairs up.
                picks[name] = new((savedPick.Ids ?? []).Select((id, i) => new PickEntry(Guid.Parse(id), parts[i])).ToArray(), port.TypeName, port.Access);
                changedPicks.Add(name);
            }
            else omitted.Add(name);
        }
        RefreshPickedGeometry();
        // A pick that still left no input value after extraction is reported as needing attention.
        foreach (var name in saved.Picks.Keys)
            if (!session.Inputs.ContainsKey(name)) omitted.Add(name);
        hiddenPreview.UnionWith(saved.HiddenPreview);
        if (omitted.Count > 0) restoreNotice = AttentionPrefix + string.Join(", ", omitted.Distinct());
    }

    /// <summary>
    /// Returns null when the lists differ in length or any type name fails to parse or is
    /// InvalidType.
    /// </summary>
    static ComponentIndex[]? ParseComponents(SavedPick pick)
    {
        var saved = pick.Components;
        if (saved is null || pick.Ids is null || saved.Length != pick.Ids.Length) return null;
        var parts = new ComponentIndex[saved.Length];
        for (var index = 0; index < saved.Length; index++)
        {
            if (!Enum.TryParse(saved[index].Type, out ComponentIndexType type) || type == ComponentIndexType.InvalidType) return null;
            parts[index] = new(type, saved[index].Index);
        }
        return parts;
    }

    /// <summary>
    /// The saved kind must match the port's element type and access. For example, "int[]" fits a
    /// List of System.Int32, while "int" does not fit an Item of System.Double.
    /// </summary>
    static bool Compatible(PortDescriptor port, SavedScalar value)
    {
        var element = PortTypeName.Element(port.TypeName);
        if (port.Access == PortAccess.List) return value.Kind switch
        {
            "double[]" => element == "System.Double",
            "int[]" => element == "System.Int32",
            "string[]" => element == "System.String",
            "bool[]" => element == "System.Boolean",
            "color[]" => IsColor(element),
            _ => false
        };
        return value.Kind switch
        {
            "double" => element == "System.Double",
            "int" => element == "System.Int32",
            "string" => element == "System.String",
            "bool" => element == "System.Boolean",
            "color" => IsColor(element),
            "datetime" => element == "System.DateTime",
            "guid" => element == "System.Guid",
            _ => false
        };
    }

    /// <summary>
    /// Playback is paused before baking. Every bakeable leaf of the chosen outputs is added inside
    /// one undo record. If a leaf fails, the loop stops with an error, and objects added before it
    /// stay in the record.
    /// </summary>
    public void Bake(IEnumerable<string> names)
    {
        Pause();
        if (document is null || RhinoDoc.ActiveDoc?.RuntimeSerialNumber != document.RuntimeSerialNumber) { panel?.ShowError("Bake skipped: activate the panel's document first."); return; }
        if (!session.HasCurrentOutputs) { panel?.ShowError("Bake skipped: press Run to produce current outputs first."); return; }
        var outputs = names.Distinct(StringComparer.Ordinal).Where(CanBake)
            .Select(name => (Name: name, Value: session.Outputs[name])).ToArray();
        if (outputs.Length == 0) { panel?.ShowError("Bake skipped: select a geometry output."); return; }
        var undo = document.BeginUndoRecord("brireVik Bake");
        // A zero serial means Rhino could not open the undo record, so nothing is added.
        if (undo == 0) { panel?.ShowError("Bake could not start an undo record."); return; }
        var added = 0;
        try
        {
            foreach (var output in outputs)
                foreach (var leaf in Leaves(output.Value).Where(IsBakeable))
                {
                    if (AddGeometry(document, leaf) == Guid.Empty) throw new InvalidOperationException("Could not Bake " + output.Name + ".");
                    added++;
                }
            panel?.ShowMessage($"Baked {added} object(s). Undo with Rhino Undo.");
        }
        catch (Exception e)
        {
            panel?.ShowError("Bake error: " + e.Message);
        }
        finally { document.EndUndoRecord(undo); document.Views.Redraw(); }
    }

    /// <summary>
    /// Queues a pick and starts the command that performs it. "color" mode also accepts color
    /// inputs and previewable outputs. "add" and "one" fall back to "pick" when nothing has been
    /// picked yet.
    /// </summary>
    public void Pick(string name, string mode, int index)
    {
        if (activePick is not null) return;
        if (mode == "color"
            ? (!CanPreview(name) && PickPort(name) is null && ColorPort(name) is null) : PickPort(name) is null) return;
        if ((mode == "add" || mode == "one") && !picks.ContainsKey(name)) mode = "pick";
        if (document is null || RhinoDoc.ActiveDoc?.RuntimeSerialNumber != document.RuntimeSerialNumber)
        { panel?.ShowError("Activate the panel's document before picking."); return; }
        if (Command.InCommand()) { panel?.ShowError("Finish the current Rhino command before picking."); return; }
        activePick = new(name, mode, index);
        Changed();
        // The request is set before the command starts because RunPendingPick reads it; if the
        // script fails to start, the request is withdrawn.
        if (!RhinoApp.RunScript("_RhinoDockPick", false) && activePick is not null)
        { activePick = null; panel?.ShowError("Rhino could not start the pick command."); }
    }
    public void CancelPick()
    {
        if (activePick is null) return;
        // Inside a command the cancel is posted, and RunPendingPick's finally block clears the
        // request; otherwise it is cleared here.
        if (Command.InCommand() && document is not null) RhinoApp.PostCancelEvent(document.RuntimeSerialNumber);
        else activePick = null;
    }

    /// <summary>
    /// Performs the queued pick inside a command. The finally block always clears activePick,
    /// including on cancel or failure.
    /// </summary>
    internal Result RunPendingPick(RhinoDoc doc)
    {
        if (activePick is not { } request) return Result.Nothing;
        try
        {
            if (document is null || doc.RuntimeSerialNumber != document.RuntimeSerialNumber) return Result.Failure;
            if (request.Mode == "color") return SampleColor(doc, request.Name, request.Index);
            if (PickPort(request.Name) is not { } port) return Result.Failure;
            var element = PortTypeName.Element(port.TypeName);
            var list = port.Access == PortAccess.List;
            var component = GeometryVocabulary.IsComponentIndex(element);
            List<PickEntry>? chosen;
            // Sub-objects selected in Rhino beforehand are used directly and skip the prompt.
            if (component && SelectedSubObjects(doc) is { Count: > 0 } preselected) chosen = preselected;
            else
            {
                using var go = new GetObject();
                var subject = component ? "sub-objects (Ctrl/Cmd+Shift-click a vertex, edge, or face)" : "objects";
                go.SetCommandPrompt(request.Mode switch
                {
                    "add" => "Select " + subject + " to add to " + request.Name,
                    "one" => $"Select a replacement for {request.Name} element {request.Index}",
                    _ => "Select " + (list ? subject : component ? "a sub-object" : "an object") + " for " + request.Name
                });
                go.GeometryFilter = GeometryVocabulary.PickFilter(element);
                go.SubObjectSelect = component;
                // Whole-object preselection is accepted only for object picks.
                go.EnablePreSelect(!component, true);
                // GetMultiple(1, 0) requires at least one object and sets no upper limit.
                if (list && request.Mode != "one") go.GetMultiple(1, 0);
                else go.Get();
                if (go.CommandResult() != Result.Success) return go.CommandResult();
                chosen = (component
                    ? go.Objects().Where(reference => reference.GeometryComponentIndex.ComponentIndexType != ComponentIndexType.InvalidType)
                        .Select(reference => new PickEntry(reference.ObjectId, reference.GeometryComponentIndex))
                        .Concat(SelectedSubObjects(doc) ?? [])
                    : go.Objects().Select(reference => new PickEntry(reference.ObjectId, null)))
                    .Distinct().ToList();
            }
            doc.Objects.UnselectAll();
            if (chosen.Count == 0)
            { panel?.ShowError("No sub-objects selected: Ctrl/Cmd+Shift-click a vertex, edge, or face, or select them in Rhino first."); return Result.Failure; }
            var current = picks.TryGetValue(request.Name, out var binding) ? binding.Entries.ToList() : [];
            // "add" appends only new entries. "one" replaces the entry at the index when it is in
            // range; for example, [A, B, C] at index 1 with D gives [A, D, C]. Any other case
            // takes the new selection as a whole.
            var entries = request.Mode switch
            {
                "add" => current.Concat(chosen.Where(entry => !current.Contains(entry))).ToList(),
                "one" when request.Index >= 0 && request.Index < current.Count =>
                    current.Select((entry, i) => i == request.Index ? chosen[0] : entry).ToList(),
                _ => chosen
            };
            // Single-item inputs keep only the first entry.
            if (!list) entries = entries.Take(1).ToList();
            return SetPickEntries(port, entries) ? Result.Success : Result.Failure;
        }
        finally { activePick = null; }
    }
    /// <summary>Sub-objects already selected in Rhino, used as the pick for the next sub-object input.</summary>
    static List<PickEntry>? SelectedSubObjects(RhinoDoc doc)
    {
        var entries = new List<PickEntry>();
        var settings = new ObjectEnumeratorSettings
        {
            NormalObjects = true, LockedObjects = false, HiddenObjects = false,
            IncludeLights = false, IncludeGrips = false,
            ObjectTypeFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion
        };
        foreach (var obj in doc.Objects.GetObjectList(settings))
        {
            if (obj.IsSelected(true) == 0) continue;
            foreach (var component in obj.GetSelectedSubObjects() ?? [])
                if (component.ComponentIndexType != ComponentIndexType.InvalidType)
                    entries.Add(new(obj.Id, component));
        }
        return entries;
    }

    /// <summary>
    /// Moves one entry. For example, from 0 to 2 on [A, B, C] removes A to give [B, C] and inserts
    /// it at 2 to give [B, C, A]. Out-of-range or equal indices do nothing.
    /// </summary>
    public void ReorderPicked(string name, int from, int to)
    {
        if (PickPort(name) is not { } port || !picks.TryGetValue(name, out var pick) ||
            from < 0 || to < 0 || from >= pick.Entries.Length || to >= pick.Entries.Length || from == to) return;
        var entries = pick.Entries.ToList(); var item = entries[from]; entries.RemoveAt(from); entries.Insert(to, item);
        SetPickEntries(port, entries);
    }
    /// <summary>
    /// Removes the name from an attention notice and drops the notice once the list is empty. Other
    /// notices are left alone.
    /// </summary>
    void ClearAttention(string name)
    {
        if (restoreNotice?.StartsWith(AttentionPrefix, StringComparison.Ordinal) != true) return;
        var remaining = restoreNotice[AttentionPrefix.Length..].Split(", ", StringSplitOptions.None).Where(item => item != name).ToArray();
        restoreNotice = remaining.Length == 0 ? null : AttentionPrefix + string.Join(", ", remaining);
    }
    public void SelectPicked(string name, int? index)
    {
        if (document is null || !picks.TryGetValue(name, out var pick)) return;
        // A missing or out-of-range index selects all entries.
        var entries = index is >= 0 and var valid && valid < pick.Entries.Length ? new[] { pick.Entries[valid] } : pick.Entries;
        if (Command.InCommand()) { panel?.ShowError("Finish the current Rhino command before selecting."); return; }
        pendingSelect = entries;
        if (!RhinoApp.RunScript("_RhinoDockSelect", false) && pendingSelect is not null)
        { pendingSelect = null; panel?.ShowError("Rhino could not start the select command."); }
    }
    PickEntry[]? pendingSelect;
    /// <summary>
    /// The pending entries are taken and cleared before any check, so a request is used at most
    /// once.
    /// </summary>
    internal Result RunPendingSelect(RhinoDoc doc)
    {
        var entries = pendingSelect;
        pendingSelect = null;
        if (entries is null || document is null || doc.RuntimeSerialNumber != document.RuntimeSerialNumber)
            return Result.Nothing;
        doc.Objects.UnselectAll();
        var selected = 0;
        foreach (var entry in entries)
            if (doc.Objects.FindId(entry.Id) is { } obj)
            {
                if (entry.Component is not { } component)
                    selected += doc.Objects.Select(entry.Id, true, true, true) ? 1 : 0;
                else
                {
                    // Sub-object selection is confirmed afterwards because it can fail silently
                    // when the geometry changed.
                    obj.SelectSubObject(component, true, true, true);
                    obj.HighlightSubObject(component, true);
                    if (obj.IsSubObjectSelected(component)) selected++;
                    else panel?.ShowError("Rhino could not select " + GeometryVocabulary.DescribeComponent(component) +
                        "; the geometry may have changed, so pick again.");
                }
            }
        doc.Views.Redraw();
        RhinoApp.SetFocusToMainWindow(doc);
        return selected > 0 ? Result.Success : Result.Nothing;
    }
    public void SetElementVisible(string name, int index, bool visible)
    {
        if (!picks.TryGetValue(name, out var pick) || index < 0 || index >= pick.Entries.Length) return;
        // The hidden set is created on first use.
        if (!hiddenElements.TryGetValue(name, out var hidden)) hiddenElements[name] = hidden = [];
        var entry = pick.Entries[index];
        if (visible) hidden.Remove(entry); else hidden.Add(entry);
        RebuildPreview();
    }
    /// <summary>
    /// Samples an object's display color. A color input receives it, set as an item or placed into
    /// a list at the index or appended. Otherwise it becomes the preview color of the named port.
    /// Alpha is dropped.
    /// </summary>
    Result SampleColor(RhinoDoc doc, string name, int index)
    {
        using var go = new GetObject();
        go.SetCommandPrompt("Select an object to sample its display color");
        go.SubObjectSelect = false;
        go.EnablePreSelect(true, true);
        go.Get();
        if (go.CommandResult() != Result.Success) return go.CommandResult();
        var sampled = go.Object(0).Object()?.Attributes.DrawColor(doc);
        doc.Objects.UnselectAll();
        if (sampled is not { } color) return Result.Failure;
        if (ColorPort(name) is { } port)
        {
            var value = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
            if (port.Access == PortAccess.Item) SetInput(name, value);
            else
            {
                var colors = session.Inputs.GetValueOrDefault(name) as System.Collections.Generic.IEnumerable<System.Drawing.Color>;
                var list = colors?.ToList() ?? [];
                if (index >= 0 && index < list.Count) list[index] = value; else list.Add(value);
                SetInput(name, list.ToArray());
            }
            return Result.Success;
        }
        var style = previewStyles.GetValueOrDefault(name) ?? new PreviewStyle();
        SetPreviewStyle(name, style with { Color = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(color.R, color.G, color.B)) });
        return Result.Success;
    }
    bool SetPickEntries(PortDescriptor port, List<PickEntry> entries)
    {
        // An empty pick clears both the input and its binding.
        if (entries.Count == 0) { ApplyInput(port.Name, null, null); return true; }
        var element = PortTypeName.Element(port.TypeName);
        var hits = ExtractPicks(entries, element);
        if (hits is null) { panel?.ShowError("A picked object is unavailable for " + port.Name + "; pick again."); return false; }
        ApplyInput(port.Name, GeometryVocabulary.PickValue(hits, element, port.Access == PortAccess.List),
            new(entries.ToArray(), port.TypeName, port.Access));
        return true;
    }
    /// <summary>Returns the extracted geometry, one per entry, or null when an object is unavailable
    /// or does not carry the picked kind.</summary>
    List<object>? ExtractPicks(IEnumerable<PickEntry> entries, string element)
    {
        var hits = new List<object>();
        foreach (var entry in entries)
        {
            if (document?.Objects.FindId(entry.Id) is not { } obj) { DisposePickedValue(hits); return null; }
            if (entry.Component is { } component) { hits.Add(component); continue; }
            using var reference = new ObjRef(obj);
            if (GeometryVocabulary.ExtractPick(reference, element) is not { } hit)
            { DisposePickedValue(hits); return null; }
            hits.Add(hit);
        }
        return hits;
    }
    /// <summary>
    /// Marshalled onto the UI thread. Picked values are snapshotted before the refresh so that
    /// values belonging to dropped bindings can be disposed. A binding survives only when its input
    /// still exists with the same type name and access.
    /// </summary>
    public void OnSourceChanged() => RhinoApp.InvokeOnUiThread(() =>
    {
        if (disposed) return;
        try
        {
            var previousPicks = picks.Keys.ToDictionary(name => name, PickedInput, StringComparer.Ordinal);
            Halt(); stalled = false;
            session.Refresh(); revision++;
            ReconcileControlSettings();
            // A compile error is recorded as the last run, so the panel shows it with the inputs
            // that failed.
            if (session.Result.Status == "compile_error" && session.Selected is not null)
            {
                var capturedFailure = CaptureInputs();
                lastRun = SingleScriptWorkspaceStore.CaptureRun(session, capturedFailure.Inputs, capturedFailure.Picks);
                historicalRun = false;
            }
            foreach (var (name, pick) in picks.ToArray())
            {
                if (session.Inputs.ContainsKey(name)
                    && session.Selected?.Ports.FirstOrDefault(port => port.Name == name && !port.IsOutput) is { } port
                    && port.TypeName == pick.TypeName && port.Access == pick.Access) continue;
                picks.Remove(name);
                changedPicks.Remove(name);
                DisposePickedValue(previousPicks[name]);
            }
            RebuildPreview();
            Changed(session: true);
            ScheduleAuto();
            ScheduleSave();
        }
        catch (Exception e) { panel?.ShowError(e.Message); }
    });
    object? PickedInput(string name) => session.Inputs.GetValueOrDefault(name);
    public void OnEntryRenamed(string oldRel, string newRel) { }

    /// <summary>
    /// Drops settings for ports the refreshed script no longer declares with a matching type.
    /// Preview styles survive for any port of that name, input or output.
    /// </summary>
    void ReconcileControlSettings()
    {
        var ports = session.Selected?.Ports ?? [];
        foreach (var name in numericRanges.Keys.Where(name => !ports.Any(port =>
            port.Name == name && !port.IsOutput && port.Access == PortAccess.Item && port.TypeName is "System.Double" or "System.Int32")).ToArray())
            numericRanges.Remove(name);
        foreach (var name in booleanStyles.Keys.Where(name => !ports.Any(port =>
            port.Name == name && !port.IsOutput && port.Access == PortAccess.Item && port.TypeName == "System.Boolean")).ToArray())
            booleanStyles.Remove(name);
        foreach (var name in previewStyles.Keys.Where(name => !ports.Any(port => port.Name == name)).ToArray())
            previewStyles.Remove(name);
    }

    void ClearPreview(bool redraw = true)
    {
        // The conduit is given the empty preview before the old one is disposed, so it never holds
        // a disposed preview.
        var old = conduit.Preview;
        conduit.Preview = Preview.Empty;
        old.Dispose();
        if (redraw) document?.Views.Redraw();
    }
    /// <summary>
    /// Inputs are reset only when the selected script still declares them. Every extracted value is
    /// disposed, and all bindings and stale markers are dropped.
    /// </summary>
    void ClearPickedInputs()
    {
        foreach (var name in picks.Keys.ToArray())
        {
            var previous = session.Inputs.GetValueOrDefault(name);
            if (session.Selected?.Ports.Any(port => port.Name == name && !port.IsOutput) == true) session.SetInput(name, null);
            DisposePickedValue(previous);
        }
        picks.Clear();
        changedPicks.Clear();
    }
    /// <summary>
    /// Disposes a geometry object, or every geometry element of an enumerable; other values are
    /// left alone.
    /// </summary>
    static void DisposePickedValue(object? value)
    {
        if (value is GeometryBase geometry) geometry.Dispose();
        else if (value is System.Collections.IEnumerable values)
            foreach (var piece in values.OfType<GeometryBase>()) piece.Dispose();
    }

    /// <summary>
    /// Builds a new preview from visible picked inputs and current outputs, then swaps it in and
    /// disposes the old one. Input entries pair with leaves by position up to the shorter count,
    /// and component entries are resolved from their document object and flagged as parts.
    /// </summary>
    void RebuildPreview()
    {
        var items = new List<PreviewItem>();
        foreach (var (name, binding) in picks)
        {
            if (hiddenPreview.Contains(name) || !session.Inputs.TryGetValue(name, out var value)) continue;
            hiddenElements.TryGetValue(name, out var hidden);
            var inputFamily = GeometryVocabulary.FamilyOf(PortTypeName.Element(binding.TypeName));
            var values = Leaves(value).ToArray();
            for (var index = 0; index < values.Length && index < binding.Entries.Length; index++)
            {
                var entry = binding.Entries[index];
                if (hidden?.Contains(entry) == true) continue;
                if (entry.Component is { } component)
                {
                    if (SubObjectGeometry.Resolve(document?.Objects.FindId(entry.Id)?.Geometry, component) is { } sub)
                        AddPreview(items, sub, ResolvedStyle(name, GeometryVocabulary.Family(sub), true), entry.Id, part: true);
                }
                else
                {
                    var leaf = values[index];
                    AddPreview(items, leaf, ResolvedStyle(name, inputFamily, true), entry.Id);
                }
            }
        }
        if (session.HasCurrentOutputs)
            foreach (var (name, value) in session.Outputs)
            {
                if (hiddenPreview.Contains(name)) continue;
                // One color per output row: a uniform output keeps its family's color,
                // a mixed one keeps each leaf's own family color.
                var family = OutputFamily(name);
                foreach (var leaf in Leaves(value))
                    AddPreview(items, leaf, ResolvedStyle(name, family == "mixed" ? GeometryVocabulary.Family(leaf) : family, false));
            }
        var old = conduit.Preview;
        conduit.Preview = new(items);
        old.Dispose();
        document?.Views.Redraw();
    }

    /// <summary>
    /// Adds a copy of each leaf so the preview owns its own objects. Points become Point3d, lines
    /// and polylines become curves, and a value with a parameterless toRhinoMesh is converted by
    /// reflection. Anything else is skipped.
    /// </summary>
    static void AddPreview(List<PreviewItem> items, object leaf,
        (string Color, bool Explicit, int Weight, int Size, int Shading) style, Guid source = default, bool part = false)
    {
        var color = System.Drawing.ColorTranslator.FromHtml(style.Color);
        var duplicate = leaf switch
        {
            Mesh mesh => (object)mesh.DuplicateMesh(),
            Surface surface => surface.ToBrep(),
            Point point => point.Location,
            Line line => new LineCurve(line),
            Polyline line => new PolylineCurve(line),
            GeometryBase geometry => geometry.Duplicate(),
            Point3d point => point,
            _ when leaf.GetType().GetMethod("toRhinoMesh", Type.EmptyTypes)?.Invoke(leaf, null) is Mesh converted => converted.DuplicateMesh(),
            _ => null
        };
        if (duplicate is not null) items.Add(new(duplicate, color, style.Weight, style.Size, style.Shading, source, style.Explicit, part));
    }

    /// <summary>
    /// Flattens nested enumerables depth first, so [[p1, p2], [p3]] yields p1, p2, p3. Strings,
    /// geometry and Polyline count as single leaves, and null yields nothing.
    /// </summary>
    static IEnumerable<object> Leaves(object? value)
    {
        if (value is null) yield break;
        if (value is System.Collections.IEnumerable enumerable and not string and not GeometryBase and not Polyline)
            foreach (var item in enumerable) foreach (var leaf in Leaves(item)) yield return leaf;
        else yield return value;
    }
    /// <summary>
    /// Baking needs a concrete type that AddGeometry handles, while preview accepts any geometry;
    /// both also accept values whose toRhinoMesh returns Mesh.
    /// </summary>
    static bool IsBakeable(object? leaf) => leaf is Mesh or Brep or Surface or Curve or SubD or TextDot or Point or Point3d or Line or Polyline ||
        leaf?.GetType().GetMethod("toRhinoMesh", Type.EmptyTypes)?.ReturnType == typeof(Mesh);
    static bool IsPreviewable(object? leaf) =>
        leaf is GeometryBase or Point3d or Line or Polyline || leaf?.GetType().GetMethod("toRhinoMesh", Type.EmptyTypes)?.ReturnType == typeof(Mesh);
    /// <summary>
    /// The fallback returns Guid.Empty when no mesh is produced, which Bake treats as failure.
    /// </summary>
    static Guid AddGeometry(RhinoDoc doc, object leaf) => leaf switch
    {
        Mesh mesh => doc.Objects.AddMesh(mesh),
        Surface surface => AddSurface(doc, surface),
        Brep brep => doc.Objects.AddBrep(brep),
        Curve curve => doc.Objects.AddCurve(curve),
        SubD subd => doc.Objects.AddSubD(subd),
        TextDot dot => doc.Objects.AddTextDot(dot),
        Point point => doc.Objects.AddPoint(point.Location),
        Point3d point => doc.Objects.AddPoint(point),
        Line line => doc.Objects.AddLine(line),
        Polyline line => doc.Objects.AddPolyline(line),
        _ => AddConvertedMesh(doc, leaf)
    };
    /// <summary>
    /// The temporary brep is disposed after the document has added it.
    /// </summary>
    static Guid AddSurface(RhinoDoc doc, Surface surface) { using var brep = surface.ToBrep(); return doc.Objects.AddBrep(brep); }
    static Guid AddConvertedMesh(RhinoDoc doc, object value)
    {
        if (value.GetType().GetMethod("toRhinoMesh", Type.EmptyTypes)?.Invoke(value, null) is not Mesh mesh) return Guid.Empty;
        using (mesh) return doc.Objects.AddMesh(mesh);
    }

    /// <summary>
    /// Idempotent. The pending save is flushed before disposed is set, then every subscription made
    /// in the constructor is removed. The owned services are disposed last, after the preview and
    /// the picked inputs.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return; SaveNow(); disposed = true;
        Halt();
        panel?.StopMirror();
        RhinoApp.Idle -= OnIdle;
        RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
        RhinoDoc.DeleteRhinoObject -= OnObjectChanged;
        RhinoDoc.UndeleteRhinoObject -= OnObjectChanged;
        RhinoDoc.AddRhinoObject -= OnObjectChanged;
        RhinoDoc.CloseDocument -= OnCloseDocument;
        autoDue = null;
        if (Panels.IsPanelVisible(typeof(SingleScriptPanel))) Panels.ClosePanel(typeof(SingleScriptPanel));
        ClearPreview();
        ClearPickedInputs();
        conduit.Enabled = false;
        watcher.Dispose(); session.Dispose(); compiler.Dispose();
    }

    sealed record PickBinding(PickEntry[] Entries, string TypeName, PortAccess Access);
    /// <summary>
    /// Value equality on id and component drives Distinct, Contains and the hidden-element sets.
    /// </summary>
    readonly record struct PickEntry(Guid Id, ComponentIndex? Component);

    /// <summary>
    /// ClearAttention parses notices with this prefix, splitting the names on ", ".
    /// </summary>
    const string AttentionPrefix = "Inputs needing attention: ";
    const string InputPreviewColor = "#9AA0F2", OutputPreviewColor = "#40E0D0", PointPreviewColor = "#DAA520";
}
