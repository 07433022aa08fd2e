using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Drawing;

namespace brireVik.Rhino;

/// <summary>
/// One displayable piece of geometry with its colour, weight, point size and optional
/// shading material.
/// </summary>
public sealed class PreviewItem : IDisposable
{
    /// <param name="subObject">
    /// The geometry is a sub-object of the Source object.
    /// </param>
    public PreviewItem(
        object geometry, Color color, int weight, int size, int shading,
        Guid source = default, bool colorOverridden = true, bool subObject = false)
    {
        // A mesh's vertex colours are only usable when there is exactly one colour per vertex.
        SubObject = subObject;
        // A mesh shows its own vertex colours unless the colour is overridden.
        UseVertexColors = !colorOverridden && geometry is Mesh mesh
            && mesh.VertexColors is { Count: > 0 } && mesh.VertexColors.Count == mesh.Vertices.Count;
        Source = source;
        Geometry = geometry;
        Color = color;
        Weight = weight;
        Size = size;
        if (shading > 0 && geometry is (Brep or Mesh or SubD)) // surface shading applies to surface-like geometry only
        {
            // Transparency is the complement of shading: 100 draws opaque.
            Material = new DisplayMaterial(color, 1.0 - shading / 100.0);
        }
        // The edges of a brep are drawn as curves.
        if (geometry is Brep brep)
            Edges = brep.DuplicateEdgeCurves(false);
    }

    public object Geometry { get; }
    public Guid Source { get; }
    public bool SubObject { get; }
    public Color Color { get; }
    public int Weight { get; }
    public int Size { get; }
    /// <summary>Null when nothing is shaded.</summary>
    public DisplayMaterial? Material { get; }
    public bool UseVertexColors { get; }
    public Curve[]? Edges { get; }

    /// <summary>
    /// Each item owns its geometry, material and edge curves and disposes them, so it must be given
    /// copies rather than a script's own objects.
    /// </summary>
    public void Dispose()
    {
        (Geometry as GeometryBase)?.Dispose();
        Material?.Dispose();
        // Edges is null for anything but a brep.
        foreach (var edge in Edges ?? [])
            edge.Dispose();
    }
}

/// <summary>
/// A set of preview items drawn together; its bounds cover the geometry, points and
/// lines among them.
/// </summary>
public sealed record Preview(IReadOnlyList<PreviewItem> Items) : IDisposable
{
    /// <summary>
    /// A new empty set on every call, so disposing one never affects another.
    /// </summary>
    public static Preview Empty => new([]);

    public BoundingBox Bounds
    {
        get
        {
            // Stays BoundingBox.Empty, an invalid box, when no item is geometry, a point or a
            // line.
            var box = BoundingBox.Empty;
            foreach (var item in Items)
            {
                // Other kinds of item add nothing to the bounds.
                switch (item.Geometry)
                {
                    // false asks for the quick box, which may be looser than the exact one.
                    case GeometryBase geometryBase: box.Union(geometryBase.GetBoundingBox(false)); break;
                    case Point3d point: box.Union(point); break;
                    case Line line: box.Union(line.From); box.Union(line.To); break;
                }
            }
            return box;
        }
    }

    public void Dispose()
    {
        foreach (var item in Items)
            item.Dispose();
    }
}
