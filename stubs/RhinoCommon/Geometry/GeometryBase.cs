// Stand-in for RhinoCommon (no registry serves it): only the members brireVik and user Scripts call, plain working behaviour.
// GeometryBase and its small subclasses. Every geometry holds its own points, so bounding boxes, transforms,
// duplicates and equality all work from those points (and from the topology a mesh, brep or SubD adds).
using Rhino.DocObjects;
using XForm = Rhino.Geometry.Transform;

namespace Rhino.Geometry;

public abstract class GeometryBase : IDisposable
{
    public abstract ObjectType ObjectType { get; }
    /// <summary>An independent copy of the same kind.</summary>
    public abstract GeometryBase Duplicate();
    public BoundingBox GetBoundingBox(bool accurate) => new(Coordinates());
    public BoundingBox GetBoundingBox(XForm xform) => new(Coordinates().Select(p => xform * p));
    public bool Transform(XForm xform) { Map(p => xform * p); return true; }
    public bool Translate(Vector3d motion) => Transform(XForm.Translation(motion));
    public bool Translate(double x, double y, double z) => Transform(XForm.Translation(x, y, z));
    public bool Scale(double factor) => Transform(XForm.Scale(Point3d.Origin, factor));
    public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(XForm.Rotation(angle, axis, center));
    public bool IsDisposed { get; private set; }
    public void Dispose() => IsDisposed = true;

    /// <summary>Same kind, same points, same topology, same text.</summary>
    public static bool GeometryEquals(GeometryBase? a, GeometryBase? b) =>
        a is null || b is null ? a is null && b is null :
        a.GetType() == b.GetType() && a.Label == b.Label &&
        a.Coordinates().SequenceEqual(b.Coordinates()) && a.Topology().SequenceEqual(b.Topology());

    internal abstract IEnumerable<Point3d> Coordinates();
    internal abstract void Map(Func<Point3d, Point3d> map);
    internal virtual IEnumerable<int> Topology() => [];
    internal virtual string Label => "";
    /// <summary>Whether the part names a vertex, edge or face this geometry has.</summary>
    internal virtual bool HasComponent(ComponentIndex part) => false;
}

public class Point : GeometryBase
{
    public Point(Point3d location) => Location = location;
    public Point3d Location { get; set; }
    public override ObjectType ObjectType => ObjectType.Point;
    public override GeometryBase Duplicate() => new Point(Location);
    internal override IEnumerable<Point3d> Coordinates() => [Location];
    internal override void Map(Func<Point3d, Point3d> map) => Location = map(Location);
}

public class PointCloud : GeometryBase
{
    readonly List<Point3d> points;
    public PointCloud() => points = [];
    public PointCloud(IEnumerable<Point3d> points) => this.points = [.. points];
    public int Count => points.Count;
    public Point3d this[int index] => points[index];
    public void Add(Point3d point) => points.Add(point);
    public Point3d[] GetPoints() => [.. points];
    public override ObjectType ObjectType => ObjectType.PointSet;
    public override GeometryBase Duplicate() => new PointCloud(points);
    internal override IEnumerable<Point3d> Coordinates() => points;
    internal override void Map(Func<Point3d, Point3d> map) { for (var i = 0; i < points.Count; i++) points[i] = map(points[i]); }
}

public class TextDot : GeometryBase
{
    public TextDot(string text, Point3d location) { Text = text; Point = location; }
    public string Text { get; set; }
    public Point3d Point { get; set; }
    public override ObjectType ObjectType => ObjectType.TextDot;
    public override GeometryBase Duplicate() => new TextDot(Text, Point);
    internal override IEnumerable<Point3d> Coordinates() => [Point];
    internal override void Map(Func<Point3d, Point3d> map) => Point = map(Point);
    internal override string Label => Text;
}

/// <summary>A light: only its location is kept.</summary>
public class Light : GeometryBase
{
    public Point3d Location { get; set; }
    public override ObjectType ObjectType => ObjectType.Light;
    public override GeometryBase Duplicate() => new Light { Location = Location };
    internal override IEnumerable<Point3d> Coordinates() => [Location];
    internal override void Map(Func<Point3d, Point3d> map) => Location = map(Location);
}

/// <summary>Text placed on a plane; dimensions and leaders are not stood in.</summary>
public abstract class AnnotationBase : GeometryBase
{
    public string PlainText { get; set; } = "";
    public Plane Plane { get; set; } = Plane.WorldXY;
    public override ObjectType ObjectType => ObjectType.Annotation;
    internal override IEnumerable<Point3d> Coordinates() => [Plane.Origin];
    internal override void Map(Func<Point3d, Point3d> map)
    {
        var origin = map(Plane.Origin);
        Plane = new(origin, map(Plane.Origin + Plane.XAxis) - origin, map(Plane.Origin + Plane.YAxis) - origin);
    }
    internal override string Label => PlainText;
}

public class TextEntity : AnnotationBase
{
    public override GeometryBase Duplicate() => new TextEntity { PlainText = PlainText, Plane = Plane };
}

/// <summary>A hatch kept as its closed boundary polygon.</summary>
public class Hatch : GeometryBase
{
    readonly List<Point3d> boundary;
    public Hatch(IEnumerable<Point3d> boundary) => this.boundary = [.. boundary];
    public Point3d[] Boundary => [.. boundary];
    public override ObjectType ObjectType => ObjectType.Hatch;
    public override GeometryBase Duplicate() => new Hatch(boundary);
    internal override IEnumerable<Point3d> Coordinates() => boundary;
    internal override void Map(Func<Point3d, Point3d> map) { for (var i = 0; i < boundary.Count; i++) boundary[i] = map(boundary[i]); }
}

/// <summary>A block instance: the definition it places and where; its box is the placed origin.</summary>
public class InstanceReferenceGeometry : GeometryBase
{
    public InstanceReferenceGeometry(Guid instanceDefinitionId, XForm transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
    public Guid ParentIdefId { get; }
    public XForm Xform { get; private set; }
    public override ObjectType ObjectType => ObjectType.InstanceReference;
    public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);
    internal override IEnumerable<Point3d> Coordinates() => [Xform * Point3d.Origin];
    internal override void Map(Func<Point3d, Point3d> map)
    {
        var origin = Xform * Point3d.Origin;
        Xform = XForm.Translation(map(origin) - origin) * Xform;
    }
}

/// <summary>A layout detail, kept as the rectangle it occupies on its page.</summary>
public class DetailView : GeometryBase
{
    public DetailView(Point3d corner0, Point3d corner1) { Corner0 = corner0; Corner1 = corner1; }
    public Point3d Corner0 { get; private set; }
    public Point3d Corner1 { get; private set; }
    public override ObjectType ObjectType => ObjectType.Detail;
    public override GeometryBase Duplicate() => new DetailView(Corner0, Corner1);
    internal override IEnumerable<Point3d> Coordinates() => [Corner0, Corner1];
    internal override void Map(Func<Point3d, Point3d> map) { Corner0 = map(Corner0); Corner1 = map(Corner1); }
}

/// <summary>A cage that morphs geometry, kept as its control points.</summary>
public class MorphControl : GeometryBase
{
    readonly List<Point3d> controlPoints;
    public MorphControl(IEnumerable<Point3d> controlPoints) => this.controlPoints = [.. controlPoints];
    public override ObjectType ObjectType => ObjectType.MorphControl;
    public override GeometryBase Duplicate() => new MorphControl(controlPoints);
    internal override IEnumerable<Point3d> Coordinates() => controlPoints;
    internal override void Map(Func<Point3d, Point3d> map) { for (var i = 0; i < controlPoints.Count; i++) controlPoints[i] = map(controlPoints[i]); }
}
