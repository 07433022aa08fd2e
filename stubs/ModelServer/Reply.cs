// Stand-in for the language model behind the agent programs: what it answers, worked out from the
// request alone. It echoes the last user message, writes a file through the file-writing tool the
// request itself declares when asked "write <file>: <content>", calls a declared tool when asked
// "call <tool> <JSON arguments>" and then answers with that tool's result, and names a conversation when asked for a title.
// A message with the word "slowly" is answered slowly, so a turn lasts long enough to be steered or cancelled;
// one with the word "think" gets a short reasoning part before its first answer.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ModelServer;

// What one request says, whichever API carried it. Context is all its text, searched for the working directory;
// ToolResult is the text of the tool result that the request ends with.
sealed record Ask(string Text, bool AfterTool, bool TitleWanted, string Context, IReadOnlyList<Tool> Tools, string? ToolResult = null);
sealed record Tool(string Name, JsonElement Schema, bool Freeform, string? Namespace = null);
// Text, or one call of a tool: JSON arguments, or the raw input of a freeform tool; Thought is reasoning before it.
sealed record Answer(string? Text, string? Tool = null, string? Input = null, bool Freeform = false, bool Slow = false, string? Thought = null, string? Namespace = null);

static partial class Reply
{
    public static Answer For(Ask ask) => Answered(ask) with
    {
        Slow = Regex.IsMatch(ask.Text, @"\bslowly\b", RegexOptions.IgnoreCase),
        Thought = !ask.AfterTool && Regex.IsMatch(ask.Text, @"\bthink\b", RegexOptions.IgnoreCase) ? $"The user wrote \"{ask.Text}\". I will answer that." : null,
    };

    static Answer Answered(Ask ask)
    {
        // A title is asked for by a system prompt about titles, or by the message itself (brireVik's own title prompt).
        if (ask.TitleWanted || TitleAsked().IsMatch(ask.Text)) return new(Title(ask.Text));
        var call = CallPhrase().Match(ask.Text);
        if (call.Success)
        {
            if (ask.AfterTool) return new(ask.ToolResult ?? "Done.");
            var tool = ask.Tools.FirstOrDefault(t => t.Name == call.Groups[1].Value);
            return tool is null ? new($"There is no tool named {call.Groups[1].Value}.") : new(null, tool.Name, call.Groups[2].Value, tool.Freeform, Namespace: tool.Namespace);
        }
        var write = WritePhrase().Match(ask.Text);
        if (!write.Success) return new(ask.AfterTool ? "Done." : "You said: " + ask.Text);
        var (file, content) = (write.Groups[1].Value, write.Groups[2].Value.Trim());
        if (ask.AfterTool) return new($"Wrote {file}.");
        return Write(ask, file, content) ?? new($"There is no tool to write {file} with.");
    }

    // The first message words, without the instructions a title prompt wraps around the message.
    static string Title(string text)
    {
        var at = text.LastIndexOf("User message:", StringComparison.OrdinalIgnoreCase);
        if (at >= 0) text = text[(at + "User message:".Length)..];
        var words = Regex.Matches(text, @"[\p{L}\p{N}][\p{L}\p{N}._'-]*").Select(m => m.Value).Take(6).ToArray();
        var title = string.Join(' ', words);
        return title.Length == 0 ? "New conversation" : char.ToUpperInvariant(title[0]) + title[1..];
    }

    // A write tool by its name (Write, write, write_file, ...) with a path and a content parameter, else apply_patch.
    static Answer? Write(Ask ask, string file, string content)
    {
        foreach (var tool in ask.Tools.Where(t => !t.Freeform && t.Name.Contains("write", StringComparison.OrdinalIgnoreCase))
                                      .OrderBy(t => t.Name.Length))
        {
            var properties = tool.Schema.ValueKind == JsonValueKind.Object && tool.Schema.TryGetProperty("properties", out var p)
                             && p.ValueKind == JsonValueKind.Object ? p.EnumerateObject().ToArray() : [];
            var path = properties.Cast<JsonProperty?>().FirstOrDefault(q => Regex.IsMatch(q!.Value.Name, "^(file_?path|path|file_?name|file|target_file)$", RegexOptions.IgnoreCase));
            var body = properties.Cast<JsonProperty?>().FirstOrDefault(q => Regex.IsMatch(q!.Value.Name, "^(content|contents|text|data)$", RegexOptions.IgnoreCase));
            if (path is not { } named || body is not { } filled) continue;
            // Tools that want an absolute path say so in their schema; the working directory is in the prompt.
            var target = file;
            if (!Path.IsPathRooted(file) && Regex.IsMatch(named.Value.ToString(), "absolute path|must be absolute", RegexOptions.IgnoreCase)
                && WorkingDirectory().Match(ask.Context) is { Success: true } cwd)
                target = Path.Combine(cwd.Groups[1].Value, file);
            var arguments = new Dictionary<string, string> { [named.Name] = target, [filled.Name] = content + "\n" };
            return new(null, tool.Name, JsonSerializer.Serialize(arguments));
        }
        var patch = ask.Tools.FirstOrDefault(t => t.Name == "apply_patch");
        if (patch is null) return null;
        var text = $"*** Begin Patch\n*** Add File: {file}\n+{content}\n*** End Patch\n";
        return patch.Freeform ? new(null, patch.Name, text, true)
                              : new(null, patch.Name, JsonSerializer.Serialize(new { input = text }));
    }

    [GeneratedRegex(@"^(generate|write|make|create) a (short )?title\b", RegexOptions.IgnoreCase)]
    private static partial Regex TitleAsked();

    [GeneratedRegex(@"\bcall ([\w.-]+) (\{.*\})", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex CallPhrase();

    [GeneratedRegex(@"\bwrite ([^\s:]+): ([^\n]*)", RegexOptions.IgnoreCase)]
    private static partial Regex WritePhrase();

    [GeneratedRegex(@"(?:working directory|<cwd>)\s*:?\s*((?:[A-Za-z]:)?[\\/][^\s<]*)", RegexOptions.IgnoreCase)]
    private static partial Regex WorkingDirectory();
}
