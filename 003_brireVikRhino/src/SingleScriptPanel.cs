/*
 * Presents the brireVik session as a web page and sends the page's actions back into the host.
 * Every change ends in Publish, which serializes one anonymous snapshot and hands the same JSON to
 * the browser mirror, to the development mirror when one is running, and to the embedded page as a
 * script call. The page's messages are moved onto Rhino's UI thread before Handle runs, and the
 * mirrors hand their actions to the same Handle. Handle dispatches on the "action" field to
 * SingleScriptHost, to ExtensionHost or, for names starting with "agent", to HandleAgent. After a
 * success it publishes a fresh snapshot; after a failure ShowError publishes instead. The error,
 * message and picture fields are panel-local state that every snapshot carries.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using brireVik.Core;

namespace brireVik.Rhino;

/// <summary>
/// The brireVik dock panel: a WebView on the embedded panel page. It draws what
/// <see cref="SingleScriptHost"/> exposes as one JSON snapshot, sent to the page, the browser
/// mirror and the development mirror alike, and takes the page's actions from all three.
/// </summary>
[Guid("3B0C5D52-6C1F-4E4B-9A59-2E8D7F7C1A10")]
public sealed class SingleScriptPanel : Panel, IPanel
{
    // Named literals let an output that is no finite number (1 / 0) be shown instead of failing every snapshot.
    static readonly JsonSerializerOptions SnapshotJson = new(JsonSerializerOptions.Web)
    { NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals };
    readonly WebView web = new();
    /// <summary>
    /// Built with three delegates: one runs a script in the WebView, one logs a delivery failure to
    /// HostLog, and one queues work on the Eto application.
    /// </summary>
    readonly SnapshotSender sender;
    /// <summary>
    /// Null while no development mirror runs; MirrorActive and the snapshot's devMirror flag both
    /// read this field.
    /// </summary>
    DevMirrorClient? devMirror;
    /// <summary>
    /// At most one of these is set: ShowError sets error and clears message, and ShowMessage does
    /// the reverse. RefreshSession clears both, and Handle clears error on any action other than
    /// "ready".
    /// </summary>
    string? error, message;
    /// <summary>
    /// Set only by the agentPicture action; it stays in every later snapshot until another
    /// agentPicture replaces it.
    /// </summary>
    object? picture;

    public SingleScriptPanel()
    {
        Content = web;
        sender = new SnapshotSender(script => web.ExecuteScriptAsync(script),
            e => HostLog.Write("panel delivery failed " + e.Message), action => Application.Instance.AsyncInvoke(action));
        web.MessageReceived += (_, e) =>
        {
            string json = e.Message;
            // The text is copied into a local first, and Handle is queued through
            // InvokeOnUiThread, so host, session and document calls run on Rhino's UI thread.
            RhinoApp.InvokeOnUiThread(new Action(() => Handle(json)));
        };
        // The panel page is compiled into this assembly as a manifest resource and loaded as a
        // string, with no base address.
        using var page = typeof(SingleScriptPanel).Assembly.GetManifestResourceStream("brireVik.Frontend.index.html")!;
        web.LoadHtml(new StreamReader(page).ReadToEnd());
        // Registering Handle with MirrorServer makes browser-mirror actions go through the same
        // dispatch and error handling as the page's own actions.
        MirrorServer.AttachPanel(Handle);
        SingleScriptHost.Current.Attach(this);
    }

    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        // Shown again after closing: the host and the browser mirror both take this panel back.
        if (!SingleScriptHost.Current.IsAttached(this)) { SingleScriptHost.Current.Attach(this); MirrorServer.AttachPanel(Handle); }
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }

    /// <summary>
    /// Closing undoes the constructor's registrations and also stops the development mirror.
    /// PanelShown later re-attaches to the host and MirrorServer, but the development mirror comes
    /// back only through StartMirror.
    /// </summary>
    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
        SingleScriptHost.Current.Detach(this);
        StopMirror();
        MirrorServer.AttachPanel(null);
    }

    public bool MirrorActive => devMirror is not null;

    public void StartMirror(int port)
    {
        // Stopping first means a second start never leaves the earlier client running beside the
        // new one.
        StopMirror();
        devMirror = new DevMirrorClient(port, Handle);
        // Publishing at once gives the new mirror the current state without waiting for the next
        // change.
        Publish();
    }

    public void StopMirror()
    {
        devMirror?.Dispose();
        devMirror = null;
    }

    public void RefreshSession()
    {
        error = message = null;
        Publish();
    }

    public void RefreshResult() => Publish();

    public void ShowError(string text)
    {
        (error, message) = (text, null);
        RhinoApp.WriteLine("brireVik: " + text);
        Publish();
    }

    public void ShowMessage(string text)
    {
        (error, message) = (null, text);
        RhinoApp.WriteLine("brireVik: " + text);
        Publish();
    }

    void Publish()
    {
        // Serialization uses SnapshotJson, so an output such as 1 / 0 becomes a named literal like
        // "Infinity" and the serializer does not throw.
        string json = JsonSerializer.Serialize(Snapshot(), SnapshotJson);
        MirrorServer.PublishPanel(json);
        devMirror?.Publish(json);
        // The guard skips the call while the page has not yet defined window.brirevikSnapshot; the
        // page can later send "ready", which publishes without changing anything.
        sender.Send($"window.brirevikSnapshot && window.brirevikSnapshot({json});");
    }

    object Snapshot()
    {
        // Every field is read fresh from the current host, session and result, so each snapshot is
        // complete and a reader never has to merge it with an earlier one.
        var host = SingleScriptHost.Current;
        var session = host.Session;
        var result = session.Result;
        return new
        {
            repository = session.Repository,
            scripts = session.Scripts.Select(s => new { entry = s.EntryFile, name = s.Name, category = s.Category, description = s.Description, solver = s.IsSolver }).ToArray(),
            selected = session.Selected?.EntryFile,
            ports = (session.Selected?.Ports ?? []).Select(p =>
            {
                // Only outputs ask the host for a family. An input gets its family from its
                // declared element type in the style lookup below.
                string? family = p.IsOutput ? host.OutputFamily(p.Name) : null;
                // An input's preview is styled by its declared family, as RebuildPreview draws it.
                var style = host.ResolvedStyle(p.Name, p.IsOutput ? family : GeometryVocabulary.FamilyOf(PortTypeName.Element(p.TypeName)), !p.IsOutput);
                // Null when the host has no range for this name, and then the snapshot sends range
                // as null.
                var range = host.NumericRanges.GetValueOrDefault(p.Name);
                return new
                {
                    name = p.Name,
                    type = PortTypeName.Element(p.TypeName),
                    access = p.Access.ToString(),
                    output = p.IsOutput,
                    optional = p.IsOptional,
                    defaultValue = p.DefaultValue,
                    tooltip = p.Tooltip,
                    enumValues = p.EnumValues,
                    kind = p.IsOutput ? "output" : SingleScriptHost.PortKind(p),
                    value = Shown((p.IsOutput ? session.Outputs : session.Inputs).GetValueOrDefault(p.Name)),
                    range = range is null ? null : new { min = range.Min, max = range.Max, step = range.Step },
                    booleanStyle = host.BooleanStyles.GetValueOrDefault(p.Name),
                    picked = host.Picked(p.Name),
                    family,
                    style = new { color = style.Color, @explicit = style.Explicit, weight = style.Weight, size = style.Size, shading = style.Shading },
                    canBake = p.IsOutput && host.CanBake(p.Name),
                    canPreview = p.IsOutput && host.CanPreview(p.Name),
                    previewVisible = host.PreviewVisible(p.Name),
                };
            }).ToArray(),
            result = new { status = result.Status, elapsedMs = result.ElapsedMs, error = result.Error, log = result.Log, info = result.StatusLine },
            dirty = session.Dirty,
            current = session.HasCurrentOutputs,
            auto = host.Auto,
            running = host.Running,
            revision = host.Revision,
            solve = host.Solve,
            activePick = host.ActivePick,
            historicalRun = host.HistoricalRun,
            restoreNotice = host.RestoreNotice,
            error,
            message,
            mirror = MirrorServer.Running ? MirrorServer.Url : null,
            devMirror = MirrorActive,
            agent = AgentHost.Current.Snapshot(),
            picture,
            extensions = brireVik.Extensions.ExtensionHost.Current.Snapshot(),
        };
    }

    /// <summary>A value the page can show: scalars, colors and lists of them; geometry is described.</summary>
    static object? Shown(object? value) => value switch
    {
        null or string or bool or int or double => value,
        System.Drawing.Color color => ColorText.Format(color),
        System.Collections.IEnumerable items and not global::Rhino.Geometry.Polyline => items.Cast<object?>().Take(200).Select(Shown).ToArray(),
        _ => GeometryVocabulary.Describe(value),
    };

    /// <summary>One action of the page, the mirror or the development mirror:
    /// <c>{"action": ..., ...}</c>; "ready" only asks for a snapshot.</summary>
    internal void Handle(string json)
    {
        var host = SingleScriptHost.Current;
        var extensions = brireVik.Extensions.ExtensionHost.Current;
        try
        {
            // The using disposes the document when Handle returns. The local functions read from
            // it, so they are valid only inside this try.
            using var document = JsonDocument.Parse(json);
            var a = document.RootElement;
            string Text(string name) => a.GetProperty(name).GetString() ?? throw new ArgumentException(name + " is missing.");
            bool Flag(string name) => a.GetProperty(name).GetBoolean();
            // Gives null both when the property is missing and when it is not a number. A
            // non-integer number such as 2.5 makes GetInt32 throw FormatException, which the catch
            // below turns into a panel error.
            int? Number(string name) => a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
            // An action clears the last one's error; one that fails shows its own.
            string action = Text("action");
            // "ready" keeps the shown error, so a page reload does not hide a failure that is
            // still on screen.
            if (action != "ready") error = null;
            switch (action)
            {
                case "ready": break;
                case "open": host.Open(Text("path")); break;
                case "new": host.New(Text("path")); break;
                case "select": host.Select(Text("entry")); break;
                // The port is looked up first because its declared type decides how the JSON value
                // is read. A name that is not an input of the selected Script throws
                // ArgumentException.
                case "setInput": host.SetInput(Text("name"), InputValue(Port(Text("name")), a.GetProperty("value"))); break;
                case "run": host.Run(); break;
                case "auto": host.SetAuto(Flag("enabled")); break;
                case "pulse": host.Pulse(Text("name")); break;
                case "play": host.Play(); break;
                case "pause": host.Pause(); break;
                case "step": host.Step(); break;
                case "reset": host.ResetSolve(); break;
                case "frameRate": host.SetFrameRate(a.GetProperty("rate").GetDouble()); break;
                case "range":
                    // A message without "min" clears the range by passing null. When "min" is
                    // present, "max" and "step" are required too, and a missing one throws
                    // KeyNotFoundException.
                    host.SetRange(Text("name"), a.TryGetProperty("min", out var min)
                        ? new NumericRange(min.GetDouble(), a.GetProperty("max").GetDouble(), a.GetProperty("step").GetDouble()) : null);
                    break;
                case "booleanStyle": host.SetBooleanStyle(Text("name"), Text("style")); break;
                case "previewVisible": host.SetPreviewVisible(Text("name"), Flag("visible")); break;
                case "previewStyle":
                    // A missing "color" becomes null, and so does any of weight, size or shading
                    // that is missing or not a number.
                    host.SetPreviewStyle(Text("name"), new PreviewStyle(a.TryGetProperty("color", out var c) ? c.GetString() : null,
                        Number("weight"), Number("size"), Number("shading")));
                    break;
                case "bake": host.Bake(a.GetProperty("names").EnumerateArray().Select(n => n.GetString()!).ToArray()); break;
                case "export": host.ExportWorkspace(Text("path")); break;
                // A missing index reaches the host as -1.
                case "pick": host.Pick(Text("name"), Text("mode"), Number("index") ?? -1); break;
                case "cancelPick": host.CancelPick(); break;
                // Both indices are required: a missing one makes .Value throw
                // InvalidOperationException, which the catch turns into a panel error.
                case "reorder": host.ReorderPicked(Text("name"), Number("from")!.Value, Number("to")!.Value); break;
                case "selectPicked": host.SelectPicked(Text("name"), Number("index")); break;
                case "elementVisible": host.SetElementVisible(Text("name"), Number("index")!.Value, Flag("visible")); break;
                // This guard comes after every fixed name and catches any remaining action that
                // starts with "agent", including unknown ones, which HandleAgent rejects.
                case var agentAction when agentAction.StartsWith("agent", StringComparison.Ordinal): HandleAgent(agentAction, a); break;
                case "extOpen": extensions.OpenRepository(Text("path")); break;
                case "extNew": extensions.NewRepository(Text("path")); break;
                case "extNewExtension": extensions.NewExtension(Text("name")); break;
                case "extEnable": extensions.SetEnabled(Text("name"), Flag("on")); break;
                case "extStartup": extensions.SetStartup(Text("name"), Flag("on")); break;
                case "extReload": extensions.Reload(Text("name")); break;
                case "extReveal": extensions.Reveal(a.TryGetProperty("name", out var n) ? n.GetString() : null); break;
                case "extEdit": extensions.Edit(Text("input")); break;
                // Returns at once because ShowError already publishes, so a second snapshot would
                // add nothing.
                default: ShowError("Unknown panel action: " + action); return;
            }
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException
                                      or ArgumentException or OverflowException or InvalidDataException or IOException)
        {
            // Only the listed exception types become panel errors; any other type leaves Handle
            // without a snapshot.
            ShowError("Panel action failed: " + e.Message);
            return;
        }
        // Reached only after an action succeeded, "ready" included.
        Publish();
    }

    /// <summary>The chat's actions; the agent works in the open Working Repo.</summary>
    void HandleAgent(string action, JsonElement a)
    {
        var agent = AgentHost.Current;
        var session = SingleScriptHost.Current.Session;
        // Every agent action needs an open Working Repo, even those such as agentCancel that do
        // not pass it on.
        string repository = session.Repository ?? throw new InvalidOperationException("Open a Working Repo before using the agent.");
        // Unlike Handle's Text, a JSON null here becomes an empty string, but a missing property
        // still throws KeyNotFoundException.
        string Text(string name) => a.GetProperty(name).GetString() ?? "";
        int Id() => a.GetProperty("id").GetInt32();
        // A missing array gives an empty one, and null entries become empty strings.
        string[] Strings(string name) => a.TryGetProperty(name, out var v) ? v.EnumerateArray().Select(e => e.GetString() ?? "").ToArray() : [];
        string? Optional(string name) => a.TryGetProperty(name, out var v) ? v.GetString() : null;
        switch (action)
        {
            case "agentConnect": agent.Connect(repository); break;
            case "agentSelect": agent.SelectAgent(repository, Text("id")); break;
            case "agentPrompt":
                // Each tag becomes a (tag, text) pair. An unknown tag throws before anything is
                // sent, so a prompt goes with all of its context or not at all.
                var context = Strings("context").Select(tag => (tag, tag switch
                {
                    "active-script" => ActiveScript(session),
                    "selection" => Selection(),
                    _ => throw new ArgumentException("Unknown context: " + tag),
                })).ToArray();
                // The page lists repo files by their repo-relative path; the harnesses take absolute paths.
                agent.Prompt(repository, Text("text"), context, Strings("files").Select(f => Path.GetFullPath(f, repository)).ToArray(), Strings("chips"),
                    a.TryGetProperty("steer", out var steer) && steer.GetBoolean());
                break;
            case "agentSteer": agent.SteerQueued(Id()); break;
            case "agentUnqueue": agent.Unqueue(Id()); break;
            case "agentCancel": agent.Cancel(); break;
            case "agentNew": agent.NewConversation(repository); break;
            case "agentLoad": agent.Load(repository, Text("id")); break;
            case "agentAnswer": agent.Answer(Text("choice")); break;
            // Clone is needed because the element belongs to the JsonDocument that Handle disposes
            // on return; the clone outlives it.
            case "agentQuestion": agent.AnswerQuestion(a.GetProperty("answers").Clone()); break;
            case "agentOption": agent.SetOption(Text("id"), Text("value")); break;
            case "agentMode": agent.SetMode(Text("value")); break;
            case "agentPath": agent.SetPath(Text("path")); break;
            case "agentFiles": agent.WantFiles(repository, a.GetProperty("wanted").GetBoolean()); break;
            case "agentAttach": agent.Attach(Text("name"), Optional("mimeType"), Optional("data"), Optional("path"), Optional("thumb")); break;
            case "agentAttachFile": agent.AttachFile(Text("path")); break;
            case "agentDetach": agent.Detach(Id()); break;
            case "agentKeep": agent.Keep(repository); break;
            case "agentRevert": agent.Revert(Text("path")); break;
            case "agentRestore": agent.Restore(Id()); break;
            case "agentUndoRewind": agent.UndoRewind(); break;
            case "agentFavorite": agent.Favorite(Text("value")); break;
            // The id is read twice from the same message, once for the snapshot and once to fetch
            // the picture.
            case "agentPicture": picture = new { id = Id(), data = agent.Picture(Id()) }; break;
            default: throw new ArgumentException("Unknown agent action: " + action);
        }
    }

    /// <summary>The <c>active-script</c> context block: the selected Script and its last result.</summary>
    static string ActiveScript(SingleScriptSession session)
    {
        // Sending this context with no Script selected fails the whole prompt through Handle's
        // catch.
        var selected = session.Selected ?? throw new InvalidOperationException("Select a Script to send it as context.");
        var result = session.Result;
        return $"Script: {selected.Name} ({selected.EntryFile})\nLast result: {result.Status}"
            + (string.IsNullOrEmpty(result.Error) ? "" : "\nError: " + result.Error);
    }

    /// <summary>The <c>selection</c> context block: what is selected in Rhino.</summary>
    static string Selection()
    {
        // With no active document the list is empty, so the "Nothing is selected" line is sent.
        var selected = RhinoDoc.ActiveDoc?.Objects.GetSelectedObjects(false, false).ToArray() ?? [];
        return selected.Length == 0 ? "Nothing is selected in Rhino."
            : string.Join("\n", selected.Select(o => $"{o.Id} {GeometryVocabulary.Describe(o.Geometry)}"));
    }

    /// <summary>
    /// Only inputs match, so an output with the same name is never returned here.
    /// </summary>
    static PortDescriptor Port(string name) =>
        SingleScriptHost.Current.Session.Selected?.Ports.FirstOrDefault(p => p.Name == name && !p.IsOutput)
        ?? throw new ArgumentException("The selected Script has no input named " + name + ".");

    /// <summary>A page value for an input the panel edits, read as its Workspace form would be.</summary>
    static object? InputValue(PortDescriptor port, JsonElement value)
    {
        // A JSON null comes back as null for any port type, before the type check below runs.
        if (value.ValueKind == JsonValueKind.Null) return null;
        string element = PortTypeName.Element(port.TypeName);
        // Only double, int, string, bool and color element types can be edited. Any other type
        // throws here, before any item is read.
        string kind = element switch
        {
            "System.Double" => "double",
            "System.Int32" => "int",
            "System.String" => "string",
            "System.Boolean" => "bool",
            _ when SingleScriptHost.IsColor(element) => "color",
            _ => throw new ArgumentException($"{port.Name} ({port.TypeName}) is not edited in the panel."),
        };
        // A color is stored as eight hex ARGB digits; for example, opaque red with ToArgb
        // 0xFFFF0000 becomes "FFFF0000". Numbers and booleans keep their raw JSON text, so 2.5
        // becomes "2.5" and true becomes "true", while a string item is taken as it stands.
        string Item(JsonElement item) => kind switch
        {
            "color" => (ColorText.Parse(item.GetString() ?? "") ?? throw new FormatException("Not a color: " + item))
                .ToArgb().ToString("X8"),
            "string" => item.GetString() ?? "",
            _ => item.ValueKind == JsonValueKind.String ? item.GetString()! : item.GetRawText(),
        };
        // An item port saves one value. A list port appends "[]" to the kind and saves each array
        // element with Item, so a non-array value makes EnumerateArray throw. The result of
        // Restore is what the host receives.
        return (port.Access == PortAccess.Item
            ? new SavedScalar(kind, Item(value))
            : new SavedScalar(kind + "[]", null) { Items = value.EnumerateArray().Select(Item).ToArray() }).Restore();
    }
}
