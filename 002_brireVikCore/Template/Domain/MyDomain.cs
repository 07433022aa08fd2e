using System.Collections.Generic;
using MyProject.Core;
using Rhino.Geometry;

namespace MyProject.Domain;

/// <summary>Start your own feature here (a feature that grows gets its own folder and CONTEXT.md, like CurveSmoothing).</summary>
public static class MyDomain
{
    /// <summary>A row of points; a negative count gives none.</summary>
    public static List<Point3d> Points(int count, double spacing) => MyCore.Row(count < 0 ? 0 : count, spacing);
}
