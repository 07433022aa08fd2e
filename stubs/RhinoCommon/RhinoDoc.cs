// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public sealed class RhinoDoc
{
    static uint lastSerial;
    static readonly List<RhinoDoc> open = [];
    readonly List<(uint Serial, string Description, List<Action> Undo)> undoRecords = [];
    (uint Serial, string Description, List<Action> Undo)? recording;

    RhinoDoc(string name)
    {
        Name = name;
        RuntimeSerialNumber = ++lastSerial;
        Objects = new(this);
        Views = new(this);
    }

    /// <summary>Opens a new, empty document and makes it the active one.</summary>
    public static RhinoDoc Create(string? modelTemplateFileName)
    {
        var doc = new RhinoDoc(modelTemplateFileName is null ? "Untitled" : Path.GetFileNameWithoutExtension(modelTemplateFileName));
        open.Add(doc);
        ActiveDoc = doc;
        return doc;
    }
    public static RhinoDoc? ActiveDoc { get; private set; }
    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber) => open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
    public static IReadOnlyList<RhinoDoc> OpenDocuments() => [.. open];

    public string Name { get; }
    public uint RuntimeSerialNumber { get; }
    public bool IsOpen => open.Contains(this);
    public ObjectTable Objects { get; }
    public ViewTable Views { get; }

    /// <summary>Closes the document: CloseDocument is raised, and its objects leave with it.</summary>
    public void Close()
    {
        if (!open.Remove(this)) return;
        CloseDocument?.Invoke(this, new(this));
        if (ActiveDoc == this) ActiveDoc = open.LastOrDefault();
    }

    /// <summary>Starts gathering the document's changes into one undoable step; 0 when a record is already open.</summary>
    public uint BeginUndoRecord(string description)
    {
        if (recording is not null) return 0;
        recording = (++lastSerial, description, []);
        return recording.Value.Serial;
    }
    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (recording is not { } record || record.Serial != undoRecordSerialNumber) return false;
        recording = null;
        if (record.Undo.Count > 0) undoRecords.Add(record);
        return true;
    }
    public string? UndoDescription => undoRecords.Count == 0 ? null : undoRecords[^1].Description;
    /// <summary>Reverses the last undo record's changes, latest first.</summary>
    public bool Undo()
    {
        if (recording is not null || undoRecords.Count == 0) return false;
        var record = undoRecords[^1];
        undoRecords.RemoveAt(undoRecords.Count - 1);
        for (var i = record.Undo.Count - 1; i >= 0; i--) record.Undo[i]();
        return true;
    }
    internal void Record(Action undo) => recording?.Undo.Add(undo);

    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
    public static event EventHandler<DocumentEventArgs>? CloseDocument;

    internal void Added(RhinoObject obj) => AddRhinoObject?.Invoke(this, new(obj));
    internal void Deleted(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new(obj));
    internal void Undeleted(RhinoObject obj) => UndeleteRhinoObject?.Invoke(this, new(obj));
    internal void Replaced(RhinoObject old, RhinoObject replacement) => ReplaceRhinoObject?.Invoke(this, new(this, old, replacement));
    /// <summary>Back to a Rhino with no documents and no subscribers, for the next host run in this process.</summary>
    internal static void Reset()
    {
        foreach (var doc in open.ToArray()) doc.Close();
        AddRhinoObject = DeleteRhinoObject = UndeleteRhinoObject = null;
        ReplaceRhinoObject = null;
        CloseDocument = null;
    }
}

public class DocumentEventArgs(RhinoDoc document) : EventArgs
{
    public RhinoDoc Document { get; } = document;
    public uint DocumentSerialNumber => Document.RuntimeSerialNumber;
}
