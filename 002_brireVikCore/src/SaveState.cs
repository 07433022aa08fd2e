using System.Text.Json;
using System.Text.Json.Serialization;

namespace brireVik.Core;

/// <summary>Serialized form of a selection. A list selection has <c>IsList</c> and
/// <c>Ids</c>; <c>Ids</c>, <c>Components</c> and <c>Points</c> are optional and are
/// left out of the JSON when null.</summary>
public sealed record SavedPick(string Kind, string ObjectId, double[] Point, bool IsList)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Ids { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SavedComponent[]? Components { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[][]? Points { get; init; }
}

/// <summary>Serialized form of a component, indexed into the owner's enumeration.</summary>
public sealed record SavedComponent(string Type, int Index);

/// <summary>Crash-safe JSON file I/O. Every write goes through a sibling nonced temp file
/// (<c>path</c>.{32 lowercase hex}.tmp — Guid.NewGuid().ToString("N")), so two writers never
/// share a temp name and a crash leaves only a .tmp behind. Durability rule:
/// write temp → flush(entireToDisk: true) → FileStream.Dispose (close) → File.Move(overwrite).
/// Uses: Write; Read.</summary>
public static class AtomicJson
{
    /// <summary>camelCase property names, indented output.</summary>
    private static JsonSerializerOptions Options => new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    /// <summary>Write path atomically: serialize to a nonced sibling temp, make the temp durable,
    /// close it, then File.Move(overwrite). Every call uses its own temp, so concurrent writers
    /// hold disjoint files instead of racing on one, and a reader never sees a truncated file.
    /// The temporary is removed in a <c>finally</c> if it still exists (after a successful
    /// <c>File.Move</c> it is already gone).</summary>
    public static void Write<T>(string path, T data)
    {
        // The full path is used so that a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file sits beside the target, so the Move is a rename within one folder.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // FileStream, not File.WriteAllText: CreateNew is exclusive, and each writer holds a
            // distinct guid, so writes can't interleave.
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(fs, data, Options);
                fs.Flush(flushToDisk: true); // full fsync: the OS write buffer survives a power-cut
            } // dispose closes the handle before the rename — required on Windows
            File.Move(tmp, path, overwrite: true); // publish the complete file
        }
        finally
        {
            // If serializing or moving throws, the temp file is removed and the target file stays
            // as it was.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
    }

    /// <summary>
    /// A missing file throws from File.ReadAllText, and malformed JSON throws JsonException.
    /// </summary>
    public static T Read<T>(string path)
    {
        // A null parse (e.g. the JSON literal "null") raises InvalidDataException here, giving one
        // clear failure mode rather than a NullReferenceException later.
        var result = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        return result ?? throw new InvalidDataException("Empty JSON document: " + path);
    }
}
