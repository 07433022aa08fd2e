/*
 * Drives the ClaudeCode harness through one AgentRun per test, since xUnit builds a new instance
 * for each test and disposes it afterwards. Start makes a fresh repository from the shared
 * AgentEnvironment, starts the agent there and creates a session. The tests then prompt that
 * session and read the events the run collects. They cover a streamed answer, a write held behind
 * a permission reply, cancelling while that reply is pending, and renaming a stored conversation,
 * then replaying it in a second instance. They also cover reading and changing catalog options.
 */
using System.Collections.Concurrent;
using brireVik.Agents;

/// <summary>Job 2: Claude Code from package.json, over its stream-json protocol, answered by the stand-in model.</summary>
[Collection("agents")]
public class ClaudeCodeTests(AgentEnvironment env) : IDisposable
{
    /// <summary>
    /// The lambda given to ClaudeCode does nothing with its argument; the tests read events through
    /// the run's queue instead.
    /// </summary>
    readonly AgentRun run = new(new ClaudeCode(AgentEnvironment.Program("claude"), _ => { }));
    IAgentHarness claude => run.Agent;
    ConcurrentQueue<AgentEvent> events => run.Events;

    public void Dispose() => run.Dispose();

    /// <summary>
    /// Builds a prompt from text alone, with no context tags and no attached files, and the fourth
    /// list empty as well.
    /// </summary>
    static AgentPrompt Ask(string text) => new(text, [], [], []);

    /// <summary>
    /// StartAsync runs before CreateAsync in the same repository, the order every test here uses;
    /// the returned pair keys all later calls.
    /// </summary>
    async Task<(string Repository, string Session)> Start()
    {
        var repository = env.Repository();
        await claude.StartAsync(repository);
        return (repository, await claude.CreateAsync(repository));
    }

    string Text(string session) => run.Text(session);

    Task<T> Next<T>() where T : AgentEvent => run.Next<T>();

    [Fact]
    public async Task APromptStreamsTextBackAndEndsTheTurn()
    {
        var (repository, session) = await Start();
        // WaitAsync throws TimeoutException after 90 seconds, so a stuck agent fails the test
        // instead of hanging it.
        var result = await claude.PromptAsync(repository, session, Ask("hello there")).WaitAsync(TimeSpan.FromSeconds(90));

        Assert.Equal(new TurnResult("end_turn"), result);
        Assert.Equal("You said: hello there", Text(session));
        Assert.True(events.OfType<TextDelta>().Count() > 1); // streamed, not in one piece
        Assert.Single(events.OfType<PromptAccepted>());
    }

    [Fact]
    public async Task TheWritePromptAsksPermissionAndAllowingItWritesTheFile()
    {
        var (repository, session) = await Start();
        var before = RepositoryCheckpoint.Capture(repository);
        // The turn is not awaited here because it cannot end until the permission reply below, so
        // the test waits for the PermissionAsked event first.
        var turn = claude.PromptAsync(repository, session, Ask("write notes.txt: hello"));
        var ask = await Next<PermissionAsked>();
        Assert.Equal("Edit", ask.Kind);
        Assert.Contains("notes.txt", ask.Title);
        // The detail is the change in diff form: "+" in front of the added text "hello".
        Assert.Equal("+hello", ask.Detail);
        Assert.False(File.Exists(Path.Combine(repository, "notes.txt")));

        await claude.ReplyPermissionAsync(session, ask.RequestId, "AllowOnce");
        Assert.Equal("end_turn", (await turn.WaitAsync(TimeSpan.FromSeconds(90))).Stop);
        // The written file ends with a newline even though the prompt text has none.
        Assert.Equal("hello\n", File.ReadAllText(Path.Combine(repository, "notes.txt")));
        Assert.Contains(events.OfType<ToolCall>(), t => t.Kind == "Edit" && t.Status == "Completed");
        Assert.EndsWith("Wrote notes.txt.", Text(session));
        // Compare diffs against the checkpoint captured before the prompt, so the new file shows
        // as the only change: added, with one added line.
        var change = Assert.Single(before.Compare());
        Assert.Equal(("notes.txt", "added", 1), (change.Path, change.Status, change.Added));
    }

    [Fact]
    public async Task CancelEndsTheTurnWhileItWaitsForPermission()
    {
        var (repository, session) = await Start();
        var turn = claude.PromptAsync(repository, session, Ask("write notes.txt: hello"));
        await Next<PermissionAsked>();
        // Cancelling while the permission request is still open ends the turn as "cancelled", and
        // the pending edit is never applied.
        await claude.CancelAsync(session);

        Assert.Equal("cancelled", (await turn.WaitAsync(TimeSpan.FromSeconds(90))).Stop);
        Assert.False(File.Exists(Path.Combine(repository, "notes.txt")));
    }

    [Fact]
    public async Task TheStoredConversationIsListedRenamedAndLoaded()
    {
        var (repository, session) = await Start();
        await claude.PromptAsync(repository, session, Ask("hello there")).WaitAsync(TimeSpan.FromSeconds(90));
        var listed = Assert.Single(await claude.ListAsync(repository));
        // Before any rename, the stored conversation has no title, and its preview is the first
        // prompt's text.
        Assert.Equal((session, null, "hello there"), (listed.Id, listed.Title, listed.Preview));

        // Claude Code names a conversation with its /rename command, and the list gives that title.
        await claude.PromptAsync(repository, session, Ask("") with { Command = "rename", Text = "Greeting chat" }).WaitAsync(TimeSpan.FromSeconds(90));
        Assert.Equal("Greeting chat", Assert.Single(await claude.ListAsync(repository)).Title);
        Assert.EndsWith("Session renamed to: Greeting chat", Text(session)); // the command's own output

        // A separate instance that never calls StartAsync loads the session, so its replay comes
        // from the stored conversation. Its events are caught through its own Event handler, not
        // through the run.
        using var other = new ClaudeCode(AgentEnvironment.Program("claude"), _ => { });
        var replayed = new List<AgentEvent>();
        other.Event += replayed.Add;
        await other.LoadAsync(repository, session);
        Assert.Equal("hello there", replayed.OfType<UserMessage>().First().Text);
        Assert.Contains(replayed.OfType<TextDelta>(), t => t.Text == "You said: hello there");
    }

    [Fact]
    public async Task TheCatalogListsModelsEffortAndCommands()
    {
        var (repository, session) = await Start();
        // Options are looked up by Id; "model" starts at "default" and offers "sonnet" among its
        // choices.
        var catalog = await claude.CatalogAsync(repository, session);
        var model = catalog.Options.Single(o => o.Id == "model");
        Assert.Equal("default", model.Current);
        Assert.Contains(model.Choices, c => c.Value == "sonnet");
        Assert.Contains("high", catalog.Options.Single(o => o.Id == "effort").Choices.Select(c => c.Value));
        Assert.Contains(catalog.Commands, c => c.Name == "compact");

        // Setting effort to "low" is visible in the Current value of the next catalog read.
        await claude.SetOptionAsync(repository, session, "effort", "low");
        Assert.Equal("low", (await claude.CatalogAsync(repository, session)).Options.Single(o => o.Id == "effort").Current);
    }
}
