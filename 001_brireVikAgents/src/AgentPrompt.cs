namespace brireVik.Agents;

using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>A prompt as sent: the typed text, the declared context blocks, the resolved file
/// references and any images, plus the command, skill, compaction flag and mode.</summary>
public sealed partial record AgentPrompt(
    string Text, // typed text, context tags already lifted out
    IReadOnlyList<(string Tag, string Value)> Context, // declared [brirevik://<name>] blocks
    IReadOnlyList<string> Files, // @path/@symbol references, already resolved
    IReadOnlyList<AgentImage> Images,
    string? Command = null,
    string? Skill = null,
    bool Compact = false,
    string Mode = "ask")
{
    /// <summary>What goes to the model: the declared context blocks, then the text.</summary>
    public string Tagged() => string.Concat(Context.Select(c => $"[brirevik://{c.Tag}]\n{c.Value}\n[/brirevik]\n")) + Text;

    /// <summary>Plus the attached-file names, for shapes that receive files as a "Context:" string.</summary>
    public string WithFiles() => Tagged() + (Files.Count == 0
        ? ""
        : "\n\nAttached files:\n" + string.Join("\n", Files.Select(f => "- " + f)));

    // Context blocks are written as [brirevik://<tag>] ... [/brirevik]; the tag names the block. Any whitespace
    // may stand for their line breaks: an agent's title made from the prompt has them flattened to spaces.
    [GeneratedRegex("""\[brirevik://(?<name>[a-z-]+)\]\s[\s\S]*?\s\[/brirevik\]\s?""")]
    private static partial Regex ContextBlock();
    /// <summary>
    /// Anchored at the start, so it only matches once the context blocks before it have been
    /// removed. The optional Error line belongs to the same preamble.
    /// </summary>
    [GeneratedRegex("^brireVik active Script: [\\s\\S]*?\\nLast result: [^\\n]*\\n(?:Error: [^\\n]*\\n)?")]
    private static partial Regex LegacyContext();
    /// <summary>
    /// Anchored at the end. Every "- path" line is one capture of the repeated group.
    /// </summary>
    [GeneratedRegex("""\n\nAttached files:\n(?:- (?<path>[^\n]+)\n?)+$""")]
    private static partial Regex FileList();

    /// <summary>Pull a sent message apart into the text the reviewer shows and the tags / files the
    /// chip strip shows instead of raw text. An older build's leading "brireVik active Script"
    /// preamble and the trailing attached-file list come off in the same pass, so every surface
    /// agrees on a legacy message too.</summary>
    public static (string Display, IReadOnlyList<string> Context, IReadOnlyList<string> Files) Parse(string sent)
    {
        var context = new List<string>();
        var files = new List<string>();
        // The order matters: context blocks come first, so the legacy preamble becomes the start
        // of the text only after they are removed, and the file list is always last.
        string display = ContextBlock().Replace(sent, m =>
        {
            context.Add(m.Groups["name"].Value);
            return "";
        });
        display = LegacyContext().Replace(display, m =>
        {
            context.Add("active-script");
            return "";
        });
        display = FileList().Replace(display, m =>
        {
            // Captures holds every repetition of the path group, not just the final one.
            files.AddRange(m.Groups["path"].Captures.Select(c => c.Value.Trim()));
            return "";
        });
        return (display, context, files);
    }

    /// <summary>A chat's display title: its first prompt with brireVik-composed context pulled off.</summary>
    public static string? Title(string? sent)
    {
        // Only the first line of what is left after parsing is used, so a multi-line prompt titles
        // by its opening line.
        string? title = sent is null ? null : Parse(sent).Display.Trim().Split('\n')[0].Trim();
        // An empty result becomes null. A longer title keeps 159 characters plus the ellipsis, 160
        // in all.
        return title is null or "" ? null : title.Length > 160 ? title[..159] + "…" : title;
    }
}

public sealed record AgentImage(string MimeType, string Data, string Name);

/// <summary>What an adapter offers: its config options, commands and skills, whether it accepts
/// images, and whether it can list and load past conversations.</summary>
public sealed record AgentCatalog(
    IReadOnlyList<ConfigOption> Options,
    IReadOnlyList<CommandInfo> Commands,
    IReadOnlyList<SkillInfo> Skills,
    bool Images,
    bool ListsConversations = true,
    bool LoadsConversations = true);

/// <summary>How a turn ended, and any error surfaced verbatim (the reviewer never invents one).</summary>
public sealed record TurnResult(string Stop, string? Error = null)
{
    /// <summary>The raw error with a provider's embedded {"error":{"message":…}} JSON removed, for
    /// display. Keeps the surrounding text — a numeric code or "Failed to invoke model:" prefix can
    /// be meaningful. The wrapper is convention, so the message is looked for wherever it shows up.</summary>
    public string? Message
    {
        get
        {
            // Everything from the first '{' to the end must parse as JSON. Text after the object
            // makes parsing fail, and the raw error is returned.
            int start = Error?.IndexOf('{') ?? -1;
            if (Error is not { } e || start < 0)
                return Error;

            try
            {
                using var doc = JsonDocument.Parse(e[start..]);
                JsonElement root = doc.RootElement;
                // The nested error.message is preferred over a top-level message. For example,
                // "429 {\"error\":{\"message\":\"Rate limited\"}}" yields "429 Rate limited".
                string? inner = Json.Str(Json.Obj(root, "error"), "message") ?? Json.Str(root, "message");
                return inner is null ? Error : (e[..start].Trim() + " " + inner).Trim();
            }
            catch (JsonException) { return Error; }
        }
    }
}

/// <summary>Normalized token counts: either a message's own cost (what one turn added) or a
/// session's running one.</summary>
public sealed record TokenUsage(double Input, double Output, double Reasoning, double CacheRead, double CacheWrite)
{
    /// <summary>
    /// Cache reads and writes count toward the total along with input, output and reasoning.
    /// </summary>
    public double Total => Input + Output + Reasoning + CacheRead + CacheWrite;

    public TokenUsage Add(TokenUsage o) => new(Input + o.Input, Output + o.Output, Reasoning + o.Reasoning, CacheRead + o.CacheRead, CacheWrite + o.CacheWrite);
}
