namespace brireVik.Core;

// The Working Repo the panel has open and the one Script it works on: that Script's inputs, the outputs and result of its last run.
// It is the port bag the runner reads inputs from and writes outputs to. A solver (a Run with `out bool Done`) keeps its instance
// between frames, so each Run is one frame, until ResetSolve or a source change starts it over.
public sealed class SingleScriptSession(ScriptCompilerService compiler) : IPortBag, IDisposable
{
    /// <summary>
    /// One shared result with status "pending", 0 ms and no diagnostics, shown before any run and
    /// after every reset.
    /// </summary>
    static readonly RunResult Pending = new("pending", 0, null, []);
    readonly ScriptRunner runner = new(compiler);
    readonly Dictionary<string, object?> inputs = new(StringComparer.Ordinal), outputs = new(StringComparer.Ordinal);
    object? solver;

    public string? Repository { get; private set; }
    public OperationInfo[] Scripts { get; private set; } = [];
    public OperationInfo? Selected { get; private set; }
    // An unset input is absent, so the Script sees its parameter default.
    public IReadOnlyDictionary<string, object?> Inputs => inputs;
    public IReadOnlyDictionary<string, object?> Outputs => outputs;
    public RunResult Result { get; private set; } = Pending;
    public bool Dirty { get; private set; }
    public bool IsSolver => Selected?.IsSolver == true;
    public int Frame { get; private set; }
    public bool Done { get; private set; }
    // Outputs belong to the current inputs and source only after a run that succeeded and nothing changed since.
    public bool HasCurrentOutputs => Result.Status == "ok" && !Dirty;

    public void Open(string folder)
    {
        var repository = Path.GetFullPath(folder);
        var (scripts, failure) = List(repository); // a folder with no project throws here and leaves the session as it was
        // Runs only after List has succeeded. It releases any solver instance that belongs to the
        // previous repository.
        ResetSolve();
        Repository = repository;
        Scripts = scripts;
        Selected = null;
        inputs.Clear();
        Dirty = false;
        Result = failure ?? Pending;
    }

    public void Select(string entryFile)
    {
        // Entry files are stored with forward slashes, so a Windows-style path given here still
        // matches.
        var script = Scripts.FirstOrDefault(s => s.EntryFile == entryFile.Replace('\\', '/'))
            ?? throw new ArgumentException($"The Working Repo has no Script at {entryFile}.", nameof(entryFile));
        ResetSolve();
        Selected = script;
        inputs.Clear();
        // A new selection has no outputs for its inputs yet.
        Dirty = true;
    }

    public void SetInput(string name, object? value)
    {
        if (Selected?.Ports.Any(p => p.Name == name && !p.IsOutput) != true)
            throw new ArgumentException($"The selected Script has no input named {name}.", nameof(name));
        // Null removes the input rather than storing null, so the Script falls back to its
        // parameter default.
        if (value is null) inputs.Remove(name); else inputs[name] = value;
        Dirty = true;
    }

    public RunResult Run()
    {
        var script = Selected ?? throw new InvalidOperationException("Select a Script before Run.");
        outputs.Clear();
        // Outputs are cleared before the run so nothing from the previous run survives a failed
        // one.
        Dirty = false;
        if (!script.IsSolver) return Result = runner.Execute(Repository!, script.EntryFile, this);
        Result = runner.ExecuteFrame(Repository!, script.EntryFile, this, ref solver, out var done);
        // Frame and Done advance only on a successful frame; a failed frame leaves both as they
        // were.
        if (Result.Status == "ok") { Frame++; Done = done; }
        return Result;
    }

    // A press button: the Boolean input is true for this one run, then back to what it was.
    public RunResult RunPulse(string name)
    {
        if (Selected?.Ports.Any(p => p.Name == name && !p.IsOutput && p.Access == PortAccess.Item && p.TypeName == "System.Boolean") != true)
            throw new ArgumentException($"The selected Script has no Boolean input named {name}.", nameof(name));
        // The previous value, if any, is saved so the finally block restores it even when Run
        // throws.
        var had = inputs.Remove(name, out var previous);
        inputs[name] = true;
        try { return Run(); }
        finally { if (had) inputs[name] = previous; else inputs.Remove(name); }
    }

    public void ResetSolve()
    {
        ScriptRunMethod.Release(solver);
        solver = null;
        Frame = 0;
        Done = false;
        outputs.Clear();
        Result = Pending;
    }

    // After a source change: recompile, follow the selected Script (by its class when its file was renamed) and keep the inputs whose
    // port is still there with the same type. A compile error keeps the Scripts, the selection and its inputs, with that error as Result.
    public void Refresh()
    {
        if (Repository is null) return;
        compiler.Invalidate(Repository);
        var (scripts, failure) = List(Repository);
        ResetSolve();
        // On a compile error, ResetSolve has already cleared the outputs. Scripts, Selected and
        // inputs stay, so the next successful Refresh can match them again.
        if (failure is not null) { Result = failure; Dirty = false; return; }
        Scripts = scripts;
        var old = Selected;
        // Matched by entry file first, then by class name, so a renamed file keeps its selection.
        Selected = old is null ? null
            : scripts.FirstOrDefault(s => s.EntryFile == old.EntryFile) ?? scripts.FirstOrDefault(s => s.ClassName == old.ClassName);
        // Selected is non-null here only when old was non-null, so old! is reached only then. An
        // input survives only if the same name, type and access existed before and still exist.
        foreach (var name in inputs.Keys.ToArray())
            if (Selected?.Ports.Any(p => !p.IsOutput && p.Name == name &&
                old!.Ports.Any(o => !o.IsOutput && o.Name == name && o.TypeName == p.TypeName && o.Access == p.Access)) != true)
                inputs.Remove(name);
        // Without a surviving selection there is nothing to run, so the session is not marked
        // dirty.
        Dirty = Selected is not null;
    }

    (OperationInfo[] Scripts, RunResult? Failure) List(string repository)
    {
        // Only compile errors become a result. Any other exception propagates, which lets Open
        // throw before it changes anything.
        try { return (runner.ListOperations(repository), null); }
        catch (ScriptCompileException e) { return ([], new RunResult("compile_error", 0, e.Message, [.. compiler.Messages])); }
    }

    /// <summary>
    /// An absent input reads as null.
    /// </summary>
    object? IPortBag.GetInput(string name) => inputs.GetValueOrDefault(name);
    void IPortBag.SetOutput(string name, object? value) => outputs[name] = value;

    public void Dispose() => ResetSolve();
}
