/*
 * Fills an empty folder with a starter repository copied from resources embedded in this assembly.
 * Each listed relative path is copied to the same path under the destination.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace brireVik.Core;

/// <summary>Creates a minimal repository that holds both the domain code and its Grasshopper entry points.</summary>
public static class WorkingRepositoryTemplate
{
    /// <summary>
    /// Each entry is both the target path and the source of the resource name, so a new template
    /// file needs an entry here and a matching embedded resource.
    /// </summary>
    static readonly string[] Files =
    [
        ".gitignore", "AGENTS.md", "CLAUDE.md", "MyProject.csproj", "lib/.gitkeep",
        "Core/MyCore.cs", "Core/Falloff.cs", "Core/HexGrid.cs",
        "Core/PointSmoothing.cs", "Domain/MyDomain.cs",
        "Domain/CurveSmoothing/CONTEXT.md",
        "Domain/CurveSmoothing/CurveSmoothingDomain.cs",
        "Domain/HexAttractor/CONTEXT.md",
        "Domain/HexAttractor/HexAttractorDomain.cs", "Components/MyComponent.cs",
        "Components/CurveSmoothingComponent.cs", "Components/HexAttractorComponent.cs"
    ];

    public static void Create(string destination)
    {
        if (string.IsNullOrWhiteSpace(destination))
            throw new ArgumentException("Choose an empty folder for the new repository.", nameof(destination));
        string full = Path.GetFullPath(destination);
        // A non-empty existing folder is refused, while a missing one is created below.
        if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any())
            throw new IOException("New requires an empty folder. Use Browse to open an existing repository.");
        Directory.CreateDirectory(full);
        Assembly self = typeof(WorkingRepositoryTemplate).Assembly;
        foreach (string relative in Files)
        {
            // Slashes become dots, so "Core/MyCore.cs" maps to
            // "brireVik.Core.Template.Core.MyCore.cs" and "lib/.gitkeep" to
            // "brireVik.Core.Template.lib..gitkeep". A missing resource throws and leaves any
            // files already copied in place.
            string resource = "brireVik.Core.Template." + relative.Replace('/', '.');
            using Stream source = self.GetManifestResourceStream(resource) ??
                throw new InvalidOperationException("Missing packaged repository template: " + relative);
            string target = Path.Combine(full, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // CreateNew throws if the target file already exists, so nothing is overwritten.
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            source.CopyTo(output);
        }
    }
}
