using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace brireVik.Rhino;

/// <summary>
/// Results are copies in the object's own coordinates; the caller places them.
/// </summary>
public static class SubObjectGeometry
{
    /// <summary>Resolves a <c>ComponentIndex</c> to concrete geometry, in the object's
    /// own coordinates: a <see cref="Point3d"/>, a curve, a <see cref="Mesh"/> face or a
    /// Brep face.</summary>
    public static object? Resolve(GeometryBase geometry, ComponentIndex part)
    {
        int index = part.Index;
        // A negative index means no component, whatever the type.
        if (index < 0)
        {
            return null;
        }

        // A Surface and an Extrusion promote to a Brep, so their parts use Brep indices.
        geometry = geometry switch
        {
            Extrusion extrusion => extrusion.ToBrep(),
            Surface surface => surface.ToBrep(),
            _ => geometry
        };

        // A SubD resolves against its control net: control-net vertices and edges, and a
        // face as the polygon of its corners.
        switch (geometry)
        {
            // SubD parts are found by id; an unknown id gives null.
            case SubD subD:
                return part.ComponentIndexType switch
                {
                    ComponentIndexType.SubdVertex =>
                        subD.Vertices.Find(index)?.ControlNetPoint,
                    ComponentIndexType.SubdEdge =>
                        subD.Edges.Find(index) is { } edge ? new LineCurve(edge.ControlNetLine) : null,
                    ComponentIndexType.SubdFace =>
                        subD.Faces.Find(index) is { } face ? Polygon(FaceCorners(face)) : null,
                    _ => null,
                };
            // Only the upper bound is checked; negative indices returned null above.
            case Mesh mesh:
                return part.ComponentIndexType switch
                {
                    ComponentIndexType.MeshVertex => index < mesh.Vertices.Count
                        ? mesh.Vertices.Point3dAt(index) : null,
                    ComponentIndexType.MeshTopologyVertex => index < mesh.TopologyVertices.Count
                        ? (Point3d)mesh.TopologyVertices[index] : null,
                    ComponentIndexType.MeshTopologyEdge => index < mesh.TopologyEdges.Count
                        ? new LineCurve(mesh.TopologyEdges.EdgeLine(index)) : null,
                    ComponentIndexType.MeshFace => index < mesh.Faces.Count
                        ? Polygon(mesh.Faces[index].IsQuad
                            ? new[] { mesh.Vertices.Point3dAt(mesh.Faces[index].A), mesh.Vertices.Point3dAt(mesh.Faces[index].B), mesh.Vertices.Point3dAt(mesh.Faces[index].C), mesh.Vertices.Point3dAt(mesh.Faces[index].D) }
                            : new[] { mesh.Vertices.Point3dAt(mesh.Faces[index].A), mesh.Vertices.Point3dAt(mesh.Faces[index].B), mesh.Vertices.Point3dAt(mesh.Faces[index].C) })
                        : null,
                    _ => null,
                };
            // Edges and faces are duplicated, so changing the result leaves the Brep untouched.
            case Brep brep:
                return part.ComponentIndexType switch
                {
                    ComponentIndexType.BrepVertex => index < brep.Vertices.Count
                        ? brep.Vertices[index].Location : null,
                    ComponentIndexType.BrepEdge => index < brep.Edges.Count
                        ? brep.Edges[index].DuplicateCurve() : null,
                    ComponentIndexType.BrepFace => index < brep.Faces.Count
                        ? brep.Faces[index].DuplicateFace(duplicateMeshes: false) : null,
                    _ => null,
                };
            default:
                return null;
        }
    }

    /// <summary>
    /// Corners follow the face's vertex order, so the polygon keeps its winding.
    /// </summary>
    static Point3d[] FaceCorners(SubDFace face)
    {
        var corners = new Point3d[face.EdgeCount];
        for (int i = 0; i < corners.Length; i++)
        {
            corners[i] = face.VertexAt(i).ControlNetPoint;
        }
        return corners;
    }

    /// <summary>A face of three or four corners as a one-face <see cref="Mesh"/>; a face
    /// of more than four corners as a closed <see cref="PolylineCurve"/> rather than
    /// invented triangles; fewer than three corners give null.</summary>
    static GeometryBase? Polygon(Point3d[] corners)
    {
        if (corners.Length is 3 or 4)
        {
            var mesh = new Mesh();
            mesh.Vertices.AddVertices(corners);
            if (corners.Length == 3)
            {
                mesh.Faces.AddFace(0, 1, 2);
            }
            else
            {
                mesh.Faces.AddFace(0, 1, 2, 3);
            }
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        // Three and four were handled above, so only 0, 1 or 2 corners reach this.
        if (corners.Length <= 3)
        {
            return null;
        }

        // An n-gon, n > 4: one closed outline, not a fan.
        var closed = new Point3d[corners.Length + 1];
        corners.CopyTo(closed, 0);
        // The first corner is repeated to close the outline, so 5 corners give 6 points.
        closed[corners.Length] = corners[0];
        return new PolylineCurve(closed);
    }
}
