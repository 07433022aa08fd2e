/*
 * Tests the RhinoDock plug-in from the outside: plug-in load and registration, the dock command,
 * and the panel's JSON action bridge. The first test stops and reloads the host to check that the
 * saved extension repository is only reopened once the loop is pumped. The second runs the dock
 * command twice. The third opens a one-script repository, sets every input kind on the script in
 * Kinds, runs it and reads the results and errors back from the returned snapshots.
 */
using System.Text.Json;
using brireVik.Rhino;
using Rhino.Commands;
using Rhino.Runtime;
using Rhino.UI;

public class PluginTests : PluginTest
{
    /// <summary>
    /// Script source with one input of each supported kind, two outputs and an optional Extra, so a
    /// single run exercises every port type.
    /// </summary>
    const string Kinds = """
        public class Kinds
        {
            public const string Name = "Kinds", Category = "Test", Description = "One input of each kind.";
            public void Run(double Size, int Count, string Label, bool Flip, System.Drawing.Color Tint,
                System.Collections.Generic.List<double> Weights, out string Text, out double Total, int Extra = 3)
            {
                Text = $"{Label} {Count} {Flip} {Tint.R}";
                Total = Size * Count + System.Linq.Enumerable.Sum(Weights);
            }
        }
        """;

    [Fact] // job 15
    public void LoadsRegistersAndReopensTheLastExtensionRepoOnTheFirstIdle()
    {
        // The panel type and the four commands must be registered before any test acts on them;
        // Superset lets other commands exist alongside.
        Assert.Contains(Panels.Registered, p => p.PanelType == typeof(SingleScriptPanel));
        Assert.Superset(new HashSet<string> { "RhinoDock", "RhinoDockMirror", "RhinoDockPick", "RhinoDockSelect" }, Command.GetCommandNames().ToHashSet());

        // The saved repository setting must outlive the restart below; the mirror server must not.
        var extensions = Directory.CreateDirectory(Path.Combine(Home, "extensions")).FullName;
        RhinoDockPlugin.Instance!.Settings.SetString("ExtensionRepository", extensions);
        Assert.True(MirrorServer.Start());
        HostLoop.Shutdown();
        Assert.False(MirrorServer.Running);

        // Right after reloading, the repository is still unset; it is filled in only by the first
        // idle pass of Pump.
        HostLoop.Load(typeof(RhinoDockPlugin).Assembly);
        Assert.Null(brireVik.Extensions.ExtensionHost.Current.Repository);
        HostLoop.Pump();
        Assert.Equal(extensions, brireVik.Extensions.ExtensionHost.Current.Repository);
    }

    [Fact] // job 16
    public void RhinoDockTogglesTheAttachedPanel()
    {
        // Running the command once attaches the panel; running it again detaches it and clears
        // Panel.
        HostLoop.RunCommand("RhinoDock");
        var panel = Panel;
        Assert.NotNull(panel);
        Assert.True(SingleScriptHost.Current.IsAttached(panel));

        HostLoop.RunCommand("RhinoDock");
        Assert.Null(Panel);
        Assert.False(SingleScriptHost.Current.IsAttached(panel));
    }

    [Fact] // job 17, the bridge
    public void PanelActionsOpenSelectSetInputsAndRun()
    {
        var repo = Repo(("Components/Kinds.cs", Kinds));
        var snapshot = Act(new { action = "open", path = repo });
        Assert.Equal(repo, snapshot.GetProperty("repository").GetString());
        Assert.Equal("Components/Kinds.cs", snapshot.GetProperty("scripts")[0].GetProperty("entry").GetString());

        Act(new { action = "select", entry = "Components/Kinds.cs" });
        // Inputs are set by name; Tint is given as a hex string and Weights as a JSON array.
        Act(new { action = "setInput", name = "Size", value = 1.5 });
        Act(new { action = "setInput", name = "Count", value = 4 });
        Act(new { action = "setInput", name = "Label", value = "hex" });
        Act(new { action = "setInput", name = "Flip", value = true });
        Act(new { action = "setInput", name = "Tint", value = "#FF8000" });
        Act(new { action = "setInput", name = "Weights", value = new[] { 0.25, 0.75 } });
        snapshot = Act(new { action = "run" });

        var ports = snapshot.GetProperty("ports").EnumerateArray().ToDictionary(p => p.GetProperty("name").GetString()!);
        // This relies on the ports coming back in declaration order, with both outputs before the
        // optional Extra.
        Assert.Equal(["number", "int", "text", "boolean", "color", "list", "output", "output", "int"], ports.Values.Select(p => p.GetProperty("kind").GetString()));
        // A list port is named by its element type; an unset optional input shows the default it runs with.
        Assert.Equal(("System.Double", "List"), (ports["Weights"].GetProperty("type").GetString(), ports["Weights"].GetProperty("access").GetString()));
        Assert.Equal("3", ports["Extra"].GetProperty("defaultValue").GetString());
        Assert.Equal("#FF8000", ports["Tint"].GetProperty("value").GetString());
        Assert.Equal("ok", snapshot.GetProperty("result").GetProperty("status").GetString());
        // With Size 1.5, Count 4 and Weights 0.25 and 0.75, Total is 1.5 × 4 + 1.0 = 7; the red
        // channel of #FF8000 is 255.
        Assert.Equal("hex 4 True 255", ports["Text"].GetProperty("value").GetString());
        Assert.Equal(7.0, ports["Total"].GetProperty("value").GetDouble());
        Assert.True(snapshot.GetProperty("current").GetBoolean());

        // A value that doesn't fit, an unknown input or action, and malformed JSON end in the panel's error.
        Assert.Contains("2.5", Act(new { action = "setInput", name = "Count", value = 2.5 }).GetProperty("error").GetString());
        Assert.Contains("Nope", Act(new { action = "setInput", name = "Nope", value = 1 }).GetProperty("error").GetString());
        Assert.Contains("fly", Act(new { action = "fly" }).GetProperty("error").GetString());
        // Raw malformed text goes straight to Handle, bypassing the JSON-building Act helper.
        Panel!.Handle("{not json");
        Assert.StartsWith("Panel action failed", Snapshot().GetProperty("error").GetString());
        // The next valid action clears the error, and ports[1], Count, holds the new value.
        Assert.Equal(JsonValueKind.Null, Act(new { action = "setInput", name = "Count", value = 4 }).GetProperty("error").ValueKind);
        Assert.Equal(4, Snapshot().GetProperty("ports")[1].GetProperty("value").GetInt32());

        // An output that is no finite number is shown by its name, and the panel goes on.
        Act(new { action = "setInput", name = "Size", value = 1e308 });
        // 1e308 × 4 overflows a double to infinity, and ports[7], Total, shows it as "Infinity".
        Assert.Equal("Infinity", Act(new { action = "run" }).GetProperty("ports")[7].GetProperty("value").GetString());
        Act(new { action = "setInput", name = "Size", value = 1.5 });
        // Resetting Size shows the panel recovers and produces 7 again.
        Assert.Equal(7.0, Act(new { action = "run" }).GetProperty("ports")[7].GetProperty("value").GetDouble());
    }
}
