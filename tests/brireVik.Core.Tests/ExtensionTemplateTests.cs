/*
 * Drives ExtensionRepositoryTemplate on temporary folders. CreateRepository lays out seven files,
 * including a MyExtension scaffold, and CreateExtension copies that scaffold under another class
 * name, with MyExtension replaced in its source and page. The second test checks the refusals and
 * that they leave the folder as it was.
 */
using brireVik.Core;

public class ExtensionTemplateTests
{
    [Fact] // job 13
    public void NewRepoHoldsTheTemplateAndTakesAnotherExtensionUnderItsName()
    {
        var root = Directory.CreateTempSubdirectory("brirevik-ext-").FullName;
        try
        {
            var repo = Path.Combine(root, "Repo"); // not there yet: created
            ExtensionRepositoryTemplate.CreateRepository(repo);
            Assert.Equal([".gitignore", "AGENTS.md", "CLAUDE.md", "MyExtension/MyExtension.cs", "MyExtension/MyExtension.csproj",
                "MyExtension/brirevik.js", "MyExtension/index.html"], Files(repo));
            Assert.Contains("class MyExtension : IBrireVikExtension", File.ReadAllText(Path.Combine(repo, "MyExtension/MyExtension.cs")));

            ExtensionRepositoryTemplate.CreateExtension(repo, "SunStudy");
            Assert.Equal(["SunStudy/SunStudy.cs", "SunStudy/SunStudy.csproj", "SunStudy/brirevik.js", "SunStudy/index.html"],
                Files(repo).Where(f => f.StartsWith("SunStudy/")));
            var source = File.ReadAllText(Path.Combine(repo, "SunStudy/SunStudy.cs"));
            Assert.Contains("class SunStudy : IBrireVikExtension", source);
            // The generated class opens its view under its own name, with index.html as the page.
            Assert.Contains("OpenView(\"SunStudy\", \"index.html\")", source);
            Assert.DoesNotContain("MyExtension", source + File.ReadAllText(Path.Combine(repo, "SunStudy/index.html")));
            // The project finds the plugin assembly through the BrireVikPluginDir MSBuild
            // property.
            Assert.Contains("$(BrireVikPluginDir)/brireVik.Rhino.dll", File.ReadAllText(Path.Combine(repo, "SunStudy/SunStudy.csproj")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact] // job 13
    public void RefusesABadNameAFullFolderAndAnExistingExtension()
    {
        var repo = Directory.CreateTempSubdirectory("brirevik-ext-").FullName;
        try
        {
            // A name with a space, one with a leading digit, a C# keyword and an empty name are
            // each rejected before any file is written.
            foreach (var name in new[] { "Sun Study", "1Sun", "class", "" })
                Assert.Throws<ArgumentException>(() => ExtensionRepositoryTemplate.CreateExtension(repo, name));
            ExtensionRepositoryTemplate.CreateRepository(repo); // empty: accepted
            // A second CreateRepository on the now non-empty folder throws IOException, and so
            // does an extension name that is already present.
            Assert.Throws<IOException>(() => ExtensionRepositoryTemplate.CreateRepository(repo));
            Assert.Throws<IOException>(() => ExtensionRepositoryTemplate.CreateExtension(repo, "MyExtension"));
            Assert.Equal(7, Files(repo).Length); // nothing half-written
        }
        finally { Directory.Delete(repo, true); }
    }

    /// <summary>
    /// Returns relative paths with forward slashes in ordinal order, so the expected arrays match
    /// whatever the OS separator or the enumeration order.
    /// </summary>
    static string[] Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();
}
