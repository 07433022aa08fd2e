/*
 * Checks how Harnesses locates an agent executable, using small shell scripts written into
 * temporary directories as the candidates.
 */
using brireVik.Agents;

public class HarnessesTests
{
    /// <summary>
    /// Writes an sh script that is readable, writable and executable by its owner only, so Find and
    /// Version can run it.
    /// </summary>
    static string Script(string dir, string name, string body)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void FindsAnAgentByUserPathOrOnThePath()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var claude = Harnesses.Get("claude");
        var exe = Script(dir, "claude", "echo '2.1.3 (Claude Code)'");

        // An existing user path is returned as is, a user path that does not exist gives null even
        // though dir holds a "claude", and a null user path makes Find search dir.
        Assert.Equal(exe, Harnesses.Find(claude, exe, ""));
        Assert.Null(Harnesses.Find(claude, Path.Combine(dir, "missing"), dir));
        Assert.Equal(exe, Harnesses.Find(claude, null!, dir));
        // Version keeps only the leading number from the output "2.1.3 (Claude Code)".
        Assert.Equal("2.1.3", Harnesses.Version(exe));
        Assert.Equal(Harnesses.DefaultId, Harnesses.Get("no-such-agent").Id);
    }

    [Fact]
    public void HelpMarkerDecidesWhetherACommandIsTheAgent()
    {
        var other = Directory.CreateTempSubdirectory().FullName;
        var real = Directory.CreateTempSubdirectory().FullName;
        var grok = Harnesses.Get("grok");
        Script(other, "grok", "echo a different grok");
        var exe = Script(real, "grok", "echo 'Usage: grok agent stdio'");

        // The script in "other" prints no usage text naming "grok agent stdio", so Find rejects
        // it.
        Assert.Null(Harnesses.Find(grok, null!, other));
        Assert.Equal(exe, Harnesses.Find(grok, null!, real));
    }
}
