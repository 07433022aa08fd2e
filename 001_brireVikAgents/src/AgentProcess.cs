/*
 * Builds a search path for agent executables, resolves a command to a file on that path, and
 * starts or runs the file with all three standard streams redirected as UTF-8 without a byte-order
 * mark. ExtendedPath merges the current PATH with extra per-user tool directories into one
 * de-duplicated list through Splice. Its result is the usual path argument for Find and Launch,
 * and Capture falls back to it when no path is given. Launch drains stderr into an optional log
 * and leaves stdin and stdout to the caller, and Kill ends and disposes a process. RealPath caches
 * symlink-resolved paths for the lifetime of the process.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace brireVik.Agents;

/// Start and stop agent executables with a stable environment and terminal-safe streams.
public static class AgentProcess
{
    /// Login-shell exports are invisible to a GUI-launched host; fold back common user/tool dirs.
    public static string ExtendedPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dirs = new List<string>();
        // The inherited PATH is spliced first so its order wins, because Splice keeps only the
        // first occurrence of each entry and later sources can only append new directories.
        Splice(Environment.GetEnvironmentVariable("PATH"), ref dirs);
        if (OperatingSystem.IsWindows())
        {
            // The stored user and machine PATH values are read separately, so their entries are
            // included even when the inherited PATH lacks them.
            Splice(Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User), ref dirs);
            Splice(Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine), ref dirs);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Join packs the candidates into one separator-delimited string so Splice can split
            // and de-duplicate them, and a null NVM_SYMLINK is simply left out.
            Splice(Join(
                Path.Combine(roaming, "npm"),
                Path.Combine(home, ".opencode", "bin"),
                Path.Combine(home, ".grok", "bin"),
                Path.Combine(home, ".cargo", "bin"),
                Path.Combine(home, ".bun", "bin"),
                Path.Combine(home, ".local", "bin"),
                Path.Combine(home, "scoop", "shims"),
                Path.Combine(local, "Volta", "bin"),
                Path.Combine(local, "mise", "shims"),
                Environment.GetEnvironmentVariable("NVM_SYMLINK"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs")), ref dirs);
        }
        else
        {
            Splice(Join(
                Path.Combine(home, ".opencode", "bin"),
                Path.Combine(home, ".local", "bin"),
                Path.Combine(home, ".claude", "local"),
                Path.Combine(home, ".grok", "bin"),
                Path.Combine(home, ".fx", "bin"),
                Path.Combine(home, ".hermes", "hermes-agent", "venv", "bin"),
                Path.Combine(home, ".local", "share", "agy-acp"),
                Path.Combine(home, ".cargo", "bin"),
                Path.Combine(home, ".bun", "bin"),
                Path.Combine(home, ".npm-global", "bin"),
                Path.Combine(home, ".volta", "bin"),
                Path.Combine(home, ".local", "share", "fnm", "aliases", "default", "bin"),
                Path.Combine(home, ".local", "share", "mise", "shims"),
                Path.Combine(home, ".asdf", "shims"),
                "/opt/homebrew/bin",
                "/usr/local/bin"), ref dirs);
            // Version directories are added newest first, so v20.11.0/bin precedes v18.19.1/bin
            // and Find picks the newest; names that fail Version.TryParse sort as 0.0, which puts
            // them last.
            var versions = Path.Combine(home, ".nvm", "versions", "node");
            if (Directory.Exists(versions))
                Splice(Join(Directory.GetDirectories(versions)
                    .OrderByDescending(d => Version.TryParse(Path.GetFileName(d).TrimStart('v'), out var v) ? v : new Version())
                    .Select(d => Path.Combine(d, "bin")).ToArray()), ref dirs);
        }

        // Missing directories are dropped only here, after de-duplication, so the result reflects
        // what exists at the moment of the call.
        return string.Join(Path.PathSeparator, dirs.Where(Directory.Exists));
    }

    public static string? Find(string command, string? userPath, string path)
    {
        // An explicit userPath bypasses the search: it is returned only if the file exists,
        // otherwise the result is null with no fallback to the path.
        if (!string.IsNullOrWhiteSpace(userPath))
            return File.Exists(userPath) ? userPath : null;
        // Extensions form the outer loop, so on Windows an .exe in any directory beats a .cmd in
        // an earlier one; on other systems the bare command name is tried, and the result is null
        // if nothing matches.
        var extensions = OperatingSystem.IsWindows() ? new[] { ".exe", ".cmd", ".bat" } : new[] { "" };
        var directories = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return (from extension in extensions
                from directory in directories
                select Path.Combine(directory, command + extension))
            .FirstOrDefault(File.Exists);
    }

    public static Process Launch(string executable, IReadOnlyList<string> args, string cwd, string path,
        Action<string>? log = null, IReadOnlyDictionary<string, string>? environment = null)
    {
        // UTF8Encoding(false) writes no byte-order mark, so the first bytes sent to the child's
        // stdin are real content.
        var encoding = new UTF8Encoding(false);
        var info = new ProcessStartInfo
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = encoding,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = cwd
        };
        var extension = Path.GetExtension(executable);
        // Batch files cannot be started directly when UseShellExecute is false, so they run
        // through the command interpreter with /c.
        if (OperatingSystem.IsWindows() &&
            (extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase) ||
             extension.Equals(".bat", StringComparison.OrdinalIgnoreCase)))
        {
            info.FileName = Environment.GetEnvironmentVariable("COMSPEC") ??
                            Path.Combine(Environment.SystemDirectory, "cmd.exe");
            info.ArgumentList.Add("/c");
            info.ArgumentList.Add(executable);
        }
        else info.FileName = executable;
        foreach (var argument in args) info.ArgumentList.Add(argument);
        info.Environment["PATH"] = path;
        // Caller-supplied variables are applied after PATH, so they can also override PATH.
        foreach (var pair in environment ?? new Dictionary<string, string>()) info.Environment[pair.Key] = pair.Value;
        var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start " + executable + ".");
        // Stderr is read asynchronously from the moment of start so a full stderr pipe cannot
        // stall the child, and blank lines are not logged.
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data)) log?.Invoke("stderr " + e.Data);
        };
        process.BeginErrorReadLine();
        return process;
    }

    /// Run a CLI and capture its complete stdout. Stderr stays best-effort; callers use stdout for data.
    public static string Capture(string executable, IReadOnlyList<string> args, string cwd,
        TimeSpan timeout, string? path = null)
    {
        try
        {
            using var process = Launch(executable, args, cwd, path ?? ExtendedPath());
            // Closing stdin first gives the CLI end-of-input, so it will not wait for input that
            // never comes.
            process.StandardInput.Close();
            // The stdout read starts before waiting, so output larger than the pipe buffer cannot
            // block the child until the timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            // On timeout the process tree is killed and "" is returned, the same value as a start
            // or I/O failure.
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                Kill(process);
                return "";
            }
            return output.Result;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            return "";
        }
    }

    public static void Kill(Process process)
    {
        // Kill(true) ends the whole process tree, errors from an already-finished process are
        // ignored, and the process is always disposed, so the caller must not use it afterwards.
        try { if (!process.HasExited) process.Kill(true); }
        catch (Exception) { /* already exited / unavailable */ }
        process.Dispose();
    }

    /// Resolve symlinks in every directory component on POSIX hosts.
    public static string RealPath(string path)
    {
        if (OperatingSystem.IsWindows()) return path;
        // Results are cached per exact input string, including a failure that returns the input
        // unchanged, so later link changes are not seen.
        return RealPaths.GetOrAdd(path, static path =>
        {
            try
            {
                var full = Path.GetFullPath(path);
                // Each prefix is resolved in turn from the root; for example, /tmp/proj with /tmp
                // linking to /private/tmp becomes /private/tmp/proj, and later components are
                // joined onto the resolved prefix.
                var parts = full.Substring(Path.GetPathRoot(full)!.Length)
                    .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
                var result = Path.GetPathRoot(full)!;
                foreach (var part in parts)
                {
                    result = Path.Combine(result, part);
                    var target = new DirectoryInfo(result).ResolveLinkTarget(returnFinalTarget: true);
                    if (target != null) result = target.FullName;
                }
                return result;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return path; }
        });
    }

    private static readonly ConcurrentDictionary<string, string> RealPaths = new();

    private static void Splice(string? value, ref List<string> dirs)
    {
        if (string.IsNullOrEmpty(value)) return;
        // Entries are trimmed and have environment references expanded before the duplicate check,
        // so two spellings that expand to the same directory count once; the comparison ignores
        // case only on Windows.
        foreach (var item in value.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var expanded = Environment.ExpandEnvironmentVariables(item);
            var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            if (!dirs.Contains(expanded, comparer)) dirs.Add(expanded);
        }
    }

    /// <summary>
    /// Only null parts are removed; empty strings stay in but are discarded later because Splice
    /// splits with RemoveEmptyEntries.
    /// </summary>
    internal static string Join(params string?[] parts) => string.Join(Path.PathSeparator, parts.Where(p => p != null));
}
