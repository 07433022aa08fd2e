// Stand-in for RhinoCommon (no registry serves it): only the members brireVik and user Scripts call, plain working behaviour.
// The value types of Rhino.Geometry: points, vectors, lines, intervals, planes, boxes, transforms, component indexes.
namespace Rhino.Geometry;

public static class RhinoMath
{
    public const double UnsetValue = -1.23432101234321e+308;
    /// <summary>
    /// RhinoCommon's ZeroTolerance is 2^-32 (about 2.3e-10), so this stub treats far shorter
    /// lengths as nonzero, for example in Vector3d.Unitize.
    /// </summary>
    public const double ZeroTolerance = 1e-12;
}

public record struct Point3d(double X, double Y, double Z)
{
    public static Point3d Origin => new(0, 0, 0);
    public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    /// <summary>
    /// Only X is compared with UnsetValue here, so a point whose Y or Z alone is unset still counts
    /// as valid; RhinoCommon's IsValid checks all three coordinates that way.
    /// </summary>
    public readonly bool IsValid => X != RhinoMath.UnsetValue && double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
    public readonly double DistanceTo(Point3d other) => (this - other).Length;
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator +(Point3d p, Point3d q) => new(p.X + q.X, p.Y + q.Y, p.Z + q.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d p, Point3d q) => new(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
    public static Point3d operator *(Point3d p, double t) => new(p.X * t, p.Y * t, p.Z * t);
    public static Point3d operator *(double t, Point3d p) => p * t;
    public static Point3d operator /(Point3d p, double t) => new(p.X / t, p.Y / t, p.Z / t);
    public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
    public static explicit operator Point3d(Vector3d v) => new(v.X, v.Y, v.Z);
    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public record struct Point3f(float X, float Y, float Z)
{
    public static explicit operator Point3f(Point3d p) => new((float)p.X, (float)p.Y, (float)p.Z);
    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public record struct Vector3f(float X, float Y, float Z)
{
    public static explicit operator Vector3f(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
}

public record struct Vector3d(double X, double Y, double Z)
{
    public static Vector3d Zero => new(0, 0, 0);
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public readonly bool IsZero => X == 0 && Y == 0 && Z == 0;
    /// <summary>Scales to length 1; false (and unchanged) for a zero vector.</summary>
    public bool Unitize()
    {
        var length = Length;
        if (length <= RhinoMath.ZeroTolerance) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static explicit operator Vector3d(Point3d p) => new(p.X, p.Y, p.Z);
    public static Vector3d operator *(Vector3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
    public static Vector3d operator *(double t, Vector3d a) => a * t;
    public static Vector3d operator /(Vector3d a, double t) => new(a.X / t, a.Y / t, a.Z / t);
    /// <summary>The dot product.</summary>
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public record struct Line(Point3d From, Point3d To)
{
    public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new(x0, y0, z0), new(x1, y1, z1)) { }
    public readonly double Length => From.DistanceTo(To);
    public readonly Vector3d Direction => To - From;
    public readonly Point3d PointAt(double t) => From + Direction * t;
    public readonly BoundingBox BoundingBox => new([From, To]);
}

public record struct Interval(double T0, double T1)
{
    public readonly double Length => T1 - T0;
    public readonly double Min => Math.Min(T0, T1);
    public readonly double Max => Math.Max(T0, T1);
    public readonly double ParameterAt(double normalized) => T0 + (T1 - T0) * normalized;
}

public record struct Plane
{
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        Origin = origin;
        xDirection.Unitize();
        var z = Vector3d.CrossProduct(xDirection, yDirection);
        z.Unitize();
        XAxis = xDirection; ZAxis = z; YAxis = Vector3d.CrossProduct(z, xDirection);
    }
    public Plane(Point3d origin, Vector3d normal) : this(origin, Perpendicular(normal), Vector3d.CrossProduct(normal, Perpendicular(normal))) { }
    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public readonly Vector3d Normal => ZAxis;
    public readonly Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    static Vector3d Perpendicular(Vector3d n) =>
        Math.Abs(n.Z) < 0.9 * n.Length ? Vector3d.CrossProduct(Vector3d.ZAxis, n) : Vector3d.CrossProduct(n, Vector3d.XAxis);
}

public record struct BoundingBox(Point3d Min, Point3d Max)
{
    public BoundingBox(IEnumerable<Point3d> points) : this(Unset, Unset)
    {
        foreach (var point in points) Union(point);
    }
    static Point3d Unset => Point3d.Unset;
    public static BoundingBox Empty => new(Unset, Unset);
    public readonly bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public readonly Point3d Center => (Min + Max) * 0.5;
    public readonly Vector3d Diagonal => Max - Min;
    public readonly bool Contains(Point3d p) => IsValid &&
        p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
    public void Union(Point3d point)
    {
        if (!point.IsValid) return;
        if (!IsValid) { Min = Max = point; return; }
        Min = new(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
        Max = new(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
    }
    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        Union(other.Min); Union(other.Max);
    }
    public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
    /// <summary>The eight corners, bottom face first, counter-clockwise seen from above.</summary>
    public readonly Point3d[] GetCorners() =>
    [
        new(Min.X, Min.Y, Min.Z), new(Max.X, Min.Y, Min.Z), new(Max.X, Max.Y, Min.Z), new(Min.X, Max.Y, Min.Z),
        new(Min.X, Min.Y, Max.Z), new(Max.X, Min.Y, Max.Z), new(Max.X, Max.Y, Max.Z), new(Min.X, Max.Y, Max.Z)
    ];
}

/// <summary>A 4×4 affine or projective transformation, row-major, applied to column vectors.</summary>
public readonly struct Transform
{
    readonly double[]? m;
    Transform(double[] values) => m = values;
    /// <summary>
    /// This indexer is read-only here, and a default Transform with no array reads as all zeros;
    /// RhinoCommon's indexer can also set entries.
    /// </summary>
    public double this[int row, int column] => m?[row * 4 + column] ?? 0;
    public static Transform Identity => new([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);
    public static Transform Translation(Vector3d v) => Translation(v.X, v.Y, v.Z);
    public static Transform Translation(double dx, double dy, double dz) => new([1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1]);
    public static Transform Scale(Point3d anchor, double factor) =>
        Translation(anchor - Point3d.Origin) *
        new Transform([factor, 0, 0, 0, 0, factor, 0, 0, 0, 0, factor, 0, 0, 0, 0, 1]) *
        Translation(-(anchor - Point3d.Origin));
    /// <summary>Rotation by an angle in radians about an axis through a center (right-hand rule).</summary>
    public static Transform Rotation(double angle, Vector3d axis, Point3d center)
    {
        axis.Unitize();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
        var rotation = new Transform([
            t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
            t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
            t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
            0, 0, 0, 1]);
        return Translation(center - Point3d.Origin) * rotation * Translation(-(center - Point3d.Origin));
    }
    public static Transform operator *(Transform a, Transform b)
    {
        var r = new double[16];
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
                for (var k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
        return new(r);
    }
    public static Point3d operator *(Transform t, Point3d p)
    {
        var w = t[3, 0] * p.X + t[3, 1] * p.Y + t[3, 2] * p.Z + t[3, 3];
        return new Point3d(
            t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3],
            t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3],
            t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3]) / (w == 0 ? 1 : w);
    }
    public static Vector3d operator *(Transform t, Vector3d v) => new(
        t[0, 0] * v.X + t[0, 1] * v.Y + t[0, 2] * v.Z,
        t[1, 0] * v.X + t[1, 1] * v.Y + t[1, 2] * v.Z,
        t[2, 0] * v.X + t[2, 1] * v.Y + t[2, 2] * v.Z);
}

/// <summary>
/// Members here take the default sequential values 0, 1, 2 and so on, while RhinoCommon gives them
/// fixed, non-consecutive numbers, so an integer cast to or from this enum means something
/// different in each.
/// </summary>
public enum ComponentIndexType
{
    InvalidType, BrepVertex, BrepEdge, BrepFace, BrepTrim, BrepLoop,
    MeshVertex, MeshTopologyVertex, MeshTopologyEdge, MeshFace, SubdVertex, SubdEdge, SubdFace
}

/// <summary>Names one part of a geometry: a vertex, an edge or a face, by its kind and index (a SubD's by its id).</summary>
public record struct ComponentIndex(ComponentIndexType ComponentIndexType, int Index)
{
    public static ComponentIndex Unset => new(ComponentIndexType.InvalidType, -1);
}
