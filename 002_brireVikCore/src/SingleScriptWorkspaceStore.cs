/*
 * Keeps a versioned JSON history of Workspace revisions under the repository's .brirevik folder
 * and builds compact records of Script runs. Append reads the current file through LoadHistory and
 * adds the new revision. It keeps the newest 16 revisions, validates the result and writes it with
 * AtomicJson. A file that fails to parse or validate is renamed aside. ValidateHistory and
 * ValidateState run on every load, append and export, and they restore each saved input to prove
 * it parses. CaptureRun copies a session's inputs and picks and reduces its outputs to short text
 * summaries capped in length.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace brireVik.Core;

/// <summary>The single-Script Workspace's readable history keeps the latest 16 revisions.</summary>
public static class SingleScriptWorkspaceStore
{
    public static string PathFor(string repository)
        => Path.Combine(repository, ".brirevik", "workspace.json");

    public static SingleScriptWorkspaceHistory? LoadHistory(string repository)
    {
        string p = PathFor(repository);
        // A missing file is not an error: callers get null and start from an empty history.
        if (!File.Exists(p)) return null;
        var history = AtomicJson.Read<SingleScriptWorkspaceHistory>(p);
        ValidateHistory(history);
        // Normalisation runs after validation and rewrites both Script and the Scripts keys the
        // same way. Because of that, the rule that Scripts contains Script still holds afterwards.
        return history with
        {
            Revisions = history.Revisions.Select(revision => revision with
            {
                Script = NormalizeScript(revision.Script),
                Scripts = revision.Scripts.ToDictionary(
                    pair => NormalizeScript(pair.Key), pair => pair.Value, StringComparer.Ordinal)
            }).ToArray()
        };
    }

    private static string NormalizeScript(string script) => script.Replace('\\', '/');

    public static SingleScriptWorkspaceHistory Append(string repository, WorkspaceRevision revision)
    {
        string path = PathFor(repository);
        SingleScriptWorkspaceHistory? old;
        try
        {
            // Only InvalidDataException and JsonException are caught. Other I/O errors propagate
            // and the file is left where it is.
            old = LoadHistory(repository);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            // A file in an old format is not this Workspace's data: it is moved aside, not overwritten, and the next save starts from an empty history.
            string marker = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff",
                CultureInfo.InvariantCulture);
            // The UTC timestamp, down to 100-nanosecond ticks, gives each moved file a distinct
            // name.
            File.Move(path, Path.Combine(Path.GetDirectoryName(path)!,
                "workspace.bad." + marker + ".json"));
            old = null;
        }
        // With 16 stored revisions, appending one makes 17 and TakeLast drops the oldest. The
        // version is always written as 3.
        var next = new SingleScriptWorkspaceHistory(3, (old?.Revisions ?? [])
            .Append(revision).TakeLast(16).ToArray());
        // The new revision is checked before writing, so an invalid one throws and leaves the file
        // as it was.
        ValidateHistory(next);
        AtomicJson.Write(path, next);
        return next;
    }

    public static void Export(string repository, WorkspaceRevision revision, string path)
    {
        // The check compares only the exact parent directory of the target with that of
        // workspace.json.
        if (Path.GetDirectoryName(Path.GetFullPath(path)) ==
            Path.GetDirectoryName(Path.GetFullPath(PathFor(repository))))
            throw new InvalidOperationException("Export outside the .brirevik runtime folder.");
        // An export holds just this one revision in the same format, so LoadHistory-style
        // validation accepts it.
        var history = new SingleScriptWorkspaceHistory(3, [revision]);
        ValidateHistory(history);
        AtomicJson.Write(path, history);
    }

    public static SingleScriptRunRecord CaptureRun(SingleScriptSession session,
        Dictionary<string, SavedScalar> inputs, Dictionary<string, SavedPick> picks)
    {
        var selected = session.Selected ?? throw new InvalidOperationException("Select a Script before recording a Run.");
        var outputs = new Dictionary<string, SingleScriptOutputRecord>(StringComparer.Ordinal);
        // Outputs are summarised only for a run with status "ok"; any other status records an
        // empty output map.
        if (session.Result.Status == "ok")
            foreach (var (name, value) in session.Outputs)
            {
                // The declared type comes from the selected Script's output port of the same name,
                // if one exists.
                var declared = selected.Ports.FirstOrDefault(port => port.Name == name && port.IsOutput)?.TypeName;
                outputs[name] = Summarize(value, declared);
            }
        // Only the first 50 log lines are kept, each capped by Limit, and null lines become empty
        // strings. The inputs and picks go into new dictionaries, so later changes to the caller's
        // maps do not alter the record.
        return new SingleScriptRunRecord(DateTime.UtcNow, selected.EntryFile, session.Result.Status,
            session.Result.ElapsedMs, Limit(session.Result.Error), session.Result.Log.Take(50).Select(line => Limit(line) ?? "").ToArray(),
            new Dictionary<string, SavedScalar>(inputs, StringComparer.Ordinal),
            new Dictionary<string, SavedPick>(picks, StringComparer.Ordinal), outputs)
        { Pid = Environment.ProcessId };
    }

    private static SingleScriptOutputRecord Summarize(object? value, string? declared)
    {
        // The type name is the declared port type, then the runtime type, and "unknown" only when
        // value is null and nothing was declared.
        string? declaredName = declared ?? value?.GetType().FullName ?? "unknown";
        if (value is null) return new SingleScriptOutputRecord(declaredName, 0, null);
        string? scalar = ScalarText(value);
        if (scalar is not null) return new SingleScriptOutputRecord(declaredName, 1, Limit(scalar));
        // For example, a list of 25 ints gives count 25 and text "0, 1, …, 19, ...". Any null or
        // non-scalar item among the first 20 leaves the text null, and an empty collection gives
        // "" with count 0.
        if (value is System.Collections.ICollection enumerable)
        {
            var sample = enumerable.Cast<object?>().Take(20).Select(ScalarText).ToArray();
            string? text = sample.All(item => item is not null)
                ? string.Join(", ", sample) + (enumerable.Count > 20 ? ", ..." : "") : null;
            return new SingleScriptOutputRecord(declaredName, enumerable.Count, Limit(text));
        }
        return new SingleScriptOutputRecord(declaredName, 1, null);
    }

    /// <summary>
    /// A null or unsupported value, including a non-finite number, gives null, which marks it as
    /// not summarisable.
    /// </summary>
    private static string? ScalarText(object value) => value switch
    {
        string text => text,
        bool flag => flag ? "true" : "false",
        int number => number.ToString(CultureInfo.InvariantCulture),
        double number when double.IsFinite(number) => number.ToString("R", CultureInfo.InvariantCulture),
        float number when float.IsFinite(number) => number.ToString("R", CultureInfo.InvariantCulture),
        _ => null
    };

    /// <summary>
    /// Text longer than 2000 characters is cut to 2000 and "..." is appended, so a result is at
    /// most 2003 characters.
    /// </summary>
    private static string? Limit(string? value)
        => value is null || value.Length <= 2000 ? value : value[..2000] + "...";

    private static void ValidateHistory(SingleScriptWorkspaceHistory history)
    {
        // A history must carry version 3 and hold between 1 and 16 revisions.
        if (history.V != 3 || history.Revisions is not { Length: > 0 and <= 16 })
            throw new InvalidDataException("Invalid single-Script Workspace history.");
        foreach (var revision in history.Revisions)
        {
            // Each revision needs a non-blank Script, mode "manual" or "auto", and an entry for
            // its own Script in Scripts.
            if (revision is null || string.IsNullOrWhiteSpace(revision.Script) ||
                revision.Mode is not ("manual" or "auto") || revision.Scripts is null ||
                !revision.Scripts.ContainsKey(revision.Script))
                throw new InvalidDataException("Incomplete Workspace revision.");
            // Every stored Script state is checked, not only the selected one.
            foreach (var state in revision.Scripts.Values) ValidateState(state);
        }
    }

    private static void ValidateState(SavedScriptState state)
    {
        if (state is null || state.Inputs is null || state.Picks is null || state.HiddenPreview is null ||
            state.OmittedInputs is null)
            throw new InvalidDataException("Incomplete saved Script state.");
        // A name may appear as a typed input or as a Rhino pick, never as both.
        if (state.Inputs.Keys.Intersect(state.Picks.Keys, StringComparer.Ordinal).Any())
            throw new InvalidDataException("An input cannot be both a value and a pick.");
        foreach (var value in state.Inputs.Values)
        {
            if (value is null) throw new InvalidDataException("Invalid saved input.");
            // Restoring each input proves that its text parses for its Kind.
            try { value.Restore(); }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
            { throw new InvalidDataException("Invalid saved input.", e); } // so Append moves such a file aside like any unreadable one
        }
        foreach (var pick in state.Picks.Values)
        {
            // Objects and components need a non-empty list of GUID ids. Components also need one
            // non-blank type and a non-negative index per id. Points need a non-empty list of
            // finite triples. The short-circuit order means Ids is known to be non-null before its
            // Length is read for components.
            if (pick is null || pick.Kind is not ("objects" or "points" or "components") ||
                ((pick.Kind is "objects" or "components") && (pick.Ids is not { Length: > 0 } ||
                 pick.Ids.Any(id => !Guid.TryParse(id, out _)))) ||
                (pick.Kind == "components" && (pick.Components is null ||
                  pick.Components.Length != pick.Ids.Length ||
                  pick.Components.Any(c => c is null || string.IsNullOrWhiteSpace(c.Type) || c.Index < 0))) ||
                (pick.Kind == "points" && (pick.Points is not { Length: > 0 } ||
                 pick.Points.Any(point => point is null || point.Length != 3 ||
                 point.Any(n => !double.IsFinite(n))))))
                throw new InvalidDataException("Invalid saved Rhino pick.");
        }
        // Each optional map is checked only when present. Numeric ranges must be finite with Min
        // below Max and a positive Step.
        if (state.NumericRanges is not null && state.NumericRanges.Values.Any(range =>
            range is null || !double.IsFinite(range.Min) || !double.IsFinite(range.Max) ||
            !double.IsFinite(range.Step) || range.Min >= range.Max || range.Step <= 0))
            throw new InvalidDataException("Invalid numeric control range.");
        if (state.BooleanStyles is not null && state.BooleanStyles.Values.Any(style =>
            style is not ("press" or "switch")))
            throw new InvalidDataException("Invalid Boolean control style.");
        // Preview colours must be exactly #RRGGBB, so the eight-digit form that ColorText accepts
        // is rejected here.
        if (state.PreviewColors is not null && state.PreviewColors.Values.Any(
            color => color is null || !System.Text.RegularExpressions.Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")))
            throw new InvalidDataException("Invalid Preview color.");
        if (state.PreviewStyles is not null && state.PreviewStyles.Values.Any(
            style => style is null || !style.IsValid))
            throw new InvalidDataException("Invalid Preview Style.");
        // A stored frame rate, when present, must be 0, 1, 10 or 30.
        if (state.FrameRate is { } frameRate && (!double.IsFinite(frameRate) ||
            frameRate is not (0d or 1d or 10d or 30d)))
            throw new InvalidDataException("Invalid Solve frame rate.");
    }
}
