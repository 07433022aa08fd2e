using System.Text.Json;
using brireVik.Rhino;
using Rhino.Runtime;
using Rhino.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in loaded in-process as the stand-in host loads it, with Rhino's settings in a temporary home.</summary>
public abstract class PluginTest : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary home.
    /// </summary>
    protected readonly string Home = Directory.CreateTempSubdirectory("brirevik-rhino-").FullName;

    protected PluginTest()
    {
        // Set before Load so the plug-in's settings live in this home. Tests share the static
        // HostLoop, hence no parallel runs.
        Environment.SetEnvironmentVariable("BRIREVIK_RHINO_HOME", Home);
        HostLoop.Load(typeof(RhinoDockPlugin).Assembly);
        // Runs the first Idle, where the plug-in does its deferred start-up work.
        HostLoop.Pump();
    }

    public virtual void Dispose() => HostLoop.Shutdown();

    internal static SingleScriptPanel? Panel => Panels.GetPanel<SingleScriptPanel>();

    /// <summary>Opens the panel with the RhinoDock command, as a user does.</summary>
    internal static SingleScriptPanel OpenPanel()
    {
        // RhinoDock toggles the panel, so it runs only when no panel is open.
        if (Panel is null) HostLoop.RunCommand("RhinoDock");
        return Panel!;
    }

    /// <summary>One page action through the panel's handler; returns the snapshot the page receives next.</summary>
    internal static JsonElement Act(object action)
    {
        OpenPanel().Handle(JsonSerializer.Serialize(action));
        return Snapshot();
    }

    /// <summary>The last snapshot delivered to the page, once the UI queue has run.</summary>
    internal static JsonElement Snapshot()
    {
        HostLoop.Pump();
        const string prefix = "window.brirevikSnapshot && window.brirevikSnapshot(";
        // The newest snapshot script wins. The slice drops the prefix and the closing ");".
        var script = ((Eto.Forms.WebView)OpenPanel().Content!).Scripts.Last(s => s.StartsWith(prefix, StringComparison.Ordinal));
        return JsonDocument.Parse(script[prefix.Length..^2]).RootElement.Clone();
    }

    /// <summary>Waits, pumping the UI queue as the host does, until the condition holds.</summary>
    internal static void Until(Func<bool> condition, int seconds = 30)
    {
        // UTC keeps the deadline unaffected by local clock shifts.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not hold in time.");
            HostLoop.Pump();
            Thread.Sleep(20);
        }
    }

    /// <summary>A Working Repo in the home: a .csproj and the given sources.</summary>
    protected string Repo(params (string File, string Text)[] files)
    {
        // Eight hex digits of a GUID keep several repos in one home apart.
        var root = Path.Combine(Home, "repo-" + Guid.NewGuid().ToString("N")[..8]);
        // The project file comes first; entries may name subfolders, which are created.
        foreach (var (file, text) in files.Prepend(("Test.csproj",
            """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>""")))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), text);
        }
        return root;
    }
}
