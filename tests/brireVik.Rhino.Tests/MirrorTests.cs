/*
 * Tests the mirror that exposes the panel to a browser over HTTP, in two forms. One is the
 * plug-in's own server, reached through its token URL. The other is a dev mode, in which the
 * plug-in exchanges snapshots and queued actions with the frontend's Vite server. Send issues raw
 * requests so status codes can be asserted, Get requires success, and State reads the mirror's
 * connection flag and snapshot. A solver test also covers frame-by-frame play and automatic
 * reruns.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using brireVik.Rhino;
using Rhino.Commands;
using Rhino.Runtime;

public class MirrorTests : PluginTest
{
    static readonly HttpClient Http = new();

    /// <summary>
    /// Sends synchronously and returns the response unchecked. A body goes out as JSON, and the
    /// Origin header is added only when given.
    /// </summary>
    static HttpResponseMessage Send(HttpMethod method, string url, string? body = null, string? origin = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = body is null ? null : new StringContent(body, Encoding.UTF8, "application/json") };
        if (origin is not null) request.Headers.Add("Origin", origin);
        return Http.Send(request);
    }

    static string Get(string url) => Send(HttpMethod.Get, url).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;

    /// <summary>
    /// Clone gives an element that stays usable apart from the parsed document.
    /// </summary>
    static JsonElement State(string url) => JsonDocument.Parse(Get(url + "__brirevik/mirror/state")).RootElement.Clone();

    [Fact] // job 21
    public void RhinoDockMirrorServesThePanelBehindItsTokenAndTakesActions()
    {
        // The command opens the address in the user's browser; an opener that does nothing stands in for one.
        var bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
        // A shell script that exits at once. The bin folder goes first on PATH so the command
        // finds it before any other opener.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        OpenPanel();

        Assert.Equal(Result.Success, HostLoop.RunCommand("RhinoDockMirror", ""));
        var root = MirrorServer.Url;
        var port = new Uri(root).Port;
        // The server takes a port between 5170 and 5189.
        Assert.InRange(port, 5170, 5189);
        Assert.Contains("brireVik Mirror", Get(root));
        Assert.Equal("[]", Get(root + "windows"));
        Assert.Contains("brirevikSnapshot", Get(root + "panel/"));
        Assert.True(State(root + "panel/").GetProperty("connected").GetBoolean());

        // MirrorServer.Url carries more than host and port: the bare /panel/ path on the same port
        // is refused, while root + "panel/" is served.
        Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, $"http://localhost:{port}/panel/").StatusCode);
        // A request from a foreign Origin is refused, even for the window list.
        Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Get, root + "windows", origin: "http://example.com").StatusCode);
        // An action POST without an Origin header is a bad request; the same POST with the
        // server's own origin below is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, root + "panel/__brirevik/mirror/action", """{"action":"ready"}""").StatusCode);

        var repo = Repo(("Components/Add.cs", "public class Add { public void Run(double A, out double Twice) { Twice = 2 * A; } }"));
        var action = JsonSerializer.Serialize(new { action = "open", path = repo });
        Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, root + "panel/__brirevik/mirror/action", action, "http://localhost:" + port).StatusCode);
        // The action is applied on the host's queue, so the test waits for the snapshot to show
        // the opened repository.
        Until(() => State(root + "panel/").GetProperty("snapshot").GetProperty("repository").GetString() == repo);

        // Running the command again stops the server.
        HostLoop.RunCommand("RhinoDockMirror");
        Assert.False(MirrorServer.Running);
    }

    [Fact] // job 21, the ViteDevServer option against the frontend's own Vite middleware
    public void DevMirrorPostsSnapshotsToViteAndAppliesQueuedActions()
    {
        var frontend = Path.Combine(FindRoot(), "frontend");
        const int port = 5391;
        // --strictPort makes Vite fail rather than move to another port, so the fixed port passed
        // to the command stays correct.
        using var vite = Process.Start(new ProcessStartInfo("node", ["node_modules/vite/bin/vite.js", "--port", $"{port}", "--strictPort", "--host", "127.0.0.1"])
            { WorkingDirectory = frontend, RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            var root = $"http://127.0.0.1:{port}/";
            // Waits until Vite answers. Connection errors and non-success answers both throw
            // HttpRequestException and count as not ready yet.
            Until(() => { try { return Get(root + "__brirevik/mirror/state").Length > 0; } catch (HttpRequestException) { return false; } });
            OpenPanel();
            Assert.Equal(Result.Success, HostLoop.RunCommand("RhinoDockMirror", "ViteDevServer", $"{port}"));
            Assert.True(SingleScriptHost.Current.MirrorActive);
            Until(() => State(root).GetProperty("connected").GetBoolean());

            var repo = Repo(("Components/Add.cs", "public class Add { public void Run(double A, out double Twice) { Twice = 2 * A; } }"));
            // In this mode actions are posted to Vite, which queues them for the plug-in to fetch;
            // the snapshot shows when one has been applied.
            Send(HttpMethod.Post, root + "__brirevik/mirror/action", JsonSerializer.Serialize(new { action = "open", path = repo })).EnsureSuccessStatusCode();
            Until(() => State(root).GetProperty("snapshot").GetProperty("repository").GetString() == repo);

            HostLoop.RunCommand("RhinoDockMirror");
            Assert.False(SingleScriptHost.Current.MirrorActive);
            // Once Rhino stops polling, the page sees it gone and its actions are refused.
            Until(() => !State(root).GetProperty("connected").GetBoolean());
            // With no plug-in polling, Vite answers 503 to a new action.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, Send(HttpMethod.Post, root + "__brirevik/mirror/action", """{"action":"run"}""").StatusCode);
        }
        finally { vite.Kill(true); }
    }

    [Fact] // job 17: the solver runs through its timer; Auto reruns after an input change
    public void SolverPlaysUntilDoneStopsWhenStalledAndAutoReruns()
    {
        // Counter keeps its count in a field, so each frame adds one, and Done holds once n
        // reaches Limit. Still never finishes, and its output never changes.
        var repo = Repo(
            ("Components/Counter.cs", "public class Counter { int n; public void Run(int Limit, out int Count, out bool Done) { Count = ++n; Done = n >= Limit; } }"),
            ("Components/Still.cs", "public class Still { public void Run(int Limit, out int Same, out bool Done) { Same = Limit; Done = false; } }"));
        Act(new { action = "open", path = repo });
        Act(new { action = "select", entry = "Components/Counter.cs" });
        Act(new { action = "setInput", name = "Limit", value = 5 });
        Act(new { action = "play" });
        // With Limit 5 the fifth frame sets Done, so play stops at frame 5, with Count (port 1)
        // equal to 5.
        Until(() => Snapshot().GetProperty("solve").GetProperty("done").GetBoolean());
        var solve = Snapshot().GetProperty("solve");
        Assert.Equal((5, false), (solve.GetProperty("frame").GetInt32(), solve.GetProperty("playing").GetBoolean()));
        Assert.Equal(5, Snapshot().GetProperty("ports")[1].GetProperty("value").GetInt32());
        Act(new { action = "reset" });
        Assert.Equal(0, Snapshot().GetProperty("solve").GetProperty("frame").GetInt32());

        Act(new { action = "select", entry = "Components/Still.cs" });
        Act(new { action = "setInput", name = "Limit", value = 1 });
        Act(new { action = "play" });
        // Still never reports Done; the solver is expected to flag it as stalled and stop playing.
        Until(() => Snapshot().GetProperty("solve").GetProperty("stalled").GetBoolean());
        Assert.False(Snapshot().GetProperty("solve").GetProperty("playing").GetBoolean());

        var add = Repo(("Components/Add.cs", "public class Add { public void Run(double A, out double Twice) { Twice = 2 * A; } }"));
        Act(new { action = "open", path = add });
        Act(new { action = "select", entry = "Components/Add.cs" });
        Act(new { action = "auto", enabled = true });
        Act(new { action = "setInput", name = "A", value = 4 });
        // The value kind is checked first because GetDouble throws on a non-number, such as before
        // the automatic rerun finishes. With A = 4, Twice becomes 8.
        Until(() => Snapshot().GetProperty("ports")[1].GetProperty("value").ValueKind == JsonValueKind.Number
                    && Snapshot().GetProperty("ports")[1].GetProperty("value").GetDouble() == 8);
    }

    /// <summary>
    /// Walks up from the test binaries to the folder holding brireVik.sln. If no ancestor has it,
    /// Parent becomes null at the filesystem root and the loop throws.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "brireVik.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
