/*
 * Checks how the plug-in handles Rhino geometry. It runs template and test scripts, previews and
 * bakes their outputs, and picks document objects and sub-objects into inputs. It also checks the
 * vocabulary and sub-object helpers that label and resolve geometry. Make and Take are script
 * sources compiled into a Working Repo. Pick selects objects in the document before sending a pick
 * action, and Drawn counts the draw calls of the view's last recorded redraw. Assertions read the
 * snapshot's ports by name through Ports and Labels.
 */
using System.Drawing;
using System.Text.Json;
using brireVik.Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using Rhino.Runtime;
using K = Rhino.Geometry.ComponentIndexType;

public class GeometryTests : PluginTest
{
    // Three polylines of 2, 3 and 4 points, and a mesh of two quads; then a Script that takes curves and sub-objects.
    const string Make = """
        using System.Collections.Generic; using Rhino.Geometry;
        public class Make { public void Run(out List<Polyline> Lines, out Mesh Grid) {
            Lines = new List<Polyline>();
            for (int i = 0; i < 3; i++) { var line = new Polyline(); for (int j = 0; j < i + 2; j++) line.Add(new Point3d(j, i, 0)); Lines.Add(line); }
            Grid = new Mesh();
            for (int i = 0; i < 6; i++) Grid.Vertices.Add(i % 3, 5 + i / 3, 0);
            Grid.Faces.AddFace(0, 1, 4, 3); Grid.Faces.AddFace(1, 2, 5, 4); } }
        """;
    /// <summary>
    /// Sums the lengths of the picked curves and reports the counts; Parts is null until picked,
    /// and the ?? turns that into 0.
    /// </summary>
    const string Take = """
        using System.Collections.Generic; using Rhino.Geometry;
        public class Take { public void Run(List<Curve> Curves, ComponentIndex[] Parts, out double Length, out string Info) {
            Length = 0; foreach (var c in Curves) Length += c.GetLength();
            Info = Curves.Count + " curves, " + (Parts?.Length ?? 0) + " parts"; } }
        """;

    static RhinoDoc Doc => HostLoop.Document!;
    /// <summary>
    /// Keys the snapshot's ports by name; two ports with the same name would make ToDictionary
    /// throw.
    /// </summary>
    static Dictionary<string, JsonElement> Ports(JsonElement s) => s.GetProperty("ports").EnumerateArray().ToDictionary(p => p.GetProperty("name").GetString()!);
    /// <summary>
    /// Returns the label of each picked item of a port, in list order.
    /// </summary>
    static string[] Labels(JsonElement port) => port.GetProperty("picked").GetProperty("items").EnumerateArray().Select(i => i.GetProperty("label").GetString()!).ToArray();
    /// <summary>
    /// Counts calls to one draw method in the last redraw, optionally only those in one colour.
    /// Colours are compared by ARGB value because Color equality also compares names, so Color.Red
    /// would not equal the same colour read back from ARGB.
    /// </summary>
    static int Drawn(string method, Color? color = null) => Doc.Views.LastDrawn!.Drawn.Count(d => d.Method == method && (color is null || d.Color.ToArgb() == color.Value.ToArgb()));
    /// <summary>
    /// Returns the ids of document objects of one type, in the order the document enumerates them.
    /// </summary>
    static Guid[] Ids(ObjectType type) => Doc.Objects.Where(o => o.ObjectType == type).Select(o => o.Id).ToArray();

    /// <summary>Selects the objects in Rhino first, then picks: the pick takes the selection, as Rhino's pre-select does.</summary>
    static JsonElement Pick(string name, string mode, int index, params Guid[] ids)
    {
        // With no ids, as for Parts below, the pick takes whatever is already selected, including
        // a sub-object.
        foreach (var id in ids) Doc.Objects.Select(id);
        return Act(new { action = "pick", name, mode, index });
    }

    /// <summary>
    /// Writes the template into an empty folder and runs each of its three scripts. It then checks
    /// that a second write into the now filled folder is refused.
    /// </summary>
    [Fact] // job 14
    public void NewWritesTheWorkingRepoTemplateWhoseScriptsRunAndGiveGeometry()
    {
        var repo = Path.Combine(Home, "work");
        var s = Act(new { action = "new", path = repo });
        Assert.Equal(17, Directory.GetFiles(repo, "*", SearchOption.AllDirectories).Length);
        Assert.Equal(["Curve Smoothing", "Hex Attractor", "My Component"], s.GetProperty("scripts").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.Contains("empty folder", Act(new { action = "new", path = repo }).GetProperty("error").GetString());

        Act(new { action = "select", entry = "Components/MyComponent.cs" });
        Assert.Equal(5, Ports(Act(new { action = "run" }))["Points"].GetProperty("value").GetArrayLength());

        Act(new { action = "select", entry = "Components/HexAttractorComponent.cs" });
        var hex = Ports(Act(new { action = "run" }));
        Assert.Equal("pick", hex["Attractor"].GetProperty("kind").GetString());
        Assert.Equal(48, hex["Cells"].GetProperty("value").GetArrayLength());
        Assert.StartsWith("Polyline · 7 points", hex["Cells"].GetProperty("value")[0].GetString());
        Assert.Equal("point", hex["Centers"].GetProperty("family").GetString());

        Act(new { action = "select", entry = "Components/CurveSmoothingComponent.cs" });
        // Four points zigzag in unit steps, giving the smoothing script a curve with corners to
        // smooth.
        var zigzag = Doc.Objects.AddPolyline([new(0, 0, 0), new(1, 1, 0), new(2, 0, 0), new(3, 1, 0)]);
        // Mode pick with index -1 replaces the whole input with the current selection.
        Pick("Curve", "pick", -1, zigzag);
        var s2 = Act(new { action = "run" });
        Assert.Equal("Smoothed 33 points", s2.GetProperty("result").GetProperty("info").GetString());
        Assert.Equal("curve", Ports(s2)["Smoothed"].GetProperty("family").GetString());
    }

    [Fact] // job 18
    public void BakedOutputsArePickedReorderedHiddenSelectedAndPreviewed()
    {
        Act(new { action = "open", path = Repo(("Components/Make.cs", Make), ("Components/Take.cs", Take)) });
        Act(new { action = "select", entry = "Components/Make.cs" });
        Act(new { action = "run" });
        // Make gives three polylines and one mesh. Each curve is drawn once, and the mesh once
        // shaded and once as wires.
        Assert.Equal((3, 1, 1), (Drawn("DrawCurve"), Drawn("DrawMeshShaded"), Drawn("DrawMeshWires")));
        Act(new { action = "previewVisible", name = "Lines", visible = false });
        Act(new { action = "previewStyle", name = "Grid", color = "#FF0000", weight = 1, size = 5, shading = 0 });
        // With Lines hidden no curve is drawn. Shading 0 leaves only the mesh wires, now in the
        // red of the new style.
        Assert.Equal((0, 0, 1), (Drawn("DrawCurve"), Drawn("DrawMeshShaded"), Drawn("DrawMeshWires", Color.Red)));

        // Three polylines and the mesh make four objects, baked as one undo step.
        Assert.Equal("Baked 4 object(s). Undo with Rhino Undo.", Act(new { action = "bake", names = new[] { "Lines", "Grid" } }).GetProperty("message").GetString());
        Assert.Equal("brireVik Bake", Doc.UndoDescription);
        // curves keeps document order, which the labels below show as the 2-, 3- and 4-point
        // lines.
        var curves = Ids(ObjectType.Curve);
        var mesh = Doc.Objects.FindId(Ids(ObjectType.Mesh).Single())!;
        mesh.Attributes.ObjectColor = Color.Orange;
        // Picking in color mode takes the object's colour into the output's preview, so the wires
        // are now drawn orange.
        Pick("Grid", "color", -1, mesh.Id);
        Assert.Equal(1, Drawn("DrawMeshWires", Color.Orange));

        // Pick two curves and add the third; a face of the mesh as a sub-object.
        Act(new { action = "select", entry = "Components/Take.cs" });
        Pick("Curves", "pick", -1, curves[0], curves[1]);
        // add appends the selection to what is already picked, giving three curves.
        Pick("Curves", "add", -1, curves[2]);
        // Selects face 1 of the baked mesh as a sub-object; the Parts pick sends no ids and takes
        // the face from the selection.
        mesh.SelectSubObject(new(K.MeshFace, 1), true, true, true);
        var s = Pick("Parts", "pick", -1);
        Assert.Equal("3 curves", Ports(s)["Curves"].GetProperty("picked").GetProperty("label").GetString());
        Assert.Equal(2, Ports(s)["Curves"].GetProperty("style").GetProperty("weight").GetInt32());
        Assert.Equal(["MeshFace 1"], Labels(Ports(s)["Parts"]));
        Assert.Equal((3, 1), (Drawn("DrawCurve"), Drawn("DrawMeshShaded")));
        s = Act(new { action = "run" });
        Assert.Equal("3 curves, 1 parts", s.GetProperty("result").GetProperty("info").GetString());
        // The polylines run along x in unit steps, so their lengths are 1, 2 and 3, totalling 6.
        Assert.Equal(6.0, Ports(s)["Length"].GetProperty("value").GetDouble());

        string[] Points(params int[] counts) => counts.Select(n => $"PolylineCurve · {n} points · open").ToArray();
        // one replaces the item at the given index. Setting index 2 of the 2-, 3- and 4-point list
        // to the 3-point curve reads 2, 3, 3; the next pick puts the 4-point curve back.
        Assert.Equal(Points(2, 3, 3), Labels(Ports(Pick("Curves", "one", 2, curves[1]))["Curves"]));
        Pick("Curves", "one", 2, curves[2]);
        // Moving item 0 to position 2 turns the point counts 2, 3, 4 into 3, 4, 2.
        Assert.Equal(Points(3, 4, 2), Labels(Ports(Act(new { action = "reorder", name = "Curves", from = 0, to = 2 }))["Curves"]));

        s = Act(new { action = "elementVisible", name = "Curves", index = 0, visible = false });
        Assert.False(Ports(s)["Curves"].GetProperty("picked").GetProperty("items")[0].GetProperty("visible").GetBoolean());
        // Hiding element 0 leaves two of the three picked curves drawn.
        Assert.Equal(2, Drawn("DrawCurve"));

        // After the reorder, item 1 is the 4-point curve, curves[2], and it becomes the only
        // selected object.
        Act(new { action = "selectPicked", name = "Curves", index = 1 });
        Assert.Equal([curves[2]], Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
        Assert.Equal(1, Drawn("DrawCurve")); // a selected source is drawn by Rhino, not again by the preview
        // Without an index every picked item is selected again, here mesh face 1 as a sub-object.
        Act(new { action = "selectPicked", name = "Parts" });
        Assert.True(mesh.IsSubObjectSelected(new(K.MeshFace, 1)));
    }

    [Fact] // job 18: a picked object replaced or deleted in the document
    public void ReplacedPicksAreReExtractedAndDeletedOnesNeedANewPick()
    {
        Act(new { action = "open", path = Repo(("Components/Take.cs", Take)) });
        Act(new { action = "select", entry = "Components/Take.cs" });
        var line = Doc.Objects.AddLine(new(0, 0, 0), new(1, 0, 0));
        Pick("Curves", "pick", -1, line);
        Act(new { action = "run" });
        // Replacing the picked object's geometry marks the last result as not current; the next
        // run extracts the new line of length 4.
        Doc.Objects.Replace(line, new LineCurve(new Point3d(0, 0, 0), new Point3d(4, 0, 0)));
        Assert.False(Snapshot().GetProperty("current").GetBoolean());
        var s = Act(new { action = "run" });
        Assert.Equal(4.0, Ports(s)["Length"].GetProperty("value").GetDouble());

        // Deleting the object leaves nothing to extract, so the pick is cleared and an error asks
        // for a new one.
        Doc.Objects.Delete(line, true);
        HostLoop.Pump(); // the next Idle re-extracts, and its error reaches the page after it
        s = Snapshot();
        Assert.Equal("Picked geometry is unavailable for Curves; pick again.", s.GetProperty("error").GetString());
        Assert.Equal(JsonValueKind.Null, Ports(s)["Curves"].GetProperty("picked").ValueKind);
    }

    [Fact]
    public void VocabularyFiltersFamiliesLabelsAndDescribes()
    {
        // Geometry types and System.Object can be picked; a double cannot.
        Assert.Equal([true, true, false], new[] { "Rhino.Geometry.NurbsCurve", "System.Object", "System.Double" }.Select(GeometryVocabulary.CanPick));
        Assert.Equal(ObjectType.Point, GeometryVocabulary.PickFilter("Rhino.Geometry.Point3d"));
        Assert.Equal(ObjectType.Curve, GeometryVocabulary.PickFilter("Rhino.Geometry.PolylineCurve"));
        // A PlaneSurface input also accepts extrusions, and a ComponentIndex input admits mesh
        // faces among its sub-object types.
        Assert.Equal(ObjectType.Surface | ObjectType.Extrusion, GeometryVocabulary.PickFilter("Rhino.Geometry.PlaneSurface"));
        Assert.True(GeometryVocabulary.PickFilter("Rhino.Geometry.ComponentIndex").HasFlag(ObjectType.MeshFace));

        // Family sorts instances: a Polyline counts as a curve like a LineCurve, a Brep as a
        // surface, a TextDot as other, and a non-geometry value gives null.
        Assert.Equal(["curve", "curve", "point", "surface", "other", null],
            new object[] { new Polyline(), new LineCurve(new Line()), new Point3d(), Brep.CreateFromBox(new([new(0, 0, 0), new(1, 1, 1)])), new TextDot("a", new()), 1.0 }
            .Select(GeometryVocabulary.Family));
        // FamilyOf works on type names. A base type such as GeometryBase and a ComponentIndex can
        // hold several families, hence mixed.
        Assert.Equal(["curve", "point", "surface", "mixed", "mixed", "other", null],
            new[] { "Rhino.Geometry.NurbsCurve", "Rhino.Geometry.Point3d", "Rhino.Geometry.Extrusion", "Rhino.Geometry.GeometryBase", "Rhino.Geometry.ComponentIndex", "Rhino.Geometry.TextDot", "System.Int32" }
            .Select(GeometryVocabulary.FamilyOf));
        // Count labels use the plural for every count but 1, zero included, as in 0 points.
        Assert.Equal(["1 curve", "2 meshes", "3 Breps", "2 sub-objects", "0 points"],
            new[] { ("Rhino.Geometry.LineCurve", 1), ("Rhino.Geometry.Mesh", 2), ("Rhino.Geometry.Brep", 3), ("Rhino.Geometry.ComponentIndex", 2), ("Rhino.Geometry.Point3d", 0) }
            .Select(x => GeometryVocabulary.CountLabel(x.Item1, x.Item2)));
        Assert.Equal("Brep · 6 faces · closed", GeometryVocabulary.Describe(Brep.CreateFromBox(new([new(0, 0, 0), new(1, 1, 1)]))));
        Assert.Equal("(1, 2.5, 0)", GeometryVocabulary.Describe(new Point3d(1, 2.5, 0)));
        Assert.Equal("SubdFace 3", GeometryVocabulary.Describe(new ComponentIndex(K.SubdFace, 3)));
    }

    [Fact]
    public void SubObjectsResolveToMeshBrepAndSubDParts()
    {
        // A unit square as one quad, with vertices counter-clockwise from the origin.
        var mesh = new Mesh();
        mesh.Vertices.AddVertices([new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0)]);
        mesh.Faces.AddFace(0, 1, 2, 3);
        object? Part(GeometryBase g, K type, int index) => SubObjectGeometry.Resolve(g, new(type, index));

        // Vertex index 2 is the corner (1, 1, 0). A face comes back as a one-face mesh, and a
        // topology edge as a line of length 1.
        Assert.Equal(new Point3d(1, 1, 0), Part(mesh, K.MeshVertex, 2));
        Assert.Equal(4, Assert.IsType<Mesh>(Part(mesh, K.MeshFace, 0)).Vertices.Count);
        Assert.Equal(1, Assert.IsType<LineCurve>(Part(mesh, K.MeshTopologyEdge, 3)).GetLength());
        // An index past the last face, or a Brep component type on a mesh, resolves to null.
        Assert.Null(Part(mesh, K.MeshFace, 1));
        Assert.Null(Part(mesh, K.BrepFace, 0));

        // On a 2-unit box an edge has length 2, a face comes back as a one-face Brep, and a
        // negative index gives null.
        var box = Brep.CreateFromBox(new([new(0, 0, 0), new(2, 2, 2)]));
        Assert.Equal(new Point3d(2, 2, 0), Part(box, K.BrepVertex, 2));
        Assert.Equal(2, Assert.IsAssignableFrom<Curve>(Part(box, K.BrepEdge, 0)).GetLength());
        Assert.Equal(1, Assert.IsType<Brep>(Part(box, K.BrepFace, 5)).Faces.Count);
        Assert.Null(Part(box, K.BrepFace, -1));
        // An extrusion is resolved through Brep component indices: a unit segment extruded 3 units
        // puts vertex 2 at (1, 0, 3).
        var extrusion = Extrusion.Create(new PolylineCurve([new(0, 0, 0), new(1, 0, 0)]), 3, false)!;
        Assert.Equal(new Point3d(1, 0, 3), Part(extrusion, K.BrepVertex, 2));

        // SubD indices here count from 1. Vertex 1 is the mesh's first corner (0, 0, 0), face 1 is
        // the only face, and face 2 does not exist.
        var subd = SubD.CreateFromMesh(mesh);
        Assert.Equal(new Point3d(0, 0, 0), Part(subd, K.SubdVertex, 1));
        Assert.Equal(1, Assert.IsType<LineCurve>(Part(subd, K.SubdEdge, 1)).GetLength());
        Assert.True(Assert.IsType<Mesh>(Part(subd, K.SubdFace, 1)).Faces[0].IsQuad);
        Assert.Null(Part(subd, K.SubdFace, 2));
    }
}
