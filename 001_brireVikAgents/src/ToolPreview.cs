/*
 * Turns a tool call's name and JSON input into a display kind, a short title and an optional file
 * path. Names are lower-cased for matching, and MCP calls are recognised first, by the "mcp__"
 * prefix or by tool calls inside "execute" code. Any other name goes through two switches, and the
 * title switch reuses the kind chosen by the first.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace brireVik.Agents;

internal static class ToolPreview
{
    public static (string Kind, string Title, string? Path) Describe(string name, JsonElement input)
    {
        string lower = name.ToLowerInvariant();
        // The split uses the original name, so the server keeps its case, and the tool part is
        // rejoined: "mcp__gh__create__issue" gives "gh: create__issue". A name with no tool part,
        // like "mcp__gh", falls through to the generic switches.
        if (lower.StartsWith("mcp__", StringComparison.Ordinal) && name.Split("__") is [_, var server, .. var rest] && rest.Length > 0)
        {
            return ("Other", Mcp(server, string.Join("__", rest)), null);
        }
        if (lower == "execute" && Json.Str(input, "code") is { } code)
        {
            // Collects each distinct tools.server.tool( call in the code, so
            // "tools.gh.list_issues(" gives "gh: list_issues".
            string[] servers = Regex.Matches(code, @"tools\.([\w-]+)\.([\w-]+)\s*\(").Select(m => Mcp(m.Groups[1].Value, m.Groups[2].Value)).Distinct().ToArray();
            if (servers.Length > 0)
            {
                return ("Other", string.Join(", ", servers), null);
            }
            // Without such calls, a search({ query: ... }) call makes it a tool search titled with
            // its query text; an execute call with no code value skips this block and the switches
            // below give it the Execute kind.
            Match query = Regex.Match(code, @"search\(\s*\{\s*query:\s*[""'`]([^""'`]+)");
            return query.Success ? ("Search", "Search MCP tools for " + query.Groups[1].Value, null) : ("Other", "Run MCP tool code", null);
        }

        // The path is looked up under several key spellings, and the kind switch groups known
        // lower-cased tool names, with anything unlisted as Other.
        string? path = Json.First(input, "filePath", "file_path", "path", "file", "notebook_path");
        string kind = lower switch
        {
            var n when n is "read" or "view" or "read_file" or "readfile" => "Read",
            var n when n is "edit" or "multiedit" or "write" or "patch" or "write_file" or "create" or "apply_patch" or "str_replace" or "notebookedit" or "searchreplace" => "Edit",
            var n when n is "delete" or "remove" or "delete_file" => "Delete",
            var n when n is "exec" or "bash" or "terminal" or "shell" or "exec_command" or "execute" or "run_terminal_command" => "Execute",
            var n when n is "grep" or "glob" or "find" or "list" or "list_dir" or "codesearch" or "toolsearch" or "search" or "listdir" or "rg" or "ls" => "Search",
            var n when n is "web_fetch" or "websearch" or "webfetch" or "fetch" or "web_search" => "Fetch",
            var n when n is "task" or "todowrite" or "subagent" or "todoread" or "tasklist" or "agent" or "todo_write" or "taskcreate" or "taskupdate" or "update_plan" or "exitplanmode" => "Think",
            _ => "Other",
        };
        // Arms are tried in order, so read, write and delete names get their own titles before the
        // Edit and Execute catch-alls, and exitplanmode gets its own before the Think arm. A
        // toolsearch query "select:Read,Grep" becomes "Load the Read, Grep tool", and unknown
        // tools keep their original, not lower-cased, name.
        string title = lower switch
        {
            var n when n is "read" or "view" or "read_file" or "readfile" => "Read " + Name(path),
            var n when n is "write" or "create" or "write_file" => "Write " + Name(path),
            var n when n is "delete" or "remove" or "delete_file" => "Delete " + Name(path),
            _ when kind == "Edit" => path is null ? "Edit files" : "Edit " + Name(path),
            _ when kind == "Execute" => Json.First(input, "description", "command", "cmd") ?? "Run a command",
            _ when lower is "grep" or "search" or "rg" or "codesearch" => "Search for " + Json.First(input, "pattern", "query"),
            var n when n is "glob" or "find" => "Find " + Json.First(input, "pattern", "query"),
            var n when n is "list" or "ls" or "list_dir" or "listdir" => "List " + (path is null ? "files" : Name(path)),
            var n when n is "webfetch" or "web_fetch" or "fetch" => "Fetch " + Json.Str(input, "url"),
            var n when n is "web_search" or "websearch" => "Search the web for " + Json.Str(input, "query"),
            var n when n is "task" or "subagent" or "agent" => Json.First(input, "description", "prompt") ?? "Subagent",
            "toolsearch" => Json.First(input, "query") is { } q && q.StartsWith("select:", StringComparison.Ordinal) ? "Load the " + q[7..].Replace(",", ", ") + " tool" : Json.First(input, "query") is { } q2 ? "Search tools for " + q2 : "Search tools",
            "exitplanmode" => "Propose the plan",
            var n when kind == "Think" => "Update the plan",
            "askuserquestion" or "question" => "Ask a question",
            "skill" => "Load the " + Json.First(input, "name", "skill", "command") + " skill",
            _ => name,
        };
        // Trim tidies titles whose appended part is empty, so a read with no path gives "Read"
        // rather than "Read ".
        return (kind, title.Trim(), path);
    }

    public static string Mcp(string server, string tool) => server + ": " + tool;

    /// <summary>
    /// Trailing slashes are dropped first, so "src/app/" gives "app"; null gives an empty string.
    /// </summary>
    public static string Name(string? path) => path is null ? "" : Path.GetFileName(path.TrimEnd('/', '\\'));
}
