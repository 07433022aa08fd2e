using System.Collections.Generic;
using Rhino.Geometry;

namespace MyProject.Core;

/// <summary>Start your own reusable helpers here: plain geometry, no Scripts, no features.</summary>
public static class MyCore
{
    /// <summary>Count points on the world X axis, spacing apart, starting at the origin.</summary>
    public static List<Point3d> Row(int count, double spacing)
    {
        var points = new List<Point3d>();
        for (int i = 0; i < count; i++) points.Add(new Point3d(i * spacing, 0, 0));
        return points;
    }
}
