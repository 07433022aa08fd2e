using System.Diagnostics;
using System.Text.Json;

namespace brireVik.Extensions;

/// <summary>
/// What a plugin is handed: its folder, a way to run its own program, a
/// window for it to show, and its script invoker. Everything it starts or
/// opens is remembered here so the host can end it when the plugin is
/// unloaded or reloaded.
/// </summary>
public sealed class ExtensionContext
{
    private readonly ExtensionHost host;
    private bool retired;
    internal readonly List<ExtensionView> Views = [];
    /// <summary>
    /// One serializer options object for every message a plugin sends or
    /// receives in its context, so property names use the camel casing the
    /// page code expects and the allocation happens once.
    /// </summary>
    internal readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly List<Process> processes = [];

    internal ExtensionContext(ExtensionHost host, string folder, string name)
    {
        this.host = host;
        Folder = folder;
        Name = name;
        Scripts = new ExtensionScripts(this);
    }

    /// <summary>The plugin's folder.</summary>
    public string Folder { get; }

    /// <summary>The plugin's display name (its manifest's, or its folder's).</summary>
    public string Name { get; }

    /// <summary>The plugin's script invoker.</summary>
    public ExtensionScripts Scripts { get; }

    /// <summary>
    /// Start a program the plugin owns (a WebSocket relay, a local server).
    /// It is ended when the plugin is unloaded or reloaded.
    /// <code>
    /// var relay = ctx.StartProcess(new System.Diagnostics.ProcessStartInfo(fullPath) { UseShellExecute = false });
    /// </code>
    /// </summary>
    public Process StartProcess(ProcessStartInfo info)
    {
        // A retired context has already ended and forgotten its processes, so one started now
        // would never be ended.
        ObjectDisposedException.ThrowIf(retired, this);
        Process process = Process.Start(info)
            ?? throw new InvalidOperationException("The process did not start: " + info.FileName);
        processes.Add(process);
        Rhino.HostLog.Write($"extension {Name} started process {process.Id} {info.FileName}");
        return process;
    }

    /// <summary>Open a panel the plugin draws and fills itself (see <see cref="ExtensionView"/>).</summary>
    /// <param name="title">The window title.</param>
    /// <param name="page">The page's file, absolute or relative to the plugin folder.</param>
    public ExtensionView OpenView(string title, string page)
    {
        // Same reason as for processes: Retire has already detached the views it knew about.
        ObjectDisposedException.ThrowIf(retired, this);
        ExtensionView view = new(this, host.Window(this, title, page));
        Views.Add(view);
        // Opened after activation (from a handler): the reload's hand-over of windows to views has already run.
        if (host.IsActive(this)) view.Window!.View = view;
        return view;
    }

    /// <summary>A line in the command history, prefixed with the plugin's name.</summary>
    public void Log(string message)
    {
        global::Rhino.RhinoApp.WriteLine("brireVik extension " + Name + ": " + message);
        Rhino.HostLog.Write("extension " + Name + " log " + message);
    }

    internal void Guard(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // The command line gets only the message; the full exception, with its stack, goes to
            // the log.
            global::Rhino.RhinoApp.WriteLine($"brireVik extension {Name}: {what} failed: {ex.Message}");
            Rhino.HostLog.Write($"extension {Name} {what} failed: {ex}");
        }
    }

    internal void Retire()
    {
        // Set first so any later StartProcess or OpenView throws instead of adding to lists that
        // are being emptied.
        retired = true;
        Scripts.Retire();
        // Views lose their handlers and their link to the window.
        foreach (ExtensionView view in Views)
        {
            view.Detach();
        }
        Views.Clear();
        foreach (Process process in processes)
        {
            try
            {
                // Each process is ended in its own try, so one failure does not stop the rest from
                // being ended and disposed.
                if (!process.HasExited)
                {
                    // Kill the whole tree so children the program spawned end with it.
                    process.Kill(entireProcessTree: true);
                    Rhino.HostLog.Write($"extension {Name} ended process {process.Id}");
                }
            }
            catch (Exception ex)
            {
                Rhino.HostLog.Write("extension " + Name + " could not end process: " + ex.Message);
            }
            // Disposed whether or not the kill succeeded.
            process.Dispose();
        }
        processes.Clear();
    }
}

/// <summary>
/// A panel a plugin draws itself. The page talks to it through
/// <c>window.brirevik.receive(type, payload)</c> / <c>window.brirevik.send(type, payload)</c>:
/// names a plugin invents for its own pages, the platform names with the
/// <c>brirevik.</c> prefix.
/// <code>
/// ExtensionView view = ctx.OpenView("Monitor", "page/index.html");
/// view.On("monitor.start", payload => ctx.Log("starting " + payload));
/// view.Post("monitor.state", new { drawing = true, step = 3 });
/// </code>
/// Messages that arrive before <see cref="On"/> are registered are dropped –
/// register first, ask the page for state second.
/// </summary>
public sealed class ExtensionView
{
    private readonly ExtensionContext owner;
    private readonly Dictionary<string, Action<JsonElement>> handlers = new(StringComparer.Ordinal);

    internal ExtensionWindow? Window { get; private set; }

    internal ExtensionView(ExtensionContext owner, ExtensionWindow window)
    {
        this.owner = owner;
        Window = window;
    }

    /// <summary>The window title.</summary>
    public string Title => Window?.Title ?? "";

    /// <summary>Handle a message the page sends: its type and the payload it carried.</summary>
    public void On(string type, Action<JsonElement> handler)
    {
        // One handler per type, matched case-sensitively; registering the same type again replaces
        // the earlier handler.
        handlers[type] = handler;
    }

    /// <summary>Deliver a message to the page: <c>window.brirevik.receive(type, payload)</c>. The payload is serialized to JSON.</summary>
    public void Post(string type, object? payload)
    {
        // After Detach the window is null and this does nothing.
        Window?.Post(type, JsonSerializer.Serialize(payload, owner.Json));
    }

    internal void Dispatch(string type, JsonElement payload)
    {
        // One message, one attempt; a failing handler is noted, not fatal.
        if (handlers.TryGetValue(type, out Action<JsonElement>? handler))
        {
            owner.Guard($"message '{type}'", () => handler(payload));
        }
    }

    /// <summary>
    /// Break the link to the window and drop the handlers, so posts go
    /// nowhere and incoming messages are ignored.
    /// </summary>
    internal void Detach()
    {
        handlers.Clear();
        // Title reads as "" from here on.
        Window = null;
    }
}

/// <summary>
/// The Eto window a plugin's page gets: it shows the page, mirrors its
/// messages to browser clients and hands incoming messages to the plugin's
/// <see cref="ExtensionView"/>.
/// </summary>
internal sealed class ExtensionWindow : Eto.Forms.Form
{
    private bool reportedError;
    private readonly Eto.Forms.WebView web = new();
    public string Page { get; private set; } = "";
    internal readonly System.Collections.Concurrent.ConcurrentDictionary<
        object, System.Threading.Channels.ChannelWriter<string>> MirrorClients = new();
    internal readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Latest = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Rhino.SnapshotSender> senders = new(StringComparer.Ordinal);

    public ExtensionWindow(string folder, string title, string page)
    {
        Folder = folder;
        Title = title;
        Name = title;
        ClientSize = new Eto.Drawing.Size(720, 480);
        Resizable = true;
        Owner = global::Rhino.UI.RhinoEtoApp.MainWindow;
        Content = web;
        web.MessageReceived += (_, e) =>
        {
            string json = e.Message;
            // Copy the text first, then run Receive on the UI thread so handlers and the
            // dictionaries they touch run on one thread.
            global::Rhino.RhinoApp.InvokeOnUiThread(new Action(() => Receive(json)));
        };
        // A new document gets fresh senders.
        web.DocumentLoading += (_, _) => senders.Clear();
        Closed += (_, _) =>
        {
            // From here on Post returns early.
            IsClosed = true;
            Rhino.MirrorServer.Unregister(this);
            Log("closed");
        };
        Log("opened, inspector " + Rhino.WebInspector.Enable(web));
        // Navigate before the mirror server publishes the window.
        Navigate(page);
        Rhino.MirrorServer.Register(this);
    }

    private void Log(string text)
    {
        Rhino.HostLog.Write($"extension {Path.GetFileName(Folder)} window '{Title}' {text}");
    }

    public string Folder { get; }
    public string Name { get; }
    public bool IsClosed { get; private set; }
    public ExtensionView? View { get; set; }

    internal void Broadcast(string message)
    {
        // TryWrite never blocks; a client whose channel refuses the write misses this message.
        foreach (var writer in MirrorClients.Values) writer.TryWrite(message);
    }

    private void Restart(string message)
    {
        // Clear the newest-message store on navigation or reload, so messages from the previous
        // page are not kept for the new one.
        Latest.Clear();
        Broadcast(message);
    }

    /// <summary>
    /// Load a page: an address (http/https) or a file (absolute, or relative
    /// to the plugin's folder). Mirrors follow.
    /// </summary>
    public void Navigate(string page)
    {
        Page = page;
        Log("page " + page);
        string? browserPage = Rhino.MirrorServer.PageUrl(this);
        if (browserPage != null)
        {
            Restart("{\"type\":\"brirevik.navigate\",\"payload\":" + JsonSerializer.Serialize(browserPage) + "}");
        }
        // A relative path is resolved against the plugin folder, so "page/index.html" becomes that
        // file inside the folder; an absolute path is kept as given.
        web.Url = page.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || page.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? new Uri(page)
            : new Uri(Path.GetFullPath(page, Folder));
    }

    public void ReloadPage()
    {
        Restart("{\"type\":\"brirevik.reload\"}");
        web.Reload();
    }

    public void Post(string type, string json)
    {
        if (IsClosed)
        {
            return;
        }
        // The payload is spliced in as raw text, so it must already be valid JSON; the type is
        // serialized so it is quoted and escaped.
        string message = "{\"type\":" + JsonSerializer.Serialize(type) + ",\"payload\":" + json + "}";
        // Keeps only the newest message per type; a later post of the same type replaces it.
        Latest[type] = message;
        Broadcast(message);
        // One sender per message type, created on first use and dropped when a new document starts
        // loading.
        if (!senders.TryGetValue(type, out Rhino.SnapshotSender? sender))
        {
            senders[type] = sender = new Rhino.SnapshotSender(
                script => web.ExecuteScriptAsync(script),
                ReportError,
                action => Eto.Forms.Application.Instance.AsyncInvoke(action));
        }
        // The page script does nothing if window.brirevik is not defined yet, instead of raising a
        // script error.
        sender.Send($"window.brirevik && window.brirevik.receive({JsonSerializer.Serialize(type)}, {json});");
    }

    internal void Receive(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A missing "type", or one that is not a string or null, throws and is reported as a
            // malformed message below; a JSON null type becomes "".
            string type = root.GetProperty("type").GetString() ?? "";
            // Clone, because the document is disposed when this method returns while a handler may
            // keep the payload. With no "payload" property it is the default element, whose kind
            // is Undefined.
            JsonElement payload = root.TryGetProperty("payload", out JsonElement value) ? value.Clone() : default;
            // Page errors and environment reports are logged; the rest
            // belong to the plugin's code.
            if (type == "brirevik.error")
            {
                Log("page error " + payload.ToString());
            }
            else if (type == "brirevik.env")
            {
                Log("page env " + payload.GetRawText());
            }
            else
            {
                View?.Dispatch(type, payload);
            }
        }
        catch (Exception ex)
        {
            global::Rhino.RhinoApp.WriteLine($"brireVik extension window {Title}: ignored a malformed message ({ex.Message}).");
            Log("malformed message " + ex.Message);
        }
    }

    private void ReportError(Exception ex)
    {
        Log("delivery failed " + ex.Message);
        // Every failure goes to the log, but the command line shows only the first one for this
        // window.
        if (reportedError)
        {
            return;
        }
        reportedError = true;
        global::Rhino.RhinoApp.WriteLine($"brireVik extension window {Title}: delivery failed: {ex.Message}");
    }
}
