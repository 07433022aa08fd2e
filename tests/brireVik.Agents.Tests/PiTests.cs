/*
 * Runs the Pi harness against a real pi process in rpc mode, created through Harnesses. Every
 * event it raises is queued in one queue shared by all Pi instances a test starts. Said joins the
 * streamed text, and Until polls a condition while a slow turn runs. The tests cover a streamed
 * answer and a file write, and listing and reloading conversations across two processes. They also
 * cover choosing a model from the catalog, and steering and cancelling a running turn.
 */
using System.Collections.Concurrent;
using brireVik.Agents;

/// <summary>The Pi harness against the real `pi --mode rpc` from npm and the stand-in model.</summary>
[Collection("agents")]
public sealed class PiTests(AgentEnvironment env)
{
    /// <summary>
    /// Each awaited turn gets 90 seconds before WaitAsync throws.
    /// </summary>
    static readonly TimeSpan Turn = TimeSpan.FromSeconds(90);
    /// <summary>
    /// A ConcurrentQueue lets events be added while the test enumerates them.
    /// </summary>
    readonly ConcurrentQueue<AgentEvent> events = new();

    Pi Start()
    {
        // The cast gives the tests the Pi type; it fails if the "pi" entry creates a different
        // harness.
        var pi = (Pi)Harnesses.Get("pi").Create(AgentEnvironment.Program("pi"), _ => { });
        // Subscribing before StartAsync keeps the events raised during start-up.
        pi.Event += events.Enqueue;
        return pi;
    }

    static AgentPrompt Ask(string text) => new(text, [], [], []);
    /// <summary>
    /// Joins every TextDelta in queue order, so it spans all turns since the last events.Clear().
    /// </summary>
    string Said() => string.Concat(events.OfType<TextDelta>().Select(t => t.Text));

    /// <summary>
    /// Checks the condition every 50 ms; once 60000 ms have been counted (1200 polls), the ternary
    /// throws TimeoutException instead of delaying again.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
            await (waited < 60000 ? Task.Delay(50) : throw new TimeoutException());
    }

    [Fact]
    public async Task PromptStreamsTheAnswerAndWritesTheFile()
    {
        var repo = env.Repository();
        using var pi = Start();
        Assert.Equal("1.6.0", (await pi.StartAsync(repo)).Version);
        var id = await pi.CreateAsync(repo);

        var result = await pi.PromptAsync(repo, id, Ask("hello pi")).WaitAsync(Turn);
        Assert.Equal("end_turn", result.Stop);
        Assert.Equal("You said: hello pi", Said());
        Assert.Contains(events, e => e is TurnUsage { Tokens.Total: > 0 });

        result = await pi.PromptAsync(repo, id, Ask("write notes.txt: from pi")).WaitAsync(Turn);
        Assert.Equal("end_turn", result.Stop);
        Assert.Equal("from pi\n", File.ReadAllText(Path.Combine(repo, "notes.txt")));
        // Files is read with "!", so the test assumes a completed Edit call carries its file list.
        Assert.Contains(events, e => e is ToolCall { Status: "Completed", Kind: "Edit" } call && call.Files!.Any(f => f.EndsWith("notes.txt")));
        Assert.EndsWith("Wrote notes.txt.", Said());
    }

    [Fact]
    public async Task ListsAndLoadsAConversation()
    {
        var repo = env.Repository();
        // The first process is disposed before the second starts, so the later list and load
        // depend on what the first one stored.
        using (var first = Start())
        {
            await first.StartAsync(repo);
            var old = await first.CreateAsync(repo);
            await first.PromptAsync(repo, old, Ask("remember this")).WaitAsync(Turn);
            await first.PromptAsync(repo, old, Ask("and this")).WaitAsync(Turn);
            // A second conversation in the same process gets its own id and file.
            var other = await first.CreateAsync(repo);
            Assert.NotEqual(old, other);
            await first.PromptAsync(repo, other, Ask("another one")).WaitAsync(Turn);
        }
        // Clearing here leaves only the events raised by the second process's load.
        events.Clear();
        using var pi = Start();
        await pi.StartAsync(repo);
        var listed = await pi.ListAsync(repo);
        // The conversation created later comes first, so listed[1] is the "remember this" one.
        Assert.Equal(["another one", "remember this"], listed.Select(c => c.Preview));
        await pi.LoadAsync(repo, listed[1].Id);
        Assert.Equal(["remember this", "and this"], events.OfType<UserMessage>().Select(m => m.Text));
        // Each answer starts afresh after its prompt, without a paragraph break in front.
        Assert.Equal(["You said: remember this", "You said: and this"], events.OfType<TextDelta>().Select(t => t.Text));
        Assert.Contains(events, e => e is ContextUsage { Used: > 0 });
        // The loaded conversation goes on where it was.
        await pi.PromptAsync(repo, listed[1].Id, Ask("and more")).WaitAsync(Turn);
        // Continuing a loaded conversation adds no new entry: the count stays at 2.
        Assert.Equal(2, (await pi.ListAsync(repo)).Count);
    }

    [Fact]
    public async Task CatalogOffersModelsAndSetsOne()
    {
        var repo = env.Repository();
        using var pi = Start();
        await pi.StartAsync(repo);
        var id = await pi.CreateAsync(repo);
        var model = (await pi.CatalogAsync(repo, id)).Options.Single(o => o.Id == "model");
        Assert.Equal("stand-in/stand-in", model.Current);
        var other = model.Choices.First(c => c.Group == "anthropic").Value;
        await pi.SetOptionAsync(repo, id, "model", other);
        var catalog = await pi.CatalogAsync(repo, id);
        Assert.Equal(other, catalog.Options.Single(o => o.Id == "model").Current);
        // A reasoning model offers its effort levels.
        Assert.Contains(catalog.Options, o => o.Id == "effort" && o.Choices.Count > 1);
    }

    [Fact]
    public async Task ARunningTurnTakesASteerAndACancel()
    {
        var repo = env.Repository();
        using var pi = Start();
        await pi.StartAsync(repo);
        var id = await pi.CreateAsync(repo);
        // "slowly" makes the stand-in stream its answer slowly, so the turn is still running.
        var running = pi.PromptAsync(repo, id, Ask("slowly count to three"));
        // Waiting for the first streamed text makes the steer arrive while the turn is still
        // running.
        await Until(() => Said().Length > 0);
        await pi.SteerAsync(repo, id, Ask("steered in"));
        Assert.Equal("end_turn", (await running.WaitAsync(Turn)).Stop);
        // The steered answer arrives in the same turn, after a blank line, and only one stop comes
        // back.
        Assert.Equal("You said: slowly count to three\n\nYou said: steered in", Said());

        events.Clear();
        running = pi.PromptAsync(repo, id, Ask("slowly tell a long story"));
        await Until(() => Said().Length > 0);
        // The echo would contain "story", so its absence shows the stream was cut off before that
        // word.
        await pi.CancelAsync(id);
        Assert.Equal("cancelled", (await running.WaitAsync(Turn)).Stop);
        Assert.DoesNotContain("story", Said());
    }
}
