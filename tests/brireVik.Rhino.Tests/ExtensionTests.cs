/*
 * Tests extension hosting end to end. Each test drives the plug-in through panel actions, then
 * checks the extensions section of the snapshot and talks to extension windows over the mirror
 * server's HTTP endpoints. Ext and Row read one extension's row from a snapshot. Mirrored plays a
 * browser page: it reads a window's event stream on a background task and posts messages to the
 * same channel. Replies, reloads and log lines arrive asynchronously, so checks on them poll with
 * Until, which also pumps the host's UI queue.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using brireVik.Core;
using brireVik.Rhino;
using Rhino.Runtime;

public class ExtensionTests : PluginTest
{
    /// <summary>
    /// One client is shared by the helpers and by every Mirrored instance, including the long-lived
    /// event-stream reads.
    /// </summary>
    static readonly HttpClient Http = new();

    /// <summary>
    /// Walks extensions.extensions in the snapshot and returns the first entry with the given name.
    /// First throws when none matches, so a missing extension fails the test here.
    /// </summary>
    static JsonElement Ext(JsonElement snapshot, string name = "MyExtension") => snapshot.GetProperty("extensions").GetProperty("extensions")
        .EnumerateArray().First(e => e.GetProperty("name").GetString() == name);

    /// <summary>
    /// Takes a fresh snapshot on every call, so polling Row() inside Until sees each reload. A null
    /// State means no error is shown; a failed compile puts the compiler output there.
    /// </summary>
    static (bool Enabled, int Generation, string? State) Row(string name = "MyExtension")
    {
        var e = Ext(Snapshot(), name);
        return (e.GetProperty("enabled").GetBoolean(), e.GetProperty("generation").GetInt32(), e.GetProperty("state").GetString());
    }

    /// <summary>
    /// Blocks on the request; a non-success status comes out as an exception rather than as text.
    /// </summary>
    static string Get(string url) => Http.GetStringAsync(url).Result;

    /// <summary>A mirrored page's side of the window: its event stream, collected, and its POST.</summary>
    sealed class Mirrored : IDisposable
    {
        /// <summary>
        /// Cancelled by Dispose to end both the opening of the stream and the line reads of the
        /// background task.
        /// </summary>
        readonly CancellationTokenSource stop = new();
        /// <summary>
        /// Filled by the background reader while the test thread scans it, hence a concurrent
        /// queue.
        /// </summary>
        public readonly ConcurrentQueue<string> Events = new();
        public readonly Uri Channel;
        public Mirrored(string window)
        {
            // The same URL serves the GET event stream and accepts the POSTed messages; the window
            // query picks which extension window this page acts as.
            Channel = new Uri(MirrorServer.Url + "ext/MyExtension/__brirevik/window?window=" + window);
            // Reading runs detached. Each event-stream line starting with "data: " has those six
            // characters cut off: data: {"type":"brirevik.closed"} is queued as
            // {"type":"brirevik.closed"}. Every other line is dropped.
            Task.Run(async () =>
            {
                using var reader = new StreamReader(await Http.GetStreamAsync(Channel, stop.Token));
                for (string? line; (line = await reader.ReadLineAsync(stop.Token)) is not null;)
                    if (line.StartsWith("data: ")) Events.Enqueue(line[6..]);
            });
        }
        /// <summary>
        /// The $$ raw string keeps the outer braces literal, and payload is spliced in unquoted, so
        /// it must already be JSON. For example, Send("hello", "\"hi\"") posts
        /// {"type":"hello","payload":"hi"}, while "null" or "7" post those values. A non-2xx answer
        /// throws.
        /// </summary>
        public void Send(string type, string payload) => Http.PostAsync(Channel,
            new StringContent($$"""{"type":"{{type}}","payload":{{payload}}}""", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        public void Dispose() => stop.Cancel();
    }

    /// <summary>
    /// Creates the extension repository, then follows one extension through its window, a hot
    /// reload, disable and enable, and a compile error, checking the generation counter at each
    /// step.
    /// </summary>
    [Fact] // job 20 and 21: the new repo's Extension loads, opens its window, talks through the mirror, reloads on save
    public void NewRepoExtensionTalksThroughTheMirrorAndHotReloads()
    {
        var repo = Path.Combine(Home, "extensions");
        var source = Path.Combine(repo, "MyExtension", "MyExtension.cs");
        Act(new { action = "extNew", path = repo });
        Assert.Equal((true, 1, (string?)null), Row());
        Assert.True(MirrorServer.Start());

        // The window's page, its files and the runtime are served under ext/<folder>/; nothing outside it.
        var page = new Uri(new Uri(MirrorServer.Url), JsonDocument.Parse(Get(MirrorServer.Url + "windows")).RootElement.EnumerateArray().Single().GetProperty("url").GetString());
        // The page's query names its window: ?brirevik-window=MyExtension split at '=' gives the
        // extension name.
        Assert.Equal("MyExtension", page.Query.Split('=')[1]);
        Assert.Contains("<h1>MyExtension</h1>", Get(page.ToString()));
        Assert.Contains("EventSource", Get(new Uri(page, "brirevik.js").ToString()));
        // The slash is percent-encoded, so the client keeps ..%2FAGENTS.md as one segment under
        // the window's folder. Only the server could turn it into a step upward, and it must
        // answer 404.
        Assert.Equal(HttpStatusCode.NotFound, Http.GetAsync(new Uri(page, "..%2FAGENTS.md")).Result.StatusCode);

        using (var mirrored = new Mirrored("MyExtension"))
        {
            mirrored.Send("hello", "\"hi\"");
            // The extension answers with a hello.reply event carrying the text it heard.
            Until(() => mirrored.Events.Any(e => e.Contains("\"hello.reply\"") && e.Contains("MyExtension heard: hi")));

            // Saving a change reloads it as the next generation; the old one is retired and collected.
            var log = File.Exists(HostLog.Path) ? new FileInfo(HostLog.Path).Length : 0;
            // Changing the reply prefix lets later events tell the reloaded generation's answers
            // from the first one's.
            File.WriteAllText(source, File.ReadAllText(source).Replace("MyExtension heard: ", "Generation two heard: "));
            Until(() => Row().Generation == 2);
            mirrored.Send("hello", "\"again\"");
            Until(() => mirrored.Events.Any(e => e.Contains("Generation two heard: again")));
            // NewLog reads only what the host log gained after the offset taken before the save,
            // so a leak-check line written earlier cannot satisfy the wait.
            Until(() => NewLog(log).Contains("extension MyExtension leak check: 1 collected, 0 still loaded"));
            Assert.Equal(0, Ext(Snapshot()).GetProperty("leaked").GetInt32());

            // Disabling closes its window (the mirror page is told); enabling loads a fresh generation.
            Act(new { action = "extEnable", name = "MyExtension", on = false });
            // A disabled extension reports generation 0, and with its window closed the mirror's
            // window list is empty.
            Assert.Equal((false, 0, (string?)null), Row());
            Assert.Equal("[]", Get(MirrorServer.Url + "windows"));
            // The closed notice carries a type and no payload, so its exact JSON text is matched.
            Until(() => mirrored.Events.Contains("{\"type\":\"brirevik.closed\"}"));
        }
        Act(new { action = "extEnable", name = "MyExtension", on = true });
        // Re-enabling counts from 1 again, not from 3, and compiles the source as edited above;
        // that is why the later reply says Generation two heard.
        Assert.Equal((true, 1, (string?)null), Row());

        // A compile error keeps the running generation, which still answers, and shows the error.
        using (var mirrored = new Mirrored("MyExtension"))
        {
            File.WriteAllText(source, "public class Broken {");
            Until(() => Row().State is not null);
            Assert.Equal((true, 1), (Row().Enabled, Row().Generation));
            // State holds the compiler's diagnostic text, recognised by its error CS prefix.
            Assert.Contains("error CS", Row().State);
            mirrored.Send("hello", "\"still\"");
            Until(() => mirrored.Events.Any(e => e.Contains("Generation two heard: still")));
        }
    }

    /// <summary>
    /// Opens the host log with ReadWrite sharing so the host can keep appending, seeks to the given
    /// byte offset and returns the rest as text. FileMode.Open needs the file to exist by then.
    /// </summary>
    static string NewLog(long from)
    {
        using var file = new FileStream(HostLog.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        file.Position = from;
        return new StreamReader(file).ReadToEnd();
    }

    /// <summary>
    /// Restarts the host in-process with the same home and checks that only the extension flagged
    /// for startup comes back loaded.
    /// </summary>
    [Fact] // job 20: load at startup is kept in the settings; an Extension only enabled is not
    public void LoadAtStartupSurvivesARestartOfTheHost()
    {
        var repo = Path.Combine(Home, "extensions");
        Act(new { action = "extNew", path = repo });
        Act(new { action = "extNewExtension", name = "Other" });
        Assert.Equal((true, 1, (string?)null), Row("Other"));
        Act(new { action = "extStartup", name = "MyExtension", on = true });

        // Shutdown and Load run the plug-in's teardown and startup again while BRIREVIK_RHINO_HOME
        // still points at the same settings folder.
        HostLoop.Shutdown();
        HostLoop.Load(typeof(RhinoDockPlugin).Assembly);
        HostLoop.Pump(); // the first Idle reopens the repo
        var extensions = Snapshot().GetProperty("extensions");
        Assert.Equal(repo, extensions.GetProperty("repository").GetString());
        Assert.Equal((true, 1, (string?)null), Row());
        Assert.True(Ext(Snapshot()).GetProperty("startup").GetBoolean());
        // Other was only enabled, so after the restart it is listed as disabled with generation 0.
        Assert.Equal((false, 0, (string?)null), Row("Other"));
    }

    /// <summary>
    /// Extension source compiled during the test. It opens the Probe window and registers an editor
    /// for DateTime inputs that sets a fixed date. On "open" it opens a Second window, whose pings
    /// are relayed to Probe as pong. On "go" it drives the Add script, records the refusal of a
    /// wrongly typed input and posts the results as done.
    /// </summary>
    const string Probe = """
        using System;
        using System.Linq;
        using brireVik.Extensions;

        public sealed class Probe : IBrireVikExtension
        {
            public void Activate(ExtensionContext ctx)
            {
                ExtensionView view = ctx.OpenView("Probe", "index.html");
                ExtensionScripts s = ctx.Scripts;
                s.RegisterEditor(typeof(DateTime), input => s.SetInput(input, new DateTime(2026, 8, 3)));
                // A window opened later, from a handler, by an absolute path, talks like the first.
                view.On("open", _ => ctx.OpenView("Second", System.IO.Path.Combine(ctx.Folder, "index.html")).On("ping", p => view.Post("pong", p)));
                view.On("go", _ =>
                {
                    s.Select(s.List().Single(i => i.Name == "Add").Path);
                    s.SetInput("A", 4);
                    string refused = "accepted";
                    try { s.SetInput("A", "four"); } catch (ArgumentException e) { refused = e.Message; }
                    s.Run();
                    view.Post("done", new
                    {
                        ports = string.Join(" ", s.Selected!.Ports.Select(p => p.Name + ":" + p.Kind)),
                        twice = s.Output("Twice"), refused, status = s.Status,
                    });
                });
            }
        }
        """;

    [Fact] // job 20: ExtensionScripts drives the Working Repo's Script; an Extension's editor edits an input
    public void ExtensionScriptsRunTheWorkingReposScriptAndEditItsInputs()
    {
        // Add's ports are A, When, Twice and Day in that order, so When is port 1 and Day is port
        // 3 below.
        var working = Repo(("Components/Add.cs",
            "public class Add { public void Run(double A, System.DateTime When, out double Twice, out int Day) { Twice = 2 * A; Day = When.Day; } }"));
        Act(new { action = "open", path = working });
        var repo = Path.Combine(Home, "extensions");
        // The template's extension source is overwritten with Probe before the repository is
        // opened and the extension enabled.
        ExtensionRepositoryTemplate.CreateRepository(repo);
        File.WriteAllText(Path.Combine(repo, "MyExtension", "MyExtension.cs"), Probe);
        Act(new { action = "extOpen", path = repo });
        Act(new { action = "extEnable", name = "MyExtension", on = true });
        Assert.Equal((true, 1, (string?)null), Row());
        Assert.True(MirrorServer.Start());

        using var mirrored = new Mirrored("Probe");
        mirrored.Send("go", "null");
        Until(() => mirrored.Events.Any(e => e.Contains("\"done\"")));
        var done = JsonDocument.Parse(mirrored.Events.First(e => e.Contains("\"done\""))).RootElement.GetProperty("payload");
        // The double input gets the number kind, the DateTime input gets the extension kind
        // because Probe registered an editor for it, and out parameters get the output kind.
        Assert.Equal("A:number When:extension Twice:output Day:output", done.GetProperty("ports").GetString());
        // Twice is 2 × A, and A was set to 4, giving 8.
        Assert.Equal(8, done.GetProperty("twice").GetDouble());
        Assert.Equal("ok", done.GetProperty("status").GetString());
        Assert.Equal("A takes System.Double, not System.String.", done.GetProperty("refused").GetString());

        mirrored.Send("open", "null");
        // Though it was opened by an absolute path, the second window is served under the
        // extension's folder with its own window query.
        Until(() => Get(MirrorServer.Url + "windows").Contains("/ext/MyExtension/index.html?brirevik-window=Second"));
        using var second = new Mirrored("Second");
        second.Send("ping", "7");
        // Second's handler relays the ping payload unchanged, so 7 comes back to Probe as the pong
        // payload, matched as exact JSON text.
        Until(() => mirrored.Events.Contains("{\"type\":\"pong\",\"payload\":7}"));

        // The panel's Edit button of the "extension" kind calls the Extension's editor.
        var when = Act(new { action = "extEdit", input = "When" }).GetProperty("ports")[1];
        Assert.Equal("extension", when.GetProperty("kind").GetString());
        Act(new { action = "run" });
        Assert.Equal(3, Snapshot().GetProperty("ports")[3].GetProperty("value").GetInt32());
    }
}
