using System.Reflection;
using System.Runtime.Loader;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using brireVik.Core;

namespace brireVik.Rhino;

/// <summary>
/// One extension folder's compiled generation and its retirement obligations.
///
/// A generation is retired together as a unit: its retirement action runs, then the
/// compiled project is released and its load context is tracked until it is collected.
/// </summary>
internal sealed class ExtensionSlot
{
    private readonly ScriptCompilerService compiler;
    private readonly List<WeakReference> retired;
    private CompiledProject? project;
    private Action? retire;

    public ExtensionSlot(string folder, ScriptCompilerService compiler)
    {
        this.compiler = compiler;
        retired = [];
        Folder = Path.GetFullPath(folder);
    }

    public string Folder { get; }

    public string Name => Path.GetFileName(Folder);

    public int Generation { get; private set; }

    public bool Loaded => project is not null;

    public string? Error { get; private set; }

    /// <summary>
    /// Compiles and activates a fresh generation, retiring the previous one.
    /// On compile or activation failure the previous generation stays loaded.
    /// </summary>
    public bool Reload(Func<Assembly, Action> activate)
    {
        // Generation advances only when a reload succeeds, so a failed attempt's number is reused.
        // At generation 3, a failed compile logs "generation 4 compile failed", and the next
        // successful reload also becomes 4.
        var generation = Generation + 1;
        Log($"generation {generation} compile start");
        var timer = System.Diagnostics.Stopwatch.StartNew();
        CompiledProject compiled;
        try
        {
            // A throw here leaves project, retire and Generation untouched, so the previous
            // generation keeps running and only Error changes.
            compiled = compiler.CompileUncached(Folder);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Log($"generation {generation} compile failed after {timer.ElapsedMilliseconds} ms: {ex.Message}");
            return false;
        }

        Log($"generation {generation} compiled in {timer.ElapsedMilliseconds} ms");
        Action retirement;
        try
        {
            retirement = activate(compiled.Assembly);
        }
        catch (Exception ex)
        {
            // The rejected build is disposed at once so it does not stay loaded next to the
            // generation that keeps running.
            compiled.Dispose();
            // Activator.CreateInstance wraps constructor exceptions in TargetInvocationException;
            // the inner message is what the Extension actually threw.
            Error = (ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message;
            Log($"generation {generation} activation failed: {ex}");
            return false;
        }

        Log($"generation {generation} activated");
        // The new generation is activated before the old one is retired, so both are live for a
        // moment. Unload also clears Error, which removes any earlier failure message.
        Unload();
        project = compiled;
        retire = retirement;
        Generation = generation;
        return true;
    }

    /// <summary>
    /// Runs the generation's retirement, then releases its compiled project and keeps
    /// a weak reference to its load context for the leak check.
    /// </summary>
    public void Unload()
    {
        // Error is cleared even when nothing is loaded.
        Error = null;
        if (project is null)
        {
            return;
        }
        // The retirement runs before Dispose, so the Extension's teardown code still executes
        // against a loaded assembly.
        retire?.Invoke();
        // The weak reference is taken before Dispose and is the only handle kept, so it does not
        // keep the context alive by itself.
        retired.Add(project.LoadContextReference());
        project.Dispose();
        project = null;
        retire = null;
        // Generation is not reset, so the log names the retired generation and a later Reload
        // continues the numbering.
        Log($"generation {Generation} retired and unloading");
    }

    /// <summary>
    /// Collects retired generations and reports how many are still loaded. A retired context
    /// cannot unload until every reference into it is gone.
    /// </summary>
    public int Leaked()
    {
        // Returning early avoids forcing a full collection when nothing was ever retired.
        if (retired.Count == 0)
        {
            return 0;
        }
        var before = retired.Count;
        // At most three collection rounds, stopping early once every context is gone. An unloading
        // context can need more than one collection before its weak reference dies.
        for (var attempt = 0; attempt < 3 && retired.Count > 0; attempt++)
        {
            GC.Collect();
            // Waiting lets finalizers that still hold references into a context finish before
            // liveness is checked.
            GC.WaitForPendingFinalizers();
            retired.RemoveAll(reference => !reference.IsAlive);
        }
        // With 3 retired and 2 collected this logs "2 collected, 1 still loaded".
        Log($"leak check: {before - retired.Count} collected, {retired.Count} still loaded");
        return retired.Count;
    }

    private void Log(string text) => HostLog.Write("extension " + Name + " " + text);
}

/// <summary>
/// The declared element-type vocabulary: resolves type names to Rhino geometry types,
/// pick filters, families and labels.
/// </summary>
public static class GeometryVocabulary
{
    /// <summary>
    /// Built once, keyed by ordinal full name. Only GeometryBase and its subclasses are listed, so
    /// the structs Point3d and ComponentIndex never resolve here and are matched by name instead.
    /// </summary>
    private static readonly Dictionary<string, Type> Types = typeof(GeometryBase).Assembly
        .GetExportedTypes()
        .Where(t => t == typeof(GeometryBase) || t.IsSubclassOf(typeof(GeometryBase)))
        .ToDictionary(t => t.FullName!, t => t, StringComparer.Ordinal);

    /// <summary>
    /// Unknown names resolve to null.
    /// </summary>
    public static Type? Resolve(string elementTypeName) =>
        elementTypeName == "System.Object"
            ? typeof(GeometryBase)
            : Types.GetValueOrDefault(elementTypeName);

    /// Pick filters by geometry type; the first assignable entry wins.
    private static readonly (Type Type, ObjectType Filter)[] Filters =
    [
        (typeof(Curve), ObjectType.Curve),
        (typeof(Brep), ObjectType.Brep | ObjectType.Surface | ObjectType.Extrusion),
        (typeof(ClippingPlaneSurface), ObjectType.ClipPlane),
        (typeof(Extrusion), ObjectType.Extrusion),
        (typeof(Surface), ObjectType.Surface | ObjectType.Extrusion),
        (typeof(Mesh), ObjectType.Mesh),
        (typeof(SubD), ObjectType.SubD),
        (typeof(Point), ObjectType.Point),
        (typeof(PointCloud), ObjectType.PointSet),
        (typeof(Light), ObjectType.Light),
        (typeof(TextDot), ObjectType.TextDot),
        (typeof(AnnotationBase), ObjectType.Annotation),
        (typeof(Hatch), ObjectType.Hatch),
        (typeof(InstanceReferenceGeometry), ObjectType.InstanceReference),
        (typeof(DetailView), ObjectType.Detail),
        (typeof(MorphControl), ObjectType.MorphControl)
    ];

    public static ObjectType FilterFor(Type type)
    {
        // A subclass must precede its base, for example ClippingPlaneSurface ahead of Surface.
        // When no entry matches, FirstOrDefault yields the default tuple, whose Filter is None.
        var match = Filters.FirstOrDefault(entry => entry.Type.IsAssignableFrom(type));
        if (match.Filter != ObjectType.None) return match.Filter;
        // The GeometryBase root picks any object except definitions, grips, cages and phantoms.
        // Any other unmatched geometry type picks AnyObject.
        return type == typeof(GeometryBase)
            ? ObjectType.AnyObject & ~(ObjectType.InstanceDefinition | ObjectType.Grip | ObjectType.Cage | ObjectType.Phantom)
            : ObjectType.AnyObject;
    }

    public static bool IsPoint3d(string elementTypeName) =>
        elementTypeName == typeof(Point3d).FullName;
    public static bool IsComponentIndex(string elementTypeName) =>
        elementTypeName == typeof(ComponentIndex).FullName;

    public static bool CanPick(string elementTypeName) =>
        IsPoint3d(elementTypeName) || IsComponentIndex(elementTypeName) || Resolve(elementTypeName) is not null;

    /// <summary>
    /// Precondition: CanPick is true. Otherwise Resolve returns null and FilterFor receives null.
    /// </summary>
    public static ObjectType PickFilter(string elementTypeName) =>
        IsPoint3d(elementTypeName) ? ObjectType.Point :
        IsComponentIndex(elementTypeName)
            ? ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD
              | ObjectType.BrepVertex | ObjectType.EdgeFilter
              | ObjectType.MeshVertex | ObjectType.MeshEdge | ObjectType.MeshFace
              | ObjectType.Extrusion :
        FilterFor(Resolve(elementTypeName)!);

    /// What a pick actually captured, which is not always what it asked for: a surface
    /// click can capture the Brep that owns it. Null when the captured type disagrees —
    /// returning a value of the wrong shape would corrupt the consuming script's proxy.
    public static object? ExtractPick(ObjRef reference, string elementTypeName) =>
        IsPoint3d(elementTypeName)
            ? reference.Point()?.Location
            : Extract(reference, Resolve(elementTypeName)!);

    /// The shape a pick delivers for the element's cardinality: a typed array for a
    /// list, and the bare first value otherwise.
    public static object? PickValue(IReadOnlyList<object> values, string elementTypeName, bool list) => list
        ? IsPoint3d(elementTypeName) ? values.Cast<Point3d>().ToArray() :
          IsComponentIndex(elementTypeName) ? values.Cast<ComponentIndex>().ToArray() :
          values.Cast<GeometryBase>().ToArray()
        : values[0];

    /// What a gathered leaf may be, by what it can do rather than its declared root, so a
    /// PolylineCurve or NurbsCurve is a curve even though only the Curve root is named.
    public static string? Family(object leaf) => leaf switch
    {
        Curve or Line or Polyline => "curve",
        Point3d or Point or PointCloud => "point",
        Brep or Surface or Mesh or SubD => "surface",
        GeometryBase => "other",
        _ when leaf.GetType().GetMethod("toRhinoMesh", Type.EmptyTypes)?.ReturnType == typeof(Mesh) => "surface",
        _ => null
    };

    /// Which family a declared element can deliver wholesale. GeometryBase and component
    /// indexes are "mixed".
    public static string? FamilyOf(string elementTypeName)
    {
        if (IsPoint3d(elementTypeName)) return "point";
        if (IsComponentIndex(elementTypeName)) return "mixed";
        var type = Resolve(elementTypeName);
        if (type is null) return null;
        if (type == typeof(GeometryBase)) return "mixed";
        if (typeof(Curve).IsAssignableFrom(type)) return "curve";
        if (type == typeof(Point) || type == typeof(PointCloud)) return "point";
        if (typeof(Brep).IsAssignableFrom(type) || typeof(Surface).IsAssignableFrom(type)
            || type == typeof(Mesh) || type == typeof(SubD)) return "surface";
        return "other";
    }

    public static string CountLabel(string elementTypeName, int count)
    {
        var singular = IsPoint3d(elementTypeName) ? "point"
            : IsComponentIndex(elementTypeName) ? "sub-object"
            : Resolve(elementTypeName) switch
            { null => "object", { } type when type == typeof(GeometryBase) => "object",
                var type when typeof(Curve).IsAssignableFrom(type) => "curve",
                var type when type == typeof(Point) => "point",
                var type when type == typeof(Mesh) => "mesh",
                var type => type.Name };
        // A mesh count of 2 gives "2 meshes", 3 Breps gives "3 Breps" from the type name, and 0
        // takes the plural, as in "0 curves".
        return count.ToString() + " " + (count == 1 ? singular : singular == "mesh" ? "meshes" : singular + "s");
    }

    /// What the user sees identifies a geometry; never a rendering-mesh internal.
    public static string Describe(object value)
    {
        // The specific curve types come before Curve so they get their detailed text, and
        // GeometryBase catches the remaining geometry by type name.
        return value switch
        {
            ComponentIndex part => DescribeComponent(part),
            Point3d point => FormatPoint(point),
            Point point => FormatPoint(point.Location),
            Polyline polyline => polyline.Count == 0 ? "Empty polyline"
                : $"Polyline · {polyline.Count} points · start {FormatPoint(polyline[0])}",
            PolylineCurve polyline => $"PolylineCurve · {polyline.PointCount} points · {(polyline.IsClosed ? "closed" : "open")}",
            NurbsCurve curve => $"NurbsCurve · degree {curve.Degree} · {curve.Points.Count} control points · {(curve.IsClosed ? "closed" : "open")}",
            Curve curve => $"{curve.GetType().Name} · {(curve.IsClosed ? "closed" : "open")}",
            Brep brep => $"Brep · {brep.Faces.Count} face{(brep.Faces.Count == 1 ? "" : "s")} · {(brep.IsSolid ? "closed" : "open")}",
            Mesh mesh => $"Mesh · {mesh.Vertices.Count} vertices · {mesh.Faces.Count} faces",
            SubD subd => $"SubD · {subd.Faces.Count} faces",
            PointCloud cloud => $"PointCloud · {cloud.Count} points",
            TextDot dot => $"{dot.Text[..Math.Min(dot.Text.Length, 80)]} · {FormatPoint(dot.Point)}",
            GeometryBase unknown => unknown.GetType().Name,
            _ => value.GetType().Name
        };
    }

    public static string DescribeComponent(ComponentIndex part) => $"{part.ComponentIndexType} {part.Index}";

    /// <summary>
    /// The invariant culture keeps '.' as the separator. At most three decimals are kept and
    /// trailing zeros are dropped, so (1.5, 0, 2.1234) prints "(1.5, 0, 2.123)".
    /// </summary>
    public static string FormatPoint(Point3d point) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", point.X, point.Y, point.Z);

    /// Dispatch by the declared Rhino family, not by an interface: extracting by guesswork
    /// captures the wrong kind for brep-owned surfaces and leaves face and edge counts at 0.
    /// Always an independent duplicate, because the document is later deleted and would
    /// collect the borrowed geometry under the script.
    public static GeometryBase? Extract(ObjRef reference, Type type)
    {
        // Brep, Surface and Mesh are matched exactly and every curve subtype goes through Curve().
        // Any other type reads the whole object's geometry.
        GeometryBase? borrowed = type == typeof(Brep) ? reference.Brep()
            : type == typeof(Surface) ? reference.Surface()
            : typeof(Curve).IsAssignableFrom(type) ? reference.Curve()
            : type == typeof(Mesh) ? reference.Mesh()
            : reference.Geometry();
        var duplicated = borrowed?.Duplicate();
        if (duplicated is null || type.IsInstanceOfType(duplicated)) return duplicated;
        // The copy of the wrong kind is disposed here because nothing else owns it.
        duplicated.Dispose();
        return null;
    }
}

internal static class HostLog
{
    /// <summary>
    /// One file in the temp folder; this code only ever appends to it.
    /// </summary>
    public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brirevik-agent.log");
    private static readonly object Gate = new();
    private const int MaxLine = 4000;

    public static void Write(string text)
    {
        if (text.Length > MaxLine)
        {
            // A 5000-character message keeps its first 4000 characters followed by "… [5000
            // chars]".
            text = text[..MaxLine] + $"… [{text.Length} chars]";
        }
        // A logging failure, such as a locked file, never reaches the caller.
        try
        {
            // The lock serializes appends from threads of this process only.
            lock (Gate)
            {
                File.AppendAllText(Path, $"{DateTime.Now:HH:mm:ss.fff} {text}\n");
            }
        }
        catch
        {
        }
    }

    public static void Fatal(object error)
    {
        Write("fatal " + error);
    }
}
