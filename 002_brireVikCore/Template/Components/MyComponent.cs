using System.Collections.Generic;
using MyProject.Domain;
using Rhino.Geometry;

namespace MyProject.Components;

/// <summary>A Script: a public class under Components/ with one public Run. The out parameters are its outputs,
/// the others its inputs; the constants label it in the panel.</summary>
public class MyComponent
{
    public const string Name = "My Component";
    public const string Category = "My Project";
    public const string Description = "A row of points: start here.";

    public void Run(out List<Point3d> Points, out string Info, int Count = 5, double Spacing = 1.0)
    {
        Points = MyDomain.Points(Count, Spacing);
        Info = Points.Count + " points";
    }
}
