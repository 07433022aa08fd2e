using System;
using System.Collections.Generic;

namespace brireVik.Core;

/// <summary>Saved state of one script.</summary>
public sealed record SavedScriptState(
    Dictionary<string, SavedScalar> Inputs,
    Dictionary<string, SavedPick> Picks,
    string[] HiddenPreview,
    string[] OmittedInputs,
    SingleScriptRunRecord? LastRun)
{
    /// <summary>Numeric ranges (min, max, step) per input.</summary>
    public Dictionary<string, NumericRange> NumericRanges { get; init; }
    /// <summary>Boolean display styles per input.</summary>
    public Dictionary<string, string> BooleanStyles { get; init; }
    /// <summary>Preview colors.</summary>
    public Dictionary<string, string> PreviewColors { get; init; }
    /// <summary>Preview styles.</summary>
    public Dictionary<string, PreviewStyle> PreviewStyles { get; init; }
    /// <summary>Play rate in frames per second.</summary>
    public double? FrameRate { get; init; }
}

/// <summary>One saved workspace revision.</summary>
public sealed record WorkspaceRevision(DateTime Utc, string Script, string Mode, Dictionary<string, SavedScriptState> Scripts)
{
    /// <summary>
    /// Kept out of the positional constructor, so a revision built without an initializer has a
    /// null Pid. Being init-only, it is set only at creation or through a with expression, and it
    /// still counts in record equality.
    /// </summary>
    public int? Pid { get; init; }
}

/// <summary>Versioned workspace history made of revisions.</summary>
public sealed record SingleScriptWorkspaceHistory(int V, WorkspaceRevision[] Revisions);
