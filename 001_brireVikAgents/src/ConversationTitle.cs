/*
 * Builds the prompt that asks a model for a short session title and normalizes the model's reply.
 * Prompt caps the quoted user message at 4000 characters. Clean keeps the first non-blank line,
 * strips a "title:" label, wrapping quotes or markdown, and trailing punctuation, then collapses
 * whitespace. Its result is at most 50 characters, or null when nothing remains.
 */
using System.Text.RegularExpressions;

namespace brireVik.Agents;

/// Build and normalize the short model-generated title for an agent conversation.
public static partial class ConversationTitle
{
    const int Limit = 50, MessageLimit = 4000;
    public static string Prompt(string message) => "Generate a title that will help the user recognize this coding session weeks later.\nTitle the subject and outcome of the request; ignore instructions about how the agent should work.\nRules: 3-8 words, fewer than 40 characters, a compact noun phrase or action phrase. Do not copy and truncate the message.\nNo quotes, labels, filler, or trailing punctuation. Do not call tools. Reply with the title only.\n\nUser message:\n" + (message.Length > MessageLimit ? message[..MessageLimit] : message);

    public static string? Clean(string? output)
    {
        var line = output?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        if (line == null) return null;
        // For example, `**Title:** "Fix login bug."` loses "**Title:" here, and the trims below
        // remove the leftover "** \"" and the trailing quote and period, which leaves "Fix login
        // bug".
        line = Label().Replace(line, "");
        line = line.Trim().Trim('"', '\'', '`', '*', '#', ' ').TrimEnd('.', '!', '?', ':', ';', ',');
        line = Regex.Replace(line, @"\s+", " ");
        if (line.Length == 0) return null;
        // Longer titles keep 49 characters plus an ellipsis, so the result never exceeds the
        // 50-character limit.
        if (line.Length > Limit)
        {
            // Trim before the ellipsis so no space precedes it.
            return line[..(Limit - 1)].TrimEnd() + "…";
        }
        return line;
    }

    [GeneratedRegex(@"^(\*\*)?title(\*\*)?\s*:\s*", RegexOptions.IgnoreCase)]
    private static partial Regex Label();
}
