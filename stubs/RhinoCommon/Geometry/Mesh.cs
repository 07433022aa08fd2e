// Stand-in for RhinoCommon (no registry serves it): only the members brireVik and user Scripts call, plain working behaviour.
// A polygon mesh of triangles and quads. Its topology (vertices merged by position, and the edges between them)
// is computed from the vertices and faces whenever it is asked for.
using System.Drawing;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public class Mesh : GeometryBase
{
    internal readonly List<Point3d> vertices = [];
    internal readonly List<MeshFace> faces = [];
    internal readonly List<Vector3f> normals = [];
    internal readonly List<Color> colors = [];
    public Mesh()
    {
        Vertices = new(this); Faces = new(this); Normals = new(this); VertexColors = new(colors);
        TopologyVertices = new(this); TopologyEdges = new(this);
    }
    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }
    public MeshVertexColorList VertexColors { get; }
    public MeshTopologyVertexList TopologyVertices { get; }
    public MeshTopologyEdgeList TopologyEdges { get; }
    /// <summary>Every topology edge borders exactly two faces.</summary>
    public bool IsClosed => faces.Count > 0 && Connectivity().edges.All(edge => edge.Faces == 2);
    public override ObjectType ObjectType => ObjectType.Mesh;
    public Mesh DuplicateMesh()
    {
        var copy = new Mesh();
        copy.Append(this);
        return copy;
    }
    public override GeometryBase Duplicate() => DuplicateMesh();
    public void Append(Mesh other)
    {
        var offset = vertices.Count;
        vertices.AddRange(other.vertices);
        faces.AddRange(other.faces.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
        if (normals.Count == offset && other.normals.Count == other.vertices.Count) normals.AddRange(other.normals); else normals.Clear();
        if (colors.Count == offset && other.colors.Count == other.vertices.Count) colors.AddRange(other.colors); else colors.Clear();
    }
    internal override IEnumerable<Point3d> Coordinates() => vertices;
    internal override void Map(Func<Point3d, Point3d> map)
    {
        for (var i = 0; i < vertices.Count; i++) vertices[i] = map(vertices[i]);
        if (normals.Count > 0) Normals.ComputeNormals();
    }
    internal override IEnumerable<int> Topology() => faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D });
    internal override bool HasComponent(ComponentIndex part) => part.Index >= 0 && part.ComponentIndexType switch
    {
        ComponentIndexType.MeshVertex => part.Index < vertices.Count,
        ComponentIndexType.MeshFace => part.Index < faces.Count,
        ComponentIndexType.MeshTopologyVertex => part.Index < TopologyVertices.Count,
        ComponentIndexType.MeshTopologyEdge => part.Index < TopologyEdges.Count,
        _ => false
    };

    internal IEnumerable<int> Corners(MeshFace face) => face.IsQuad ? [face.A, face.B, face.C, face.D] : [face.A, face.B, face.C];

    /// <summary>Vertices merged by equal position (the topology vertex of each mesh vertex, and their points),
    /// and the edges between topology vertices in the order the faces meet them.</summary>
    internal (int[] vertexOf, List<Point3d> points, List<(int A, int B, int Faces)> edges) Connectivity()
    {
        var index = new Dictionary<Point3d, int>();
        var points = new List<Point3d>();
        var vertexOf = vertices.Select(v =>
        {
            if (!index.TryGetValue(v, out var t)) { index[v] = t = points.Count; points.Add(v); }
            return t;
        }).ToArray();
        var edges = new List<(int A, int B, int Faces)>();
        var at = new Dictionary<(int, int), int>();
        foreach (var face in faces)
        {
            var corners = Corners(face).Select(c => vertexOf[c]).ToArray();
            for (var i = 0; i < corners.Length; i++)
            {
                int a = corners[i], b = corners[(i + 1) % corners.Length];
                if (a == b) continue;
                var key = (Math.Min(a, b), Math.Max(a, b));
                if (at.TryGetValue(key, out var e)) edges[e] = edges[e] with { Faces = edges[e].Faces + 1 };
                else { at[key] = edges.Count; edges.Add((key.Item1, key.Item2, 1)); }
            }
        }
        return (vertexOf, points, edges);
    }
}

/// <summary>A triangle (C == D) or a quad.</summary>
public record struct MeshFace(int A, int B, int C, int D)
{
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public readonly bool IsTriangle => C == D;
    public readonly bool IsQuad => C != D;
}

public sealed class MeshVertexList(Mesh mesh) : IEnumerable<Point3f>
{
    public int Count => mesh.vertices.Count;
    /// <summary>
    /// This indexer is read-only here, but RhinoCommon's vertex list indexer also has a setter, so
    /// in this stub SetVertex is the only way to change an existing vertex.
    /// </summary>
    public Point3f this[int index] => (Point3f)mesh.vertices[index];
    public Point3d Point3dAt(int index) => mesh.vertices[index];
    public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
    public int Add(Point3d point) { mesh.vertices.Add(point); return mesh.vertices.Count - 1; }
    public void AddVertices(IEnumerable<Point3d> points) => mesh.vertices.AddRange(points);
    /// <summary>
    /// An index outside the list throws ArgumentOutOfRangeException from List here, whereas
    /// RhinoCommon reports a failed set by returning false; this stub returns true on every call
    /// that does not throw.
    /// </summary>
    public bool SetVertex(int index, Point3d point) { mesh.vertices[index] = point; return true; }
    public Point3d[] ToPoint3dArray() => [.. mesh.vertices];
    public IEnumerator<Point3f> GetEnumerator() => mesh.vertices.Select(v => (Point3f)v).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MeshFaceList(Mesh mesh) : IEnumerable<MeshFace>
{
    public int Count => mesh.faces.Count;
    public MeshFace this[int index] => mesh.faces[index];
    public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
    public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
    /// <summary>-1 when a corner names no vertex.</summary>
    public int AddFace(MeshFace face)
    {
        if (new[] { face.A, face.B, face.C, face.D }.Any(i => i < 0 || i >= mesh.vertices.Count)) return -1;
        mesh.faces.Add(face);
        return mesh.faces.Count - 1;
    }
    public IEnumerator<MeshFace> GetEnumerator() => mesh.faces.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MeshVertexNormalList(Mesh mesh) : IEnumerable<Vector3f>
{
    public int Count => mesh.normals.Count;
    public Vector3f this[int index] => mesh.normals[index];
    /// <summary>Each vertex normal is the unit sum of the area-weighted normals of the faces around it.</summary>
    public bool ComputeNormals()
    {
        var sums = new Vector3d[mesh.vertices.Count];
        foreach (var face in mesh.faces)
        {
            var corners = mesh.Corners(face).ToArray();
            var normal = Vector3d.Zero;
            for (var i = 0; i < corners.Length; i++)
                normal += Vector3d.CrossProduct((Vector3d)mesh.vertices[corners[i]], (Vector3d)mesh.vertices[corners[(i + 1) % corners.Length]]);
            foreach (var c in corners) sums[c] += normal;
        }
        mesh.normals.Clear();
        foreach (var sum in sums) { var n = sum; n.Unitize(); mesh.normals.Add((Vector3f)n); }
        return mesh.faces.Count > 0;
    }
    public IEnumerator<Vector3f> GetEnumerator() => mesh.normals.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MeshVertexColorList(List<Color> colors) : IEnumerable<Color>
{
    public int Count => colors.Count;
    public Color this[int index] { get => colors[index]; set => colors[index] = value; }
    public int Add(Color color) { colors.Add(color); return colors.Count - 1; }
    public void Clear() => colors.Clear();
    public IEnumerator<Color> GetEnumerator() => colors.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MeshTopologyVertexList(Mesh mesh)
{
    public int Count => mesh.Connectivity().points.Count;
    public Point3f this[int index] => (Point3f)mesh.Connectivity().points[index];
    public int TopologyVertexIndex(int vertexIndex) => mesh.Connectivity().vertexOf[vertexIndex];
}

public sealed class MeshTopologyEdgeList(Mesh mesh)
{
    public int Count => mesh.Connectivity().edges.Count;
    public Line EdgeLine(int index)
    {
        var (_, points, edges) = mesh.Connectivity();
        return new(points[edges[index].A], points[edges[index].B]);
    }
}
