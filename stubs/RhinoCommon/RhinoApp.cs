// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
// The command line is standard output (and CommandHistoryWindowText); prompts take their answers from the host.
using System.Runtime.ExceptionServices;
using System.Text;
using Rhino.Commands;

namespace Rhino;

public static class RhinoApp
{
    static readonly StringBuilder history = new();
    static readonly Queue<string> answers = new();
    static bool cancelPosted;

    /// <summary>Raised by the host when its UI queue is empty.</summary>
    public static event EventHandler? Idle;

    public static void Write(string message)
    {
        lock (history) { history.Append(message); Console.Write(message); }
    }
    public static void WriteLine(string message) => Write(message + Environment.NewLine);
    public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));
    public static string CommandHistoryWindowText { get { lock (history) return history.ToString(); } }
    public static void ClearCommandHistoryWindow() { lock (history) history.Clear(); }

    /// <summary>Queues the call for the UI thread; any thread may call this.</summary>
    public static void InvokeOnUiThread(Delegate method, params object?[] args) => Eto.Forms.Application.Instance.AsyncInvoke(() =>
    {
        if (method is Action action) { action(); return; }
        try { method.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException is not null) { ExceptionDispatchInfo.Throw(e.InnerException); }
    });

    /// <summary>Runs a command by name ("_Name", "-Name" and "!Name" too); the words after it answer its prompts.
    /// False when no such command is registered.</summary>
    public static bool RunScript(string script, bool echo)
    {
        if (echo) WriteLine("Command: " + script);
        return Execute(script, [], RunMode.Scripted) != Result.UnknownCommand;
    }
    /// <summary>Cancels the prompt the running command waits at, or its next one.</summary>
    public static bool PostCancelEvent(uint runtimeDocSerialNumber)
    {
        if (!Command.InCommand()) return false;
        cancelPosted = true;
        return true;
    }
    /// <summary>There is no window to focus in the stand-in.</summary>
    public static void SetFocusToMainWindow(RhinoDoc doc) { }
    public static DirectoryInfo GetExecutableDirectory() => new(AppContext.BaseDirectory);

    /// <summary>Where a prompt's answer comes from once the queued answers are used up; null answers cancel.</summary>
    internal static Func<string?>? AnswerSource;
    /// <summary>Whether answers from AnswerSource are written back (they are not when a person typed them).</summary>
    internal static bool EchoSourceAnswers = true;

    /// <summary>The next answer for a prompt: a queued one, else the host's; null when cancelled or none is left.</summary>
    internal static string? Ask(string prompt)
    {
        Write(prompt + ": ");
        string? answer;
        bool echo = true;
        if (cancelPosted) { cancelPosted = false; answer = null; }
        else if (answers.TryDequeue(out var queued)) answer = queued;
        else { answer = AnswerSource?.Invoke(); echo = EchoSourceAnswers; }
        if (echo) WriteLine(answer ?? "(cancelled)");
        else if (answer is null) WriteLine("(cancelled)");
        else lock (history) history.AppendLine(answer);
        return answer?.Trim();
    }

    /// <summary>Runs one command line: its first word names the command, the other words and then the given answers
    /// answer its prompts. Leftover answers are dropped when the outermost command ends.</summary>
    internal static Result Execute(string line, IEnumerable<string> extraAnswers, RunMode mode)
    {
        var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Result.Nothing;
        var name = words[0].TrimStart('_', '-', '!');
        var outermost = !Command.InCommand();
        foreach (var answer in words.Skip(1).Concat(extraAnswers)) answers.Enqueue(answer);
        try
        {
            if (Command.Find(name) is not { } command) { WriteLine($"Unknown command: {name}"); return Result.UnknownCommand; }
            if (RhinoDoc.ActiveDoc is not { } doc) { WriteLine($"{name}: no document is open."); return Result.Failure; }
            try { return command.Run(doc, mode); }
            catch (Exception e) { WriteLine($"{name} failed: {e}"); return Result.Failure; }
        }
        finally { if (outermost) { answers.Clear(); cancelPosted = false; } }
    }

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    internal static void Reset() { Idle = null; answers.Clear(); cancelPosted = false; AnswerSource = null; EchoSourceAnswers = true; }
}
