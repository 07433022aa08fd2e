using System;

namespace MyProject.Core;

public static class Falloff
{
    /// <summary>1 at distance 0, easing smoothly down to 0 at reach and beyond.</summary>
    public static double Smooth(double distance, double reach)
    {
        if (reach <= 0) return 0;
        double t = Math.Clamp(distance / reach, 0, 1);
        return 1 - t * t * (3 - 2 * t);
    }
}
