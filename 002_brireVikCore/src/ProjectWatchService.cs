/*
 * Maps full folder paths, compared case-insensitively, to registrations under one service lock, so
 * registering a folder twice reuses its watcher. Each registration has its own lock over its
 * targets, pending renames, deadline and disposed flag. Watcher events for .cs, .csproj and .dll
 * files outside build output push a 200 ms deadline forward; the timer callback runs on a
 * thread-pool thread, re-arms itself until the deadline has passed, then snapshots targets and
 * renames under the lock and calls the targets outside it.
 */
using System.Diagnostics;

namespace brireVik.Core;

// Owns one FileSystemWatcher per distinct Extension folder, shared by every target registered for it and held weakly. Changes are
// debounced; each flush invalidates the compiler cache for the folder, then reports renames and the source change to the targets.
public sealed class ProjectWatchService : IDisposable
{
    private readonly ScriptCompilerService compiler;
    private readonly Dictionary<string, WatchRegistration> watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object gate = new();
    /// <summary>
    /// Once set, Register throws ObjectDisposedException.
    /// </summary>
    private bool disposed;

    public ProjectWatchService(ScriptCompilerService compiler) => this.compiler = compiler;

    public void Register(string projectFolder, IReloadable target)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Normalized so relative and absolute spellings of one folder share a watcher;
            // Unregister normalizes the same way.
            projectFolder = Path.GetFullPath(projectFolder);
            if (!watchers.TryGetValue(projectFolder, out var registration))
                watchers[projectFolder] = registration = new WatchRegistration(projectFolder, compiler);
            registration.Add(target);
        }
    }

    public void Unregister(string projectFolder)
    {
        lock (gate)
            if (watchers.Remove(Path.GetFullPath(projectFolder), out var registration)) registration.Dispose();
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            foreach (var registration in watchers.Values) registration.Dispose();
            watchers.Clear();
        }
    }

    private sealed class WatchRegistration : IDisposable
    {
        private readonly object gate = new();
        private readonly string folder;
        private readonly ScriptCompilerService compiler;
        private readonly FileSystemWatcher watcher;
        private readonly System.Threading.Timer timer;
        /// <summary>
        /// Weak references leave targets collectable; dead entries are pruned in Add and Flush.
        /// </summary>
        private readonly List<WeakReference<IReloadable>> targets = [];
        private readonly List<(string Old, string New)> renames = [];
        /// <summary>
        /// Deadline in Environment.TickCount64 milliseconds, moved forward by every scheduled
        /// event.
        /// </summary>
        private long due;
        private bool disposed;

        public WatchRegistration(string folder, ScriptCompilerService compiler)
        {
            this.folder = folder;
            this.compiler = compiler;
            // Created stopped; Schedule arms it for a single firing.
            timer = new System.Threading.Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
            watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            watcher.Changed += Changed;
            watcher.Created += Changed;
            watcher.Deleted += Changed;
            watcher.Renamed += Renamed;
            // A watcher error carries no path, so a flush is scheduled anyway and targets still
            // get the source change.
            watcher.Error += (_, _) => Schedule();
            watcher.EnableRaisingEvents = true;
        }

        public void Add(IReloadable target)
        {
            lock (gate)
            {
                targets.RemoveAll(w => !w.TryGetTarget(out _));
                // The same target instance added twice is kept once.
                if (!targets.Any(w => w.TryGetTarget(out var existing) && ReferenceEquals(existing, target)))
                    targets.Add(new WeakReference<IReloadable>(target));
            }
        }

        private bool Relevant(string path)
        {
            // For example "src/Sun.CS" counts, while "notes.txt" and files under build output do
            // not.
            return !ScriptCompilerService.IsBuildOutput(folder, path) && Path.GetExtension(path).ToLowerInvariant() is ".cs" or ".csproj" or ".dll";
        }

        private void Changed(object sender, FileSystemEventArgs e) { if (Relevant(e.FullPath)) Schedule(); }
        private void Renamed(object sender, RenamedEventArgs e)
        {
            // Kept when either side matters, so "Sun.txt" renamed to "Sun.cs" is reported.
            if (!Relevant(e.FullPath) && !Relevant(e.OldFullPath)) return;
            lock (gate)
            {
                if (disposed) return;
                // Paths are stored relative to the watched folder, in the order the events
                // arrived.
                renames.Add((Path.GetRelativePath(folder, e.OldFullPath), Path.GetRelativePath(folder, e.FullPath)));
                Schedule();
            }
        }
        private void Schedule()
        {
            lock (gate)
            {
                if (disposed) return;
                due = Environment.TickCount64 + 200;
                // Each relevant event restarts the 200 ms wait, so a burst of saves ends in one
                // flush.
                timer.Change(200, Timeout.Infinite);
            }
        }

        private void Flush()
        {
            IReloadable[] currentTargets;
            (string Old, string New)[] currentRenames;
            lock (gate)
            {
                if (disposed) return;
                // If an event moved the deadline after the timer had already fired, for example
                // 120 ms still remain, the timer is re-armed for 120 ms and nothing is flushed
                // yet.
                var remaining = due - Environment.TickCount64;
                if (remaining > 0)
                {
                    timer.Change((int)remaining, Timeout.Infinite);
                    return;
                }
                targets.RemoveAll(w => !w.TryGetTarget(out _));
                currentTargets = targets.Select(w => w.TryGetTarget(out var target) ? target : null).OfType<IReloadable>().ToArray();
                currentRenames = [.. renames];
                renames.Clear();
            }
            // The cache is invalidated before any target is called.
            compiler.Invalidate(folder);
            foreach (var target in currentTargets)
            {
                lock (gate)
                    if (disposed) break;
                try
                {
                    // All renames are delivered in arrival order before OnSourceChanged; an
                    // exception from one target is traced and the others are still called.
                    foreach (var (oldName, newName) in currentRenames) target.OnEntryRenamed(oldName, newName);
                    target.OnSourceChanged();
                }
                catch (Exception exception) { Trace.TraceError("brireVik watcher callback: {0}", exception); }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Repeated calls return here, so disposing twice is harmless.
                if (disposed) return;
                disposed = true;
                timer.Dispose();
                watcher.Dispose();
                targets.Clear();
                renames.Clear();
            }
        }
    }
}
