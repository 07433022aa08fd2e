using brireVik.Agents;

// Codex (`codex app-server` from npm) against the stand-in model, in the temporary home agent-env.sh writes.
[Collection("agents")]
public sealed class CodexTests(AgentEnvironment env)
{
    static readonly TimeSpan Turn = AgentRun.Turn;

    /// <summary>
    /// Each call builds a fresh run, so the second Run() below stands for a later app-server
    /// started on the same repository.
    /// </summary>
    static AgentRun Run() => new(new Codex(AgentEnvironment.Program("codex"), _ => { }));

    /// <summary>
    /// The mode defaults to "ask", so every file change waits on a permission card unless a test
    /// passes "edits".
    /// </summary>
    static AgentPrompt Say(string text, string mode = "ask") => new(text, [], [], [], Mode: mode);

    [Fact]
    public async Task PromptAnswersWritesThroughPermissionListsLoadsAndTitles()
    {
        var repo = env.Repository();
        // Declared outside the using block so the id outlives the first app-server and can be
        // looked up by the second.
        string id;
        using (var run = Run())
        {
            Assert.Equal("Codex", (await run.Agent.StartAsync(repo)).Name);
            id = await run.Agent.CreateAsync(repo);

            var answered = await run.Agent.PromptAsync(repo, id, Say("hello there")).WaitAsync(Turn);
            Assert.Equal("end_turn", answered.Stop);
            Assert.Contains("You said: hello there", run.Text(id));
            Assert.Contains(run.Events, e => e is PromptAccepted a && a.SessionId == id);

            // Ask mode: the file change waits for the user's answer.
            var writing = run.Agent.PromptAsync(repo, id, Say("write notes.txt: from codex"));
            // The writing prompt is not awaited yet because it only ends once the card is
            // answered. Awaiting it first would just time out after Turn.
            var ask = await run.Next<PermissionAsked>();
            Assert.Equal("Edit", ask.Kind);
            // No file before the answer shows that the write really waits on it.
            Assert.False(File.Exists(Path.Combine(repo, "notes.txt")));
            await run.Agent.ReplyPermissionAsync(id, ask.RequestId, "AllowOnce");
            Assert.Equal("end_turn", (await writing.WaitAsync(Turn)).Stop);
            Assert.Equal("from codex", File.ReadAllText(Path.Combine(repo, "notes.txt")).Trim());
            Assert.Contains(run.Events, e => e is ToolCall { Kind: "Edit", Status: "Completed" });

            // The title is the prompt with its first letter raised: "hello there" becomes "Hello
            // there".
            Assert.Equal("Hello there", await run.Agent.TitleAsync(repo, id, "hello there"));
        }

        // A later app-server lists the conversation by its title, goes on with it and replays it.
        using var again = Run();
        await again.Agent.StartAsync(repo);
        Assert.Contains(await again.Agent.ListAsync(repo), c => c.Id == id && c.Title == "Hello there");
        Assert.Equal("end_turn", (await again.Agent.PromptAsync(repo, id, Say("and more")).WaitAsync(Turn)).Stop);
        Assert.Contains("You said: and more", again.Text(id));
        // Cleared so that only what LoadAsync replays is checked below.
        again.Events.Clear();
        await again.Agent.LoadAsync(repo, id);
        // The replay holds the prompts from both app-servers, in the order they were sent.
        Assert.Equal(["hello there", "write notes.txt: from codex", "and more"], again.Events.OfType<UserMessage>().Select(u => u.Text));
        Assert.Contains("Wrote notes.txt.", again.Text(id));
        // Each answer is a block of its own, not glued to the previous turn's with a separator.
        Assert.DoesNotContain(again.Events.OfType<TextDelta>(), t => t.Text.StartsWith('\n'));
    }

    [Fact]
    public async Task RejectCancelSteerEditsModeAndCompact()
    {
        var repo = env.Repository();
        using var run = Run();
        await run.Agent.StartAsync(repo);
        var id = await run.Agent.CreateAsync(repo);

        // A rejected change is not made; the turn still ends.
        var rejected = run.Agent.PromptAsync(repo, id, Say("write no.txt: nothing"));
        await run.Agent.ReplyPermissionAsync(id, (await run.Next<PermissionAsked>()).RequestId, "RejectOnce");
        Assert.Equal("end_turn", (await rejected.WaitAsync(Turn)).Stop);
        Assert.False(File.Exists(Path.Combine(repo, "no.txt")));

        // Cancel while the permission card is open: the change it asked for ends failed. Another conversation's card stays open.
        var other = await run.Agent.CreateAsync(repo);
        var otherTurn = run.Agent.PromptAsync(repo, other, Say("write other.txt: still asked"));
        // Matched by title because two conversations have cards open, and an unfiltered wait could
        // take the wrong one.
        var otherAsk = await run.Next<PermissionAsked>(p => p.Title.EndsWith("other.txt"));
        var cancelled = run.Agent.PromptAsync(repo, id, Say("write gone.txt: never"));
        await run.Next<PermissionAsked>(p => p.Title.EndsWith("gone.txt"));
        await run.Agent.CancelAsync(id);
        Assert.Equal("cancelled", (await cancelled.WaitAsync(Turn)).Stop);
        Assert.False(File.Exists(Path.Combine(repo, "gone.txt")));
        Assert.Equal("Failed", run.Events.OfType<ToolCall>().Last().Status);
        // Answering after the cancel shows that cancelling one conversation leaves the other's
        // request live.
        await run.Agent.ReplyPermissionAsync(other, otherAsk.RequestId, "AllowOnce");
        Assert.Equal("end_turn", (await otherTurn.WaitAsync(Turn)).Stop);
        Assert.True(File.Exists(Path.Combine(repo, "other.txt")));

        // Steering joins the running turn: the model's next request carries it.
        var steered = run.Agent.PromptAsync(repo, id, Say("write kept.txt: yes"));
        var ask = await run.Next<PermissionAsked>(p => p.Title.EndsWith("kept.txt"));
        // The steer is sent while the turn is held on its card, so it joins that turn and does not
        // start a new one.
        await run.Agent.SteerAsync(repo, id, Say("also this"));
        await run.Agent.ReplyPermissionAsync(id, ask.RequestId, "AllowOnce");
        Assert.Equal("end_turn", (await steered.WaitAsync(Turn)).Stop);
        Assert.True(File.Exists(Path.Combine(repo, "kept.txt")));
        Assert.Contains("You said: also this", run.Text(id));

        // Edits mode writes in the repository without asking.
        var asked = run.Events.OfType<PermissionAsked>().Count();
        Assert.Equal("end_turn", (await run.Agent.PromptAsync(repo, id, Say("write free.txt: edits", "edits")).WaitAsync(Turn)).Stop);
        Assert.True(File.Exists(Path.Combine(repo, "free.txt")));
        Assert.Equal(asked, run.Events.OfType<PermissionAsked>().Count());

        // A sub-agent (Codex's collaboration tools, which agent-env.sh turns on) works under its spawn's Think row.
        await run.Agent.PromptAsync(repo, id, Say("""call spawn_agent {"task_name":"helper","message":"write sub.txt: helped","fork_turns":"none"}""", "edits")).WaitAsync(Turn);
        // The spawn's CallId is what the sub-agent's own calls carry as Parent.
        var spawn = await run.Next<ToolCall>(c => c is { Kind: "Think", Title: "Subagent /root/helper" });
        // The sub-agent's edit reports the parent conversation's session id.
        Assert.Equal(id, (await run.Next<ToolCall>(c => c is { Kind: "Edit", Status: "Completed" } && c.Parent == spawn.CallId)).SessionId);
        await run.Next<ToolCall>(c => c.CallId == spawn.CallId && c.Status == "Completed");
        Assert.Equal("helped", File.ReadAllText(Path.Combine(repo, "sub.txt")).Trim());

        // /compact is a turn of its own that says it compacted.
        Assert.Equal("end_turn", (await run.Agent.PromptAsync(repo, id, Say("") with { Compact = true }).WaitAsync(Turn)).Stop);
        Assert.Contains(run.Events, e => e is Notice { Text: "Compacted the conversation." });
    }

    [Fact]
    public async Task RewindCatalogAndOptions()
    {
        var repo = env.Repository();
        using var run = Run();
        await run.Agent.StartAsync(repo);

        // A null id asks for the catalog before any conversation exists.
        var catalog = await run.Agent.CatalogAsync(repo, null!);
        // Before a thread the model is the one config.toml (agent-env.sh) names.
        var model = Assert.Single(catalog.Options, o => o.Id == "model");
        Assert.Equal("gpt-5.5", model.Current);
        var effort = Assert.Single(catalog.Options, o => o.Id == "effort");
        // Any effort other than the current one, so the checks below cannot pass by default.
        var other = effort.Choices.First(c => c.Value != effort.Current).Value;
        await run.Agent.SetOptionAsync(repo, null!, "effort", other);
        Assert.Equal(other, (await run.Agent.CatalogAsync(repo, null!)).Options.Single(o => o.Id == "effort").Current);

        var id = await run.Agent.CreateAsync(repo);
        // The effort set with no conversation carries into the one created after it.
        Assert.Equal(other, (await run.Agent.CatalogAsync(repo, id)).Options.Single(o => o.Id == "effort").Current);
        await run.Agent.PromptAsync(repo, id, Say("first")).WaitAsync(Turn);
        await run.Agent.PromptAsync(repo, id, Say("second")).WaitAsync(Turn);
        var second = run.Events.OfType<PromptAccepted>().Last().MessageId;

        // Rewinding to the second prompt drops it from the conversation; undo brings it back.
        Assert.False(await run.Agent.RewindAsync(repo, id, second));
        run.Events.Clear();
        await run.Agent.LoadAsync(repo, id);
        // On load the rewound prompt comes back as one Rewound event, not as a UserMessage.
        Assert.Equal("second", Assert.Single(run.Events.OfType<Rewound>()).Text);
        Assert.Equal(["first"], run.Events.OfType<UserMessage>().Select(u => u.Text));
        await run.Agent.UndoRewindAsync(repo, id);
        run.Events.Clear();
        await run.Agent.LoadAsync(repo, id);
        Assert.Equal(["first", "second"], run.Events.OfType<UserMessage>().Select(u => u.Text));

        // The rewind takes effect with the next prompt.
        Assert.False(await run.Agent.RewindAsync(repo, id, second));
        await run.Agent.PromptAsync(repo, id, Say("third")).WaitAsync(Turn);
        run.Events.Clear();
        await run.Agent.LoadAsync(repo, id);
        Assert.Equal(["first", "third"], run.Events.OfType<UserMessage>().Select(u => u.Text));
    }
}
