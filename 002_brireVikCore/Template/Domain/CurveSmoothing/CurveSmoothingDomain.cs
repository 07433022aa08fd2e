using System;
using System.Collections.Generic;
using MyProject.Core;
using Rhino.Geometry;

namespace MyProject.Domain.CurveSmoothing;

/// <summary>See CONTEXT.md.</summary>
public static class CurveSmoothingDomain
{
    public static PolylineCurve Smooth(Curve curve, int samples, int iterations, double strength)
    {
        samples = Math.Max(samples, 3);
        bool closed = curve.IsClosed;
        // A closed curve's last sample would repeat its first, so it is left out and added back at the end.
        var points = new List<Point3d>();
        for (int i = 0; i < (closed ? samples : samples + 1); i++)
            points.Add(curve.PointAt(curve.Domain.ParameterAt(i / (double)samples)));
        var smoothed = PointSmoothing.Smooth(points, Math.Max(iterations, 0), Math.Clamp(strength, 0, 1), closed);
        if (closed) smoothed.Add(smoothed[0]);
        return new PolylineCurve(smoothed);
    }
}
