/*
 * Records a text snapshot of a folder tree, then reports and reverts what changed in it. Capture
 * walks the tree through Enumerate and keeps each readable file's text under its forward-slash
 * relative path, noting skipped files separately. Compare walks the tree again, rereads every file
 * and builds a FileChange for each difference, with a DiffPlex line diff cut down by Unified.
 * Restore runs Compare and undoes exactly the changes it reports.
 */
using System.Text;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace brireVik.Agents;

/// <summary>
/// Status is "added", "modified" or "deleted"; Added and Removed count inserted and deleted diff
/// lines, and Diff holds the trimmed text from Unified.
/// </summary>
public sealed record FileChange(string Path, string Status, int Added, int Removed, string Diff);

public sealed class RepositoryCheckpoint
{
    /// <summary>
    /// MaxFileBytes applies to each file's size on disk, while MaxTotalBytes is compared with the
    /// summed string lengths of the kept files.
    /// </summary>
    private const int MaxFileBytes = 512 * 1024;
    private const int MaxTotalBytes = 16 * 1024 * 1024;
    private const int MaxFiles = 5_000;
    private const int MaxDiffLines = 400;

    /// <summary>
    /// Matched by folder name at any depth, ignoring case, so a nested "bin" is skipped too; the
    /// root passed in is never checked.
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".brirevik", ".vs", ".idea", ".vscode", "bin", "obj", "node_modules", "dist", ".artifacts",
    };

    private readonly Dictionary<string, string> files;
    // Files that were there but too large or binary to keep: never reported as added.
    private readonly HashSet<string> unread;

    private RepositoryCheckpoint(string root, Dictionary<string, string> files, HashSet<string> unread, bool complete)
    {
        Root = root;
        this.files = files;
        this.unread = unread;
        Complete = complete;
    }

    public string Root { get; }
    public bool Complete { get; }

    public static RepositoryCheckpoint Capture(string root)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var unread = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        bool complete = true;
        foreach (var path in Enumerate(root))
        {
            // The limits are checked before each read, so the last kept file can push the total
            // past MaxTotalBytes; since Enumerate's order is fixed, the kept files are a stable
            // prefix of the walk.
            if (files.Count >= MaxFiles || total >= MaxTotalBytes)
            {
                complete = false;
                break;
            }
            string? text = Read(path);
            if (text is null)
            {
                unread.Add(Relative(root, path));
                continue;
            }
            files[Relative(root, path)] = text;
            total += text.Length;
        }
        return new RepositoryCheckpoint(root, files, unread, complete);
    }

    public static IEnumerable<string> List(string root) => Enumerate(root).Select(path => Relative(root, path));

    public IReadOnlyList<FileChange> Compare()
    {
        var changes = new List<FileChange>();
        var current = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in Enumerate(Root))
        {
            string relative = Relative(Root, path);
            current.Add(relative);
            bool existed = files.TryGetValue(relative, out string? before);
            // A file missing from the snapshot counts as added only after a complete capture,
            // because after a cut-off it may simply have been beyond the limit, and an unread file
            // was there all along.
            if (!existed && (!Complete || unread.Contains(relative)))
            {
                continue;
            }
            // A new file that reads as null (binary, too large or unreadable) fails the test below
            // and is not reported.
            string? after = Read(path);
            // A kept file that grew too large or turned binary is modified: Restore brings its content back.
            if (after != before && (after is not null || existed))
            {
                changes.Add(Change(relative, existed ? "modified" : "added", before ?? "", after ?? ""));
            }
        }
        // Snapshot files the second walk no longer finds are reported deleted; unread files are
        // not in the snapshot, so their removal goes unreported.
        foreach (var (path, content) in files)
        {
            if (!current.Contains(path))
            {
                changes.Add(Change(path, "deleted", content, ""));
            }
        }
        return changes.OrderBy(c => c.Path, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Given a path, only that file's change is undone, and the path must use '/' as Compare
    /// reports it. Added files are deleted; modified and deleted ones get their snapshot text back,
    /// with parent folders recreated first.
    /// </summary>
    public void Restore(string? relative = null)
    {
        foreach (var change in Compare().Where(c => relative is null || c.Path == relative))
        {
            string path = Path.Combine(Root, change.Path.Replace('/', Path.DirectorySeparatorChar));
            if (change.Status == "added")
            {
                File.Delete(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, files[change.Path], new UTF8Encoding(false));
        }
    }

    private static FileChange Change(string relative, string status, string before, string after)
    {
        // Drops one final line break so a file ending in a newline shows no trailing empty line:
        // "a\nb\r\n" becomes "a\nb", two lines.
        static string Body(string text)
        {
            text = text.TrimStart('\uFEFF'); // a byte-order mark is kept for Restore, not shown in the diff
            return text.EndsWith("\r\n", StringComparison.Ordinal) ? text[..^2] : text.EndsWith('\n') ? text[..^1] : text;
        }
        static IEnumerable<DiffPiece> All(string text, ChangeType type) =>
            Body(text).Split('\n').Select(l => new DiffPiece(l.TrimEnd('\r'), type));

        // An empty side shows the whole other file as inserted or deleted lines without running
        // the differ; otherwise DiffPlex diffs the two bodies line by line with whitespace and
        // case significant.
        var lines = before.Length == 0
            ? All(after, ChangeType.Inserted).ToList()
            : after.Length == 0
                ? All(before, ChangeType.Deleted).ToList()
                : InlineDiffBuilder.Diff(Differ.Instance, Body(before), Body(after), false, false, null).Lines;
        int added = lines.Count(l => l.Type == ChangeType.Inserted);
        int removed = lines.Count(l => l.Type == ChangeType.Deleted);
        return new FileChange(relative, status, added, removed, Unified(lines));
    }

    private static string Unified(IReadOnlyList<DiffPiece> lines)
    {
        // Marks each changed line plus three lines of context on either side: a change at index 10
        // keeps indexes 7 to 13.
        var keep = new bool[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Type != ChangeType.Unchanged)
            {
                for (int j = Math.Max(0, i - 3); j <= Math.Min(lines.Count - 1, i + 3); j++) keep[j] = true;
            }
        }
        var output = new StringBuilder();
        int shown = 0;
        for (int i = 0; i < lines.Count && shown < MaxDiffLines; i++)
        {
            // An "@@" line closes each kept run when the first dropped line follows it, so a gap
            // at the very start gets no marker.
            if (!keep[i]) { if (i > 0 && keep[i - 1]) { output.Append("@@\n"); shown++; } continue; }
            output.Append(lines[i].Type switch { ChangeType.Deleted => '-', ChangeType.Inserted => '+', _ => ' ' })
                .Append(lines[i].Text).Append('\n');
            shown++;
        }
        // Separators count toward MaxDiffLines; once 400 lines are written the loop stops and a
        // "…" line marks the cut.
        if (shown >= MaxDiffLines) output.Append("…\n");
        return output.ToString();
    }

    /// <summary>
    /// Depth-first walk with an explicit stack: each folder's files come first in ordinal order,
    /// then its subfolders, pushed in reverse so they pop in ascending order. Folders that cannot
    /// be listed are skipped silently.
    /// </summary>
    private static IEnumerable<string> Enumerate(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] children, filesInFolder;
            try
            {
                children = Directory.GetDirectories(current);
                filesInFolder = Directory.GetFiles(current);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var file in filesInFolder.OrderBy(f => f, StringComparer.Ordinal))
            {
                yield return file;
            }
            foreach (var child in children.OrderByDescending(c => c, StringComparer.Ordinal))
            {
                if (!SkippedFolders.Contains(Path.GetFileName(child)))
                {
                    pending.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Returns null for a missing file, one over MaxFileBytes, one with a zero byte in its first
    /// 8192 bytes, or an I/O or access error; otherwise decodes the bytes as UTF-8.
    /// </summary>
    private static string? Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxFileBytes)
            {
                return null;
            }
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.AsSpan(0, Math.Min(bytes.Length, 8192)).IndexOf((byte)0) >= 0)
            {
                return null;
            }
            return new UTF8Encoding(false).GetString(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keys use '/' on every platform; Restore turns them back into native separators.
    /// </summary>
    private static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
}
