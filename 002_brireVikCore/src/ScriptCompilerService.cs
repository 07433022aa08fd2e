/*
 * Compiles a project folder's C# files with Roslyn into an in-memory assembly, loads it into its
 * own ScriptAssemblyLoadContext, and maps each source file to the classes in it that declare a Run
 * method. CompileProject keeps one result per folder and reuses it while the newest write time and
 * the file list are unchanged; otherwise it disposes the old result and compiles again. References
 * come from the runtime's platform assemblies, already-loaded non-collectible assemblies,
 * Grasshopper files found beside RhinoCommon, constructor extras and csproj HintPaths. Every
 * public entry point locks Gate.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

namespace brireVik.Core;

/// <summary>
/// Pairs a resolved HintPath with the metadata reference built from it.
/// </summary>
sealed record ProjectReference(string Path, MetadataReference Reference);
public sealed class ScriptCompilerService : IDisposable
{
    private readonly string[] extraReferences;
    private bool disposed;
    /// <summary>
    /// Keyed by full folder path, ignoring case, so "C:\Proj" and "c:\proj" share one entry.
    /// </summary>
    private readonly Dictionary<string, CompiledProject> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read once per instance; only the exact value "1" turns on debug builds with embedded
    /// sources.
    /// </summary>
    private readonly bool debug = Environment.GetEnvironmentVariable("BRIREVIK_DEBUG") == "1";
    internal object Gate { get; } = new();
    /// <summary>
    /// Both lists are replaced by every compile, cached or not, before emitting, so they describe
    /// the last attempt even when it failed.
    /// </summary>
    public IReadOnlyList<string> Messages { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> LastReferences { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Copied so later changes to the caller's array do not reach the reference list.
    /// </summary>
    public ScriptCompilerService(params string[] extraReferences) => this.extraReferences = extraReferences.ToArray();

    public CompiledProject CompileProject(string projectFolder)
    {
        lock (Gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Normalised first so relative and absolute spellings of one folder hit the same cache
            // key.
            projectFolder = Path.GetFullPath(projectFolder);
            var projectFile = FindProjectFile(projectFolder);
            var sources = Sources(projectFolder);
            var stamp = GetProjectStamp(projectFile, sources);
            // A deleted file, or an added one older than the rest, leaves the stamp as it was: the file list tells.
            if (cache.TryGetValue(projectFolder, out var compiled) && compiled.LastWriteUtc == stamp &&
                compiled.Sources.SequenceEqual(sources)) return compiled;
            // The stale entry is gone before compiling, so if Compile throws, nothing is cached
            // and the next call tries again.
            if (cache.Remove(projectFolder, out var stale)) stale.Dispose();
            var fresh = Compile(projectFolder, projectFile, sources, stamp);
            cache[projectFolder] = fresh;
            return fresh;
        }
    }
    /// <summary>
    /// Leaves the cache untouched; the returned project is held by no one else, so its disposal
    /// rests with the caller.
    /// </summary>
    public CompiledProject CompileUncached(string projectFolder)
    {
        lock (Gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            projectFolder = Path.GetFullPath(projectFolder);
            var projectFile = FindProjectFile(projectFolder);
            var sources = Sources(projectFolder);
            return Compile(projectFolder, projectFile, sources, GetProjectStamp(projectFile, sources));
        }
    }
    /// <summary>
    /// Looks only in the top folder and takes the first match in the order the file system returns.
    /// </summary>
    private static string FindProjectFile(string projectFolder) => Directory.GetFiles(projectFolder, "*.csproj").FirstOrDefault() ?? throw new FileNotFoundException("No .csproj found in project folder.", projectFolder);
    private CompiledProject Compile(string projectFolder, string projectFile, string[] files, DateTime stamp)
    {
        if (files.Length == 0) throw new InvalidOperationException("Project contains no .cs files.");
        var options = CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Latest);
        var trees = files.Select(p =>
        {
            using var stream = File.OpenRead(p);
            // The file path becomes the tree's path, so diagnostics name the file; canBeEmbedded
            // must be set in debug because EmbeddedText.FromSource below requires it.
            return CSharpSyntaxTree.ParseText(SourceText.From(stream, checksumAlgorithm: SourceHashAlgorithm.Sha1, canBeEmbedded: debug), options, p);
        }).ToArray();
        var messages = new List<string>();
        var assemblies = BuildBaseReferences();
        // Materialised before adding, so the unresolved-name checks see only base references and
        // the set is not changed while the iterator reads it.
        foreach (var reference in ReadProjectReferences(projectFile, messages, assemblies).ToArray()) assemblies.Add(reference.Path);
        LastReferences = assemblies.Order(StringComparer.OrdinalIgnoreCase).ToArray();
        if (!assemblies.Any(p => Path.GetFileName(p).Equals("Grasshopper.dll", StringComparison.OrdinalIgnoreCase)))
            messages.Add("Grasshopper.dll not found in host/install references; GH-dependent scripts may not compile.");
        Messages = messages.ToArray();
        // A fresh GUID name lets repeated compiles of one folder be loaded side by side without
        // name clashes.
        var compilation = CSharpCompilation.Create(
            $"brireVik.Script.{Guid.NewGuid():N}", trees,
            assemblies.Select(p => MetadataReference.CreateFromFile(p)),
            new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: debug ? OptimizationLevel.Debug : OptimizationLevel.Release));
        using var output = new MemoryStream();
        var result = debug
            ? compilation.Emit(output, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.Embedded), embeddedTexts: trees.Select(tree => EmbeddedText.FromSource(tree.FilePath, tree.GetText())))
            : compilation.Emit(output);
        // Only a failed emit throws, and the message then carries warnings as well as errors.
        if (!result.Success) throw new ScriptCompileException(string.Join(Environment.NewLine,
            result.Diagnostics.Where(d => d.Severity is DiagnosticSeverity.Error or DiagnosticSeverity.Warning)));
        // Rewound because Emit leaves the position at the end of the stream.
        output.Position = 0;
        var context = new ScriptAssemblyLoadContext(assemblies);
        try
        {
            var assembly = context.LoadFromStream(output);
            var components = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var tree in trees)
            {
                // Matches nested classes too, and any method named Run whatever its parameters.
                string[] types = tree.GetRoot().DescendantNodes().OfType<ClassDeclarationSyntax>()
                    .Where(c => c.Members.OfType<MethodDeclarationSyntax>().Any(m => m.Identifier.ValueText == "Run"))
                    .Select(GetFullTypeName).ToArray();
                components[Path.GetRelativePath(projectFolder, tree.FilePath).Replace('\\', '/')] = types;
                // Also keyed by bare file name; with "a/Foo.cs" and "b/Foo.cs", the key "Foo.cs"
                // ends up holding whichever comes later in files.
                components[Path.GetFileName(tree.FilePath)] = types;
            }
            return new(projectFolder, assembly, context, stamp, components) { Sources = files };
        }
        catch { context.Unload(); throw; }
    }
    public void Invalidate(string projectFolder)
    {
        // The next CompileProject for this folder then compiles from scratch.
        lock (Gate) if (cache.Remove(Path.GetFullPath(projectFolder), out var p)) p.Dispose();
    }
    /// <summary>
    /// Takes the newest write time of the csproj and all sources, e.g. csproj 10:00 and sources
    /// 10:05 and 09:00 give 10:05.
    /// </summary>
    private static DateTime GetProjectStamp(string projectFile, string[] sources)
    {
        var stamp = File.GetLastWriteTimeUtc(projectFile);
        foreach (var file in sources)
        {
            var written = File.GetLastWriteTimeUtc(file);
            if (written > stamp) stamp = written;
        }
        return stamp;
    }
    /// <summary>
    /// Recursive, skipping anything under a bin or obj folder inside the project.
    /// </summary>
    private static string[] Sources(string folder) => Directory.GetFiles(folder, "*.cs", SearchOption.AllDirectories).Where(p => !IsBuildOutput(folder, p)).ToArray();
    // Only the part of the path inside the project counts: the project itself may lie under a folder named bin or obj.
    internal static bool IsBuildOutput(string folder, string path) => Path.GetRelativePath(folder, path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(p => p.Equals("bin", StringComparison.OrdinalIgnoreCase) || p.Equals("obj", StringComparison.OrdinalIgnoreCase));
    private HashSet<string> BuildBaseReferences()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If the runtime gives no list, the empty string splits to one empty path, which AddPath
        // drops.
        foreach (var p in (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "").Split(Path.PathSeparator)) AddPath(paths, p);
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic assemblies have no file, and collectible ones include earlier script builds,
            // so both are skipped.
            if (asm.IsDynamic || System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(asm)?.IsCollectible == true) continue;
            AddPath(paths, asm.Location);
            if (asm.GetName().Name == "RhinoCommon")
            {
                var directory = Path.GetDirectoryName(asm.Location)!;
                // For ...\System\netcore\RhinoCommon.dll the directory steps up to ...\System, so
                // the Grasshopper path becomes ...\Plug-ins\Grasshopper\Grasshopper.dll.
                if (Path.GetFileName(directory).Equals("netcore", StringComparison.OrdinalIgnoreCase)) directory = Path.GetDirectoryName(directory)!;
                AddPath(paths, Path.GetFullPath(Path.Combine(directory, "..", "Plug-ins", "Grasshopper", "Grasshopper.dll")));
                AddPath(paths, Path.GetFullPath(Path.Combine(directory, "..", "Plug-ins", "Grasshopper", "GH_IO.dll")));
            }
        }
        foreach (var p in extraReferences) AddPath(paths, p);
        return paths;
    }
    private static void AddPath(HashSet<string> paths, string path)
    {
        // Missing files are skipped, as is any file named Rhino3dm.
        if (File.Exists(path) && !Path.GetFileNameWithoutExtension(path).Equals("Rhino3dm",StringComparison.OrdinalIgnoreCase)) paths.Add(Path.GetFullPath(path));
    }
    private static IEnumerable<ProjectReference> ReadProjectReferences(
        string projectFile,
        List<string> messages,
        HashSet<string> hostReferences)
    {
        // Matches Reference elements in any XML namespace; those without a HintPath are ignored.
        foreach (var reference in System.Xml.Linq.XDocument.Load(projectFile).Descendants().Where(e => e.Name.LocalName == "Reference"))
        {
            // Keeps only the simple assembly name before the first comma; null if Include is
            // absent.
            var name = reference.Attribute("Include")?.Value.Split(',')[0];
            var hint = reference.Elements().FirstOrDefault(e => e.Name.LocalName == "HintPath")?.Value;
            if (string.IsNullOrWhiteSpace(hint)) continue;
            // Each $(Name) becomes that environment variable's value; unknown names stay as
            // written.
            var expanded = System.Text.RegularExpressions.Regex.Replace(
                hint.Trim(),
                @"\$\(([A-Za-z_][A-Za-z0-9_]*)\)",
                match => Environment.GetEnvironmentVariable(match.Groups[1].Value) ?? match.Value);
            // A leftover $( means the path cannot be resolved; it is reported only when no base
            // reference already has that assembly name.
            if (expanded.Contains("$(", StringComparison.Ordinal))
            {
                if (!hostReferences.Any(path => Path.GetFileNameWithoutExtension(path).Equals(name, StringComparison.OrdinalIgnoreCase)))
                    messages.Add("Unresolved reference HintPath: " + hint);
                continue;
            }
            // Also expands %VAR% forms, then resolves relative paths against the csproj folder.
            var path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(expanded), Path.GetDirectoryName(projectFile)!);
            if (File.Exists(path))
                yield return new(path, MetadataReference.CreateFromFile(path));
            else
                messages.Add("Reference HintPath not found: " + path);
        }
    }
    /// <summary>
    /// For class Inner nested in Outer inside namespace A.B, this yields "A.B.Outer+Inner", the
    /// form reflection uses for nested types.
    /// </summary>
    private static string GetFullTypeName(ClassDeclarationSyntax type)
    {
        var names = type.AncestorsAndSelf().OfType<ClassDeclarationSyntax>().Reverse().Select(c => c.Identifier.ValueText);
        var ns = string.Join(".", type.Ancestors().OfType<BaseNamespaceDeclarationSyntax>().Reverse().Select(n => n.Name.ToString()));
        return (ns.Length == 0 ? "" : ns + ".") + string.Join("+", names);
    }
    /// <summary>
    /// Repeated calls do nothing; only cached projects are disposed, not those from
    /// CompileUncached.
    /// </summary>
    public void Dispose()
    {
        lock (Gate)
        {
            if (disposed) return;
            disposed = true;
            foreach (var project in cache.Values) project.Dispose();
            cache.Clear();
        }
    }
}
