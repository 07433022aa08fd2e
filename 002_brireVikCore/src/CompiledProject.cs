/*
 * Wraps one compiled build that lives in a collectible load context, maps entry file names to the
 * type names found in them, and on disposal unloads the context, then clears System.Text.Json's
 * metadata cache. A message-only exception type is declared alongside. ExtensionRepositoryTemplate
 * writes new folders from template files embedded as manifest resources. Creating a repository
 * writes the repository files verbatim, then one starter Extension whose file names and text have
 * the starter name replaced.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.CodeAnalysis.CSharp;

namespace brireVik.Core;

public sealed class CompiledProject : IDisposable
{
    // System.Text.Json caches metadata for the types it has serialized. Clearing that cache after unloading drops its
    // references to types of the unloaded build.
    private static readonly MethodInfo? JsonClearCache =
        typeof(JsonSerializer).Assembly.GetType("System.Text.Json.JsonSerializerOptionsUpdateHandler")
            ?.GetMethod("ClearCache", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// The collectible context that holds Assembly; Dispose unloads it, and outside code only
    /// reaches it through the weak reference from LoadContextReference.
    /// </summary>
    private readonly ScriptAssemblyLoadContext loadContext;
    public string ProjectFolder { get; }
    public Assembly Assembly { get; }
    public DateTime LastWriteUtc { get; }
    /// <summary>
    /// Keys are entry file paths or names; values are the full type names found in that file, and
    /// ResolveEntryType accepts only a list of exactly one.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> EntryCandidates { get; }
    // The source files compiled, in the order they were found.
    internal string[] Sources { get; init; } = [];
    internal CompiledProject(string projectFolder, Assembly assembly, ScriptAssemblyLoadContext loadContext, DateTime lastWriteUtc, IReadOnlyDictionary<string, IReadOnlyList<string>> entryCandidates)
    {
        ProjectFolder = projectFolder;
        Assembly = assembly;
        this.loadContext = loadContext;
        LastWriteUtc = lastWriteUtc;
        EntryCandidates = entryCandidates;
    }
    public Type ResolveEntryType(string entryFile)
    {
        if (string.IsNullOrWhiteSpace(entryFile))
            throw new MissingMethodException("Could not resolve an entry file from the operation name.");
        // Backslashes become forward slashes so Windows-style paths match the keys; on a miss the
        // bare file name is tried, so "ops\Sun.cs" looks up "ops/Sun.cs" and then "Sun.cs".
        var normalizedName = entryFile.Replace('\\', '/');
        if (!EntryCandidates.TryGetValue(normalizedName, out var candidates))
            EntryCandidates.TryGetValue(Path.GetFileName(normalizedName), out candidates);
        if (candidates is null)
            throw new MissingMethodException($"Entry file not found in project: {entryFile}");
        // An empty list, a single name the assembly cannot resolve and a list of two or more all
        // throw MissingMethodException, each with its own message.
        return candidates switch
        {
            [] => throw new MissingMethodException($"No class with Run(...) found in {entryFile}."),
            [var className] => Assembly.GetType(className, false) ?? throw new MissingMethodException($"Entry class not found: {className}"),
            _ => throw new MissingMethodException($"Multiple Run classes found in {entryFile}; keep one entry class per operation file.")
        };
    }
    /// <summary>
    /// A weak reference lets a caller see whether the context has been collected after Dispose
    /// without keeping it alive.
    /// </summary>
    public WeakReference LoadContextReference() => new(loadContext);
    public void Dispose()
    {
        // Unload only starts unloading; the context is collected once nothing references its
        // types, which is why the JSON cache is cleared next.
        loadContext.Unload();
        ClearJsonCache();
    }
    /// <summary>
    /// Does nothing when the cache method was not found by reflection; otherwise it is invoked
    /// statically with a single null argument.
    /// </summary>
    private static void ClearJsonCache() => JsonClearCache?.Invoke(null, [null]);
}
public sealed class ScriptCompileException(string message) : Exception(message);

public static class ExtensionRepositoryTemplate
{
    // The packaged template files use the starter name, which is replaced by the chosen Extension name in file names and contents.
    public const string StarterName = "MyExtension";
    private static readonly string[] RepositoryFiles = [".gitignore", "AGENTS.md", "CLAUDE.md"];
    private static readonly string[] ExtensionFiles = [$"{StarterName}.csproj", $"{StarterName}.cs", "index.html", "brirevik.js"];

    public static void CreateRepository(string destination)
    {
        if (string.IsNullOrWhiteSpace(destination))
            throw new ArgumentException("Choose an empty folder for the new Extension Repo.", nameof(destination));
        string folder = Path.GetFullPath(destination);
        // Only an existing folder with entries is rejected; a missing folder is created on the
        // next line.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new IOException("A new Extension Repo needs an empty folder. Use Open to use an existing one.");
        Directory.CreateDirectory(folder);
        foreach (var file in RepositoryFiles) Copy(file, Path.Combine(folder, file), null);
        CreateExtension(folder, StarterName);
    }

    public static void CreateExtension(string repository, string name)
    {
        // Rejects non-identifiers and reserved words, so "SunStudy" passes while "class" and
        // "9Sun" throw.
        if (!SyntaxFacts.IsValidIdentifier(name) || SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None)
            throw new ArgumentException("An Extension name must be a C# identifier, such as SunStudy.", nameof(name));
        var folder = Path.Combine(Path.GetFullPath(repository), name);
        if (Directory.Exists(folder)) throw new IOException($"The Extension Repo already has a folder named {name}.");
        Directory.CreateDirectory(folder);
        // Resource "MyExtension/MyExtension.cs" is written as "SunStudy.cs" in folder "SunStudy";
        // "index.html" keeps its name.
        foreach (var file in ExtensionFiles) Copy($"{StarterName}/{file}", Path.Combine(folder, file.Replace(StarterName, name)), name);
    }

    private static void Copy(string file, string target, string? name)
    {
        // The slash becomes a dot, so "MyExtension/index.html" is read from
        // "brireVik.Core.ExtensionTemplate.MyExtension.index.html".
        var resource = $"brireVik.Core.ExtensionTemplate.{file.Replace('/', '.')}";
        using var input = typeof(ExtensionRepositoryTemplate).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Missing packaged Extension template: {file}");
        using var reader = new StreamReader(input);
        var text = reader.ReadToEnd();
        // FileMode.CreateNew throws when the target already exists, so no file is ever
        // overwritten.
        using var output = new StreamWriter(new FileStream(target, FileMode.CreateNew, FileAccess.Write));
        // A null name copies the text verbatim, as for repository files.
        output.Write(name is null ? text : text.Replace(StarterName, name));
    }
}
