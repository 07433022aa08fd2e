// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
using Rhino.PlugIns;

namespace Rhino.Commands;

/// <summary>
/// ExitRhino numbers 6 in this stub, unlike RhinoCommon, where it is 0x0FFFFFFF.
/// </summary>
public enum Result { Success, Cancel, Nothing, Failure, UnknownCommand, CancelModalDialog, ExitRhino }
public enum RunMode { Interactive, Scripted }

[Flags]
public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandStyleAttribute(Style styles) : Attribute
{
    public Style Styles { get; } = styles;
}

public abstract class Command
{
    static readonly Dictionary<string, Command> registered = new(StringComparer.OrdinalIgnoreCase);
    static int running;

    public abstract string EnglishName { get; }
    public virtual string LocalName => EnglishName;
    /// <summary>The class's Guid attribute, as Rhino identifies commands by it.</summary>
    public Guid Id => GetType().GUID;
    public PlugIn? PlugIn { get; internal set; }
    public Style Style => (GetType().GetCustomAttributes(typeof(CommandStyleAttribute), false).FirstOrDefault() as CommandStyleAttribute)?.Styles ?? Style.None;
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// <summary>True while a command runs.</summary>
    public static bool InCommand() => running > 0;
    /// <summary>
    /// This stub takes no arguments and gives the registered English names, sorted; RhinoCommon's
    /// version takes english and loaded flags.
    /// </summary>
    public static string[] GetCommandNames() => [.. registered.Keys.Order()];

    internal static void Register(Command command) => registered[command.EnglishName] = command;
    internal static Command? Find(string name) => registered.GetValueOrDefault(name);
    internal static void Reset() => registered.Clear();
    internal Result Run(RhinoDoc doc, RunMode mode)
    {
        running++;
        try { return RunCommand(doc, mode); }
        finally { running--; }
    }
}
