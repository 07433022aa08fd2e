namespace brireVik.Core;

/// <summary>A Run as the Workspace keeps it: what went in and a summary of what came out, never the objects themselves.</summary>
public sealed record SingleScriptRunRecord(DateTime Utc, string Script, string Status, long ElapsedMs, string? Error, string[] Diagnostics,
    Dictionary<string, SavedScalar> Inputs, Dictionary<string, SavedPick> Picks, Dictionary<string, SingleScriptOutputRecord> Outputs)
{
    /// <summary>
    /// Set from Environment.ProcessId by CaptureRun. It is not a positional parameter, so a record
    /// built without it reads as null.
    /// </summary>
    public int? Pid { get; init; }
}

/// <summary>One output summarized: its type, how many items, and their text when they are plain values.</summary>
public sealed record SingleScriptOutputRecord(string? Type, int Count, string? Value);
