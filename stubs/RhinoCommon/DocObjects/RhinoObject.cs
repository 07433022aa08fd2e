// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
// Document objects: their kind filter, attributes, selection (whole and sub-object) and references to them.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
    None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100, Annotation = 0x200,
    InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000, Detail = 0x8000, Hatch = 0x10000,
    MorphControl = 0x20000, SubD = 0x40000, BrepLoop = 0x80000, BrepVertex = 0x100000, PolysrfFilter = 0x200000,
    EdgeFilter = 0x400000, PolyedgeFilter = 0x800000, MeshVertex = 0x1000000, MeshEdge = 0x2000000, MeshFace = 0x4000000,
    Cage = 0x8000000, Phantom = 0x10000000, ClipPlane = 0x20000000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF
}

public sealed class ObjectAttributes
{
    public string Name { get; set; } = "";
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    /// <summary>The color the object is drawn in: its own, as the stand-in has no layers.</summary>
    public Color DrawColor(RhinoDoc document) => ObjectColor;
}

public class RhinoObject
{
    int selected;
    readonly HashSet<ComponentIndex> selectedParts = [], highlightedParts = [];
    internal RhinoObject(RhinoDoc document, Guid id, GeometryBase geometry, ObjectAttributes attributes)
    { Document = document; Id = id; Geometry = geometry; Attributes = attributes; }

    public Guid Id { get; }
    public RhinoDoc? Document { get; internal set; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }
    public ObjectType ObjectType => Geometry.ObjectType;
    public bool IsDeleted { get; internal set; }

    /// <summary>0 when not selected; 1 when selected (or, with checkSubObjects, when a part is); 2 when selected persistently.</summary>
    public int IsSelected(bool checkSubObjects) => selected != 0 ? selected : checkSubObjects && selectedParts.Count > 0 ? 1 : 0;
    public int Select(bool on, bool syncHighlight = true, bool persistentSelect = true)
    {
        selected = on ? persistentSelect ? 2 : 1 : 0;
        if (!on) { selectedParts.Clear(); highlightedParts.Clear(); }
        return selected;
    }
    /// <summary>Selects or unselects a part this object's geometry has; returns the object's selection state after.</summary>
    public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight, bool persistentSelect)
    {
        if (!Geometry.HasComponent(componentIndex)) return IsSelected(true);
        if (select) selectedParts.Add(componentIndex); else selectedParts.Remove(componentIndex);
        if (syncHighlight) HighlightSubObject(componentIndex, select);
        return IsSelected(true);
    }
    public bool HighlightSubObject(ComponentIndex componentIndex, bool highlight)
    {
        if (!Geometry.HasComponent(componentIndex)) return false;
        if (highlight) highlightedParts.Add(componentIndex); else highlightedParts.Remove(componentIndex);
        return true;
    }
    public bool IsSubObjectSelected(ComponentIndex componentIndex) => selectedParts.Contains(componentIndex);
    public bool IsSubObjectHighlighted(ComponentIndex componentIndex) => highlightedParts.Contains(componentIndex);
    /// <summary>The selected parts, or null when none is.</summary>
    public ComponentIndex[]? GetSelectedSubObjects() => selectedParts.Count == 0 ? null : [.. selectedParts];
}

/// <summary>A reference to a document object, or to one part of it.</summary>
public sealed class ObjRef : IDisposable
{
    readonly RhinoObject obj;
    public ObjRef(RhinoObject rhinoObject) : this(rhinoObject, ComponentIndex.Unset) { }
    public ObjRef(RhinoObject rhinoObject, ComponentIndex componentIndex) { obj = rhinoObject; GeometryComponentIndex = componentIndex; }
    public Guid ObjectId => obj.Id;
    public ComponentIndex GeometryComponentIndex { get; }
    public RhinoObject? Object() => obj.IsDeleted ? null : obj;
    public GeometryBase? Geometry() => Object()?.Geometry;
    public Rhino.Geometry.Point? Point() => Geometry() as Rhino.Geometry.Point;
    public Curve? Curve() => Geometry() as Curve;
    public Mesh? Mesh() => Geometry() as Mesh;
    public SubD? SubD() => Geometry() as SubD;
    /// <summary>A Brep, or the Brep a surface or extrusion turns into.</summary>
    public Brep? Brep() => Geometry() switch { Brep brep => brep, Surface surface => surface.ToBrep(), _ => null };
    /// <summary>A surface, or the face of a one-face Brep.</summary>
    public Surface? Surface() => Geometry() switch { Surface surface => surface, Brep { Faces.Count: 1 } brep => brep.Faces[0], _ => null };
    public void Dispose() { }
}

public sealed class ObjectEnumeratorSettings
{
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool DeletedObjects { get; set; }
    public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
}

public class RhinoObjectEventArgs(RhinoObject rhinoObject) : EventArgs
{
    public RhinoObject TheObject { get; } = rhinoObject;
    public Guid ObjectId => TheObject.Id;
}

public class RhinoReplaceObjectEventArgs(RhinoDoc document, RhinoObject oldObject, RhinoObject newObject) : EventArgs
{
    public RhinoDoc Document { get; } = document;
    public Guid ObjectId => NewRhinoObject.Id;
    public RhinoObject OldRhinoObject { get; } = oldObject;
    public RhinoObject NewRhinoObject { get; } = newObject;
}
