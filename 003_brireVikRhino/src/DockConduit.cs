/*
 * Draws a preview's items into the viewports of one document, chosen by its runtime serial number,
 * on top of Rhino's native display. Items with a material get a shaded pass in PostDrawObjects,
 * and DrawPreview draws wires, points, lights, annotations, dots and arrows in both the foreground
 * and overlay passes. The bounding-box callbacks add Preview.Bounds, so view clipping and zoom
 * extents take the preview into account. Items whose source object is selected are skipped in
 * every pass, which leaves Rhino's own selection highlight visible. Each frame reads whatever
 * DocumentSerial and Preview hold at that moment.
 */
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace brireVik.Rhino;

/// <summary>
/// Draws the preview into the viewports of the target document.
/// The native viewport supplies projection, pan/zoom/orbit and redraw.
/// </summary>
public sealed class DockConduit : DisplayConduit
{
    public uint DocumentSerial { get; set; }

    /// <summary>
    /// When the event has no document, the left side is null and the comparison is false, so
    /// nothing is drawn.
    /// </summary>
    private bool IsTarget(DrawEventArgs e)
        => e.RhinoDoc?.RuntimeSerialNumber == DocumentSerial;

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        if (IsTarget(e) && Preview.Bounds.IsValid)
        {
            e.IncludeBoundingBox(Preview.Bounds);
        }
    }

    /// <summary>
    /// Zoom extents uses the same box, so the preview is framed together with the document's
    /// objects.
    /// </summary>
    protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
        => CalculateBoundingBox(e);

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (!IsTarget(e))
        {
            return;
        }

        foreach (var item in Preview.Items)
        {
            // Items without a material get no shaded pass here, but DrawPreview may still draw
            // their wires.
            if (item.Material is null || SourceSelected(e, item))
            {
                continue;
            }
            switch (item.Geometry)
            {
                // Vertex-coloured meshes are drawn with their own colours and ignore the material.
                case Mesh mesh when item.UseVertexColors:
                    e.Display.DrawMeshFalseColors(mesh);
                    break;
                case Mesh mesh:
                    e.Display.DrawMeshShaded(mesh, item.Material);
                    break;
                case Brep brep:
                    e.Display.DrawBrepShaded(brep, item.Material);
                    break;
                case SubD subd:
                    e.Display.DrawSubDShaded(subd, item.Material);
                    break;
            }
        }
    }

    protected override void DrawForeground(DrawEventArgs e) => DrawPreview(e);

    protected override void DrawOverlay(DrawEventArgs e) => DrawPreview(e);

    private void DrawPreview(DrawEventArgs e)
    {
        if (!IsTarget(e)) return;
        foreach (var item in Preview.Items)
        {
            // A selected source would otherwise be drawn twice on top of itself.
            if (SourceSelected(e, item)) continue;

            // A weight of 0 turns off the wire for these kinds while their shaded pass still
            // draws. A size of 0 turns off points in the same way.
            if (item.Weight == 0 && item.Geometry is Curve or Mesh or Brep or SubD)
            {
                continue;
            }
            if (item.Size == 0 && item.Geometry is PointCloud or Point3d)
            {
                continue;
            }

            switch (item.Geometry)
            {
                case Curve curve:
                    e.Display.DrawCurve(curve, item.Color, item.Weight);
                    break;
                case Mesh mesh:
                    e.Display.DrawMeshWires(mesh, item.Color, item.Weight);
                    break;
                case Brep:
                    // Brep wires come from the item's Edges rather than from the Brep itself, and
                    // a null list draws nothing.
                    foreach (var edge in item.Edges ?? [])
                    {
                        e.Display.DrawCurve(edge, item.Color, item.Weight);
                    }
                    break;
                case SubD subd:
                    e.Display.DrawSubDWires(subd, item.Color, item.Weight);
                    break;
                case PointCloud cloud:
                    e.Display.DrawPointCloud(cloud, item.Size, item.Color);
                    break;
                case Light light:
                    e.Display.DrawPoint(light.Location, PointStyle.RoundActivePoint, 5, item.Color);
                    e.Display.DrawLight(light, item.Color);
                    break;
                case AnnotationBase note:
                    e.Display.DrawAnnotation(note, item.Color);
                    break;
                case TextDot dot:
                    e.Display.DrawDot(dot, item.Color, System.Drawing.Color.Black, item.Color);
                    break;
                case Point3d point:
                    e.Display.DrawPoint(point, PointStyle.Simple, item.Size, item.Color);
                    break;
                case Line line:
                    e.Display.DrawArrow(line, item.Color);
                    break;
            }
        }
    }

    private static bool SourceSelected(DrawEventArgs e, PreviewItem item)
    {
        // Items with no source, and items that stand for a sub-object, never count as selected.
        if (item.Source == Guid.Empty || item.SubObject) return false;
        var runtime = e.RhinoDoc?.Objects.FindId(item.Source);
        // IsSelected returns 0 when the object is not selected, so any other value counts as
        // selected.
        return runtime is not null && runtime.IsSelected(false) != 0;
    }

    /// <summary>
    /// Starts at Preview.Empty rather than null, so drawing can run before the first assignment.
    /// </summary>
    public Preview Preview { get; set; } = Preview.Empty;
}
