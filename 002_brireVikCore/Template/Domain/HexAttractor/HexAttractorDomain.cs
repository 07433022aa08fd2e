/*
 * Sizes one hex cell per center, shrinking it from the full radius at the attractor to minScale of
 * it at reach.
 */
using System;
using System.Collections.Generic;
using MyProject.Core;
using Rhino.Geometry;

namespace MyProject.Domain.HexAttractor;

/// <summary>See CONTEXT.md.</summary>
public static class HexAttractorDomain
{
    public static List<Polyline> Cells(List<Point3d> centers, double radius, Point3d attractor, double reach, double minScale)
    {
        minScale = Math.Clamp(minScale, 0, 1);
        var cells = new List<Polyline>();
        foreach (Point3d center in centers)
        {
            // Halfway to reach, Smooth gives 0.5, so a minScale of 0.2 yields 0.6.
            double scale = minScale + (1 - minScale) * Falloff.Smooth(center.DistanceTo(attractor), reach);
            cells.Add(HexGrid.Cell(center, radius * scale));
        }
        return cells;
    }
}
