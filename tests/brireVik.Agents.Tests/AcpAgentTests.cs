using System.Collections.Concurrent;
using brireVik.Agents;

/// <summary>Job 6: an ACP agent, claude-code-acp from package.json set as the Cursor agent's program, answered by the stand-in model.</summary>
[Collection("agents")]
public class AcpAgentTests(AgentEnvironment env) : IDisposable
{
    // The Cursor entry of Harnesses, with the program path the panel's path setting gives it.
    readonly AgentRun run = new(Harnesses.Get("cursor").Create(
        Harnesses.Find(Harnesses.Get("cursor"), AgentEnvironment.Program("claude-code-acp"), "")!, _ => { }));
    IAgentHarness agent => run.Agent;
    ConcurrentQueue<AgentEvent> events => run.Events;

    public void Dispose() => run.Dispose();

    /// <summary>
    /// The three empty collections leave every part of the prompt but its text empty.
    /// </summary>
    static AgentPrompt Ask(string text) => new(text, [], [], []);

    async Task<(string Repository, string Session)> Start()
    {
        var repository = env.Repository();
        // The harness must report itself as Cursor even though the program it runs is
        // claude-code-acp.
        Assert.Equal("Cursor", (await agent.StartAsync(repository)).Name);
        return (repository, await agent.CreateAsync(repository));
    }

    Task<PermissionAsked> Asked() => run.Next<PermissionAsked>();

    [Fact]
    public async Task APromptGetsTextBackAndItsSessionIsListedByTheTypedText()
    {
        var (repository, session) = await Start();
        var prompt = Ask("hello there") with { Context = [("active-script", "Script: Hello")] };
        var result = await agent.PromptAsync(repository, session, prompt).WaitAsync(TimeSpan.FromSeconds(90));

        Assert.Equal(new TurnResult("end_turn"), result);
        // The expected reply is built from prompt.Tagged(), so this test follows whatever form the
        // tagging of the context takes.
        Assert.Equal("You said: " + prompt.Tagged(), run.Text(session));
        // The agent titles the session with the prompt as sent, its context block flattened onto one line; it
        // lists the session once its transcript is written, which may be just after the turn.
        ConversationInfo? listed = null;
        // This polls every 200 ms for up to 20 s; listed stays null until the session shows up,
        // and the assertion below then fails on null.
        for (var end = DateTime.UtcNow.AddSeconds(20); listed is null && DateTime.UtcNow < end; await Task.Delay(200))
            listed = (await agent.ListAsync(repository)).SingleOrDefault(c => c.Id == session);
        // The title expected here is the typed text alone, with nothing from the context entry.
        Assert.Equal("hello there", listed?.Title);
    }

    [Fact]
    public async Task APermissionRequestIsAnswered()
    {
        var (repository, session) = await Start();
        var turn = agent.PromptAsync(repository, session, Ask("write notes.txt: hello"));
        var ask = await Asked();
        // The request comes before any write: its detail is the line to be added, and the file
        // must not exist yet.
        Assert.Equal(("Edit", session, "+hello"), (ask.Kind, ask.SessionId, ask.Detail));
        Assert.False(File.Exists(Path.Combine(repository, "notes.txt")));

        await agent.ReplyPermissionAsync(session, ask.RequestId, "AllowOnce");
        Assert.Equal("end_turn", (await turn.WaitAsync(TimeSpan.FromSeconds(90))).Stop);
        Assert.Equal("hello\n", File.ReadAllText(Path.Combine(repository, "notes.txt")));
        // The completed tool call carries the permission request's id, which links the two.
        Assert.Contains(events.OfType<ToolCall>(), t => t.CallId == ask.RequestId && t.Status == "Completed");
    }

    [Fact]
    public async Task CancelEndsTheTurnWhileItWaitsForPermission()
    {
        var (repository, session) = await Start();
        // Another session's permission request is left open by the cancel.
        var other = await agent.CreateAsync(repository);
        var otherTurn = agent.PromptAsync(repository, other, Ask("write other.txt: still asked"));
        // Next scans every event queued so far, not just new ones. Without the session filter, the
        // wait for the second ask would return this one again.
        var otherAsk = await run.Next<PermissionAsked>(p => p.SessionId == other);
        var turn = agent.PromptAsync(repository, session, Ask("write notes.txt: hello"));
        await run.Next<PermissionAsked>(p => p.SessionId == session);
        await agent.CancelAsync(session);

        Assert.Equal("cancelled", (await turn.WaitAsync(TimeSpan.FromSeconds(90))).Stop);
        Assert.False(File.Exists(Path.Combine(repository, "notes.txt")));
        // Replying after the cancel shows that the other session's request stayed open and still
        // completes its turn.
        await agent.ReplyPermissionAsync(other, otherAsk.RequestId, "AllowOnce");
        Assert.Equal("end_turn", (await otherTurn.WaitAsync(TimeSpan.FromSeconds(90))).Stop);
        Assert.True(File.Exists(Path.Combine(repository, "other.txt")));
    }
}
