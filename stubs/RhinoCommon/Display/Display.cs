// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
// Display conduits draw into a pipeline that records each draw call; no pixels are produced.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display;

public abstract class DisplayConduit
{
    static readonly List<DisplayConduit> enabled = [];
    public bool Enabled
    {
        get { lock (enabled) return enabled.Contains(this); }
        set { lock (enabled) { enabled.Remove(this); if (value) enabled.Add(this); } }
    }
    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
    protected virtual void PreDrawObjects(DrawEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }
    /// <summary>Drawn over a view while it updates dynamically; the stand-in's frames are all full redraws, so never.</summary>
    protected virtual void DrawOverlay(DrawEventArgs e) { }

    /// <summary>One frame of a document's view: the scene box, then the objects' passes, then the foreground, each
    /// over every enabled conduit in the order they were enabled.</summary>
    internal static DisplayPipeline DrawFrame(RhinoDoc doc)
    {
        DisplayConduit[] conduits;
        lock (enabled) conduits = [.. enabled];
        var pipeline = new DisplayPipeline();
        var box = new CalculateBoundingBoxEventArgs(doc, pipeline);
        foreach (var c in conduits) c.CalculateBoundingBox(box);
        pipeline.Bounds = box.BoundingBox;
        var e = new DrawEventArgs(doc, pipeline);
        foreach (var c in conduits) c.PreDrawObjects(e);
        foreach (var c in conduits) c.PostDrawObjects(e);
        foreach (var c in conduits) c.DrawForeground(e);
        return pipeline;
    }
    internal static void Reset() { lock (enabled) enabled.Clear(); }
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(RhinoDoc doc, DisplayPipeline display) { RhinoDoc = doc; Display = display; }
    public RhinoDoc? RhinoDoc { get; }
    public DisplayPipeline Display { get; }
}

public class CalculateBoundingBoxEventArgs : DrawEventArgs
{
    BoundingBox box = BoundingBox.Empty;
    internal CalculateBoundingBoxEventArgs(RhinoDoc doc, DisplayPipeline display) : base(doc, display) { }
    public BoundingBox BoundingBox => box;
    public void IncludeBoundingBox(BoundingBox box) => this.box.Union(box);
}

public enum PointStyle { Simple, ControlPoint, RoundControlPoint, ActivePoint, RoundActivePoint, X, Square, Circle }

/// <param name="Method">The draw call, e.g. "DrawCurve".</param>
/// <param name="Size">Its thickness, point radius or point size; 0 for a call that takes none.</param>
public sealed record DrawCall(string Method, object Geometry, Color Color, float Size = 0);

/// <summary>Records what it is asked to draw.</summary>
public sealed class DisplayPipeline
{
    readonly List<DrawCall> drawn = [];
    public IReadOnlyList<DrawCall> Drawn => drawn;
    public BoundingBox Bounds { get; internal set; } = BoundingBox.Empty;

    void Add(string method, object geometry, Color color, float size = 0) => drawn.Add(new(method, geometry, color, size));
    public void DrawCurve(Curve curve, Color color, int thickness) => Add(nameof(DrawCurve), curve, color, thickness);
    public void DrawLine(Line line, Color color, int thickness) => Add(nameof(DrawLine), line, color, thickness);
    public void DrawArrow(Line line, Color color) => Add(nameof(DrawArrow), line, color);
    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Add(nameof(DrawPoint), point, color, radius);
    public void DrawPointCloud(PointCloud cloud, float size, Color color) => Add(nameof(DrawPointCloud), cloud, color, size);
    public void DrawMeshWires(Mesh mesh, Color color, int thickness) => Add(nameof(DrawMeshWires), mesh, color, thickness);
    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Add(nameof(DrawMeshShaded), mesh, material.Diffuse);
    public void DrawMeshFalseColors(Mesh mesh) => Add(nameof(DrawMeshFalseColors), mesh, Color.Empty);
    public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Add(nameof(DrawBrepShaded), brep, material.Diffuse);
    public void DrawBrepWires(Brep brep, Color color, int wireDensity) => Add(nameof(DrawBrepWires), brep, color);
    public void DrawSubDShaded(SubD subd, DisplayMaterial material) => Add(nameof(DrawSubDShaded), subd, material.Diffuse);
    public void DrawSubDWires(SubD subd, Color color, float thickness) => Add(nameof(DrawSubDWires), subd, color, thickness);
    public void DrawLight(Light light, Color wireframeColor) => Add(nameof(DrawLight), light, wireframeColor);
    public void DrawAnnotation(AnnotationBase annotation, Color color) => Add(nameof(DrawAnnotation), annotation, color);
    public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) => Add(nameof(DrawDot), dot, fillColor);

    /// <summary>One line: how many of each draw call in each color and size (e.g. "3 DrawCurve #40E0D0 2px"), and the conduits' box.</summary>
    public string Summary() => drawn.Count == 0 ? "Redraw: nothing drawn by conduits." :
        $"Redraw: {string.Join(", ", drawn.GroupBy(d => (d.Method, d.Color.ToArgb(), d.Size)).Select(g =>
            $"{g.Count()} {g.Key.Method}" + (g.First().Color.IsEmpty ? "" : $" #{g.Key.Item2 & 0xFFFFFF:X6}") + (g.Key.Size > 0 ? $" {g.Key.Size}px" : "")))}" +
        (Bounds.IsValid ? $"; box {Bounds.Min} to {Bounds.Max}." : ".");
}

public sealed class DisplayMaterial(Color diffuse, double transparency) : IDisposable
{
    public Color Diffuse { get; set; } = diffuse;
    /// <summary>0 opaque, 1 invisible.</summary>
    public double Transparency { get; set; } = transparency;
    public void Dispose() { }
}

public record struct Color4f(float R, float G, float B, float A)
{
    public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
    public static Color4f FromArgb(float a, float r, float g, float b) => new(r, g, b, a);
    public readonly Color AsSystemColor() => Color.FromArgb(
        (int)Math.Round(Math.Clamp(A, 0, 1) * 255), (int)Math.Round(Math.Clamp(R, 0, 1) * 255),
        (int)Math.Round(Math.Clamp(G, 0, 1) * 255), (int)Math.Round(Math.Clamp(B, 0, 1) * 255));
}
