// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
// The document's object table (add, find, select, replace, delete, with undo and events) and its views.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    readonly RhinoDoc document;
    readonly List<RhinoObject> objects = [];
    internal ObjectTable(RhinoDoc document) => this.document = document;

    public int Count => objects.Count;

    /// <summary>Adds a copy of the geometry; returns its new id, or Guid.Empty for nothing to add.</summary>
    public Guid Add(GeometryBase? geometry, ObjectAttributes? attributes = null)
    {
        if (geometry is null) return Guid.Empty;
        var added = new RhinoObject(document, Guid.NewGuid(), geometry.Duplicate(), attributes?.Duplicate() ?? new());
        objects.Add(added);
        document.Record(() => Remove(added));
        document.Added(added);
        return added.Id;
    }
    public Guid AddPoint(Point3d point) => point.IsValid ? Add(new Point(point)) : Guid.Empty;
    public Guid AddPoint(double x, double y, double z) => AddPoint(new Point3d(x, y, z));
    public Guid AddPointCloud(IEnumerable<Point3d> points) => Add(new PointCloud(points));
    public Guid AddLine(Line line) => line.Length > 0 ? Add(new LineCurve(line)) : Guid.Empty;
    public Guid AddLine(Point3d from, Point3d to) => AddLine(new Line(from, to));
    public Guid AddPolyline(IEnumerable<Point3d> points) => points.Count() >= 2 ? Add(new PolylineCurve(points)) : Guid.Empty;
    public Guid AddCurve(Curve curve) => Add(curve);
    public Guid AddSurface(Surface surface) => Add(surface);
    public Guid AddExtrusion(Extrusion extrusion) => Add(extrusion);
    public Guid AddBrep(Brep brep) => brep.Faces.Count > 0 ? Add(brep) : Guid.Empty;
    public Guid AddMesh(Mesh mesh) => mesh.Vertices.Count > 0 ? Add(mesh) : Guid.Empty;
    public Guid AddSubD(SubD subd) => subd.Faces.Count > 0 ? Add(subd) : Guid.Empty;
    public Guid AddTextDot(TextDot dot) => Add(dot);
    public Guid AddTextDot(string text, Point3d location) => Add(new TextDot(text, location));

    public RhinoObject? FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);

    public bool Select(Guid objectId) => Select(objectId, true, true, true);
    public bool Select(Guid objectId, bool select) => Select(objectId, select, true, true);
    public bool Select(Guid objectId, bool select, bool syncHighlight, bool persistentSelect)
    {
        if (FindId(objectId) is not { } obj) return false;
        obj.Select(select, syncHighlight, persistentSelect);
        return true;
    }
    /// <summary>Unselects every object and part; returns how many objects were selected.</summary>
    public int UnselectAll()
    {
        var count = 0;
        foreach (var obj in objects) if (obj.IsSelected(true) != 0) { obj.Select(false); count++; }
        return count;
    }
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
        objects.Where(o => o.IsSelected(false) != 0 && (includeLights || o.ObjectType != ObjectType.Light)).ToArray();

    /// <summary>The objects of the filter's kinds. The stand-in's objects are all normal: none is locked or hidden.</summary>
    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => objects.Where(o =>
        settings.NormalObjects && (settings.ObjectTypeFilter & o.ObjectType) != 0 &&
        (settings.IncludeLights || o.ObjectType != ObjectType.Light)).ToArray();
    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });

    /// <summary>Replaces an object's geometry with a copy of the given one; the object keeps its id.</summary>
    public bool Replace(Guid objectId, GeometryBase geometry)
    {
        if (FindId(objectId) is not { } old) return false;
        var replacement = new RhinoObject(document, old.Id, geometry.Duplicate(), old.Attributes);
        Swap(old, replacement);
        document.Record(() => Swap(replacement, old));
        return true;
    }
    public bool Replace(ObjRef objref, GeometryBase geometry) => Replace(objref.ObjectId, geometry);
    void Swap(RhinoObject old, RhinoObject replacement)
    {
        objects[objects.IndexOf(old)] = replacement;
        old.IsDeleted = true; replacement.IsDeleted = false;
        document.Replaced(old, replacement);
    }

    public bool Delete(Guid objectId, bool quiet) => FindId(objectId) is { } obj && Delete(obj, quiet);
    public bool Delete(RhinoObject obj, bool quiet)
    {
        if (!Remove(obj)) return false;
        document.Record(() => Restore(obj));
        return true;
    }
    public bool Delete(ObjRef objref, bool quiet) => Delete(objref.ObjectId, quiet);
    bool Remove(RhinoObject obj)
    {
        if (!objects.Remove(obj)) return false;
        obj.IsDeleted = true;
        obj.Select(false);
        document.Deleted(obj);
        return true;
    }
    void Restore(RhinoObject obj)
    {
        obj.IsDeleted = false;
        objects.Add(obj);
        document.Undeleted(obj);
    }

    public IEnumerator<RhinoObject> GetEnumerator() => objects.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The document's one view. A redraw runs the enabled conduits against a pipeline that records what
/// they draw; a renderer is not stood in, so the command line gets a one-line summary when it changes.</summary>
public sealed class ViewTable
{
    readonly RhinoDoc document;
    string? lastSummary;
    internal ViewTable(RhinoDoc document) => this.document = document;
    /// <summary>What the last redraw drew.</summary>
    public DisplayPipeline? LastDrawn { get; private set; }
    public int RedrawCount { get; private set; }
    public bool RedrawEnabled { get; set; } = true;

    public void Redraw()
    {
        if (!RedrawEnabled) return;
        LastDrawn = DisplayConduit.DrawFrame(document);
        RedrawCount++;
        var summary = LastDrawn.Summary();
        if (summary != lastSummary) RhinoApp.WriteLine(summary);
        lastSummary = summary;
    }
}
