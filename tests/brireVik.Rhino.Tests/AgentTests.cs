using System.Text.Json;

/// <summary>Job 19: the agent chat through the panel's actions, with the agent programs from package.json and the stand-in model.</summary>
[Collection("agents")]
public class AgentTests : PluginTest
{
    /// <summary>
    /// A one-output Script, so a selected Script exists to go with the prompt as its context.
    /// </summary>
    const string Hello = """
        public class Hello
        {
            public const string Name = "Hello", Category = "Test", Description = "Says hello.";
            public void Run(out string Text) { Text = "hello"; }
        }
        """;

    // The fixture puts the stand-in model and the programs' settings into this process's environment.
    public AgentTests(AgentEnvironment env) { }

    /// <summary>
    /// Reads a fresh snapshot on every call, so each Until sees the latest state.
    /// </summary>
    static JsonElement Agent() => Snapshot().GetProperty("agent");
    static string? Status() => Agent().GetProperty("status").GetString();
    /// <summary>
    /// The item kinds used here are "user", "assistant" and "notice".
    /// </summary>
    static string[] Texts(string kind) => [.. Agent().GetProperty("items").EnumerateArray()
        .Where(i => i.GetProperty("kind").GetString() == kind).Select(i => i.GetProperty("text").GetString()!)];
    static string[] Plan() => [.. Agent().GetProperty("plan").EnumerateArray().Select(p => p.GetProperty("status").GetString() + ": " + p.GetProperty("content").GetString())];
    static string[] Changed() => [.. Agent().GetProperty("changes").EnumerateArray().Select(c => c.GetProperty("path").GetString()!)];

    /// <summary>Selects an agent, which connects it, sets its program from package.json while that connect may still
    /// be under way (once the agent has answered), and connects again: the chat ends ready, not at the stopped start's error.</summary>
    static void Connect(string id)
    {
        Act(new { action = "agentSelect", id });
        // The "agent" field turns into a string once the agent has answered. So this waits for the
        // start to end or for that answer, up to 60 s.
        Until(() => Agent().GetProperty("agentId").GetString() == id && (Status() != "starting" || Agent().GetProperty("agent").ValueKind == JsonValueKind.String), 60);
        Act(new { action = "agentPath", path = AgentEnvironment.Program(id) });
        // A second connect with the program just set; the first may have ended in an error.
        Act(new { action = "agentConnect" });
        Until(() => Status() == "ready", 60);
    }

    /// <summary>The write prompt's permission card, answered with the page's first decision (Allow once).</summary>
    static void WriteAndAllow(string file, string content)
    {
        Act(new { action = "agentPrompt", text = $"write {file}: {content}" });
        Until(() => Agent().GetProperty("permission").ValueKind == JsonValueKind.Object, 90);
        var permission = Agent().GetProperty("permission");
        Assert.Equal("Edit", permission.GetProperty("kind").GetString());
        Assert.Equal(file, permission.GetProperty("title").GetString());
        // Decision 0 is the page's first choice.
        Act(new { action = "agentAnswer", choice = permission.GetProperty("decisions")[0].GetProperty("decision").GetString() });
        // The write is done only when the agent is ready again and the file is listed as a change.
        Until(() => Status() == "ready" && Changed().Contains(file), 90);
    }

    [Fact] // job 19
    public void ThePanelPromptsClaudeCodeAnswersItsPermissionAndKeepsOrRevertsTheChange()
    {
        var repo = Repo(("Components/Hello.cs", Hello));
        Act(new { action = "open", path = repo });
        Act(new { action = "select", entry = "Components/Hello.cs" });
        Connect("claude");
        Assert.Equal(AgentEnvironment.Program("claude"), Agent().GetProperty("path").GetString());
        Assert.StartsWith("Claude Code 2.", Agent().GetProperty("agent").GetString());

        // The prompt goes with the selected Script as its context block; the page shows the typed text.
        Act(new { action = "agentPrompt", text = "hello there", context = new[] { "active-script" } });
        Until(() => Status() == "ready" && Texts("assistant").Length == 1, 90);
        Assert.Equal(["hello there"], Texts("user"));
        // The reply echoes what the agent received: the context block first, then the typed text.
        Assert.StartsWith("You said: [brirevik://active-script]\nScript: Hello", Texts("assistant")[0]);
        Assert.EndsWith("hello there", Texts("assistant")[0]);

        WriteAndAllow("notes.txt", "hello");
        // The written content gains a trailing newline.
        Assert.Equal("hello\n", File.ReadAllText(Path.Combine(repo, "notes.txt")));
        var change = Agent().GetProperty("changes")[0];
        // A new file shows as "added", with a one-line diff.
        Assert.Equal(("added", "+hello\n"), (change.GetProperty("status").GetString(), change.GetProperty("diff").GetString()));
        // Reverting an added file deletes it.
        Act(new { action = "agentRevert", path = "notes.txt" });
        Until(() => Changed().Length == 0);
        Assert.False(File.Exists(Path.Combine(repo, "notes.txt")));

        WriteAndAllow("kept.txt", "kept");
        // Keep clears the change list but leaves the file in place.
        Act(new { action = "agentKeep" });
        Until(() => Changed().Length == 0);
        Assert.Equal("kept\n", File.ReadAllText(Path.Combine(repo, "kept.txt")));
        // Every prompt stays in the chat, including the two write prompts.
        Assert.Equal(["hello there", "write notes.txt: hello", "write kept.txt: kept"], Texts("user"));
    }

    [Fact]
    public void ClaudeCodesQuestionCardShowsItsOptionsAndItsAnswerReachesTheAgent()
    {
        Act(new { action = "open", path = Repo(("Components/Hello.cs", Hello)) });
        Connect("claude");

        // "call <tool> <json>" makes the model call that tool with that JSON input.
        Act(new { action = "agentPrompt", text = """call AskUserQuestion {"questions":[{"question":"Which color?","header":"Color","multiSelect":false,"options":[{"label":"Red","description":"Warm"},{"label":"Blue","description":"Cool"}]}]}""" });
        Until(() => Agent().GetProperty("question").ValueKind == JsonValueKind.Object, 90);
        var field = Agent().GetProperty("question").GetProperty("fields").EnumerateArray().Single();
        // The question text becomes the field key and the header its title; a single-select
        // question becomes a "choice" field.
        Assert.Equal(("Which color?", "Color", "choice"), (field.GetProperty("key").GetString(), field.GetProperty("title").GetString(), field.GetProperty("type").GetString()));
        Assert.Equal(["Red", "Blue"], field.GetProperty("options").EnumerateArray().Select(o => o.GetProperty("value").GetString()!).ToArray());

        // The stand-in model answers with the tool result's text, which carries the chosen option.
        Act(new { action = "agentQuestion", answers = new Dictionary<string, string> { ["Which color?"] = "Blue" } });
        Until(() => Status() == "ready" && Texts("assistant").Length == 1, 90);
        Assert.Contains("\"Which color?\"=\"Blue\"", Texts("assistant")[0]);
        // Answering removes the question card.
        Assert.Equal(JsonValueKind.Null, Agent().GetProperty("question").ValueKind);

        // The plan pane follows Claude Code's task tools, which it declares only when the panel launches it with them enabled.
        Act(new { action = "agentPrompt", text = """call ToolSearch {"query":"select:TaskCreate,TaskUpdate"}""" });
        Until(() => Status() == "ready" && Texts("assistant").Length == 2, 90);
        Act(new { action = "agentPrompt", text = """call TaskCreate {"subject":"Read the repo","description":"Read every file","activeForm":"Reading the repo"}""" });
        Until(() => Status() == "ready" && Plan().SequenceEqual(["Pending: Read the repo"]), 90);
        Act(new { action = "agentPrompt", text = """call TaskUpdate {"taskId":"1","status":"in_progress"}""" });
        // The status "in_progress" is shown as "InProgress".
        Until(() => Status() == "ready" && Plan().SequenceEqual(["InProgress: Read the repo"]), 90);
    }

    [Fact]
    public void RewindingTheNewestOfManyCodexPromptsRestoresTheFilesFromItsCheckpoint()
    {
        var repo = Repo(("Components/Hello.cs", Hello));
        Act(new { action = "open", path = repo });
        Connect("codex");
        // The panel keeps the last ten prompts' checkpoints; Codex keeps no file snapshot of its own.
        WriteAndAllow("first.txt", "first");
        // Prompts 2 to 11, then the write makes twelve. Only ten checkpoints are kept, so the
        // first prompt's checkpoint is gone.
        for (var i = 2; i <= 11; i++)
        {
            // The reply count before sending; the wait is for it to grow.
            var answers = Texts("assistant").Length;
            Act(new { action = "agentPrompt", text = $"prompt {i}" });
            Until(() => Status() == "ready" && Texts("assistant").Length > answers, 90);
        }
        WriteAndAllow("newest.txt", "twelfth");
        // The id of the newest user item, which is the write prompt.
        var newest = Agent().GetProperty("items").EnumerateArray().Last(i => i.GetProperty("kind").GetString() == "user").GetProperty("id").GetInt32();
        Act(new { action = "agentRestore", id = newest });
        Until(() => Status() == "ready", 90);
        Assert.False(File.Exists(Path.Combine(repo, "newest.txt")));
        // No notice means the restore needed no warning.
        Assert.Empty(Texts("notice"));
        // The first prompt's file is still a change to keep or revert.
        Until(() => Changed().SequenceEqual(["first.txt"]));
    }

    [Fact]
    public void AnAgentNotFoundShowsItsInstallHintUntilItsPathIsSet()
    {
        // With no repo open, connecting fails with an error in the action's response.
        Assert.Contains("Open a Working Repo", Act(new { action = "agentConnect" }).GetProperty("error").GetString());

        var repo = Repo(("Components/Hello.cs", Hello));
        Act(new { action = "open", path = repo });
        // Attaching a file that does not exist is reported as an error, not thrown.
        Assert.Contains("Could not find file", Act(new { action = "agentAttachFile", path = Path.Combine(repo, "missing.png") }).GetProperty("error").GetString());
        Act(new { action = "agentSelect", id = "cursor" });
        // "missing" is shown while no program for this agent is found.
        Until(() => Status() == "missing");
        Assert.Contains("cursor.com/install", Agent().GetProperty("error").GetString());

        // The Cursor agent's program path setting: the ACP program from package.json.
        Act(new { action = "agentPath", path = AgentEnvironment.Program("claude-code-acp") });
        Act(new { action = "agentConnect" });
        Until(() => Status() == "ready", 60);
        Assert.Equal("Cursor", Agent().GetProperty("agentName").GetString());
        // Once its path is set, the agent counts as installed.
        Assert.True(Agent().GetProperty("harnesses").EnumerateArray().Single(h => h.GetProperty("id").GetString() == "cursor").GetProperty("installed").GetBoolean());

        // A repo file added to the prompt by its repo-relative path reaches the agent as a file of the repo.
        Act(new { action = "agentPrompt", text = "read this", files = new[] { "Components/Hello.cs" } });
        Until(() => Status() == "ready" && Texts("assistant").Length == 1, 90);
        // The file arrives as the absolute file URI of the repo file.
        Assert.Contains(new Uri(Path.Combine(repo, "Components/Hello.cs")).AbsoluteUri, Texts("assistant")[0]);
    }
}
