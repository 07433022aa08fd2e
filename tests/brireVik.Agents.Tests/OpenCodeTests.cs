using brireVik.Agents;

// OpenCode (`opencode serve` from npm, its version 2 API) against the stand-in model, in the temporary home agent-env.sh writes.
[Collection("agents")]
public sealed class OpenCodeTests(AgentEnvironment env)
{
    static readonly TimeSpan Turn = AgentRun.Turn;

    /// <summary>
    /// Built through Harnesses.Get, so the lookup by id is exercised as well.
    /// </summary>
    static AgentRun Run() => new(Harnesses.Get("opencode").Create(AgentEnvironment.Program("opencode"), _ => { }));

    // Asks for a file, lets the write through its permission card and waits for the turn.
    static async Task Write(AgentRun run, string repo, string id, string file, string text)
    {
        var writing = run.Agent.PromptAsync(repo, id, Say($"write {file}: {text}"));
        // Matched by title, so a card left from an earlier turn is not the one answered.
        await run.Agent.ReplyPermissionAsync(id, (await run.Next<PermissionAsked>(p => p.Title == file)).RequestId, "AllowOnce");
        Assert.Equal("end_turn", (await writing.WaitAsync(Turn)).Stop);
    }

    /// <summary>
    /// No mode is given, so whether a write asks depends on the edit rule OpenCode is configured
    /// with.
    /// </summary>
    static AgentPrompt Say(string text) => new(text, [], [], []);

    [Fact]
    public async Task PromptAnswersWritesThroughPermissionListsAndLoads()
    {
        var repo = env.Repository();
        string id;
        using (var run = Run())
        {
            Assert.Equal(new AgentInfo("OpenCode", "1.18.18", AgentEnvironment.Program("opencode")), await run.Agent.StartAsync(repo));
            id = await run.Agent.CreateAsync(repo);

            var answered = await run.Agent.PromptAsync(repo, id, Say("hello there")).WaitAsync(Turn);
            Assert.Equal("end_turn", answered.Stop);
            // Equal, not Contains: so far the conversation's text is only this answer.
            Assert.Equal("You said: hello there", run.Text(id));
            Assert.Contains(run.Events, e => e is PromptAccepted a && a.SessionId == id);
            Assert.Contains(run.Events, e => e is TurnUsage { Tokens.Total: > 0 });

            // The configured edit: ask holds the write until the user answers.
            var writing = run.Agent.PromptAsync(repo, id, Say("write notes.txt: from opencode"));
            var ask = await run.Next<PermissionAsked>();
            Assert.Equal(("notes.txt", "Edit"), (ask.Title, ask.Kind));
            Assert.False(File.Exists(Path.Combine(repo, "notes.txt")));
            await run.Agent.ReplyPermissionAsync(id, ask.RequestId, "AllowOnce");
            Assert.Equal("end_turn", (await writing.WaitAsync(Turn)).Stop);
            Assert.Equal("from opencode", File.ReadAllText(Path.Combine(repo, "notes.txt")).Trim());
            Assert.Contains(run.Events, e => e is ToolCall { Kind: "Edit", Status: "Completed" });
            // Answering closes the request under the same id it was asked with.
            Assert.Contains(run.Events, e => e is RequestClosed c && c.RequestId == ask.RequestId);
            Assert.EndsWith("Wrote notes.txt.", run.Text(id));
        }

        // A later server lists the conversation and replays it.
        using var again = Run();
        await again.Agent.StartAsync(repo);
        Assert.Contains(await again.Agent.ListAsync(repo), c => c.Id == id);
        await again.Agent.LoadAsync(repo, id);
        Assert.Equal(["hello there", "write notes.txt: from opencode"], again.Events.OfType<UserMessage>().Select(u => u.Text));
        Assert.Contains(again.Events, e => e is ToolCall { Kind: "Edit", Status: "Completed" });
        // Replayed answers are joined with no separator between turns.
        Assert.Equal("You said: hello thereWrote notes.txt.", again.Text(id));

        // A text file attached is answered, and so is the next prompt.
        Assert.Equal("end_turn", (await again.Agent.PromptAsync(repo, id, new AgentPrompt("with a file", [], [Path.Combine(repo, "notes.txt")], [])).WaitAsync(Turn)).Stop);
        // A plain prompt after the attachment shows that the conversation still goes on.
        Assert.Equal("end_turn", (await again.Agent.PromptAsync(repo, id, Say("after the file")).WaitAsync(Turn)).Stop);
        Assert.EndsWith("You said: after the file", again.Text(id));
    }

    [Fact]
    public async Task RejectCancelAndSteer()
    {
        var repo = env.Repository();
        using var run = Run();
        await run.Agent.StartAsync(repo);
        var id = await run.Agent.CreateAsync(repo);

        // A rejected write is not made, and the turn ends though OpenCode reports no end of it.
        var rejected = run.Agent.PromptAsync(repo, id, Say("write no.txt: nothing"));
        // OpenCode reports no end for a rejected turn, so the harness has to end it. Without that,
        // the wait below times out.
        await run.Agent.ReplyPermissionAsync(id, (await run.Next<PermissionAsked>()).RequestId, "RejectOnce");
        Assert.Equal("end_turn", (await rejected.WaitAsync(Turn)).Stop);
        Assert.False(File.Exists(Path.Combine(repo, "no.txt")));

        // Cancel while the permission card is open: the write it asked for ends failed.
        var cancelled = run.Agent.PromptAsync(repo, id, Say("write gone.txt: never"));
        await run.Next<PermissionAsked>(p => p.Title == "gone.txt");
        await run.Agent.CancelAsync(id);
        Assert.Equal("cancelled", (await cancelled.WaitAsync(Turn)).Stop);
        await run.Next<ToolCall>(c => c.Status == "Failed");
        Assert.False(File.Exists(Path.Combine(repo, "gone.txt")));

        // Steering joins the running turn: the model's next request carries it.
        var steered = run.Agent.PromptAsync(repo, id, Say("write kept.txt: yes"));
        var ask = await run.Next<PermissionAsked>(p => p.Title == "kept.txt");
        await run.Agent.SteerAsync(repo, id, Say("also this"));
        await run.Agent.ReplyPermissionAsync(id, ask.RequestId, "AllowOnce");
        Assert.Equal("end_turn", (await steered.WaitAsync(Turn)).Stop);
        Assert.True(File.Exists(Path.Combine(repo, "kept.txt")));
        // EndsWith because the steered answer comes last in the conversation's text.
        Assert.EndsWith("You said: also this", run.Text(id));
    }

    [Fact]
    public async Task RewindCatalogAndOptions()
    {
        var repo = env.Repository();
        using var run = Run();
        await run.Agent.StartAsync(repo);

        // The model is the one opencode.json (agent-env.sh) names; no model of another provider is offered. OpenCode
        // fills its catalog as its provider plugins load, every provider at first, and says catalog.updated (the panel
        // reads it again then): it is read until the configured model is there, for as long as a turn.
        var catalog = await run.Agent.CatalogAsync(repo, null!);
        // Retried every 200 ms for at most Turn. Only the delays are counted, not the time each
        // read takes, so the real wait can run past Turn.
        for (var waited = TimeSpan.Zero; waited < Turn && !catalog.Options.Single(o => o.Id == "model").Choices.Any(c => c.Value == "anthropic/stand-in");
             waited += TimeSpan.FromMilliseconds(200), await Task.Delay(200))
            catalog = await run.Agent.CatalogAsync(repo, null!);
        var model = Assert.Single(catalog.Options, o => o.Id == "model");
        Assert.Equal("anthropic/stand-in", model.Current);
        // Every choice is prefixed "anthropic/", so no other provider's model is left in the list.
        Assert.All(model.Choices, c => Assert.StartsWith("anthropic/", c.Value));
        Assert.Equal(["build", "plan"], catalog.Options.Single(o => o.Id == "mode").Choices.Select(c => c.Value));
        Assert.Contains(catalog.Commands, c => c.Name == "init");

        // A mode chosen before the conversation goes with it; a model chosen in it is its model.
        await run.Agent.SetOptionAsync(repo, null!, "mode", "plan");
        var id = await run.Agent.CreateAsync(repo);
        // The mode chosen with no conversation becomes the new conversation's mode.
        Assert.Equal("plan", (await run.Agent.CatalogAsync(repo, id)).Options.Single(o => o.Id == "mode").Current);
        // Set back to build before the prompts below, one of which writes a file.
        await run.Agent.SetOptionAsync(repo, id, "mode", "build");
        // Taken from the catalog that was read before the conversation existed.
        var other = model.Choices.First(c => c.Value != model.Current).Value;
        await run.Agent.SetOptionAsync(repo, id, "model", other);
        Assert.Equal(other, (await run.Agent.CatalogAsync(repo, id)).Options.Single(o => o.Id == "model").Current);

        await run.Agent.PromptAsync(repo, id, Say("first")).WaitAsync(Turn);
        await Write(run, repo, id, "second.txt", "2");
        var second = run.Events.OfType<PromptAccepted>().Last().MessageId;

        // Rewinding to the second prompt drops it and its file; undo brings both back.
        Assert.True(await run.Agent.RewindAsync(repo, id, second));
        Assert.False(File.Exists(Path.Combine(repo, "second.txt")));
        run.Events.Clear();
        await run.Agent.LoadAsync(repo, id);
        Assert.Equal("write second.txt: 2", Assert.Single(run.Events.OfType<Rewound>()).Text);
        Assert.Equal(["first"], run.Events.OfType<UserMessage>().Select(u => u.Text));
        await run.Agent.UndoRewindAsync(repo, id);
        Assert.True(File.Exists(Path.Combine(repo, "second.txt")));
        run.Events.Clear();
        await run.Agent.LoadAsync(repo, id);
        Assert.Equal(["first", "write second.txt: 2"], run.Events.OfType<UserMessage>().Select(u => u.Text));

        // The rewind takes effect with the next prompt, which follows the first.
        await run.Agent.RewindAsync(repo, id, second);
        // A load sits between the rewind and the next prompt, and the prompt still follows
        // "first".
        await run.Agent.LoadAsync(repo, id);
        await run.Agent.PromptAsync(repo, id, Say("third")).WaitAsync(Turn);
        run.Events.Clear();
        await run.Agent.LoadAsync(repo, id);
        Assert.Equal(["first", "third"], run.Events.OfType<UserMessage>().Select(u => u.Text));
        // Once the rewind is applied, the file stays gone.
        Assert.False(File.Exists(Path.Combine(repo, "second.txt")));
    }
}
