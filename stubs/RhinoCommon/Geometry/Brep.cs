// Stand-in for RhinoCommon (no registry serves it): only the members brireVik and user Scripts call, plain working behaviour.
// Breps with planar polygon faces over shared vertices, the surfaces that turn into them, and SubDs kept as their control net.
using Rhino.DocObjects;

namespace Rhino.Geometry;

/// <summary>Vertices shared by polygon faces; the edges are the vertex pairs the faces' loops meet, in that order.</summary>
static class PolygonNet
{
    public static List<(int A, int B, int Faces)> Edges(IEnumerable<int[]> loops)
    {
        var edges = new List<(int A, int B, int Faces)>();
        var at = new Dictionary<(int, int), int>();
        foreach (var loop in loops)
            for (var i = 0; i < loop.Length; i++)
            {
                var key = (Math.Min(loop[i], loop[(i + 1) % loop.Length]), Math.Max(loop[i], loop[(i + 1) % loop.Length]));
                if (key.Item1 == key.Item2) continue;
                if (at.TryGetValue(key, out var e)) edges[e] = edges[e] with { Faces = edges[e].Faces + 1 };
                else { at[key] = edges.Count; edges.Add((key.Item1, key.Item2, 1)); }
            }
        return edges;
    }
    /// <summary>Adds polygons, merging corners at equal positions.</summary>
    public static void Add(List<Point3d> vertices, List<int[]> loops, IEnumerable<IReadOnlyList<Point3d>> polygons)
    {
        var index = new Dictionary<Point3d, int>();
        for (var i = 0; i < vertices.Count; i++) index.TryAdd(vertices[i], i);
        foreach (var polygon in polygons)
            loops.Add(polygon.Select(p =>
            {
                if (!index.TryGetValue(p, out var v)) { index[p] = v = vertices.Count; vertices.Add(p); }
                return v;
            }).ToArray());
    }
    /// <summary>Newell's normal of a polygon, zero when it has no area.</summary>
    public static Vector3d Normal(IReadOnlyList<Point3d> polygon)
    {
        var normal = Vector3d.Zero;
        for (var i = 0; i < polygon.Count; i++) normal += Vector3d.CrossProduct((Vector3d)polygon[i], (Vector3d)polygon[(i + 1) % polygon.Count]);
        return normal;
    }
}

public class Brep : GeometryBase
{
    internal readonly List<Point3d> vertices = [];
    internal readonly List<int[]> loops = [];
    public Brep() { Vertices = new(this); Edges = new(this); Faces = new(this); }
    internal Brep(IEnumerable<IReadOnlyList<Point3d>> polygons) : this() => PolygonNet.Add(vertices, loops, polygons);

    public BrepVertexList Vertices { get; }
    public BrepEdgeList Edges { get; }
    public BrepFaceList Faces { get; }
    /// <summary>Closed: every edge is shared by exactly two faces.</summary>
    public bool IsSolid => loops.Count > 0 && EdgeList().All(e => e.Faces == 2);
    /// <summary>A single face is a surface to Rhino's object filters.</summary>
    public override ObjectType ObjectType => loops.Count == 1 ? ObjectType.Surface : ObjectType.Brep;
    public Brep DuplicateBrep() => new(loops.Select(loop => loop.Select(v => vertices[v]).ToArray()));
    public override GeometryBase Duplicate() => DuplicateBrep();
    public Curve[] DuplicateEdgeCurves(bool nakedOnly) =>
        [.. EdgeList().Where(e => !nakedOnly || e.Faces == 1).Select(e => new LineCurve(vertices[e.A], vertices[e.B]))];
    /// <summary>
    /// Appended faces are merged into this Brep's vertices wherever their corners have equal
    /// positions, so touching pieces come to share edges, and IsSolid and naked-edge results can
    /// change as a result. RhinoCommon's Brep.Append instead adds a separate copy of the other Brep
    /// and does not join or remove its duplicate parts.
    /// </summary>
    public void Append(Brep other) => PolygonNet.Add(vertices, loops, other.loops.Select(loop => loop.Select(v => other.vertices[v]).ToArray()));

    public static Brep CreateFromBox(BoundingBox box)
    {
        var c = box.GetCorners();
        int[][] faces = [[0, 3, 2, 1], [4, 5, 6, 7], [0, 1, 5, 4], [1, 2, 6, 5], [2, 3, 7, 6], [3, 0, 4, 7]];
        return new(faces.Select(f => f.Select(i => c[i]).ToArray()));
    }
    public static Brep? CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, double tolerance) => FromCorners([a, b, c], tolerance);
    public static Brep? CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance) => FromCorners([a, b, c, d], tolerance);
    static Brep? FromCorners(Point3d[] corners, double tolerance) =>
        PolygonNet.Normal(corners).Length <= Math.Max(tolerance, RhinoMath.ZeroTolerance) ? null : new([corners]);
    /// <summary>One face per mesh face.</summary>
    public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles) =>
        new(mesh.faces.Select(f => mesh.Corners(f).Select(i => mesh.vertices[i]).ToArray()));

    internal List<(int A, int B, int Faces)> EdgeList() => PolygonNet.Edges(loops);
    internal override IEnumerable<Point3d> Coordinates() => vertices;
    internal override void Map(Func<Point3d, Point3d> map) { for (var i = 0; i < vertices.Count; i++) vertices[i] = map(vertices[i]); }
    internal override IEnumerable<int> Topology() => loops.SelectMany(loop => loop.Append(-1));
    internal override bool HasComponent(ComponentIndex part) => part.Index >= 0 && part.ComponentIndexType switch
    {
        ComponentIndexType.BrepVertex => part.Index < vertices.Count,
        ComponentIndexType.BrepEdge => part.Index < EdgeList().Count,
        ComponentIndexType.BrepFace => part.Index < loops.Count,
        _ => false
    };
}

public sealed class BrepVertex
{
    readonly Brep brep;
    internal BrepVertex(Brep brep, int index) { this.brep = brep; VertexIndex = index; }
    public int VertexIndex { get; }
    public Point3d Location => brep.vertices[VertexIndex];
}

public sealed class BrepEdge
{
    readonly Brep brep;
    internal BrepEdge(Brep brep, int index) { this.brep = brep; EdgeIndex = index; }
    public int EdgeIndex { get; }
    public Point3d PointAtStart => brep.vertices[brep.EdgeList()[EdgeIndex].A];
    public Point3d PointAtEnd => brep.vertices[brep.EdgeList()[EdgeIndex].B];
    /// <summary>The indexes of the faces whose loops run along this edge.</summary>
    public int[] AdjacentFaces()
    {
        var (a, b, _) = brep.EdgeList()[EdgeIndex];
        return [.. brep.loops.Select((loop, f) => (loop, f))
            .Where(x => x.loop.Select((v, i) => (v, w: x.loop[(i + 1) % x.loop.Length])).Any(s => (s.v == a && s.w == b) || (s.v == b && s.w == a)))
            .Select(x => x.f)];
    }
    public Curve DuplicateCurve() => new LineCurve(PointAtStart, PointAtEnd);
}

public sealed class BrepVertexList(Brep brep) : IEnumerable<BrepVertex>
{
    public int Count => brep.vertices.Count;
    public BrepVertex this[int index] => index >= 0 && index < Count ? new(brep, index) : throw new ArgumentOutOfRangeException(nameof(index));
    public IEnumerator<BrepVertex> GetEnumerator() => Enumerable.Range(0, Count).Select(i => this[i]).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class BrepEdgeList(Brep brep) : IEnumerable<BrepEdge>
{
    public int Count => brep.EdgeList().Count;
    public BrepEdge this[int index] => index >= 0 && index < Count ? new(brep, index) : throw new ArgumentOutOfRangeException(nameof(index));
    public IEnumerator<BrepEdge> GetEnumerator() => Enumerable.Range(0, Count).Select(i => this[i]).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class BrepFaceList(Brep brep) : IEnumerable<BrepFace>
{
    public int Count => brep.loops.Count;
    public BrepFace this[int index] => index >= 0 && index < Count ? new(brep, index) : throw new ArgumentOutOfRangeException(nameof(index));
    public IEnumerator<BrepFace> GetEnumerator() => Enumerable.Range(0, Count).Select(i => this[i]).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Surface : GeometryBase
{
    public override ObjectType ObjectType => ObjectType.Surface;
    public abstract Brep ToBrep();
    internal override bool HasComponent(ComponentIndex part) => ToBrep().HasComponent(part);
}

/// <summary>A face of a Brep: a planar polygon over the Brep's vertices.</summary>
public class BrepFace : Surface
{
    readonly Brep brep;
    internal BrepFace(Brep brep, int index) { this.brep = brep; FaceIndex = index; }
    public int FaceIndex { get; }
    public Brep Brep => brep;
    Point3d[] Corners => [.. brep.loops[FaceIndex].Select(v => brep.vertices[v])];
    /// <summary>A new one-face Brep of this face.</summary>
    public Brep DuplicateFace(bool duplicateMeshes) => new([Corners]);
    public override Brep ToBrep() => DuplicateFace(false);
    public override GeometryBase Duplicate() => DuplicateFace(false).Faces[0];
    internal override IEnumerable<Point3d> Coordinates() => Corners;
    internal override void Map(Func<Point3d, Point3d> map) { foreach (var v in brep.loops[FaceIndex]) brep.vertices[v] = map(brep.vertices[v]); }
    internal override IEnumerable<int> Topology() => [brep.loops[FaceIndex].Length];
}

/// <summary>A planar rectangle (a parallelogram once transformed), kept as its four corners.</summary>
public class PlaneSurface : Surface
{
    protected readonly Point3d[] corners;
    public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) => corners =
    [
        plane.PointAt(xExtents.T0, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T0),
        plane.PointAt(xExtents.T1, yExtents.T1), plane.PointAt(xExtents.T0, yExtents.T1)
    ];
    protected PlaneSurface(Point3d[] corners) => this.corners = [.. corners];
    public override Brep ToBrep() => new([corners]);
    public override GeometryBase Duplicate() => new PlaneSurface(corners);
    internal override IEnumerable<Point3d> Coordinates() => corners;
    internal override void Map(Func<Point3d, Point3d> map) { for (var i = 0; i < corners.Length; i++) corners[i] = map(corners[i]); }
}

/// <summary>A clipping plane, drawn as a unit-half-size square on its plane.</summary>
public class ClippingPlaneSurface : PlaneSurface
{
    public ClippingPlaneSurface(Plane plane) : base(plane, new(-1, 1), new(-1, 1)) { }
    ClippingPlaneSurface(Point3d[] corners) : base(corners) { }
    public override ObjectType ObjectType => ObjectType.ClipPlane;
    public override GeometryBase Duplicate() => new ClippingPlaneSurface(corners);
}

/// <summary>A profile swept along a straight path, optionally capped when the profile is closed.</summary>
public class Extrusion : Surface
{
    readonly List<Point3d> profile;
    Vector3d path;
    Extrusion(IEnumerable<Point3d> profile, Vector3d path, bool capped) { this.profile = [.. profile]; this.path = path; IsCapped = capped; }
    /// <summary>Extrudes along the profile's plane normal (world Z for a straight profile); curved profiles are
    /// followed by a fine polyline. Null for a profile with fewer than two points or a zero height.</summary>
    public static Extrusion? Create(Curve planarCurve, double height, bool cap)
    {
        var points = planarCurve.Sample(64).ToList();
        if (points.Count < 2 || height == 0) return null;
        var normal = PolygonNet.Normal(points);
        if (!normal.Unitize()) normal = Vector3d.ZAxis;
        return new(points, normal * height, cap && planarCurve.IsClosed);
    }
    public bool IsCapped { get; }
    public Vector3d PathDirection => path;
    public override ObjectType ObjectType => ObjectType.Extrusion;
    public override Brep ToBrep()
    {
        var faces = new List<IReadOnlyList<Point3d>>();
        for (var i = 0; i + 1 < profile.Count; i++)
            faces.Add([profile[i], profile[i + 1], profile[i + 1] + path, profile[i] + path]);
        if (IsCapped)
        {
            var loop = profile.Take(profile.Count - 1).ToArray();
            faces.Add(loop.Reverse().ToArray());
            faces.Add(loop.Select(p => p + path).ToArray());
        }
        return new(faces);
    }
    public override GeometryBase Duplicate() => new Extrusion(profile, path, IsCapped);
    internal override IEnumerable<Point3d> Coordinates() => profile.Concat(profile.Select(p => p + path));
    internal override void Map(Func<Point3d, Point3d> map)
    {
        var start = map(profile[0]);
        path = map(profile[0] + path) - start;
        for (var i = 0; i < profile.Count; i++) profile[i] = map(profile[i]);
    }
    internal override IEnumerable<int> Topology() => [IsCapped ? 1 : 0];
}

/// <summary>A SubD kept as its control net; vertices, edges and faces are found by id, counted from 1.</summary>
public class SubD : GeometryBase
{
    internal readonly List<Point3d> vertices = [];
    internal readonly List<int[]> loops = [];
    public SubD() { Vertices = new(this); Edges = new(this); Faces = new(this); }
    public static SubD CreateFromMesh(Mesh mesh)
    {
        var subd = new SubD();
        PolygonNet.Add(subd.vertices, subd.loops, mesh.faces.Select(f => mesh.Corners(f).Select(i => mesh.vertices[i]).ToArray()));
        return subd;
    }
    public SubDVertexList Vertices { get; }
    public SubDEdgeList Edges { get; }
    public SubDFaceList Faces { get; }
    public override ObjectType ObjectType => ObjectType.SubD;
    public override GeometryBase Duplicate()
    {
        var copy = new SubD();
        copy.vertices.AddRange(vertices);
        copy.loops.AddRange(loops.Select(loop => loop.ToArray()));
        return copy;
    }
    internal List<(int A, int B, int Faces)> EdgeList() => PolygonNet.Edges(loops);
    internal override IEnumerable<Point3d> Coordinates() => vertices;
    internal override void Map(Func<Point3d, Point3d> map) { for (var i = 0; i < vertices.Count; i++) vertices[i] = map(vertices[i]); }
    internal override IEnumerable<int> Topology() => loops.SelectMany(loop => loop.Append(-1));
    internal override bool HasComponent(ComponentIndex part) => part.ComponentIndexType switch
    {
        ComponentIndexType.SubdVertex => Vertices.Find(part.Index) is not null,
        ComponentIndexType.SubdEdge => Edges.Find(part.Index) is not null,
        ComponentIndexType.SubdFace => Faces.Find(part.Index) is not null,
        _ => false
    };
}

public sealed class SubDVertex
{
    readonly SubD subd;
    internal SubDVertex(SubD subd, int id) { this.subd = subd; Id = id; }
    public int Id { get; }
    public Point3d ControlNetPoint => subd.vertices[Id - 1];
}

public sealed class SubDEdge
{
    readonly SubD subd;
    internal SubDEdge(SubD subd, int id) { this.subd = subd; Id = id; }
    public int Id { get; }
    public SubDVertex VertexFrom => new(subd, subd.EdgeList()[Id - 1].A + 1);
    public SubDVertex VertexTo => new(subd, subd.EdgeList()[Id - 1].B + 1);
    public Line ControlNetLine => new(VertexFrom.ControlNetPoint, VertexTo.ControlNetPoint);
}

public sealed class SubDFace
{
    readonly SubD subd;
    internal SubDFace(SubD subd, int id) { this.subd = subd; Id = id; }
    public int Id { get; }
    public int EdgeCount => subd.loops[Id - 1].Length;
    public SubDVertex VertexAt(int index) => new(subd, subd.loops[Id - 1][index] + 1);
}

public sealed class SubDVertexList(SubD subd) : IEnumerable<SubDVertex>
{
    public int Count => subd.vertices.Count;
    public SubDVertex? Find(int id) => id >= 1 && id <= Count ? new(subd, id) : null;
    public IEnumerator<SubDVertex> GetEnumerator() => Enumerable.Range(1, Count).Select(id => new SubDVertex(subd, id)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class SubDEdgeList(SubD subd) : IEnumerable<SubDEdge>
{
    public int Count => subd.EdgeList().Count;
    public SubDEdge? Find(int id) => id >= 1 && id <= Count ? new(subd, id) : null;
    public IEnumerator<SubDEdge> GetEnumerator() => Enumerable.Range(1, Count).Select(id => new SubDEdge(subd, id)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class SubDFaceList(SubD subd) : IEnumerable<SubDFace>
{
    public int Count => subd.loops.Count;
    public SubDFace? Find(int id) => id >= 1 && id <= Count ? new(subd, id) : null;
    public IEnumerator<SubDFace> GetEnumerator() => Enumerable.Range(1, Count).Select(id => new SubDFace(subd, id)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
