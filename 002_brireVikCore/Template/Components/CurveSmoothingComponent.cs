/*
 * Turns a picked curve and the three numbers into a smoothed polyline through
 * CurveSmoothingDomain, which clamps them first.
 */
using MyProject.Domain.CurveSmoothing;
using Rhino.Geometry;

namespace MyProject.Components;

public class CurveSmoothingComponent
{
    public const string Name = "Curve Smoothing";
    public const string Category = "Examples";
    public const string Description = "Pick a curve in Rhino; get a smoother polyline curve through it.";

    public void Run(out PolylineCurve Smoothed, out string Info, Curve Curve, int Samples = 32, int Iterations = 10, double Strength = 0.5)
    {
        Smoothed = null;
        if (Curve is null) { Info = "Pick a curve."; return; }
        Smoothed = CurveSmoothingDomain.Smooth(Curve, Samples, Iterations, Strength);
        // With the default 32 samples this reads 33 points, open or closed: an open curve takes 33
        // samples, and a closed one takes 32 plus its first point again.
        Info = "Smoothed " + Smoothed.PointCount + " points";
    }
}
