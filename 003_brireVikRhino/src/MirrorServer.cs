/*
 * Runs a small HTTP server on localhost that lets a browser view and drive the brireVik panel and
 * the open Extension windows. Start takes the first free port in a range, makes a random path
 * token and starts an accept loop, which hands each request to Serve. Serve checks the Host
 * header, the token and the Origin before routing to the index page, the window list, the panel
 * routes or an Extension's files. Panel state comes in through PublishPanel and is returned by the
 * state route, and actions posted by the page go to the handler set by AttachPanel on the Rhino UI
 * thread. Extension windows sit in a dictionary filled by Register and Unregister. Each browser
 * page that opens a window's event route gets its own channel in that window's MirrorClients,
 * which is read out as server-sent events until Stop clears the clients.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using brireVik.Agents;
using brireVik.Core;
using brireVik.Extensions;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace brireVik.Rhino;

/// <summary>
/// Serves a browser mirror of the brireVik panel and of the open Extension windows on the
/// loopback address. Every URL carries a random token. Actions the browser sends are passed
/// to the same handlers the native WebView uses, on the Rhino thread.
/// </summary>
internal static class MirrorServer
{
    /// <summary>
    /// Start tries this port and the 19 after it, so ports 5170 through 5189.
    /// </summary>
    const int FirstPort = 5170;

    /// <summary>
    /// Null while stopped. Running and the Stream loop both test it.
    /// </summary>
    static HttpListener? listener;
    static int port;
    /// <summary>
    /// Made fresh on each Start as 32 lowercase hex characters from 16 random bytes, so a URL from
    /// an earlier run gets 403.
    /// </summary>
    static string token = "";
    /// <summary>
    /// Keyed by folder name plus "/" plus window name, compared case-insensitively, so a later
    /// Register with the same key replaces the earlier entry.
    /// </summary>
    static readonly ConcurrentDictionary<string, ExtensionWindow> windows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Raw JSON text that the state route puts into its reply without parsing it. It is volatile
    /// because the panel writes it while request tasks on other threads read it.
    /// </summary>
    static volatile string? panelSnapshot;
    static Action<string>? panelHandler;

    public static bool Running => listener is not null;

    public static string Url => $"http://localhost:{port}/{token}/";

    /// <summary>
    /// Returns true at once if the server is already running, and returns false only when none of
    /// the 20 ports could be started.
    /// </summary>
    public static bool Start()
    {
        if (listener is not null) return true;
        token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        for (var current = FirstPort; current < FirstPort + 20; current++)
        {
            var next = new HttpListener();
            next.Prefixes.Add($"http://localhost:{current}/");

            try
            {
                next.Start();
            }
            catch (HttpListenerException)
            {
                // A port that is taken throws here, so the failed listener is closed and the next
                // port is tried.
                next.Close();
                continue;
            }

            listener = next;
            port = current;
            // The accept loop gets this listener rather than the field, so it stops when this
            // listener closes even if a later Start has put a new one in place.
            _ = Task.Run(() => Accept(next));
            HostLog.Write($"mirror listening on port {port}");
            return true;
        }

        return false;
    }

    public static void Stop()
    {
        // The field is cleared before closing, so Running turns false and every Stream loop ends
        // at its next pass.
        var old = listener;
        listener = null;
        if (old is null) return;

        try
        {
            old.Close();
        }
        catch (ObjectDisposedException)
        {
        }

        // Only the mirror clients are dropped; the windows stay registered, so a later Start can
        // serve them again.
        foreach (var window in windows.Values)
            window.MirrorClients.Clear();

        HostLog.Write("mirror stopped");
    }

    /// <summary>Publish the current panel state for the page.</summary>
    public static void PublishPanel(string snapshot) => panelSnapshot = snapshot;

    /// <summary>
    /// With a null handler the state route reports the panel as disconnected and posted actions do
    /// nothing.
    /// </summary>
    public static void AttachPanel(Action<string>? handler) => panelHandler = handler;

    /// <summary>Called by an Extension window as it opens.</summary>
    public static void Register(ExtensionWindow window) => windows[Key(window)] = window;

    /// <summary>Called by an Extension window as it closes; tells its mirror pages that it is gone.</summary>
    public static void Unregister(ExtensionWindow window)
    {
        // The entry is removed only while it still holds this window, so closing an older window
        // does not drop a newer one registered under the same key, such as Tools/Main.
        if (windows.TryGetValue(Key(window), out var current) && ReferenceEquals(current, window))
            windows.TryRemove(Key(window), out _);

        // Sent whether or not the entry was removed.
        window.Broadcast("{\"type\":\"brirevik.closed\"}");
    }

    /// <summary>A window is known by the name of its Extension folder and its own name.</summary>
    static string Key(ExtensionWindow window) =>
        Path.GetFileName(window.Folder) + "/" + window.Name;

    /// <summary>
    /// The mirror address of a window's page, or null when the page is a web address
    /// that the mirror does not serve.
    /// </summary>
    public static string? PageUrl(ExtensionWindow window) =>
        window.Page.Contains("://", StringComparison.Ordinal)
            ? null
            : $"/{token}/ext/{Uri.EscapeDataString(Path.GetFileName(window.Folder))}/{string.Join('/', Path.GetRelativePath(window.Folder, Path.GetFullPath(window.Page, window.Folder)).Replace('\\', '/').Split('/').Select(Uri.EscapeDataString))}?brirevik-window={Uri.EscapeDataString(window.Name)}";

    /// <summary>
    /// Each request is served on its own task, so a long-lived event stream does not hold up
    /// further accepts. Any failure of GetContextAsync, such as the listener closing, ends the
    /// loop.
    /// </summary>
    static async Task Accept(HttpListener server)
    {
        while (server.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await server.GetContextAsync();
            }
            catch (Exception)
            {
                break;
            }

            _ = Task.Run(() => Serve(context));
        }
    }

    static async Task Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        try
        {
            var host = request.Headers["Host"];
            var origin = request.Headers["Origin"];
            var prefix = $"localhost:{port}";
            // Empty segments are dropped, so /token and /token/ both leave rest empty and reach
            // the index page.
            var route = request.Url!.AbsolutePath
                .Split('/', StringSplitOptions.RemoveEmptyEntries);

            // Every URL carries the token, and only the loopback host is answered; the
            // Origin check rejects requests from pages of other sites.
            if (host != prefix || route.Length == 0 || route[0] != token
                || origin is not null && origin != "http://" + host)
            {
                Send(response, 403, "text/plain", "Forbidden");
                return;
            }

            // Drops the token and unescapes each remaining segment; for /t/ext/My%20Tools/a.js,
            // rest is ext, My Tools, a.js.
            var rest = route.Skip(1).Select(Uri.UnescapeDataString).ToArray();
            switch (rest.FirstOrDefault())
            {
                case null:
                    Send(response, 200, "text/html", IndexPage);
                    break;
                case "windows":
                    Send(response, 200, "application/json", WindowList());
                    break;
                case "panel":
                    await ServePanel(request, response, rest);
                    break;
                case "ext":
                    await ServeExtension(request, response, rest);
                    break;
                default:
                    Send(response, 404, "text/plain", "Not found");
                    break;
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The browser closed the connection.
        }
        catch (Exception ex)
        {
            // Other exceptions, including malformed JSON and the size limit in ReadBody, are
            // logged and answered with 500. That send is guarded too, because the response may
            // already be closed.
            HostLog.Write("mirror request failed " + ex.Message);
            try
            {
                Send(response, 500, "text/plain", "Error");
            }
            catch (Exception)
            {
            }
        }
    }

    static async Task ServePanel(HttpListenerRequest request, HttpListenerResponse response, string[] route)
    {
        // rest[0] is panel, and the remaining segments join back into a path; /token/panel/ gives
        // an empty string and serves the embedded page.
        var file = string.Join('/', route.Skip(1));
        if (file is "" or "index.html")
        {
            // The panel's index page is the only file served from resources; any other path under
            // panel/ gets 404 unless it is one of the mirror routes.
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("brireVik.Frontend.index.html")!;
            using var reader = new StreamReader(stream);
            Send(response, 200, "text/html", reader.ReadToEnd());
            return;
        }

        switch (file)
        {
            case "__brirevik/mirror/state":
                // The last snapshot the panel published; the page sees the panel as
                // disconnected until one exists and a handler is attached.
                var snapshot = panelSnapshot;
                Send(
                    response,
                    200,
                    "application/json",
                    snapshot is null || panelHandler is null
                        ? "{\"connected\":false}"
                        : "{\"connected\":true,\"snapshot\":" + snapshot + "}");
                break;
            // A GET on this route falls through to default and gets 404.
            case "__brirevik/mirror/action" when request.HttpMethod == "POST":
                var json = await ReadBody(request);
                // The document is parsed only to check it; the handler later receives the original
                // text.
                using (var document = JsonDocument.Parse(json))
                {
                    // A body that is not an object, has no string action property, or names the
                    // action ready is refused with 400.
                    if (document.RootElement.ValueKind != JsonValueKind.Object
                        || !document.RootElement.TryGetProperty("action", out var action)
                        || action.ValueKind != JsonValueKind.String
                        || action.GetString() == "ready")
                    {
                        Send(response, 400, "text/plain", "Invalid action");
                        // This break leaves the switch from inside the using block, so the
                        // document is disposed and the handler is never queued.
                        break;
                    }
                }

                // The action is processed exactly like one that arrived through the
                // native bridge, on the Rhino thread.
                RhinoApp.InvokeOnUiThread(() => panelHandler?.Invoke(json));
                Send(response, 200, "application/json", "{\"ok\":true}");
                break;
            default:
                Send(response, 404, "text/plain", "Not found");
                break;
        }
    }

    static async Task ServeExtension(
        HttpListenerRequest request, HttpListenerResponse response, string[] route)
    {
        // rest must hold ext and the Extension folder name; /token/ext alone gets 404.
        if (route.Length < 2)
        {
            Send(response, 404, "text/plain", "Not found");
            return;
        }

        // The segments after the folder name form the file path inside the Extension.
        var file = string.Join('/', route.Skip(2));

        // The event channel of one window: GET streams its messages, POST sends one to it.
        if (file == "__brirevik/window")
        {
            // Builds the same folder/window key that Register uses, taking the window name from
            // the window query value.
            if (!windows.TryGetValue(route[1] + "/" + request.QueryString["window"], out var window))
            {
                Send(response, 404, "text/plain", "The window is closed");
                return;
            }

            if (request.HttpMethod == "POST")
            {
                var json = await ReadBody(request);
                // The window receives the message like one sent by its own page.
                RhinoApp.InvokeOnUiThread(() => window.Receive(json));
                Send(response, 200, "application/json", "{\"ok\":true}");
            }
            else
            {
                await Stream(response, window);
            }

            return;
        }

        // Any open window of that Extension supplies the folder, so its files are served only
        // while at least one of its windows is open.
        var folder = windows.Values
            .FirstOrDefault(window => Path.GetFileName(window.Folder)
                .Equals(route[1], StringComparison.OrdinalIgnoreCase))?.Folder;
        if (folder is null)
        {
            Send(response, 404, "text/plain", "No open window of this Extension");
            return;
        }

        // The runtime script always comes from the template shipped with the core.
        if (Path.GetFileName(file) == "brirevik.js")
        {
            // A file named brirevik.js at any depth is answered from the core's embedded template,
            // not from the Extension folder.
            using var stream = typeof(ExtensionRepositoryTemplate).Assembly.GetManifestResourceStream(
                "brireVik.Core.ExtensionTemplate.MyExtension.brirevik.js")!;
            using var reader = new StreamReader(stream);
            Send(response, 200, "text/javascript", reader.ReadToEnd());
            return;
        }

        // GetFullPath folds any .. segments, and the prefix test then requires the result to lie
        // below the folder. For folder C:\Ext\Tools and file ../Other/a.js the path becomes
        // C:\Ext\Other\a.js, which fails and gets 404.
        var path = Path.GetFullPath(Path.Combine(folder, file));
        if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
        {
            Send(response, 404, "text/plain", "Not found");
            return;
        }

        // Files are copied as a stream rather than sent through Send; the length comes from the
        // file and the type from its extension.
        response.StatusCode = 200;
        response.ContentType = ContentType(path);
        response.Headers["Cache-Control"] = "no-store";
        await using (var source = File.OpenRead(path))
        {
            response.ContentLength64 = source.Length;
            await source.CopyToAsync(response.OutputStream);
        }
        response.Close();
    }

    /// <summary>
    /// Keeps the response open as a server-sent event stream. It ends when a write fails, when the
    /// channel completes, or when the mirror stops.
    /// </summary>
    static async Task Stream(HttpListenerResponse response, ExtensionWindow window)
    {
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.Headers["Cache-Control"] = "no-store";
        response.SendChunked = true;
        var stream = response.OutputStream;

        // Each connected page gets its own channel among the window's mirror clients.
        var channel = Channel.CreateUnbounded<string>();
        // A fresh object is the key, so every page has its own entry, even for the same window.
        var client = new object();
        window.MirrorClients[client] = channel.Writer;

        try
        {
            // The window's latest messages are queued before any new ones.
            foreach (var message in window.Latest.Values)
                channel.Writer.TryWrite(message);

            // Heartbeat: a write at least every 15 seconds also discovers a page that
            // stopped reading, and its channel is removed below.
            while (listener is not null)
            {
                // Each wait gets a new 15-second token. If no message arrives in time, a line
                // starting with a colon is written; EventSource treats such a line as a comment,
                // not an event.
                using var heartbeat = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                string frame;
                try
                {
                    frame = "data: " + await channel.Reader.ReadAsync(heartbeat.Token) + "\n\n";
                }
                catch (OperationCanceledException)
                {
                    frame = ": keep-alive\n\n";
                }
                catch (ChannelClosedException)
                {
                    // A completed channel ends the stream; the finally block still removes the
                    // client.
                    return;
                }

                var bytes = Encoding.UTF8.GetBytes(frame);
                // Writing to a page that has gone away throws, which leaves the loop; Serve treats
                // the HttpListenerException or IOException as a closed connection.
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
            }
        }
        finally
        {
            // Removing the entry stops messages from being queued for this page.
            window.MirrorClients.TryRemove(client, out _);
            try
            {
                response.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The list is sorted by folder name, then by window name. For folder ...\Tools, page
    /// pages\main.html and window Main, url is
    /// /&lt;token&gt;/ext/Tools/pages/main.html?brirevik-window=Main; url is null for a page given
    /// as a web address.
    /// </summary>
    static string WindowList() => JsonSerializer.Serialize(
        windows.Values.Select(window => new
        {
            extension = Path.GetFileName(window.Folder),
            title = window.Name,
            url = PageUrl(window),
        }).OrderBy(window => window.extension).ThenBy(window => window.title).ToArray());

    /// <summary>
    /// A body declared longer than 12,000,000 bytes is refused before reading, and Serve answers it
    /// with 500.
    /// </summary>
    static async Task<string> ReadBody(HttpListenerRequest request)
    {
        // Not an IOException, which is taken for a closed connection: the page gets an error response.
        if (request.ContentLength64 > 12_000_000) throw new InvalidDataException("Message too large");
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// Writes the whole body with its exact length and then closes the response, so each route
    /// calls it at most once and writes nothing afterward.
    /// </summary>
    static void Send(HttpListenerResponse response, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        // A type of text/plain goes out as text/plain; charset=utf-8.
        response.ContentType = type + "; charset=utf-8";
        response.Headers["Cache-Control"] = "no-store";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    /// <summary>
    /// Maps the extension case-insensitively, so .PNG and .png both give image/png; an unknown
    /// extension gives application/octet-stream.
    /// </summary>
    static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".mjs" or ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".wasm" => "application/wasm",
        ".wgsl" or ".txt" => "text/plain; charset=utf-8",
        ".glb" => "model/gltf-binary",
        ".gltf" => "model/gltf+json",
        ".woff2" => "font/woff2",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// UseShellExecute hands the URL to the default browser. Url is usable only after Start has set
    /// the port and the token.
    /// </summary>
    public static void OpenInBrowser() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Url)
        {
            UseShellExecute = true,
        });

    /// <summary>
    /// The page polls the windows route every 2 seconds. Its relative links resolve under
    /// /&lt;token&gt;/ because Url ends in a slash. Entries without a url are shown as plain text
    /// rather than links.
    /// </summary>
    const string IndexPage = """
        <!doctype html>
        <html>
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>brireVik Mirror</title>
        <style>
          :root { color-scheme: dark; }
          body { margin: 0; background: #16181d; color: #c9ccd3; font: 14px system-ui, sans-serif; }
          main { max-width: 640px; margin: 0 auto; padding: 32px 16px; }
          h1 { font-size: 18px; margin: 0 0 4px; } p { color: #8a8f99; margin: 0 0 24px; }
          h2 { font-size: 12px; text-transform: uppercase; letter-spacing: .05em; color: #8a8f99; margin: 24px 0 8px; }
          a { display: block; padding: 10px 12px; border: 1px solid #2c3039; border-radius: 6px; margin-bottom: 6px; color: inherit; text-decoration: none; }
          a:hover { background: #22252c; } small { color: #8a8f99; margin-left: 8px; } .none { color: #8a8f99; }
        </style>
        </head>
        <body>
        <main>
          <h1>brireVik Mirror</h1>
          <p>The live brireVik panel and Extension windows of this Rhino. Changes here act in Rhino.</p>
          <h2>Panel</h2>
          <a href="panel/?mirror=1" target="_blank">brireVik panel</a>
          <h2>Extension windows</h2>
          <div id="windows" class="none">No Extension window is open.</div>
        </main>
        <script>
        const list = document.getElementById('windows');
        async function refresh() {
          try {
            const response = await fetch('windows', { cache: 'no-store' });
            if (!response.ok) { list.textContent = `Rhino could not list the windows (${response.status}); see brirevik-agent.log.`; return; }
            const windows = await response.json();
            list.className = windows.length ? '' : 'none';
            list.replaceChildren(...(windows.length ? windows.map(w => {
              const a = document.createElement(w.url ? 'a' : 'div');
              if (w.url) { a.href = w.url; a.target = '_blank'; }
              a.textContent = w.title;
              const small = document.createElement('small');
              small.textContent = w.extension + (w.url ? '' : ' · web page, open it in Rhino');
              a.append(small);
              return a;
            }) : [document.createTextNode('No Extension window is open.')]));
          } catch { list.textContent = 'Rhino is not reachable. Run RhinoDockMirror again.'; }
        }
        refresh();
        setInterval(refresh, 2000);
        </script>
        </body>
        </html>
        """;
}
