// Stand-in for RhinoCommon (no registry serves it): only the members brireVik and user Scripts call, plain working behaviour.
// Curves: lines, polylines and non-rational NURBS curves on clamped uniform knots.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract class Curve : GeometryBase
{
    public override ObjectType ObjectType => ObjectType.Curve;
    public abstract Interval Domain { get; }
    public abstract Point3d PointAt(double t);
    public Point3d PointAtStart => PointAt(Domain.T0);
    public Point3d PointAtEnd => PointAt(Domain.T1);
    public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance && GetLength() > 0;
    /// <summary>The length; curves without a closed form sum a fine polyline along them.</summary>
    public virtual double GetLength() => Sample(256).Zip(Sample(256).Skip(1), (a, b) => a.DistanceTo(b)).Sum();
    public Curve DuplicateCurve() => (Curve)Duplicate();
    /// <summary>Points at equal parameter steps, both ends included.</summary>
    internal virtual IEnumerable<Point3d> Sample(int segments) =>
        Enumerable.Range(0, segments + 1).Select(i => PointAt(Domain.ParameterAt(i / (double)segments)));
}

public class LineCurve : Curve
{
    public LineCurve(Line line) => Line = line;
    public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
    public Line Line { get; set; }
    public override Interval Domain => new(0, Line.Length);
    public override Point3d PointAt(double t) => Line.Length == 0 ? Line.From : Line.PointAt(t / Line.Length);
    public override bool IsClosed => false;
    public override double GetLength() => Line.Length;
    public override GeometryBase Duplicate() => new LineCurve(Line);
    internal override IEnumerable<Point3d> Sample(int segments) => [Line.From, Line.To];
    internal override IEnumerable<Point3d> Coordinates() => [Line.From, Line.To];
    internal override void Map(Func<Point3d, Point3d> map) => Line = new(map(Line.From), map(Line.To));
}

public class PolylineCurve : Curve
{
    readonly List<Point3d> points;
    public PolylineCurve(IEnumerable<Point3d> points) => this.points = [.. points];
    public int PointCount => points.Count;
    public Point3d Point(int index) => points[index];
    public void SetPoint(int index, Point3d point) => points[index] = point;
    public Polyline ToPolyline() => new(points);
    /// <summary>One unit of parameter per segment.</summary>
    public override Interval Domain => new(0, Math.Max(0, points.Count - 1));
    public override Point3d PointAt(double t)
    {
        if (points.Count == 0) return Point3d.Unset;
        var i = Math.Clamp((int)Math.Floor(t), 0, Math.Max(0, points.Count - 2));
        return points.Count == 1 ? points[0] : points[i] + (points[i + 1] - points[i]) * Math.Clamp(t - i, 0, 1);
    }
    public override double GetLength() => points.Zip(points.Skip(1), (a, b) => a.DistanceTo(b)).Sum();
    public override GeometryBase Duplicate() => new PolylineCurve(points);
    internal override IEnumerable<Point3d> Sample(int segments) => points;
    internal override IEnumerable<Point3d> Coordinates() => points;
    internal override void Map(Func<Point3d, Point3d> map) { for (var i = 0; i < points.Count; i++) points[i] = map(points[i]); }
}

/// <summary>A non-rational NURBS curve on a clamped uniform knot vector, so it starts and ends at its end control points.</summary>
public class NurbsCurve : Curve
{
    readonly List<Point3d> controlPoints;
    NurbsCurve(int degree, IEnumerable<Point3d> points) { Degree = degree; controlPoints = [.. points]; Points = new(controlPoints); }
    /// <summary>Null when there are fewer than two points; the degree drops to what the points allow.
    /// Periodic curves are not stood in (null).</summary>
    public static NurbsCurve? Create(bool periodic, int degree, IEnumerable<Point3d> points)
    {
        var list = points.ToList();
        if (periodic || list.Count < 2 || degree < 1) return null;
        return new(Math.Min(degree, list.Count - 1), list);
    }
    public int Degree { get; }
    public NurbsCurvePointList Points { get; }
    public override Interval Domain => new(0, controlPoints.Count - Degree);
    public override Point3d PointAt(double t)
    {
        int n = controlPoints.Count, p = Degree;
        double Knot(int i) => Math.Clamp(i - p, 0, n - p);
        t = Math.Clamp(t, 0, n - p);
        var span = Math.Min((int)Math.Floor(t) + p, n - 1);
        // de Boor: p rounds of blending the p + 1 control points of the span.
        var d = Enumerable.Range(0, p + 1).Select(j => controlPoints[j + span - p]).ToArray();
        for (var r = 1; r <= p; r++)
            for (var j = p; j >= r; j--)
            {
                var i = j + span - p;
                var alpha = (t - Knot(i)) / (Knot(i + 1 + p - r) - Knot(i));
                d[j] = d[j - 1] + (d[j] - d[j - 1]) * alpha;
            }
        return d[p];
    }
    public override GeometryBase Duplicate() => new NurbsCurve(Degree, controlPoints);
    internal override IEnumerable<Point3d> Coordinates() => controlPoints;
    internal override void Map(Func<Point3d, Point3d> map) { for (var i = 0; i < controlPoints.Count; i++) controlPoints[i] = map(controlPoints[i]); }
    internal override IEnumerable<int> Topology() => [Degree];
}

public sealed class NurbsCurvePointList : IEnumerable<Point3d>
{
    readonly List<Point3d> points;
    internal NurbsCurvePointList(List<Point3d> points) => this.points = points;
    public int Count => points.Count;
    public Point3d this[int index] { get => points[index]; set => points[index] = value; }
    public IEnumerator<Point3d> GetEnumerator() => points.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>An ordered list of points; open unless its last point repeats its first.</summary>
public class Polyline : Rhino.Collections.Point3dList
{
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> points) : base(points) { }
    public bool IsClosed => Count > 2 && this[0] == this[^1];
    public double Length => this.Zip(this.Skip(1), (a, b) => a.DistanceTo(b)).Sum();
    public PolylineCurve ToPolylineCurve() => new(this);
    public BoundingBox BoundingBox => new(this);
}
