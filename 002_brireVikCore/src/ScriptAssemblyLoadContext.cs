using System.Reflection;
using System.Runtime.Loader;

namespace brireVik.Core;

/// <summary>
/// Collectible, so script assemblies can unload with this context once nothing references them.
/// </summary>
internal sealed class ScriptAssemblyLoadContext(IEnumerable<string> dependencyPaths) : AssemblyLoadContext(isCollectible: true)
{
    /// <summary>
    /// Falls back to Default when this assembly's context cannot be found.
    /// </summary>
    private static readonly AssemblyLoadContext HostContext = AssemblyLoadContext.GetLoadContext(typeof(ScriptAssemblyLoadContext).Assembly)
        ?? AssemblyLoadContext.Default;
    /// <summary>
    /// Missing files are dropped first, because GetAssemblyName throws on them.
    /// </summary>
    private readonly Dictionary<string, string> dependencyPaths = dependencyPaths
        .Where(File.Exists)
        .GroupBy(path => AssemblyName.GetAssemblyName(path).Name ?? Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
        // When several paths share one simple assembly name, the first one listed is used.
        .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Assemblies already loaded by the default or host context are shared, so the script sees the host's own types.
        var loaded = Default.Assemblies.Concat(HostContext != Default ? HostContext.Assemblies : [])
            .FirstOrDefault(assembly => AssemblyName.ReferenceMatchesDefinition(assembly.GetName(), assemblyName));
        if (loaded is not null) return loaded;
        // Otherwise a listed dependency is loaded into this collectible context.
        var name = assemblyName.Name;
        // Returning null defers to the runtime's default resolution.
        return name is not null && dependencyPaths.TryGetValue(name, out var path)
            ? LoadFromAssemblyPath(path)
            : null;
    }
}
