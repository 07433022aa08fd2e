/*
 * Exercises the script layer on throwaway Working Repos. ScriptRunner lists and runs Components
 * scripts, SingleScriptSession holds one selected Script with its inputs, outputs and solver
 * frames, and ProjectWatchService reports file events to an IReloadable. A session sees file edits
 * only after Refresh, so the watcher test waits for each event before refreshing. Each script is a
 * class whose Run method takes its inputs as plain parameters and hands back its outputs as out
 * parameters.
 */
using brireVik.Core;

/// <summary>A Working Repo in a temp folder: a .csproj and the given sources.</summary>
sealed class Repo : IDisposable
{
    /// <summary>
    /// The Name, Category and Description constants supply the metadata the listing reads; the text
    /// in Info becomes the run's status line.
    /// </summary>
    public const string Add = """
        public class Add
        {
            public const string Name = "Add", Category = "Math", Description = "Adds two numbers.";
            public void Run(double A, double B, out double Sum, out double[] Terms, out string Info) { Sum = A + B; Terms = [A, B]; Info = "sum " + Sum; }
        }
        """;
    /// <summary>
    /// The instance field count survives between runs of one instance, so Count climbs 1, 2, 3; the
    /// out bool Done makes this a solver rather than adding a port.
    /// </summary>
    public const string Counter = """
        public class Counter
        {
            public const string Category = "Solve";
            int count;
            public void Run(int Limit, out int Count, out bool Done) { Count = ++count; Done = count >= Limit; }
        }
        """;
    /// <summary>
    /// Its single bool input is what the pulse test sets for one run.
    /// </summary>
    public const string Press = "public class Press { public void Run(bool Reset, out bool Seen) { Seen = Reset; } }";

    /// <summary>
    /// Each Repo gets a fresh temp folder, created by the initializer before the constructor body
    /// writes into it.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("brirevik-core-").FullName;

    public Repo(params (string File, string Text)[] files)
    {
        Write("Test.csproj", """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>""");
        foreach (var (file, text) in files) Write(file, text);
    }

    /// <summary>
    /// Core/Helper.cs has a Run method too, but it sits outside Components, so listings must skip
    /// it.
    /// </summary>
    public static Repo Standard() => new(("Components/Add.cs", Add), ("Components/Counter.cs", Counter),
        ("Components/Press.cs", Press), ("Core/Helper.cs", "class Helper { public void Run() { } }"));

    public string Write(string file, string text)
    {
        // System.IO.Path is spelled out because the Path property shadows the type here.
        var path = System.IO.Path.Combine(Path, file);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

public class ScriptTests
{
    [Fact] // job 9
    public void ListsComponentScriptsWithMetadataAndPorts()
    {
        using var repo = Repo.Standard();
        using var compiler = new ScriptCompilerService();
        var scripts = new ScriptRunner(compiler).ListOperations(repo.Path);

        // Only Components/ files count, ordered by category then name; a missing Name falls back to the class name.
        Assert.Equal(["Components/Press.cs", "Components/Add.cs", "Components/Counter.cs"], scripts.Select(s => s.EntryFile));
        var add = scripts[1];
        Assert.Equal(("Add", "Math", "Adds two numbers.", false), (add.Name, add.Category, add.Description, add.IsSolver));
        // Ports follow Run's parameter order and carry CLR type names, with the out parameters
        // marked as outputs.
        Assert.Equal(["A:System.Double:False", "B:System.Double:False", "Sum:System.Double:True", "Terms:System.Double[]:True", "Info:System.String:True"],
            add.Ports.Select(p => $"{p.Name}:{p.TypeName}:{p.IsOutput}"));
        Assert.Equal(PortAccess.List, add.Ports[3].Access);
        Assert.True(scripts[2].IsSolver);
        Assert.Equal(["Limit", "Count"], scripts[2].Ports.Select(p => p.Name)); // Done is the solver flag, not a port

        // A deleted file leaves the list, though no file became newer.
        File.Delete(Path.Combine(repo.Path, "Components/Press.cs"));
        Assert.Equal(["Components/Add.cs", "Components/Counter.cs"], new ScriptRunner(compiler).ListOperations(repo.Path).Select(s => s.EntryFile));
    }

    [Fact] // the Extensions' Scripts API (job 20) hands out values through BoundaryValues
    public void AScriptObjectHeldInAStructDoesNotCrossTheBoundary()
    {
        using var repo = new Repo(("Components/Add.cs", Repo.Add));
        using var compiler = new ScriptCompilerService();
        var script = Activator.CreateInstance(compiler.CompileProject(repo.Path).Assembly.GetType("Add")!)!;
        // The compiled Add instance sits inside a KeyValuePair, so the copy is refused; plain
        // doubles copy into a KeyValuePair array.
        Assert.False(BoundaryValues.TryCopy(new Dictionary<string, object> { ["add"] = script }, _ => null, out _));
        Assert.True(BoundaryValues.TryCopy(new Dictionary<string, double> { ["x"] = 1 }, _ => null, out var copy));
        Assert.Equal([new KeyValuePair<string, double>("x", 1)], (KeyValuePair<string, double>[])copy!);
    }

    [Fact] // job 9
    public void CompileErrorIsAResultWithTheCompilerMessage()
    {
        using var repo = new Repo(("Components/Broken.cs", "public class Broken { public void Run(out int X) { X = \"text\"; } }"));
        using var compiler = new ScriptCompilerService();
        using var session = new SingleScriptSession(compiler);
        var result = new ScriptRunner(compiler).Execute(repo.Path, "Components/Broken.cs", session);
        Assert.Equal("compile_error", result.Status);
        // Assigning a string to an int gives compiler error CS0029, which reaches the result
        // rather than surfacing as an exception.
        Assert.Contains("CS0029", result.Error);

        session.Open(repo.Path);
        // Opening the broken repo leaves the session in compile_error with no Scripts listed.
        Assert.Equal(("compile_error", 0), (session.Result.Status, session.Scripts.Length));
    }

    [Fact] // job 10
    public void SessionRunsTheSelectedScript()
    {
        using var repo = Repo.Standard();
        using var session = new SingleScriptSession(new ScriptCompilerService());
        session.Open(repo.Path);
        session.Select("Components/Add.cs");
        // Selecting a Script runs nothing, so the result waits as pending.
        Assert.Equal("pending", session.Result.Status);
        session.SetInput("A", 2.0);
        session.SetInput("B", 3); // an int converts to the double port
        var result = session.Run();

        // The status line is the Info output: "sum " followed by 5.
        Assert.Equal(("ok", "sum 5"), (result.Status, result.StatusLine));
        Assert.Equal(5.0, session.Outputs["Sum"]);
        Assert.Equal([2.0, 3.0], (double[])session.Outputs["Terms"]!);
        Assert.True(session.HasCurrentOutputs);
        session.SetInput("B", null); // unset: the Script sees the parameter default
        // Changing an input marks the session dirty and makes the last outputs stale.
        Assert.True(session.Dirty);
        Assert.False(session.HasCurrentOutputs);
        Assert.False(session.Inputs.ContainsKey("B"));
        // Sum is an output port and Missing.cs is not a listed entry, so both calls are refused.
        Assert.Throws<ArgumentException>(() => session.SetInput("Sum", 1.0));
        Assert.Throws<ArgumentException>(() => session.Select("Components/Missing.cs"));
    }

    [Fact] // job 10
    public void TypeMismatchIsAnErrorResult()
    {
        using var repo = Repo.Standard();
        using var session = new SingleScriptSession(new ScriptCompilerService());
        session.Open(repo.Path);
        session.Select("Components/Add.cs");
        session.SetInput("A", "abc");
        var result = session.Run();
        Assert.Equal("error", result.Status);
        // SetInput accepted the string; the mismatch surfaces only at Run, as an error result that
        // leaves no current outputs.
        Assert.StartsWith("type mismatch: expected Double, got String", result.Error);
        Assert.False(session.HasCurrentOutputs);
    }

    [Fact] // job 10
    public void SolverStepsUntilDoneAndResets()
    {
        using var repo = Repo.Standard();
        using var session = new SingleScriptSession(new ScriptCompilerService());
        session.Open(repo.Path);
        session.Select("Components/Counter.cs");
        session.SetInput("Limit", 3);
        Assert.True(session.IsSolver);
        // Each run advances Frame by one and Count with it; Done turns true on the third run, when
        // count reaches the Limit of 3.
        var frames = Enumerable.Range(0, 3).Select(_ => (session.Run().Status, session.Outputs["Count"], session.Frame, session.Done)).ToArray();
        Assert.Equal([("ok", 1, 1, false), ("ok", 2, 2, false), ("ok", 3, 3, true)], frames);

        session.ResetSolve();
        // ResetSolve puts the frame, the done flag, the result and the outputs back to their
        // start.
        Assert.Equal((0, false, "pending", 0), (session.Frame, session.Done, session.Result.Status, session.Outputs.Count));
        session.Run();
        Assert.Equal(1, session.Outputs["Count"]); // a fresh instance
    }

    [Fact] // job 10
    public void PulseInputIsTrueForOneRunOnly()
    {
        using var repo = Repo.Standard();
        using var session = new SingleScriptSession(new ScriptCompilerService());
        session.Open(repo.Path);
        session.Select("Components/Press.cs");
        Assert.Equal("ok", session.RunPulse("Reset").Status);
        Assert.Equal(true, session.Outputs["Seen"]);
        // The pulse is not stored as an input and does not mark the session dirty.
        Assert.False(session.Inputs.ContainsKey("Reset"));
        Assert.False(session.Dirty);
        session.Run();
        // On the plain run Reset is unset again, so the Script gets false and echoes it.
        Assert.Equal(false, session.Outputs["Seen"]);
        Assert.Throws<ArgumentException>(() => session.RunPulse("Seen"));
    }

    /// <summary>
    /// Records watcher callbacks; the lock guards the list between those callbacks and the polling
    /// test thread.
    /// </summary>
    sealed class Target : IReloadable
    {
        readonly List<string> events = [];
        public void OnSourceChanged() { lock (events) events.Add("changed"); }
        public void OnEntryRenamed(string oldRel, string newRel) { lock (events) events.Add(oldRel + ">" + newRel); }

        // Waits until the event was reported and a source change followed it.
        public void WaitFor(string name)
        {
            // Polls every 20 ms and gives up after 10 seconds.
            for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(20))
                lock (events)
                {
                    // Skip(i) keeps the found event itself, so waiting for "changed" needs only
                    // one such event; the list is then cleared so the next wait sees only new
                    // events.
                    if (events.IndexOf(name) is >= 0 and var i && events.Skip(i).Contains("changed")) { events.Clear(); return; }
                    Assert.True(DateTime.UtcNow < until, "not reported: " + name);
                }
        }
    }

    [Fact] // job 11
    public void WatcherReportsChangesAndRenamesAndTheSessionFollows()
    {
        using var repo = Repo.Standard();
        using var compiler = new ScriptCompilerService();
        using var watcher = new ProjectWatchService(compiler);
        using var session = new SingleScriptSession(compiler);
        var target = new Target();
        session.Open(repo.Path);
        session.Select("Components/Add.cs");
        session.SetInput("A", 1.0);
        watcher.Register(repo.Path, target);

        repo.Write("Components/Add.cs", Repo.Add.Replace("\"Math\"", "\"Arithmetic\""));
        target.WaitFor("changed");
        session.Refresh();
        // The edit reaches the session through Refresh: the category is new, Dirty is set and
        // input A is kept.
        Assert.Equal(("Arithmetic", true, 1.0), (session.Selected!.Category, session.Dirty, session.Inputs["A"]));

        File.Move(Path.Combine(repo.Path, "Components/Add.cs"), Path.Combine(repo.Path, "Components/Sum.cs"));
        // The watcher reports renames with OS separators, unlike the forward slashes the session
        // uses.
        target.WaitFor(Path.Combine("Components", "Add.cs") + ">" + Path.Combine("Components", "Sum.cs"));
        session.Refresh();
        Assert.Equal("Components/Sum.cs", session.Selected!.EntryFile); // the renamed file keeps its Script and inputs
        Assert.Equal(1.0, session.Inputs["A"]);

        // A compile error keeps the Script selected with that error; an input whose port changed type is dropped on the next good compile.
        repo.Write("Components/Sum.cs", Repo.Add.Replace("Sum = A + B;", "Sum = A +;"));
        session.Refresh();
        Assert.Equal(("compile_error", "Components/Sum.cs", false), (session.Result.Status, session.Selected?.EntryFile, session.Dirty));
        // A changes from double to int, so the saved double input no longer fits and is dropped.
        repo.Write("Components/Sum.cs", Repo.Add.Replace("double A,", "int A,"));
        session.Refresh();
        Assert.Equal(("pending", false), (session.Result.Status, session.Inputs.ContainsKey("A")));
        // Keeps target reachable while the watcher is registered and reporting to it.
        GC.KeepAlive(target);
    }
}
