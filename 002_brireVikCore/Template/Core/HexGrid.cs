using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace MyProject.Core;

/// <summary>Pointy-top hexagons on the world XY plane; radius is the center-to-corner distance.</summary>
public static class HexGrid
{
    /// <summary>The centers of columns × rows cells from the origin, every other row shifted by half a cell.</summary>
    public static List<Point3d> Centers(int columns, int rows, double radius)
    {
        double width = Math.Sqrt(3) * radius, height = 1.5 * radius;
        var centers = new List<Point3d>();
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                centers.Add(new Point3d(column * width + (row % 2 == 1 ? width / 2 : 0), row * height, 0));
        return centers;
    }

    /// <summary>The closed hexagon around a center: six corners and the first one again.</summary>
    public static Polyline Cell(Point3d center, double radius)
    {
        var cell = new Polyline();
        for (int i = 0; i < 6; i++)
        {
            double angle = Math.PI / 6 + i * Math.PI / 3;
            cell.Add(center + new Vector3d(radius * Math.Cos(angle), radius * Math.Sin(angle), 0));
        }
        cell.Add(cell[0]);
        return cell;
    }
}
