// Stand-in for RhinoCommon (no registry serves it): Rhino's own part, played for one plug-in. RhinoHost runs it on
// standard input; tests call the same steps in-process: Load, RunCommand, Pump, Shutdown.
using System.Collections.Concurrent;
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Runtime;

public static class HostLoop
{
    public static PlugIn? PlugIn { get; private set; }
    public static RhinoDoc? Document { get; private set; }

    /// <summary>Creates the assembly's PlugIn and loads it, registers its commands, and opens one document.</summary>
    public static PlugIn Load(Assembly assembly)
    {
        if (PlugIn is not null) throw new InvalidOperationException("A plug-in is already loaded; call Shutdown first.");
        var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToArray();
        var type = types.SingleOrDefault(t => t.IsSubclassOf(typeof(PlugIn)))
            ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no single PlugIn class.");
        var plugIn = (PlugIn)Activator.CreateInstance(type)!;
        Document = RhinoDoc.Create(null);
        if (plugIn.Load(out var error) != LoadReturnCode.Success)
            throw new InvalidOperationException($"{plugIn.Name} did not load: {error}");
        PlugIn = plugIn;
        foreach (var commandType in types.Where(t => t.IsSubclassOf(typeof(Command))))
        {
            var command = (Command)Activator.CreateInstance(commandType)!;
            command.PlugIn = plugIn;
            Command.Register(command);
        }
        RhinoApp.WriteLine($"{plugIn.Name} loaded: commands {string.Join(", ", Command.GetCommandNames())}.");
        return plugIn;
    }

    /// <summary>Runs a command line as typed at Rhino's "Command:" prompt; the answers (then the host's input) answer its
    /// prompts, an empty answer being Enter. "Undo" undoes the document's last undo record.</summary>
    public static Result RunCommand(string line, params string[] answers)
    {
        if (line.Trim().Equals("Undo", StringComparison.OrdinalIgnoreCase))
        {
            var undone = Document?.Undo() == true;
            RhinoApp.WriteLine(undone ? "Undo done." : "Nothing to undo.");
            return undone ? Result.Success : Result.Nothing;
        }
        return RhinoApp.Execute(line, answers, RunMode.Interactive);
    }

    /// <summary>Runs the UI queue (InvokeOnUiThread, AsyncInvoke, due UITimer ticks) until it is empty, then raises Idle
    /// once. Returns how many queued items ran. A failure in one item is written to the command line.</summary>
    public static int Pump()
    {
        var ran = 0;
        for (var round = 0; round < 1000; round++)
        {
            int count;
            try { count = Eto.Forms.Application.Instance.RunIteration(); }
            catch (Exception e) { RhinoApp.WriteLine("UI queue: " + e); count = 1; }
            if (count == 0) break;
            ran += count;
        }
        try { RhinoApp.RaiseIdle(); }
        catch (Exception e) { RhinoApp.WriteLine("Idle: " + e); }
        return ran;
    }

    /// <summary>Closes the document, shuts the plug-in down, and resets the stand-in for another Load in this process.</summary>
    public static void Shutdown()
    {
        Document?.Close();
        try { PlugIn?.Shutdown(); }
        finally
        {
            PlugIn = null;
            Document = null;
            Command.Reset();
            UI.Panels.Reset();
            Display.DisplayConduit.Reset();
            RhinoDoc.Reset();
            RhinoApp.Reset();
            Eto.Forms.Application.Instance.Clear();
        }
    }

    /// <summary>Rhino's command line on a reader: each line is a command, the lines after it answer its prompts;
    /// the UI queue runs and Idle is raised between lines. Ends on "Exit" or the end of input, then shuts down.</summary>
    public static void Run(Assembly assembly, TextReader input, bool typed)
    {
        Load(assembly);
        using var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            for (string? line; (line = input.ReadLine()) is not null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        string? Next() { try { return lines.Take(); } catch (InvalidOperationException) { return null; } }
        RhinoApp.AnswerSource = Next;
        RhinoApp.EchoSourceAnswers = !typed;
        var prompted = false;
        try
        {
            for (;;)
            {
                Pump();
                if (!prompted && typed) { RhinoApp.Write("Command: "); prompted = true; }
                if (!lines.TryTake(out var line, 20))
                {
                    if (lines.IsCompleted) break;
                    continue;
                }
                if (!typed) RhinoApp.WriteLine("Command: " + line);
                prompted = false;
                if (line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
                RunCommand(line);
            }
            Pump();
        }
        finally { Shutdown(); }
    }
}
