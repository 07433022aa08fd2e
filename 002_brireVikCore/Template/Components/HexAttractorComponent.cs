/*
 * Lays out Columns by Rows hex centers, then draws one cell per center, sized by its distance to
 * the attractor, and returns both lists.
 */
using System.Collections.Generic;
using MyProject.Core;
using MyProject.Domain.HexAttractor;
using Rhino.Geometry;

namespace MyProject.Components;

public class HexAttractorComponent
{
    public const string Name = "Hex Attractor";
    public const string Category = "Examples";
    public const string Description = "A hex grid whose cells shrink away from an attractor point (pick one in Rhino).";

    public void Run(out List<Polyline> Cells, out List<Point3d> Centers, out string Info,
        Point3d Attractor, int Columns = 8, int Rows = 6, double Radius = 1.0, double Reach = 6.0, double MinScale = 0.2)
    {
        Centers = HexGrid.Centers(Columns, Rows, Radius);
        // Cells come back in the same order as Centers. A cell at the attractor keeps the full
        // Radius, and one 6 or more away (the default Reach) gets 0.2 of it.
        Cells = HexAttractorDomain.Cells(Centers, Radius, Attractor, Reach, MinScale);
        Info = Cells.Count + " cells";
    }
}
