/*
 * Keeps a fixed table of supported agent harnesses and works out which executable to launch for
 * each one. Get maps an id to its entry and falls back to the default entry for unknown ids. Find
 * resolves one entry's executable, and Installed runs Find for every entry against a single search
 * path. When an entry has a help marker, Find runs the executable with --help and checks the
 * output for that marker. Verified caches that check per executable path across calls and threads.
 * Version runs an executable with --version and pulls a dotted version number out of the output.
 */
namespace brireVik.Agents;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Create receives the resolved executable path and a log callback. A null HelpMarker skips the
/// --help check, and Posix entries are never found on Windows.
/// </summary>
public sealed record HarnessInfo(
	string Id,
	string Name,
	string[] Commands,
	string Install,
	string Docs,
	string HelpMarker,
	HarnessFeatures Features,
	Func<string, Action<string>, IAgentHarness> Create,
	bool Posix = false);

public static class Harnesses
{
	public const string DefaultId = "opencode";

	// OpenCode does not expose a way to deny edits and commands per session. The config value is read
	// once when its runtime loads, so each instance gets its own prompts even when instances share a
	// project folder.
	static readonly Dictionary<string, string> OpenCodeEnvironment = new()
	{
		["OPENCODE_CONFIG_CONTENT"] = "{\"permission\":{\"edit\":\"ask\",\"bash\":\"ask\",\"webfetch\":\"ask\"}}",
	};

	/// <summary>
	/// Ids must stay distinct, because Installed keys a dictionary by Id and would throw on a
	/// duplicate. Within an entry, Commands are tried in order, so pi-coding-agent is preferred
	/// over pi.
	/// </summary>
	public static readonly IReadOnlyList<HarnessInfo> All =
	[
		new HarnessInfo("claude", "Claude Code", ["claude"], "npm install -g @anthropic-ai/claude-code", "https://code.claude.com/docs", null, new HarnessFeatures(true, true, true, true), (exe, log) => new ClaudeCode(exe, log)),
		new HarnessInfo("codex", "Codex", ["codex"], "npm install -g @openai/codex", "https://developers.openai.com/codex/cli", null, new HarnessFeatures(true, true, true, true), (exe, log) => new Codex(exe, log)),
		new HarnessInfo("cursor", "Cursor", ["cursor-agent"], "curl https://cursor.com/install -fsS | bash", "https://cursor.com/cli", null, new HarnessFeatures(false, false, true, false), (exe, log) => new AcpAgent("Cursor", exe, ["acp"], log)),
		new HarnessInfo("grok", "Grok Build", ["grok"], "curl -fsSL https://x.ai/cli/install.sh | bash", "https://x.ai/cli", "agent", new HarnessFeatures(false, false, true, false), (exe, log) => new AcpAgent("Grok Build", exe, ["--no-auto-update", "agent", "--no-leader", "stdio"], log)),
		new HarnessInfo("opencode", "OpenCode", ["opencode"], "curl -fsSL https://opencode.ai/install | bash", "https://opencode.ai/v2/docs/", null, new HarnessFeatures(true, true, true, true), (exe, log) => new OpenCode(exe, log, OpenCodeEnvironment)),
		new HarnessInfo("pi", "Pi", ["pi-coding-agent", "pi"], "npm install -g @earendil-works/pi-coding-agent", "https://pi.dev", null, new HarnessFeatures(true, false, false, true), (exe, log) => new Pi("Pi", exe, log)),
		new HarnessInfo("omp", "omp", ["omp"], "curl -fsSL https://omp.sh/install | sh", "https://omp.sh", "rpc", new HarnessFeatures(true, false, false, true), (exe, log) => new Pi("omp", exe, log)),
		new HarnessInfo("fx", "fx", ["fx"], "curl -fsSL https://fx.sh/setup.sh | bash", "https://fx.sh", "acp", new HarnessFeatures(false, false, true, false), (exe, log) => new AcpAgent("fx", exe, ["acp"], log)),
		new HarnessInfo("hermes", "Hermes Agent", ["hermes"], "Install from hermes-agent.nousresearch.com, then run hermes model", "https://hermes-agent.nousresearch.com", null, new HarnessFeatures(false, false, true, false), (exe, log) => new AcpAgent("Hermes Agent", exe, ["acp"], log)),
		new HarnessInfo("antigravity", "Antigravity", ["agy_acp_server.par"], "Install Antigravity, then run agy once in a terminal", "https://antigravity.google", null, new HarnessFeatures(false, false, true, false), (exe, log) => new AcpAgent("Antigravity", exe, [], log), Posix: true),
	];

	/// <summary>
	/// Any id not in the table, including null, gives the entry whose Id equals DefaultId.
	/// </summary>
	public static HarnessInfo Get(string id) => All.FirstOrDefault(h => h.Id == id) ?? All.First(h => h.Id == DefaultId);

	/// <summary>
	/// Maps an executable path to whether its --help output held the marker. The cached answer is
	/// kept for the rest of the process, even if the file at that path changes.
	/// </summary>
	static readonly ConcurrentDictionary<string, bool> Verified = new();

	public static string Find(HarnessInfo harness, string userPath, string path)
	{
		// This check comes before the user path, so a user-supplied path is ignored for a Posix
		// entry on Windows.
		if (harness.Posix && OperatingSystem.IsWindows())
			return null;
		// A user path wins outright: it is neither searched for nor help-checked, and if the file
		// is missing the result is null with no fallback to a search.
		if (!string.IsNullOrWhiteSpace(userPath))
			return File.Exists(userPath) ? userPath : null;
		foreach (var command in harness.Commands)
		{
			var exe = AgentProcess.Find(command, null, path);
			if (exe == null)
				continue;
			// The help check runs from the temp folder with a five-second limit and matches
			// case-insensitively. A command that fails the check falls through to the next
			// candidate name.
			if (harness.HelpMarker == null || Verified.GetOrAdd(exe, f => AgentProcess.Capture(f, ["--help"], Path.GetTempPath(), TimeSpan.FromSeconds(5), path).Contains(harness.HelpMarker, StringComparison.OrdinalIgnoreCase)))
				return exe;
		}
		return null;
	}

	public static Dictionary<string, string> Installed(Func<string, string> userPath)
	{
		// The extended path is computed once and shared by every entry's search.
		var path = AgentProcess.ExtendedPath();
		return All.ToDictionary(h => h.Id, h => Find(h, userPath(h.Id), path));
	}

	public static string Version(string executable)
	{
		// The pattern needs three dotted numbers and then takes any suffix up to the first space.
		// For example, "tool 1.2.3-beta.1 (x)" gives "1.2.3-beta.1", and "v2.10" gives null.
		var match = Regex.Match(AgentProcess.Capture(executable, ["--version"], Path.GetTempPath(), TimeSpan.FromSeconds(5), null), @"\d+\.\d+\.\d+[\w.+-]*");
		return match.Success ? match.Value : null;
	}
}
