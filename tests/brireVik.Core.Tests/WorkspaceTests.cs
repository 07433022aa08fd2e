/*
 * Checks SingleScriptWorkspaceStore's history file in a throwaway repo. Append keeps the newest
 * sixteen revisions with forward-slash paths, CaptureRun summarizes a session's last run,
 * unreadable files are moved aside, invalid states are refused before anything is written, and
 * Export stays out of the .brirevik runtime folder. The helpers build minimal revisions keyed by
 * their own script, each with one saved input A of 2.0.
 */
using brireVik.Core;

public class WorkspaceTests
{
    static SavedScriptState State() => new(new() { ["A"] = SavedScalar.Capture(2.0)! }, new(), [], [], null);
    /// <summary>
    /// Mode is manual, and the revision's own script is the only key of Scripts.
    /// </summary>
    static WorkspaceRevision Revision(string script, SavedScriptState? state = null) =>
        new(DateTime.UtcNow, script, "manual", new() { [script] = state ?? State() });
    static SavedPick Pick(string id) => new("objects", id, [], false) { Ids = [id] };

    [Fact] // job 12
    public void AppendsKeepsTheLastSixteenAndReloadsWithNormalizedPaths()
    {
        using var repo = new Repo();
        // Seventeen appends with backslash paths, one past the cap of sixteen.
        for (var i = 0; i < 17; i++) SingleScriptWorkspaceStore.Append(repo.Path, Revision($"Components\\S{i}.cs"));
        var history = SingleScriptWorkspaceStore.LoadHistory(repo.Path)!;
        Assert.Equal(16, history.Revisions.Length);
        // S0, the oldest, was dropped, and the stored path now uses forward slashes.
        Assert.Equal("Components/S1.cs", history.Revisions[0].Script);
        Assert.Equal(["Components/S16.cs"], history.Revisions[^1].Scripts.Keys);
        Assert.Equal(2.0, history.Revisions[^1].Scripts["Components/S16.cs"].Inputs["A"].Restore());
    }

    [Fact] // job 12
    public void CaptureRunSummarizesOutputsAndIsKeptInTheFile()
    {
        using var repo = Repo.Standard();
        using var session = new SingleScriptSession(new ScriptCompilerService());
        session.Open(repo.Path);
        session.Select("Components/Add.cs");
        session.SetInput("A", 2.0);
        session.SetInput("B", 3.0);
        session.Run();
        var run = SingleScriptWorkspaceStore.CaptureRun(session, new() { ["A"] = SavedScalar.Capture(2.0)! }, new());
        Assert.Equal(("ok", "Components/Add.cs", Environment.ProcessId), (run.Status, run.Script, run.Pid));
        // A record holds the type name, the element count and a text summary: one double gives
        // "5", and the two-element array gives "2, 3".
        Assert.Equal(new SingleScriptOutputRecord("System.Double", 1, "5"), run.Outputs["Sum"]);
        Assert.Equal(new SingleScriptOutputRecord("System.Double[]", 2, "2, 3"), run.Outputs["Terms"]);

        SingleScriptWorkspaceStore.Append(repo.Path, Revision("Components/Add.cs", State() with { LastRun = run }));
        var saved = SingleScriptWorkspaceStore.LoadHistory(repo.Path)!.Revisions[0].Scripts["Components/Add.cs"].LastRun;
        // The time, the process id, the output summary and the captured input all survive the
        // round trip through the file.
        Assert.Equal((run.Utc, run.Pid, run.Outputs["Terms"], 2.0), (saved.Utc, saved.Pid, saved.Outputs["Terms"], saved.Inputs["A"].Restore()));

        session.SetInput("A", "x");
        session.Run();
        var failed = SingleScriptWorkspaceStore.CaptureRun(session, new(), new());
        // A string for a double input fails the run, so the capture records the error.
        Assert.Equal(("error", 0), (failed.Status, failed.Outputs.Count)); // a failed run records no outputs
        Assert.StartsWith("type mismatch", failed.Error);
    }

    /// <summary>
    /// Two contents the store cannot read: text that is not JSON, and JSON whose int input holds
    /// "x".
    /// </summary>
    [Theory] // job 12
    [InlineData("not json")]
    [InlineData("""{"v":3,"revisions":[{"utc":"2024-01-01T00:00:00Z","script":"a.cs","mode":"manual","scripts":{"a.cs":{"inputs":{"A":{"kind":"int","value":"x"}},"picks":{},"hiddenPreview":[],"omittedInputs":[]}}}]}""")]
    public void AnUnreadableFileIsMovedAside(string content)
    {
        using var repo = new Repo();
        var path = SingleScriptWorkspaceStore.PathFor(repo.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // Append does not throw on the bad file; it starts a fresh history holding only the new
        // revision.
        Assert.Single(SingleScriptWorkspaceStore.Append(repo.Path, Revision("a.cs")).Revisions);
        var aside = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "workspace.bad.*.json"));
        Assert.Equal(content, File.ReadAllText(aside));
    }

    [Theory] // job 12
    [InlineData("mode"), InlineData("script"), InlineData("both"), InlineData("pick"), InlineData("range"),
     InlineData("style"), InlineData("color"), InlineData("preview"), InlineData("rate")]
    public void RefusesInvalidStates(string rule)
    {
        using var repo = new Repo();
        var state = State();
        // Each case breaks one rule: an unknown mode, a script missing from Scripts, input A both
        // saved and picked, a pick id that is not a GUID, or a range, boolean style, preview
        // colour, preview style or frame rate the store refuses.
        var revision = rule switch
        {
            "mode" => Revision("a.cs") with { Mode = "sometimes" },
            "script" => Revision("a.cs") with { Script = "b.cs" },
            "both" => Revision("a.cs", state with { Picks = new() { ["A"] = Pick(Guid.NewGuid().ToString()) } }),
            "pick" => Revision("a.cs", state with { Picks = new() { ["P"] = Pick("not-a-guid") } }),
            "range" => Revision("a.cs", state with { NumericRanges = new() { ["A"] = new(1, 1, 0.1) } }),
            "style" => Revision("a.cs", state with { BooleanStyles = new() { ["A"] = "toggle" } }),
            "color" => Revision("a.cs", state with { PreviewColors = new() { ["Sum"] = "red" } }),
            "preview" => Revision("a.cs", state with { PreviewStyles = new() { ["Sum"] = new(Weight: 99) } }),
            _ => Revision("a.cs", state with { FrameRate = 5 }),
        };
        Assert.Throws<InvalidDataException>(() => SingleScriptWorkspaceStore.Append(repo.Path, revision));
        // Validation runs before writing, so a refused revision leaves no file behind.
        Assert.False(File.Exists(SingleScriptWorkspaceStore.PathFor(repo.Path)));
    }

    [Fact] // job 12
    public void ExportRefusesTheRuntimeFolder()
    {
        using var repo = new Repo();
        // A target inside the repo's .brirevik folder is refused.
        Assert.Throws<InvalidOperationException>(() =>
            SingleScriptWorkspaceStore.Export(repo.Path, Revision("a.cs"), Path.Combine(repo.Path, ".brirevik", "copy.json")));
        var target = Path.Combine(repo.Path, "export", "workspace.json");
        SingleScriptWorkspaceStore.Export(repo.Path, Revision("a.cs"), target);
        var exported = AtomicJson.Read<SingleScriptWorkspaceHistory>(target);
        // The exported file reads back as version 3 with the single revision.
        Assert.Equal((3, "a.cs"), (exported.V, Assert.Single(exported.Revisions).Script));
    }
}
