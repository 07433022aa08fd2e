// Stand-in for RhinoCommon (no registry serves it): only the members brireVik and user Scripts call, plain working behaviour.
using Rhino.Geometry;

namespace Rhino.Collections;

public class Point3dList : List<Point3d>
{
    public Point3dList() { }
    public Point3dList(IEnumerable<Point3d> points) : base(points) { }
}
