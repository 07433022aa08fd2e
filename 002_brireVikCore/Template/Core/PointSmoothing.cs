using System.Collections.Generic;
using Rhino.Geometry;

namespace MyProject.Core;

public static class PointSmoothing
{
    /// <summary>Laplacian smoothing: each pass moves every point by strength (0 to 1) toward the midpoint of its two
    /// neighbours. An open row keeps its ends; a closed one (given without its repeated first point) wraps round.</summary>
    public static List<Point3d> Smooth(IReadOnlyList<Point3d> points, int iterations, double strength, bool closed)
    {
        var current = new List<Point3d>(points);
        int n = current.Count;
        if (n < 3) return current;
        for (int pass = 0; pass < iterations; pass++)
        {
            var next = new List<Point3d>(current);
            for (int i = 0; i < n; i++)
            {
                if (!closed && (i == 0 || i == n - 1)) continue;
                Point3d middle = (current[(i + n - 1) % n] + current[(i + 1) % n]) * 0.5;
                next[i] = current[i] + (middle - current[i]) * strength;
            }
            current = next;
        }
        return current;
    }
}
